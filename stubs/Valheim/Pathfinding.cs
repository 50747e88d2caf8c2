// Stand-in for the game's Pathfinding: nav tiles built from a queue, and straight-line paths that fail at a blocking collider.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, Wolf, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen,
    }

    private const float c_tileSize = 64f;

    public static Pathfinding instance;

    public LayerMask m_layers;
    public float m_linkCost = 10f;

    private NavMeshPath m_path = new NavMeshPath();
    private AsyncOperation m_buildOperation;
    private readonly Queue<Vector2Int> m_queuedTiles = new Queue<Vector2Int>();
    private readonly HashSet<Vector2Int> m_tiles = new HashSet<Vector2Int>();
    private readonly Dictionary<(Vector2Int, Vector2Int), float> m_links = new Dictionary<(Vector2Int, Vector2Int), float>();

    // Stand-in only: how many tile builds have run.
    public int BuiltTileCount { get; private set; }

    static Pathfinding() { StandInEngine.WorldReset += () => instance = null; }

    private void Awake()
    {
        instance = this;
        m_layers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void Update() => UpdatePathfinding();

    // Stand-in only: queues the tile holding a world point for a build (the game queues tiles round agents).
    public void QueueTile(Vector3 point) => m_queuedTiles.Enqueue(GetTile(point));

    // Stand-in only: holds the next builds back, as an unfinished asynchronous build does, until set false.
    public void SetBuildPending(bool pending)
    {
        m_buildOperation ??= new AsyncOperation();
        m_buildOperation.isDone = !pending;
    }

    private static Vector2Int GetTile(Vector3 point) =>
        new Vector2Int(Mathf.FloorToInt(point.x / c_tileSize), Mathf.FloorToInt(point.z / c_tileSize));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePathfinding()
    {
        if (m_buildOperation != null && !m_buildOperation.isDone) return;
        Buildtiles();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Buildtiles()
    {
        if (m_queuedTiles.Count == 0) return;
        Vector2Int tile = m_queuedTiles.Dequeue();
        m_buildOperation = new AsyncOperation { isDone = true };
        m_tiles.Add(tile);
        BuiltTileCount++;
        foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            var neighbour = new Vector2Int(tile.x + dx, tile.y + dy);
            if (m_tiles.Contains(neighbour)) ConnectAlongEdge(tile, neighbour);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConnectAlongEdge(Vector2Int tile, Vector2Int neighbour)
    {
        m_links[(tile, neighbour)] = m_linkCost;
        m_links[(neighbour, tile)] = m_linkCost;
    }

    // A straight path at waist height; a collider on the path layers cuts it short, and the path then fails as partial.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType)
    {
        path.Clear();
        Vector3 a = from + Vector3.up, b = to + Vector3.up;
        Vector3 delta = b - a;
        float dist = delta.magnitude;
        if (dist > 0.01f && Physics.Raycast(a, delta / dist, out RaycastHit hit, dist, m_layers.value))
        {
            Vector3 stop = from + (to - from) * Mathf.Max(0f, (hit.distance - 0.5f) / dist);
            m_path.corners = new[] { from, stop };
            m_path.status = NavMeshPathStatus.PathPartial;
            return false;
        }
        m_path.corners = new[] { from, to };
        m_path.status = NavMeshPathStatus.PathComplete;
        path.Add(from);
        path.Add(to);
        return true;
    }
}
