// The example host's world: the game's managers, flat ground, a camera, the local player and a few pieces.
using UnityEngine;

public static class ExampleWorld
{
    // The game's managers on one object, and the main camera.
    public static GameObject CreateManagers()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Pathfinding>();
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.position = new Vector3(0f, 40f, -12f);
        cam.transform.rotation = Quaternion.Euler(45f, 0f, 0f);
        cam.AddComponent<Camera>();
        return main;
    }

    public static Player SpawnPlayer(Vector3 pos)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), pos, Quaternion.identity);
        go.SetActive(true);
        return go.GetComponent<Player>();
    }

    // Builds a piece as the build tool places it: collider, ZNetView, Piece and the piece's component, then OnPlaced.
    public static T PlacePiece<T>(string name, Vector3 pos, Vector3 size) where T : Component
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.SetActive(false);
        go.transform.position = pos;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        T component = go.AddComponent<T>();
        go.SetActive(true);
        piece.OnPlaced();
        return component;
    }

    public static Transform AddPoint(Component owner, string name, Vector3 localPos)
    {
        var point = new GameObject(name).transform;
        point.SetParent(owner.transform, false);
        point.localPosition = localPos;
        return point;
    }

    // The example's world: managers, the local player at the origin, a door, a burning fireplace, a chair and a bed.
    public static Player Build()
    {
        CreateManagers();
        Player player = SpawnPlayer(Vector3.zero);
        PlacePiece<Door>("wood_door", new Vector3(0f, WorldGenerator.GroundHeight, 6f), new Vector3(2f, 2.5f, 0.2f));
        PlacePiece<Fireplace>("fire_pit", new Vector3(5f, WorldGenerator.GroundHeight, 0f), new Vector3(1f, 0.4f, 1f));
        Chair chair = PlacePiece<Chair>("piece_chair", new Vector3(-4f, WorldGenerator.GroundHeight, 2f), new Vector3(0.8f, 0.5f, 0.8f));
        chair.m_attachPoint = AddPoint(chair, "attach", new Vector3(0f, 0.5f, 0f));
        Bed bed = PlacePiece<Bed>("bed", new Vector3(-4f, WorldGenerator.GroundHeight, -3f), new Vector3(1f, 0.5f, 2f));
        bed.m_spawnPoint = AddPoint(bed, "spawn", new Vector3(1.2f, 0f, 0f));
        return player;
    }
}
