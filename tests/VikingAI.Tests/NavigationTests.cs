/*
 * Tests for the mod's navigation. Each fact builds a small world inside a disposable TestHost from
 * pieces, height areas and creatures. It then reads nav grid cells through
 * NavGraphManager.TryGetCell, asks the game's private BaseAI.FindPath or HavePath for routes, or
 * steps frames to watch the navmesh tile builder. The helpers feed one another: Wall and Npc set
 * the scene, FindPath reads m_path by reflection after the call, and CrossingX reduces that path
 * to the x where it passes a wall line. The traversal rule list is static, so the rule test
 * removes its own rules in a finally block.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Navigation;
using VikingAI.Profiles;
using Xunit;
using Object = UnityEngine.Object;
using static VikingAI.Tests.TestHost;

namespace VikingAI.Tests
{
    // Jobs 5 to 7: the nav grid, the path fallback and the navmesh tuning.
    public class NavigationTests
    {

        /// <summary>
        /// Fails the test if the grid has no cell at that grid x, grid z and layer, so callers can
        /// read fields straight off the result; layer 1 is the level stacked above the ground
        /// layer, as over the deck below.
        /// </summary>
        private static NavCell Cell(int gx, int gz, int layer = 0)
        {
            Assert.True(NavGraphManager.TryGetCell(gx, gz, layer, out NavCell cell));
            return cell;
        }

        // A stone wall piece from x0 to x1, 2 m tall, covering the cell rows round z.
        private static WearNTear Wall(float x0, float x1, float z, float thickness = 1.2f, float health = 100f)
        {
            // Centres the piece on the wall's midpoint and sizes it to the wall's length, so
            // Wall(-10, -6, -7.5) gives a 4 m long box centred at x = -8; health is written after
            // placement and replaces whatever the piece started with.
            WearNTear wall = ExampleWorld.PlacePiece<WearNTear>("stone_wall", At((x0 + x1) * 0.5f, z), new Vector3(x1 - x0, 2f, thickness));
            wall.m_health = health;
            return wall;
        }

        /// <summary>
        /// Only this instance gets the profile, not the prefab; agentType picks the game's navmesh
        /// agent, so HumanoidNoSwim gives a creature that may not cross water.
        /// </summary>
        private static MonsterAI Npc(Vector3 pos, AgentBehaviorProfile profile, Pathfinding.AgentType agentType = Pathfinding.AgentType.Humanoid)
        {
            var ai = TestHost.SpawnCreature<Humanoid>("test_npc", pos, agentType: agentType).GetComponent<MonsterAI>();
            AgentProfileRegistry.SetInstanceProfile(ai.GetComponent<Character>(), profile);
            return ai;
        }

        // The game's MoveTo asks BaseAI.FindPath for a path into m_path.
        private static readonly MethodInfo FindPathMethod = AccessTools.Method(typeof(BaseAI), "FindPath");
        /// <summary>
        /// FindPath returns whatever m_path holds at that moment, so read it before the next
        /// FindPath on the same AI.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> AiPath = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");

        private static List<Vector3> FindPath(BaseAI ai, Vector3 goal)
        {
            // Invoke boxes the bool result; a false return fails the test here, so callers only
            // ever get a found path.
            Assert.True((bool)FindPathMethod.Invoke(ai, new object[] { goal }));
            return AiPath(ai);
        }

        // Where the path crosses the line z = lineZ.
        private static float CrossingX(List<Vector3> path, float lineZ)
        {
            // Checks consecutive point pairs and returns at the first segment that reaches or
            // crosses the line.
            for (int i = 0; i + 1 < path.Count; i++)
            {
                Vector3 a = path[i], b = path[i + 1];
                // The product is zero or negative only when the two ends straddle or touch the
                // line, and equal z is skipped so the division never hits zero. Example in (x, z):
                // a = (2, 3), b = (6, 7), lineZ = 5 gives 2 + 4 · 2 / 4 = 6.
                if ((a.z - lineZ) * (b.z - lineZ) <= 0f && a.z != b.z) return a.x + (b.x - a.x) * (lineZ - a.z) / (b.z - a.z);
            }
            Assert.Fail("the path does not cross z = " + lineZ);
            // Assert.Fail throws, so this return is never reached; a float method still needs one.
            return 0f;
        }

        // ---- Job 5: nav grid ----

        [Fact]
        public void Sector_FlagsDoorwayFireWallDeckWaterAndClearance()
        {
            // Each feature sits in its own patch of the grid, so each assertion reads one effect:
            // a door, a lit and a cold fire pit, a damaged thin wall, a raised deck, a water area
            // and a floor with a beam over it.
            using var host = new TestHost();
            ExampleWorld.PlacePiece<Door>("wood_door", At(4f, 4f), new Vector3(2f, 2.5f, 0.2f));
            ExampleWorld.PlacePiece<Fireplace>("fire_pit", At(-6f, 4f), new Vector3(0.8f, 0.4f, 0.8f));
            Fireplace cold = ExampleWorld.PlacePiece<Fireplace>("fire_pit", At(-6f, -2f), new Vector3(0.8f, 0.4f, 0.8f));
            // Zero fuel makes this pit cold, so its cell must come back without the Hazard flag
            // that the fuelled pit at z = 4 adds.
            cold.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
            WearNTear wall = Wall(-10f, -6f, -7.5f, thickness: 0.6f, health: 400f);
            // 100 blunt taken off 400 health leaves the 300 StructuralHp that the wall's cell
            // reports.
            wall.Damage(new HitData { m_damage = { m_blunt = 100f } });
            ExampleWorld.PlacePiece<WearNTear>("wood_bridge_deck", At(8f, -8f, 4f), new Vector3(4f, 0.3f, 4f));
            WorldGenerator.HeightAreas.Add((new Rect(10f, 8f, 4f, 4f), 25f));
            ExampleWorld.PlacePiece<WearNTear>("wood_floor", At(12.5f, -11.5f, 1.7f), new Vector3(1f, 0.3f, 1f));
            ExampleWorld.PlacePiece<WearNTear>("wood_beam", At(12.5f, -11.5f, 3f), new Vector3(1f, 0.2f, 1f));

            Assert.Equal(NavSurfaceFlags.Walkable, Cell(0, -12).Flags);
            Assert.True(Cell(3, 3).IsDoorway);
            Assert.Equal(NavSurfaceFlags.Walkable | NavSurfaceFlags.Hazard, Cell(-7, 3).Flags);
            Assert.Equal(NavSurfaceFlags.Walkable, Cell(-7, -3).Flags);

            NavCell wallCell = Cell(-8, -8);
            Assert.True(wallCell.IsDestructible);
            Assert.Equal(300, wallCell.StructuralHp);
            // Clearance grows with distance from the wall: the row beside it reads 1 m, the next
            // row 2 m.
            Assert.Equal(1f, Cell(-8, -7).TrueClearanceRadius);
            Assert.Equal(2f, Cell(-8, -6).TrueClearanceRadius);

            // The deck gives this cell a second layer whose floor reads 4.3 m above ground, and
            // the ground layer beneath sees 4.3 m of ceiling clearance; cell (0, -12) has no deck
            // and no layer 1.
            Assert.Equal(TestHost.Ground + 4.3f, Cell(8, -8, 1).FloorY, 3);
            Assert.Equal(4.3f, Cell(8, -8).CeilingClearance, 3);
            Assert.False(NavGraphManager.TryGetCell(0, -12, 1, out _));
            // A beam 1.2 m over a 2 m platform, hit first from above, is no ceiling over the platform.
            Assert.Equal(TestHost.Ground + 2f, Cell(12, -12).FloorY, 3);
            Assert.Equal(20f, Cell(12, -12).CeilingClearance);
            Assert.False(NavGraphManager.TryGetCell(12, -12, 1, out _));

            // This cell lies inside the HeightAreas rectangle covering x 10 to 14 and z 8 to 12,
            // and is flagged as water.
            NavCell water = Cell(11, 9);
            Assert.True(water.IsWater);
            Assert.Equal(29.5f, water.FloorY);
        }

        [Fact]
        public void Sector_RebuildsAfterSetCreator_DestroyedWall_OrTwelveSeconds()
        {
            using var host = new TestHost();
            // The first read fills in the sector before any wall exists, so the later reads show
            // when that data is refreshed.
            Assert.False(Cell(0, 8).IsDestructible);

            WearNTear wall = Wall(0f, 1f, 8.5f);
            // Placing the wall alone leaves the cell as it was; the SetCreator call is what makes
            // the sector rebuild at once.
            Assert.False(Cell(0, 8).IsDestructible);
            wall.GetComponent<Piece>().SetCreator(42L);
            Assert.True(Cell(0, 8).IsDestructible);

            Object.Destroy(wall.gameObject);
            Assert.False(Cell(0, 8).IsDestructible);

            Wall(0f, 1f, 8.5f);
            // A second wall with no creator call is picked up only by the timed rebuild: still
            // absent after 11 s, present after 12.5 s.
            TestHost.Frames(1, 11f);
            Assert.False(Cell(0, 8).IsDestructible);
            TestHost.Frames(1, 1.5f);
            Assert.True(Cell(0, 8).IsDestructible);
        }

        // ---- Job 6: path fallback ----

        // A wall along z = 5 from x = -30 to 30 with a gap from x = 5 to 7.
        private static void WallWithGap()
        {
            // The only opening in the wall is from x 5 to 7, so a crossing of z = 5 between those
            // values went through the gap.
            Wall(-30f, 5f, 5f);
            Wall(7f, 30f, 5f);
        }

        [Fact]
        public void FindPath_BlockedByWall_GoesThroughTheDoor_ForADoorOpener()
        {
            using var host = new TestHost();
            WallWithGap();
            // The door fills the gap; a companion profile may open it, so its path must cross
            // there instead of failing.
            ExampleWorld.PlacePiece<Door>("wood_door", At(6f, 5f), new Vector3(2f, 2.5f, 0.2f));
            MonsterAI npc = Npc(At(0f, 0f), AgentBehaviorProfile.CreateCompanionDefault());

            List<Vector3> path = FindPath(npc, At(0f, 10f));
            Assert.InRange(CrossingX(path, 5f), 5f, 7f);
            Assert.Equal(At(0f, 10f), path[path.Count - 1]);
        }

        [Fact]
        public void SiegeBreach_VanillaCreatureCrossesTheWallWhereItIsWeakest()
        {
            using var host = new TestHost();
            // No gap here: the left half has 1000 health and the right half 50. The greyling
            // starts on the strong side at x = -3, yet its crossing must fall in the weak half
            // from 0 to 30.
            Wall(-30f, 0f, 5f, health: 1000f);
            Wall(0f, 30f, 5f, health: 50f);
            var greyling = TestHost.SpawnCreature<Humanoid>("Greyling", At(-3f, 0f)).GetComponent<MonsterAI>();

            List<Vector3> path = FindPath(greyling, At(-3f, 10f));
            Assert.InRange(CrossingX(path, 5f), 0f, 30f);
            Assert.Equal(At(-3f, 10f), path[path.Count - 1]);
        }

        [Fact]
        public void NonSwimmer_NeverPathsOverWater()
        {
            using var host = new TestHost();
            WorldGenerator.GroundHeight = 30f;
            WallWithGap();
            // Rect(5, 2, 2, 6) covers x 5 to 7 and z 2 to 8, which puts the gap at z = 5 under
            // water (area at 25, ground at 30); the swimmer finds a path and the HumanoidNoSwim
            // agent does not.
            WorldGenerator.HeightAreas.Add((new Rect(5f, 2f, 2f, 6f), 25f));
            MonsterAI swimmer = Npc(At(0f, 0f), AgentBehaviorProfile.CreateCompanionDefault());
            MonsterAI walker = Npc(At(0f, 0f), AgentBehaviorProfile.CreateCompanionDefault(), Pathfinding.AgentType.HumanoidNoSwim);

            Assert.True(swimmer.HavePath(At(0f, 10f)));
            Assert.False(walker.HavePath(At(0f, 10f)));
        }

        [Fact]
        public void FarGoal_OrPlainProfile_LeavesTheGamesResult()
        {
            using var host = new TestHost();
            WallWithGap();
            ExampleWorld.PlacePiece<Door>("wood_door", At(6f, 5f), new Vector3(2f, 2.5f, 0.2f));
            MonsterAI npc = Npc(At(6f, 0f), AgentBehaviorProfile.CreateCompanionDefault());
            var greyling = TestHost.SpawnCreature<Humanoid>("Greyling", At(6f, 0f)).GetComponent<MonsterAI>();
            // With breaching off the greyling gets no grid route and keeps the game's own result,
            // false here; the companion succeeds at 90 m but not at 100 m, so the grid's goal
            // range lies between those.
            ModConfig.VanillaEnemiesBreachWeakWalls.Value = false;

            Assert.True(npc.HavePath(At(6f, 90f)));
            Assert.False(npc.HavePath(At(6f, 100f)));
            Assert.False(greyling.HavePath(At(6f, 10f)));
        }

        private sealed class VaultRule : INavTraversalRule
        {
            /// <summary>
            /// Accepts or refuses every edge at cost multiplier 1, whatever the cells; both
            /// instances share one Id, so the second registration replaces the first.
            /// </summary>
            private readonly bool _accept;
            public VaultRule(bool accept) => _accept = accept;
            public string Id => "Tests.Vault";
            public bool TryEvaluateEdge(Character agent, AgentBehaviorProfile profile, in NavCell from, in NavCell to, float horizontalDistance, out float costMultiplier)
            {
                costMultiplier = 1f;
                return _accept;
            }
        }

        [Fact]
        public void RegisterTraversalRule_NewIdUsesTheGridForAll_SameIdReplaces()
        {
            using var host = new TestHost();
            Wall(-30f, 30f, 5f);
            var greyling = TestHost.SpawnCreature<Humanoid>("Greyling", At(0f, 0f)).GetComponent<MonsterAI>();
            ModConfig.VanillaEnemiesBreachWeakWalls.Value = false;
            // NavGraphManager keeps its rules in a static list that outlives the host, so the
            // finally block removes the test rules before later tests run.
            var rules = AccessTools.StaticFieldRefAccess<List<INavTraversalRule>>(AccessTools.Field(typeof(NavGraphManager), "_rules"));
            try
            {
                NavGraphManager.RegisterTraversalRule(new VaultRule(true));
                // The unbroken wall leaves no route, yet an accepting rule lets even a vanilla
                // greyling path across it.
                Assert.True(greyling.HavePath(At(0f, 10f)));
                NavGraphManager.RegisterTraversalRule(new VaultRule(false));
                Assert.False(greyling.HavePath(At(0f, 10f)));
            }
            finally
            {
                rules().RemoveAll(r => r is VaultRule);
            }
        }

        // ---- Job 7: navmesh tuning ----

        [Fact]
        public void UpdatePathfinding_BuildsExtraTiles_AndSeamsTakeTheConfiguredCost()
        {
            using var host = new TestHost();
            Pathfinding pf = Pathfinding.instance;
            // At startup the navmesh link cost already equals the configured seam modifier.
            Assert.Equal(ModConfig.TileSeamCostModifier.Value, pf.m_linkCost);

            // Five tiles 64 m apart along x, each queued as a separate build.
            for (int i = 0; i < 5; i++) pf.QueueTile(new Vector3(i * 64f, 0f, 0f));
            ModConfig.TileSeamCostModifier.Value = 4f;
            TestHost.Frames(1);
            // One frame builds only as many tiles as MaxAsyncTileBuildsPerTick allows, and a seam
            // cost changed before the frame takes effect in that frame.
            Assert.Equal(ModConfig.MaxAsyncTileBuildsPerTick.Value, pf.BuiltTileCount);
            Assert.Equal(4f, pf.m_linkCost);

            pf.SetBuildPending(true);
            TestHost.Frames(1);
            // With a build pending, the next frame brings the total only to 3.
            Assert.Equal(3, pf.BuiltTileCount);

            pf.SetBuildPending(false);
            ModConfig.EnableTileSeamCostFix.Value = false;
            TestHost.Frames(1);
            Assert.Equal(5, pf.BuiltTileCount);
            // With the pending flag cleared, the rest of the five are built; with the seam fix
            // off, the link cost reads 10 instead of the modifier.
            Assert.Equal(10f, pf.m_linkCost);
        }
    }
}
