/*
 * Holds the grid of navigation sectors and the entry point to the custom A* search. Sectors are
 * built lazily by GetOrBuildSector and rebuilt when InvalidatePosition marks them dirty or when
 * they are older than 12 seconds. Every cell lookup goes through GetOrBuildSector, so reading a
 * cell can trigger a build. TrySolvePath takes the agent from CurrentPathingCharacter, which the
 * caller sets beforehand, and hands the agent's size, profile and traversal rules to
 * ClearanceAStarSolver. Cell and sector coordinates are offset by half a sector, so sector 0 is
 * centred on the world origin.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Core;
using VikingAI.Configuration;
using VikingAI.Profiles;
using VikingAI.Telemetry;

namespace VikingAI.Navigation
{
    public static class NavGraphManager
    {
        private static readonly Dictionary<Vector2Int, NavSector> _sectors = new Dictionary<Vector2Int, NavSector>(64);
        /// <summary>
        /// Starts with five rules. TrySolvePath also reads the count, and more than five enables
        /// the custom solver on its own.
        /// </summary>
        private static readonly List<INavTraversalRule> _rules = new List<INavTraversalRule>
        {
            new GroundWalkRule(),
            new WaterSwimRule(),
            new DoorTraversalRule(),
            new LedgeJumpRule(),
            new SiegeBreachRule()
        };

        /// <summary>
        /// The agent whose path is being solved. When it is null, TrySolvePath builds a default
        /// profile from the vanilla-enemy settings.
        /// </summary>
        public static Character CurrentPathingCharacter { get; set; }

        /// <summary>
        /// Registers a traversal rule, replacing any existing rule with the same id.
        /// </summary>
        public static void RegisterTraversalRule(INavTraversalRule rule)
        {
            if (rule == null) return;
            _rules.RemoveAll(r => r.Id == rule.Id);
            _rules.Add(rule);
        }

        /// <summary>
        /// Flags the sector containing the given world coordinates as dirty.
        /// </summary>
        public static void InvalidatePosition(Vector3 worldPos)
        {
            // Only a sector that already exists is marked; a missing one is built fresh on its
            // first access anyway.
            var secCoord = WorldToSectorCoord(worldPos);
            if (_sectors.TryGetValue(secCoord, out var sector))
            {
                sector.IsDirty = true;
            }
        }

        /// <summary>
        /// Executes custom spatial traversal A* solver.
        /// </summary>
        public static bool TrySolvePath(Vector3 from, Vector3 to, Pathfinding.AgentType agentType, List<Vector3> outPath)
        {
            // This return, like the one below, leaves outPath untouched.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableUnifiedNavGraph.Value)
            {
                return false;
            }

            Character agent = CurrentPathingCharacter;
            AgentBehaviorProfile profile = agent != null
                ? AgentProfileRegistry.GetProfile(agent)
                : new AgentBehaviorProfile
                {
                    CanOpenDoors = false,
                    MaxJumpUpHeight = ModConfig.VanillaEnemiesJumpLedges.Value ? 1.4f : 0f,
                    MaxDropDownHeight = ModConfig.VanillaEnemiesJumpLedges.Value ? 2.5f : 0f,
                    AllowSiegeBreachPathing = ModConfig.VanillaEnemiesBreachWeakWalls.Value
                };

            // When the profile allows no doors, jumps, drops or breaches and no extra rule has
            // been registered, the custom solver is skipped.
            bool hasAdvancedEnabled = profile.CanOpenDoors ||
                                      profile.MaxJumpUpHeight > 0.01f ||
                                      profile.MaxDropDownHeight > 0.01f ||
                                      profile.AllowSiegeBreachPathing ||
                                      _rules.Count > 5;

            if (!hasAdvancedEnabled)
            {
                return false;
            }

            // The first output, a radius, is passed on as the width argument.
            GetAgentDimensions(agentType, out float width, out float height);

            return ClearanceAStarSolver.TryFindPath(
                from,
                to,
                agent,
                profile,
                width,
                height,
                _rules,
                outPath,
                512
            );
        }

        /// <summary>
        /// Retrieves or builds a 32x32 navigation sector on demand.
        /// </summary>
        public static NavSector GetOrBuildSector(Vector2Int sectorCoord)
        {
            // The access time is stamped on every call. A new sector starts dirty, so its first
            // access always builds it.
            float now = Time.time;
            if (!_sectors.TryGetValue(sectorCoord, out var sector))
            {
                sector = new NavSector(sectorCoord);
                _sectors[sectorCoord] = sector;
            }

            sector.LastAccessTime = now;

            if (sector.IsDirty || now - sector.LastBuildTime > 12f)
            {
                NavSectorBuilder.BuildSector(sector);
            }

            return sector;
        }

        /// <summary>
        /// Gets the NavCell at the given global cell coordinates by mapping them to a sector and local index.
        /// </summary>
        public static bool TryGetCell(int globalX, int globalZ, int layer, out NavCell cell)
        {
            GlobalCellToSectorAndLocal(globalX, globalZ, out Vector2Int secCoord, out int lx, out int lz);
            NavSector sector = GetOrBuildSector(secCoord);
            int dataIdx = NavSector.GetIndex(lx, lz);

            // Layer 1 exists only where the builder found an upper surface, so this branch can
            // fail. Layer 0 is always returned, and any layer value other than 1 reads layer 0.
            if (layer == 1)
            {
                if (!sector.HasLayer1[dataIdx])
                {
                    cell = default;
                    return false;
                }
                cell = sector.Layer1[dataIdx];
                return true;
            }

            cell = sector.Layer0[dataIdx];
            return true;
        }

        /// <summary>
        /// Chooses the upper layer only when it exists and its floor is strictly closer to worldY.
        /// With floors at 10 and 14, worldY 12.5 gives layer 1, while worldY 12 ties and gives
        /// layer 0.
        /// </summary>
        public static int ResolveBestLayer(int globalX, int globalZ, float worldY)
        {
            GlobalCellToSectorAndLocal(globalX, globalZ, out Vector2Int secCoord, out int lx, out int lz);
            NavSector sector = GetOrBuildSector(secCoord);
            int dataIdx = NavSector.GetIndex(lx, lz);

            if (sector.HasLayer1[dataIdx])
            {
                float dist0 = Mathf.Abs(sector.Layer0[dataIdx].FloorY - worldY);
                float dist1 = Mathf.Abs(sector.Layer1[dataIdx].FloorY - worldY);
                if (dist1 < dist0) return 1;
            }

            return 0;
        }

        public static void WorldToGlobalCell(Vector3 worldPos, out int gx, out int gz)
        {
            // With 1 m cells, x = -0.3 falls in cell -1 because FloorToInt rounds down.
            gx = Mathf.FloorToInt(worldPos.x / NavSector.CellSize);
            gz = Mathf.FloorToInt(worldPos.z / NavSector.CellSize);
        }

        public static Vector3 GlobalCellToWorld(int gx, int gz, int layer)
        {
            GlobalCellToSectorAndLocal(gx, gz, out Vector2Int secCoord, out int lx, out int lz);
            var sector = GetOrBuildSector(secCoord);
            return sector.GetCellWorldPosition(lx, lz, layer);
        }

        public static Vector2Int WorldToSectorCoord(Vector3 worldPos)
        {
            // A sector spans 32 m. The half-sector offset makes sector 0 cover -16 m up to 16 m,
            // matching NavSector.OriginWorld.
            float sectorSize = NavSector.Resolution * NavSector.CellSize;
            int secX = Mathf.FloorToInt((worldPos.x + sectorSize * 0.5f) / sectorSize);
            int secZ = Mathf.FloorToInt((worldPos.z + sectorSize * 0.5f) / sectorSize);
            return new Vector2Int(secX, secZ);
        }

        /// <summary>
        /// Applies the same half-sector offset in cell units. gx -17 becomes offset -1, sector -1,
        /// local 31, while gx -16 becomes sector 0, local 0.
        /// </summary>
        private static void GlobalCellToSectorAndLocal(int gx, int gz, out Vector2Int secCoord, out int lx, out int lz)
        {
            const int half = NavSector.Resolution / 2;
            int offsetX = gx + half;
            int offsetZ = gz + half;

            int secX = FloorDiv(offsetX, NavSector.Resolution);
            int secZ = FloorDiv(offsetZ, NavSector.Resolution);

            secCoord = new Vector2Int(secX, secZ);
            lx = offsetX - secX * NavSector.Resolution;
            lz = offsetZ - secZ * NavSector.Resolution;
        }

        /// <summary>
        /// Floor division for positive b. C# division truncates toward zero, so negative values are
        /// shifted first: -1 gives (-1 - 32 + 1) / 32 = -1 rather than 0.
        /// </summary>
        private static int FloorDiv(int a, int b)
        {
            if (a < 0)
            {
                return (a - b + 1) / b;
            }
            return a / b;
        }

        /// <summary>
        /// Agent types not listed fall back to a 0.4 m radius and 1.8 m height.
        /// </summary>
        public static void GetAgentDimensions(Pathfinding.AgentType agentType, out float radius, out float height)
        {
            switch (agentType)
            {
                case Pathfinding.AgentType.TrollSize:
                    radius = 1.0f; height = 7.0f;
                    break;
                case Pathfinding.AgentType.Abomination:
                    radius = 1.5f; height = 5.0f;
                    break;
                case Pathfinding.AgentType.SeekerQueen:
                    radius = 1.5f; height = 7.0f;
                    break;
                case Pathfinding.AgentType.HugeSize:
                    radius = 2.0f; height = 10.0f;
                    break;
                case Pathfinding.AgentType.HorseSize:
                case Pathfinding.AgentType.GoblinBruteSize:
                    radius = 0.8f; height = 3.2f;
                    break;
                case Pathfinding.AgentType.HumanoidBig:
                case Pathfinding.AgentType.HumanoidBigNoSwim:
                    radius = 0.5f; height = 2.5f;
                    break;
                default:
                    radius = 0.4f; height = 1.8f;
                    break;
            }
        }

        /// <summary>
        /// Draws a 21 by 21 block of layer 0 cells around the local player as vertical lines a
        /// quarter of the clearance radius long, capped at 1.2 m. Colour follows the first matching
        /// flag in the order doorway, destructible, hazard, water, and is otherwise green. Each
        /// lookup can build sectors.
        /// </summary>
        public static void DrawDebugTelemetry()
        {
            if (!NavDebugOverlay.IsModeActive(DebugDrawMode.Grid)) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            WorldToGlobalCell(player.transform.position, out int gx, out int gz);
            int radius = 10;
            for (int dz = -radius; dz <= radius; dz++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    if (TryGetCell(gx + dx, gz + dz, 0, out var cell))
                    {
                        Vector3 worldPos = GlobalCellToWorld(gx + dx, gz + dz, 0);
                        Color col = Color.green;
                        if (cell.IsDoorway) col = Color.cyan;
                        else if (cell.IsDestructible) col = Color.red;
                        else if ((cell.Flags & NavSurfaceFlags.Hazard) != 0) col = new Color(1.0f, 0.5f, 0);
                        else if (cell.IsWater) col = Color.blue;

                        NavDebugOverlay.AddLine(
                            worldPos,
                            worldPos + Vector3.up * Mathf.Min(1.2f, cell.TrueClearanceRadius * 0.25f),
                            col
                        );
                    }
                }
            }
        }
    }
}
