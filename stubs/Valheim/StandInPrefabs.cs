// Stand-in only: builds the game's base prefabs "Player" and "Dverger" (inactive templates ZNetScene registers).
using UnityEngine;

public static class StandInPrefabs
{
    public static GameObject CreatePlayerPrefab()
    {
        // The template gets only these components. The game's Player prefab also carries its
        // model, animator and many other components.
        GameObject go = NewPrefab("Player", 0.5f, 1.85f);
        go.tag = "Player";
        go.AddComponent<ZSyncAnimation>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        Player player = go.AddComponent<Player>();
        SetupCharacter(player, go, "$player_human", Character.Faction.Players, 25f, 1.6f);
        player.m_jumpForce = 8f;
        vis.m_isPlayer = true;
        vis.m_playerComponent = player;
        go.AddComponent<PlayerController>();
        go.AddComponent<Talker>();
        go.AddComponent<Skills>();
        AddAnimEvent(go, player);
        return go;
    }

    public static GameObject CreateDvergerPrefab()
    {
        GameObject go = NewPrefab("Dverger", 0.45f, 1.6f);
        go.GetComponent<ZNetView>().m_persistent = true;
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>();
        Humanoid humanoid = go.AddComponent<Humanoid>();
        SetupCharacter(humanoid, go, "$enemy_dvergr", Character.Faction.Dverger, 300f, 1.45f);
        humanoid.m_group = "dverger";
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_viewRange = 30f;
        ai.m_viewAngle = 90f;
        ai.m_hearRange = 20f;
        ai.m_alertRange = 20f;
        ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
        ai.m_randomMoveRange = 5f;
        ai.m_randomMoveInterval = 10f;
        ai.m_smoothMovement = true;
        ai.m_avoidFire = true;
        ai.m_avoidWater = true;
        ai.m_aggravatable = true;
        ai.m_attackPlayerObjects = false;
        ai.m_wakeupRange = 5f;
        ai.m_fleeIfLowHealth = 0.2f;
        ai.m_spawnMessage = "$dvergr_spawn";
        ai.m_alertedMessage = "$dvergr_alerted";
        ai.m_deathMessage = "$dvergr_death";
        go.AddComponent<NpcTalk>();
        AddAnimEvent(go, humanoid);
        return go;
    }

    // Inactive from the start, so no component wakes up on the template itself.
    private static GameObject NewPrefab(string name, float radius, float height)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = new Vector3(0f, height * 0.5f, 0f);
        go.AddComponent<ZNetView>();
        return go;
    }

    private static void SetupCharacter(Character c, GameObject go, string name, Character.Faction faction, float health, float eyeHeight)
    {
        c.m_name = name;
        c.m_faction = faction;
        c.m_health = health;
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, eyeHeight, 0f);
        c.m_eye = eye.transform;
    }

    private static void AddAnimEvent(GameObject go, Character character)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<CharacterAnimEvent>().m_character = character;
    }
}
