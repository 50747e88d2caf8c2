/*
 * These tests check that villagers with roles find work among placed pieces, walk to it, spend
 * time working, and only then see the piece served and their claim released. They also check that
 * rest comes only in the afternoon or at night on a free chair, that one target is held by one
 * villager at a time, and that alert, combat or following block new work. Each test builds its own
 * TestHost, places pieces through ExampleWorld and villagers through NpcWorld, then steps frames
 * and reads the results from ZDO values, piece state and AffordanceRegistry reservations.
 */
using System.Linq;
using UnityEngine;
using VikingAI.NPC.Affordances;
using VikingAI.Profiles;
using VikingAI.Tactics;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace VikingAI.Tests
{
    // Job 28: villagers with roles find work among the world's pieces, walk there, work, and complete it.
    public class AffordanceWorkTests
    {
        /// <summary>
        /// Ground height from TestHost; every placed piece and villager uses it as y, so all of
        /// them start on the ground.
        /// </summary>
        private static readonly float G = TestHost.Ground;

        /// <summary>
        /// A villager counts as working only while BrainPipeline's active module for its MonsterAI
        /// has this id; with no active module the null-conditional gives null, which reads as not
        /// working.
        /// </summary>
        private static bool Working(Character npc) =>
            BrainPipeline.GetActiveModule(npc.GetComponent<MonsterAI>())?.Id == "VikingAI.SmartAffordanceWork";

        private static ZNetView View(Component c) => c.GetComponent<ZNetView>();

        /// <summary>
        /// Places a 2×2×0.2 wall and deals 50 blunt damage to it, so there is a repair job; the
        /// tests take a health percentage of 1 as the sign that a builder finished it.
        /// </summary>
        private static WearNTear DamagedWall(Vector3 pos)
        {
            var wall = ExampleWorld.PlacePiece<WearNTear>("wood_wall", pos, new Vector3(2f, 2f, 0.2f));
            wall.Damage(new HitData { m_damage = { m_blunt = 50f } });
            return wall;
        }

        [Fact]
        public void Villagers_WalkToTheirWork_WorkForItsTime_CompleteThroughTheProvider_AndRelease()
        {
            using var host = new TestHost();
            GameObject wood = NpcWorld.Item("Wood", ItemType.Material, 50);
            GameObject ore = NpcWorld.Item("CopperOre", ItemType.Material, 50);
            GameObject copper = NpcWorld.Item("Copper", ItemType.Material, 50);

            // A smelter that has made one bar and burnt its fuel, with ore still queued.
            Smelter smelter = ExampleWorld.PlacePiece<Smelter>("smelter", new Vector3(30f, G, 30f), new Vector3(1.5f, 2f, 1.5f));
            // The smelter burns wood, turns copper ore into copper, and at 1 s per product can
            // make a bar within the 60 frames below.
            smelter.m_fuelItem = wood.GetComponent<ItemDrop>();
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = copper.GetComponent<ItemDrop>() });
            smelter.m_secPerProduct = 1f;
            // Two ores and one fuel: burning the one fuel smelts one ore, which leaves fuel 0, one
            // ore queued and one bar waiting, as the check below expects.
            View(smelter).InvokeRPC("RPC_AddOre", "CopperOre");
            View(smelter).InvokeRPC("RPC_AddOre", "CopperOre");
            View(smelter).InvokeRPC("RPC_AddFuel");
            TestHost.Frames(60);
            // From here on the remaining ore is not smelted in the test's time, so any later
            // change to fuel or the waiting bar comes from the tender.
            smelter.m_secPerProduct = 1000f;
            ZDO smelterZdo = View(smelter).GetZDO();
            Assert.Equal((0f, 1, 1), (smelterZdo.GetFloat(ZDOVars.s_fuel), smelterZdo.GetInt(ZDOVars.s_queued), smelterZdo.GetInt(ZDOVars.s_spawnAmount)));

            // Each target sits at a corner 30 m out on both axes, and each villager starts 8 m
            // nearer on both axes to its own: the tender at the smelter, the hauler at the fire,
            // the builder at the wall and the farmer at the bush.
            Fireplace fire = ExampleWorld.PlacePiece<Fireplace>("fire_pit", new Vector3(-30f, G, 30f), new Vector3(1f, 0.4f, 1f));
            fire.m_fuelItem = wood.GetComponent<ItemDrop>();
            WearNTear wall = DamagedWall(new Vector3(30f, G, -30f));
            var berries = new GameObject("RaspberryBush");
            berries.transform.position = new Vector3(-30f, G, -30f);
            berries.AddComponent<ZNetView>();
            Pickable bush = berries.AddComponent<Pickable>();

            // The tender gets 5 wood; the later count of 4 shows that one wood went into the
            // smelter.
            Humanoid tender = NpcWorld.Villager(new Vector3(22f, G, 22f), NpcRoleFlags.SmelterTender, "VAI_Tender");
            NpcWorld.Give(tender, wood, 5);
            Humanoid hauler = NpcWorld.Villager(new Vector3(-22f, G, 22f), NpcRoleFlags.Hauler, "VAI_Hauler");
            NpcWorld.Give(hauler, wood, 5);
            NpcWorld.Villager(new Vector3(22f, G, -22f), NpcRoleFlags.Builder, "VAI_Builder");
            NpcWorld.Villager(new Vector3(-22f, G, -22f), NpcRoleFlags.Farmer, "VAI_Farmer");

            // The tender: reserved on the walk, arrives, works 2.5 s there, and only then is the smelter served.
            float arrived = -1f, done = -1f;
            // This runs at most 1500 frames and stops once the smelter's fuel rises above 0, which
            // marks the work as complete.
            for (int i = 0; i < 1500 && done < 0f; i++)
            {
                TestHost.Frames(1);
                // A horizontal distance of 2.1 m or less counts as arrived.
                bool near = Utils.DistanceXZ(tender.transform.position, smelter.transform.position) <= 2.1f;
                if (arrived < 0f)
                {
                    // Before arrival the fuel must still be 0, so nothing is served from a
                    // distance.
                    Assert.Equal(0f, smelterZdo.GetFloat(ZDOVars.s_fuel));
                    // While the tender is working, the smelter must be reserved against the
                    // hauler, so no second villager can claim it on the way.
                    if (Working(tender)) Assert.True(AffordanceRegistry.IsReservedByOther(smelter, hauler));
                    if (near) arrived = Time.time;
                }
                if (smelterZdo.GetFloat(ZDOVars.s_fuel) > 0f) done = Time.time;
            }
            // Work must last 2.5 s, with 0.05 s allowed for frame timing: arriving at 10.0 means
            // done must come at 12.45 or later.
            Assert.True(arrived > 0f && done - arrived >= 2.5f - 0.05f, $"arrived {arrived}, done {done}");
            // Fuel 1 and no bar waiting: the tender both added fuel and took the finished bar.
            Assert.Equal((1f, 0), (smelterZdo.GetFloat(ZDOVars.s_fuel), smelterZdo.GetInt(ZDOVars.s_spawnAmount)));
            Assert.Equal(4, tender.GetInventory().CountItems("$item_wood"));
            // Once the job is done, the smelter's reservation is released.
            Assert.False(AffordanceRegistry.IsReservedByOther(smelter, hauler));

            // The other roles get 500 frames: the fire must have been fuelled, the hauler must
            // have spent wood, the wall must be repaired and the bush picked.
            TestHost.Frames(500);
            Assert.True(View(fire).GetZDO().GetFloat(ZDOVars.s_fuel) > 3.5f);
            Assert.True(hauler.GetInventory().CountItems("$item_wood") < 5);
            Assert.Equal(1f, wall.GetHealthPercentage());
            Assert.False(bush.CanBePicked());
            // Passing the tender as the asker checks that no one other than the tender still holds
            // these targets.
            foreach (Component target in new Component[] { fire, wall, bush })
                Assert.False(AffordanceRegistry.IsReservedByOther(target, tender));
        }

        [Fact]
        public void Rest_AfternoonOrNight_OnAFreeChairOnly_Heals5Percent()
        {
            using var host = new TestHost();
            Chair chair = ExampleWorld.PlacePiece<Chair>("piece_chair", new Vector3(6f, G, 6f), new Vector3(0.8f, 0.5f, 0.8f));
            chair.m_attachPoint = ExampleWorld.AddPoint(chair, "attach", new Vector3(0f, 0.5f, 0f));
            Humanoid farmer = NpcWorld.Villager(new Vector3(3f, G, 3f), NpcRoleFlags.Farmer, "VAI_Farmer");
            Humanoid sitter = NpcWorld.Villager(new Vector3(9f, G, 9f), NpcRoleFlags.None, "VAI_Sitter");
            float max = farmer.GetMaxHealth();
            // Starting at half health makes a heal show up as a change from max × 0.5.
            farmer.SetHealth(max * 0.5f);

            // Mid-morning: no rest.
            EnvMan.instance.m_dayFraction = 0.4f;
            TestHost.Frames(500);
            // At a day fraction of 0.4 no rest happens, so health has not moved after 500 frames.
            Assert.Equal(max * 0.5f, farmer.GetHealth());

            // Afternoon, but the only chair is taken.
            EnvMan.instance.m_dayFraction = 0.6f;
            // The sitter takes the only chair, so the farmer has no free seat.
            NpcAttachmentController.AttachToChair(sitter, chair);
            TestHost.Frames(500);
            Assert.Equal(max * 0.5f, farmer.GetHealth());

            // Night, the chair free: the farmer rests there and heals 5 % of its health.
            EnvMan.instance.m_dayFraction = 0.9f;
            NpcAttachmentController.Detach(sitter);
            // This waits up to 1000 frames for the farmer's health to change once the chair is
            // free.
            for (int i = 0; i < 1000 && farmer.GetHealth() == max * 0.5f; i++) TestHost.Frames(1);
            // A heal of 5 % of max on top of half: with max 100, 50 becomes 55. The check is to 3
            // decimal places.
            Assert.Equal(max * 0.55f, farmer.GetHealth(), 3);
            // The heal happened at the chair: the farmer is within 2.1 m of it horizontally.
            Assert.True(Utils.DistanceXZ(farmer.transform.position, chair.transform.position) <= 2.1f);
        }

        [Fact]
        public void OneTargetOneVillager_TheReservationLapsesWithItsHolder_AndIsDrawnInDebug()
        {
            using var host = new TestHost();
            WearNTear wall = DamagedWall(new Vector3(0f, G, 12f));
            Humanoid first = NpcWorld.Villager(new Vector3(-4f, G, 4f), NpcRoleFlags.Builder, "VAI_Builder");
            Humanoid second = NpcWorld.Villager(new Vector3(4f, G, 4f), NpcRoleFlags.Builder, "VAI_Builder");
            // The console command switches the debug overlay, and its exact reply is checked.
            Assert.Equal("[VikingAI] Debug overlay mode: Affordances", TestHost.Run("vikingai debug affordances"));

            Humanoid holder = null;
            // This waits up to 100 frames for either builder to start working; the first one found
            // working is the holder.
            for (int i = 0; i < 100 && holder == null; i++)
            {
                TestHost.Frames(1);
                holder = Working(first) ? first : Working(second) ? second : null;
            }
            Humanoid other = holder == first ? second : first;
            // The debug line ends 1.25 m above the wall's origin.
            Vector3 mark = wall.transform.position + Vector3.up * 1.25f;
            for (int i = 0; i < 10; i++)
            {
                TestHost.Frames(1);
                // For 10 frames the second builder never works the wall, and the overlay draws the
                // holder's claim as a magenta line from its centre plus a label naming the
                // reserving NPC.
                Assert.False(Working(other));
                Assert.Contains(GL.Lines, l => l.a == holder.GetCenterPoint() && l.b == mark && l.color.Equals(Color.magenta));
                Assert.Contains(GUI.Labels, l => l.text == "[Reserved: $npc_VAI_Builder]");
            }

            // The holder dies on its way: its claim lapses with it, and the other builder takes the wall at its next look.
            holder.SetHealth(0f);
            TestHost.Frames(1);
            // This uses the implicit bool of a Unity object, which is false once the object is
            // destroyed, so the dead holder is gone after one frame.
            Assert.False(holder);
            // The other builder gets up to 150 frames to take the wall, then 500 more to finish
            // repairing it.
            for (int i = 0; i < 150 && !Working(other); i++) TestHost.Frames(1);
            Assert.True(Working(other));
            TestHost.Frames(500);
            Assert.Equal(1f, wall.GetHealthPercentage());
        }

        [Fact]
        public void AlertedFightingOrStrayedVillagers_TakeNoWork_UntilThatEnds()
        {
            using var host = new TestHost();
            // Three walls 45 m from the origin, each with a builder 3 m off it on both x and z,
            // one builder for each blocker.
            Vector3[] spots = { new Vector3(-45f, G, 0f), new Vector3(45f, G, 0f), new Vector3(0f, G, 45f) };
            WearNTear[] walls = spots.Select(p => ExampleWorld.PlacePiece<WearNTear>("wood_wall", p, new Vector3(2f, 2f, 0.2f))).ToArray();
            Humanoid[] villagers = spots.Select(p => NpcWorld.Villager(p + new Vector3(3f, 0f, 3f), NpcRoleFlags.Builder, "VAI_Builder")).ToArray();
            MonsterAI alerted = villagers[0].GetComponent<MonsterAI>(), fighter = villagers[1].GetComponent<MonsterAI>(), strayed = villagers[2].GetComponent<MonsterAI>();
            // A boar with 10000 health and no AI gives the fighter a target that neither dies nor
            // acts.
            var boarChar = TestHost.SpawnCreature<Character>("Boar", spots[1] + new Vector3(4f, 0f, 6f), health: 10000f, withAI: false);
            // The marker is a follow target far from the third builder's wall.
            GameObject post = Walkers.Marker(new Vector3(-36f, G, 45f));

            alerted.SetAlerted(true);
            fighter.SetTarget(boarChar);
            strayed.SetFollowTarget(post);
            // The walls are damaged only after the blockers are in place, so the work first
            // appears while they hold.
            foreach (WearNTear w in walls) w.Damage(new HitData { m_damage = { m_blunt = 50f } });
            for (int i = 0; i < 200; i++)
            {
                // The fighter is held unalerted, so only its target keeps it from work.
                fighter.SetAlerted(false);
                TestHost.Frames(1);
                // Every one of the 200 frames, no villager is working.
                Assert.DoesNotContain(villagers, Working);
            }
            // A null asker means no villager at all holds any wall.
            Assert.All(walls, w => Assert.False(AffordanceRegistry.IsReservedByOther(w, null)));

            alerted.SetAlerted(false);
            // Destroying the boar removes the fighter's target.
            ZNetScene.instance.Destroy(boarChar.gameObject);
            fighter.SetAlerted(false);
            strayed.SetFollowTarget(null);
            TestHost.Frames(1500);
            // With every blocker cleared, all three walls are repaired within 1500 frames.
            Assert.All(walls, w => Assert.Equal(1f, w.GetHealthPercentage()));
        }
    }
}
