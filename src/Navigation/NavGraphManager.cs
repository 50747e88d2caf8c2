/*
 * Maps world positions onto a lazily built grid of 32 by 32 meter sectors and decides whether a
 * path request goes through this grid or back to the vanilla pathfinder. Coordinate helpers turn
 * world positions into global cell indices, and global cells into a sector plus a local cell.
 * Every cell lookup goes through GetOrBuildSector, which creates the sector, rebuilds it when
 * dirty or stale, and returns it. TrySolvePath takes its behavior profile from
 * CurrentPathingCharacter, which must be set before the call to get that character's profile, then
 * hands the traversal rules and the agent's size to the A* solver. InvalidatePosition only flags a
 * sector, and the rebuild happens on its next lookup.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;
using VikingAI.Locomotion;
using VikingAI.Profiles;
using VikingAI.Telemetry;

namespace VikingAI.Navigation
{
    /// <summary>
    /// High-resolution 3D traversal environment sampler.
    /// Maintains a global dictionary of NavSectors indexed by sector coordinates, built on demand.
    /// </summary>
    public static class NavGraphManager
    {
        /// <summary>The Character currently requesting a path through TrySolvePath.</summary>
        public static Character? CurrentPathingCharacter { get; set; }

        /// <summary>
        /// Private, and this class never removes entries, so the cache grows with every sector that
        /// is looked up.
        /// </summary>
        private static readonly Dictionary<Vector2Int, NavSector> _sectors = new(64);
        /// <summary>
        /// Five built-in rules. TrySolvePath treats a count above five as a sign that extra rules
        /// were registered.
        /// </summary>
        private static readonly List<INavTraversalRule> _rules = new()
        {
            new GroundWalkRule(),
            new WaterSwimRule(),
            new DoorTraversalRule(),
            new LedgeJumpRule(),
            new SiegeBreachRule(),
        };

        public static void RegisterTraversalRule(INavTraversalRule rule)
        {
            if (rule == null) return;
            // Removing by Id first means a rule with an existing Id replaces the old one instead
            // of being added twice. For example, re-registering a door rule keeps the count at
            // five, while a new Id raises it to six and makes every TrySolvePath call use the
            // graph.
            _rules.RemoveAll(r => r.Id == rule.Id);
            _rules.Add(rule);
        }

        public static void InvalidatePosition(Vector3 worldPos)
        {
            // A sector that was never built is left alone, because its first lookup builds it
            // fresh anyway.
            Vector2Int coord = WorldToSectorCoord(worldPos);
            if (_sectors.TryGetValue(coord, out NavSector? sector))
            {
                sector.IsDirty = true;
            }
        }

        /// <summary>
        /// Synchronous A* path query handling multi-layer stairs, drops, and clearance pinches.
        /// </summary>
        public static bool TrySolvePath(Vector3 from, Vector3 to, Pathfinding.AgentType agentType, List<Vector3> outPath)
        {
            // Returning false tells the caller to use vanilla pathfinding.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableHierarchicalNavGraph.Value) return false;

            // Derive profile from globally cached Character, or apply a standard generic profile
            Character? actor = CurrentPathingCharacter;
            // Without a current character, a fallback profile with no doors, jumps or drops is
            // used, so only the siege-breach setting or extra rules can still require the graph.
            AgentBehaviorProfile profile = actor != null
                ? AgentProfileRegistry.GetProfile(actor)
                : new AgentBehaviorProfile
                {
                    CanOpenDoors = false,
                    MaxJumpUpHeight = 0f,
                    MaxDropDownHeight = 0f,
                    AllowSiegeBreachPathing = ModConfig.VanillaEnemiesBreachWeakWalls.Value,
                };

            // Quick heuristic verification to save overhead: if agent cannot use special traversals,
            // and no extra traversal rules are registered, fall back immediately to vanilla pathfinding.
            bool needsGraph = profile.CanOpenDoors || profile.MaxJumpUpHeight > 0.01f || profile.MaxDropDownHeight > 0.01f || profile.AllowSiegeBreachPathing || _rules.Count > 5;
            if (!needsGraph) return false;

            // Radius and height come from the vanilla agent type and feed the solver's clearance
            // checks.
            GetAgentDimensions(agentType, out float radius, out float height);

            // The search is capped at 512 iterations, and outPath is passed straight through to
            // the solver.
            return ClearanceAStarSolver.TryFindPath(
                from, to, actor!, profile, radius, height, _rules, outPath, maxIterations: 512);
        }

        /// <summary>
        /// Retrieves or builds a sector serially on demand.
        /// </summary>
        public static NavSector GetOrBuildSector(Vector2Int sectorCoord)
        {
            float now = Time.time;
            // A new sector starts with IsDirty set, so the check below always builds it on first
            // access.
            if (!_sectors.TryGetValue(sectorCoord, out NavSector? sector))
            {
                sector = new NavSector(sectorCoord);
                _sectors[sectorCoord] = sector;
            }

            // Access time is recorded on every lookup, whether or not a rebuild follows.
            sector.LastAccessTime = now;

            // Rebuild cells if dirty or stale
            if (sector.IsDirty || (now - sector.LastBuildTime) > 12f)
            {
                // The rebuild runs inline during the lookup. For example, a sector built at time
                // 100 and looked up at 112.5 is rebuilt, because 12.5 exceeds the 12 second limit.
                NavSectorBuilder.BuildSector(sector);
            }

            return sector;
        }

        /// <summary>
        /// Retrieves cell data for absolute global grid coordinates.
        /// </summary>
        public static bool TryGetCell(int globalX, int globalZ, int layer, out NavCell cell)
        {
            // Every cell query goes through GetOrBuildSector, so reading one cell can trigger a
            // full sector build.
            GlobalCellToSectorAndLocal(globalX, globalZ, out Vector2Int secCoord, out int lx, out int lz);
            NavSector sector = GetOrBuildSector(secCoord);
            int idx = NavSector.GetIndex(lx, lz);

            // Any layer value other than 1 reads the ground layer, so that branch always returns
            // true.
            if (layer == 1)
            {
                // Layer 1 exists only where the builder found an overhead surface. A missing one
                // yields a default cell and false.
                if (!sector.HasLayer1[idx])
                {
                    cell = default;
                    return false;
                }
                cell = sector.Layer1[idx];
            }
            else
            {
                cell = sector.Layer0[idx];
            }
            return true;
        }

        /// <summary>
        /// Resolves the best layer height for a given grid coordinate and current Y matching layer.
        /// </summary>
        public static int ResolveBestLayer(int globalX, int globalZ, float worldY)
        {
            GlobalCellToSectorAndLocal(globalX, globalZ, out Vector2Int secCoord, out int lx, out int lz);
            NavSector sector = GetOrBuildSector(secCoord);
            int idx = NavSector.GetIndex(lx, lz);

            // Picks whichever floor is nearer to worldY, and ties or cells without an upper layer
            // stay on 0. For example, floors at 30 and 34 with worldY 33 differ by 3 and 1, so
            // layer 1 is chosen.
            if (sector.HasLayer1[idx])
            {
                float diff0 = Mathf.Abs(sector.Layer0[idx].FloorY - worldY);
                float diff1 = Mathf.Abs(sector.Layer1[idx].FloorY - worldY);
                if (diff1 < diff0) return 1;
            }
            return 0;
        }

        // Coordinate Lookups
        public static void WorldToGlobalCell(Vector3 worldPos, out int gx, out int gz)
        {
            // With CellSize 1 this is the floor of each coordinate, so x = -0.3 falls in cell -1,
            // not 0.
            gx = Mathf.FloorToInt(worldPos.x / NavSector.CellSize);
            gz = Mathf.FloorToInt(worldPos.z / NavSector.CellSize);
        }

        /// <summary>
        /// Returns the cell center at the chosen layer's floor height, building the sector first if
        /// needed.
        /// </summary>
        public static Vector3 GlobalCellToWorld(int gx, int gz, int layer)
        {
            GlobalCellToSectorAndLocal(gx, gz, out Vector2Int secCoord, out int lx, out int lz);
            NavSector sector = GetOrBuildSector(secCoord);
            return sector.GetCellWorldPosition(lx, lz, layer);
        }

        public static Vector2Int WorldToSectorCoord(Vector3 worldPos)
        {
            // Shifting by 16 m centers sector 0 on the origin, matching NavSector's origin at
            // (coord - 0.5) × 32. For example, x = 15.9 maps to sector 0 and x = 16 maps to sector
            // 1.
            int secX = Mathf.FloorToInt((worldPos.x + 16f) / 32f);
            int secZ = Mathf.FloorToInt((worldPos.z + 16f) / 32f);
            return new Vector2Int(secX, secZ);
        }

        private static void GlobalCellToSectorAndLocal(int gx, int gz, out Vector2Int secCoord, out int lx, out int lz)
        {
            // The 16-cell shift matches the 16 m shift in WorldToSectorCoord while CellSize is 1,
            // so cell -16 is local 0 of sector 0. For example, gx = -17 gives offsetX = -1, which is
            // sector -1, local 31.
            int offsetX = gx + 16;
            int offsetZ = gz + 16;
            int secX = FloorDiv(offsetX, NavSector.Resolution);
            int secZ = FloorDiv(offsetZ, NavSector.Resolution);
            secCoord = new Vector2Int(secX, secZ);
            lx = offsetX - (secX * NavSector.Resolution);
            lz = offsetZ - (secZ * NavSector.Resolution);
        }

        private static int FloorDiv(int a, int b)
        {
            // C# integer division truncates toward zero, so negative values are shifted to round
            // down. For example, -1 / 32 gives -1 instead of 0, and -32 still gives exactly -1.
            // This assumes b is positive.
            if (a < 0) return (a - b + 1) / b;
            return a / b;
        }

        public static void GetAgentDimensions(Pathfinding.AgentType agentType, out float radius, out float height)
        {
            // Sizes are fixed per vanilla agent type. Unlisted types get a 0.4 m radius and a 1.8
            // m height.
            switch (agentType)
            {
                case Pathfinding.AgentType.TrollSize:
                    radius = 1.0f;
                    height = 7.0f;
                    break;
                case Pathfinding.AgentType.Abomination:
                    radius = 1.5f;
                    height = 5.0f;
                    break;
                case Pathfinding.AgentType.SeekerQueen:
                    radius = 1.5f;
                    height = 7.0f;
                    break;
                case Pathfinding.AgentType.HugeSize:
                    radius = 2.0f;
                    height = 10.0f;
                    break;
                case Pathfinding.AgentType.HorseSize:
                case Pathfinding.AgentType.GoblinBruteSize:
                    radius = 0.8f;
                    height = 3.2f;
                    break;
                case Pathfinding.AgentType.Wolf:
                case Pathfinding.AgentType.HumanoidBigNoSwim:
                    radius = 0.5f;
                    height = 2.5f;
                    break;
                default:
                    radius = 0.4f;
                    height = 1.8f;
                    break;
            }
        }

        public static void DrawDebugTelemetry()
        {
            // Draws only while the Grid debug mode is active and a local player exists.
            if (!VikingAI.Telemetry.NavDebugOverlay.IsModeActive(VikingAI.Telemetry.DebugDrawMode.Grid)) return;
            Player? player = Player.m_localPlayer;
            if (player == null) return;

            WorldToGlobalCell(player.transform.position, out int pgx, out int pgz);
            // Covers a 21 by 21 square of ground-layer cells centered on the player's cell, and
            // each lookup may build sectors.
            for (int dz = -10; dz <= 10; dz++)
            {
                for (int dx = -10; dx <= 10; dx++)
                {
                    if (TryGetCell(pgx + dx, pgz + dz, 0, out NavCell cell))
                    {
                        Vector3 pos = GlobalCellToWorld(pgx + dx, pgz + dz, 0);
                        Color c = Color.green;
                        // Colors go by priority: doorway, then destructible, then fire hazard,
                        // then water, otherwise green.
                        if (cell.IsDoorway) c = Color.cyan;
                        else if (cell.IsDestructible) c = Color.red;
                        else if ((cell.Flags & NavSurfaceFlags.Hazard) != 0) c = new Color(1.0f, 0.5f, 0.0f);
                        else if (cell.IsWater) c = Color.blue;

                        // Line height is a quarter of the clearance radius, capped at 1.2 m. A
                        // radius of 8 gives 2, which is capped to 1.2, and a radius of 2 gives
                        // 0.5.
                        VikingAI.Telemetry.NavDebugOverlay.AddLine(pos, pos + Vector3.up * Mathf.Min(1.2f, cell.TrueClearanceRadius * 0.25f), c);
                    }
                }
            }
        }
    }
}
