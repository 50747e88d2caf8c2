/*
 * Tests for the simulation of custom NPCs in unloaded areas and for followers going through
 * portals, each test run inside its own TestHost. SimWorld builds prefabs with
 * HumanoidPrefabBuilder, spawns NPCs by creating a ZDO and letting ZNetScene instantiate it, and
 * moves the local player to unload or load the area round the origin. Unloaded behaviour is
 * observed only through ZDO values (position, anchor, time stamp), and loaded behaviour through
 * the instances. RecordingTask keeps static lists, so a test clears them before it counts. Tests
 * also change ModConfig values part way through to switch ticking or transit off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.NPC.Prefabs;
using VikingAI.Profiles;
using VikingAI.Simulation;
using Xunit;

namespace VikingAI.Tests
{
    // Custom NPCs as the program makes them: a prefab from the builder, spawned by ZNetScene loading its ZDO.
    internal static class SimWorld
    {
        /// <summary>
        /// A zero random move range keeps a spawned NPC on its spawn point while loaded, so tests
        /// can compare its ZDO position with the anchor exactly.
        /// </summary>
        public static void NpcPrefab(string name, AgentBehaviorProfile profile)
        {
            GameObject prefab = HumanoidPrefabBuilder.CreateHumanoidNpcPrefab(new HumanoidPrefabConfig { PrefabName = name, BehaviorProfile = profile });
            prefab.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
        }

        /// <summary>
        /// init runs on the new ZDO before any frame passes, so values it sets are already there
        /// when ZNetScene creates the instance; the two frames give the scene time to do that
        /// before the lookup.
        /// </summary>
        public static Humanoid Spawn(string prefab, Vector3 pos, Action<ZDO> init = null)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());
            init?.Invoke(zdo);
            TestHost.Frames(2);
            return ZNetScene.instance.FindInstance(zdo).GetComponent<Humanoid>();
        }

        public static ZDO Zdo(Character c) => ZDOMan.instance.GetZDO(c.GetZDOID());

        /// <summary>
        /// Horizontal distance only, since ground heights may differ; for example (16, 5, 0)
        /// against (10, 0, 0) gives 6.
        /// </summary>
        public static float Flat(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

        // Moves the local player, so ZNetScene unloads (far) or loads (near) what is round the origin.
        public static void PlayerAt(Player player, float x)
        {
            // The player stays on ground height with z 0; the three frames let ZNetScene load or
            // unload before the caller looks.
            player.transform.position = new Vector3(x, TestHost.Ground, 0f);
            TestHost.Frames(3);
        }
    }

    // Jobs 30 and 31: virtual agents in unloaded areas, and followers through portals.
    public class VirtualAgentTests
    {
        /// <summary>
        /// Hashed with the same GetStableHashCode used for every other ZDO key, so the float can be
        /// read straight from the agent's ZDO.
        /// </summary>
        private static readonly int PatrolPhaseKey = "VAI_v1_PatrolPhase".GetStableHashCode();

        // Records what the director hands a task, for the roles it serves.
        private sealed class RecordingTask : IVirtualAgentTask
        {
            /// <summary>
            /// Static, so every registered instance writes into the same lists and their contents
            /// outlive a single test.
            /// </summary>
            public static readonly List<double> CatchUps = new List<double>();
            public static readonly List<ZDO> Ticked = new List<ZDO>();
            public string Id => "Tests.Recorder";
            /// <summary>
            /// The director hands this task only agents whose role flags include Farmer, which the
            /// second test checks.
            /// </summary>
            public NpcRoleFlags RequiredRole => NpcRoleFlags.Farmer;
            public void TickUnloadedZdo(ZDO agentZdo, NpcRoleFlags roles, float dtSeconds) => Ticked.Add(agentZdo);
            public void ApplyCatchUpOnLoad(Character agent, AgentBehaviorProfile profile, double elapsedOfflineSeconds) => CatchUps.Add(elapsedOfflineSeconds);
        }

        /// <summary>
        /// The arithmetic: 60 damage leaves 60 health, so the NPC starts with 120, and a 25 % heal
        /// adds 30, giving the expected 90.
        /// </summary>
        [Fact]
        public void GuardNpc_PatrolsAnchorWhileUnloaded_HealedOnLoadAfterTimeSkip()
        {
            using var host = new TestHost();
            SimWorld.NpcPrefab("VAI_SimGuard", AgentBehaviorProfile.CreateVillagerDefault("VAI_SimGuard", NpcRoleFlags.Guard));
            var anchor = new Vector3(10f, TestHost.Ground, 0f);
            Humanoid npc = SimWorld.Spawn("VAI_SimGuard", anchor);
            ZDO zdo = SimWorld.Zdo(npc);
            Assert.Equal(anchor, zdo.GetVec3(VirtualAgentDirector.ZdoKeyPatrolAnchor, Vector3.zero));

            // Loaded: ticks only refresh the time stamp.
            long startStamp = zdo.GetLong(VirtualAgentDirector.ZdoKeyLastSimTicks);
            // While loaded, the time stamp moves forward but the patrol phase stays 0 and the NPC
            // stays on its anchor.
            TestHost.Frames(100);
            Assert.True(zdo.GetLong(VirtualAgentDirector.ZdoKeyLastSimTicks) > startStamp);
            Assert.Equal(0f, zdo.GetFloat(PatrolPhaseKey));
            Assert.True(SimWorld.Flat(anchor, zdo.GetPosition()) < 0.01f);

            npc.Damage(new HitData { m_damage = { m_damage = 60f } });
            Assert.Equal(60f, npc.GetHealth());

            // Unloaded: the ZDO walks a 6 m circle round the anchor, once a tick.
            SimWorld.PlayerAt(host.Player, 500f);
            Assert.Null(ZNetScene.instance.FindInstance(zdo));
            // Each 60-frame wait spans at least one tick, so the two samples differ while both lie
            // 6 m from the anchor at its height.
            TestHost.Frames(60);
            Vector3 first = zdo.GetPosition();
            TestHost.Frames(60);
            Vector3 second = zdo.GetPosition();
            Assert.NotEqual(first, second);
            Assert.Equal(6f, SimWorld.Flat(anchor, first), 3);
            Assert.Equal(6f, SimWorld.Flat(anchor, second), 3);
            Assert.Equal(anchor.y, second.y);

            // The game skips a minute while nothing ticks it; on load the patrol catch-up heals 25 %.
            ModConfig.VirtualTickIntervalSeconds.Value = 1000f;
            // 60 s is past the 30 s that the patrol catch-up needs before it heals.
            ZNet.instance.SetTimeSeconds(ZNet.instance.GetTimeSeconds() + 60.0);
            SimWorld.PlayerAt(host.Player, 0f);
            GameObject again = ZNetScene.instance.FindInstance(zdo);
            Assert.NotNull(again);
            Assert.Equal(90f, again.GetComponent<Character>().GetHealth(), 3);
        }

        [Fact]
        public void CatchUp_SkippedUnderTwoSeconds_PatrolHealsOnlyAfterThirty_TasksTickTheirRolesEveryInterval()
        {
            using var host = new TestHost();
            VirtualAgentDirector.RegisterTask(new RecordingTask());
            RecordingTask.CatchUps.Clear();
            // Prefab roles are Guard and Farmer; the second NPC is given a Farmer-only profile, so
            // it gets the task's ticks but no patrol, and its position stays fixed.
            SimWorld.NpcPrefab("VAI_SimFarmer", AgentBehaviorProfile.CreateVillagerDefault("VAI_SimFarmer", NpcRoleFlags.Guard | NpcRoleFlags.Farmer));
            Humanoid npc = SimWorld.Spawn("VAI_SimFarmer", new Vector3(10f, TestHost.Ground, 0f));
            AgentProfileRegistry.SetInstanceProfile(npc, AgentProfileRegistry.GetProfile(npc), true);
            Humanoid farmer = SimWorld.Spawn("VAI_SimFarmer", new Vector3(-10f, TestHost.Ground, 0f));
            AgentProfileRegistry.SetInstanceProfile(farmer, AgentBehaviorProfile.CreateVillagerDefault("VAI_SimFarmer", NpcRoleFlags.Farmer), true);
            ZDO zdo = SimWorld.Zdo(npc), farmerZdo = SimWorld.Zdo(farmer);
            Vector3 farmerPos = farmerZdo.GetPosition();
            npc.Damage(new HitData { m_damage = { m_damage = 60f } });

            // Unloaded for 3 s: a tick a second, each task only for its role (no patrol for the farmer).
            SimWorld.PlayerAt(host.Player, 500f);
            RecordingTask.Ticked.Clear();
            // 150 frames are the three seconds named above, so two or three one-second ticks land,
            // depending on when the first one falls.
            TestHost.Frames(150);
            Assert.InRange(RecordingTask.Ticked.Count(z => z == zdo), 2, 3);
            Assert.Contains(farmerZdo, RecordingTask.Ticked);
            Assert.Equal(farmerPos, farmerZdo.GetPosition());

            // Back within a second of the last tick: no catch-up at all.
            ModConfig.VirtualTickIntervalSeconds.Value = 1000f;
            SimWorld.PlayerAt(host.Player, 0f);
            Assert.Empty(RecordingTask.CatchUps);

            // Ten seconds skipped: the tasks' catch-up runs, but the patrol heals only after more than 30 s.
            SimWorld.PlayerAt(host.Player, 500f);
            // Ten seconds pass between unload and load; each of the two Farmer agents gets one
            // catch-up of 10 to 10.5 s, the extra allowing for time since its last tick, and
            // health stays at 60 because 10 s is under 30.
            ZNet.instance.SetTimeSeconds(ZNet.instance.GetTimeSeconds() + 10.0);
            SimWorld.PlayerAt(host.Player, 0f);
            Assert.Equal(2, RecordingTask.CatchUps.Count);
            Assert.All(RecordingTask.CatchUps, s => Assert.InRange(s, 10.0, 10.5));
            Assert.Equal(60f, ZNetScene.instance.FindInstance(zdo).GetComponent<Character>().GetHealth());

            // With unloaded simulation off, nothing ticks.
            ModConfig.VirtualTickIntervalSeconds.Value = 1f;
            ModConfig.EnableUnloadedZoneSimulation.Value = false;
            SimWorld.PlayerAt(host.Player, 500f);
            Vector3 before = zdo.GetPosition();
            RecordingTask.Ticked.Clear();
            TestHost.Frames(150);
            Assert.Empty(RecordingTask.Ticked);
            Assert.Equal(before, zdo.GetPosition());
        }

        [Fact]
        public void SpawnVirtualAgentZdo_AndWorldLoadRestoresEveryAgentZdo()
        {
            using var host = new TestHost();
            var pos = new Vector3(300f, TestHost.Ground, 0f);
            // The new ZDO is persistent, carries the custom-NPC flag, the role flags, an anchor at
            // its spawn point, a stamp equal to the current time and a non-zero hair item, and has
            // no instance at x 300.
            ZDO spawned = VirtualAgentDirector.SpawnVirtualAgentZdo("VAI_SimVirtual", pos, Quaternion.Euler(0f, 90f, 0f), NpcRoleFlags.Hauler);
            Assert.True(spawned.Persistent);
            Assert.Equal("VAI_SimVirtual".GetStableHashCode(), spawned.GetPrefab());
            Assert.True(spawned.GetBool(AgentProfileRegistry.ZdoKeyCustomNpc));
            Assert.Equal((int)NpcRoleFlags.Hauler, spawned.GetInt(AgentProfileRegistry.ZdoKeyRoleFlags));
            Assert.Equal(pos, spawned.GetVec3(VirtualAgentDirector.ZdoKeyPatrolAnchor, Vector3.zero));
            Assert.Equal(ZNet.instance.GetTime().Ticks, spawned.GetLong(VirtualAgentDirector.ZdoKeyLastSimTicks));
            Assert.NotEqual(0, spawned.GetInt(ZDOVars.s_hairItem));
            Assert.Null(ZNetScene.instance.FindInstance(spawned));

            // A guard ZDO from the save, not yet tracked, and a ZDO without roles.
            ZDO saved = ZDOMan.instance.CreateNewZDO(new Vector3(0f, TestHost.Ground, 300f), "VAI_SimSaved".GetStableHashCode());
            saved.Set(AgentProfileRegistry.ZdoKeyRoleFlags, (int)NpcRoleFlags.Guard);
            ZDO plain = ZDOMan.instance.CreateNewZDO(new Vector3(0f, TestHost.Ground, -300f), 0);
            Vector3 savedPos = saved.GetPosition();
            TestHost.Frames(100);
            Assert.Equal(savedPos, saved.GetPosition());

            var restored = new List<ZDO>();
            // The handler throws on its first call, to show that the director logs the failure and
            // still restores the second agent. Console output is captured for the log checks and
            // put back in finally so a failing load does not leave it redirected.
            Action<ZDO> handler = z => { restored.Add(z); if (restored.Count == 1) throw new InvalidOperationException("boom"); };
            var output = new StringWriter();
            TextWriter stdout = System.Console.Out;
            System.Console.SetOut(output);
            VirtualAgentDirector.OnAgentRestored += handler;
            try
            {
                ZNet.instance.ServerLoadWorld();
            }
            finally
            {
                VirtualAgentDirector.OnAgentRestored -= handler;
                System.Console.SetOut(stdout);
            }
            // Restore order is not fixed, so both lists are sorted by uid before comparing.
            Assert.Equal(new[] { spawned, saved }.OrderBy(z => z.m_uid.ID), restored.OrderBy(z => z.m_uid.ID));
            Assert.Contains("OnAgentRestored handler failed: System.InvalidOperationException: boom", output.ToString());
            Assert.Contains("Restored 2 persisted agent ZDO(s) after world load.", output.ToString());

            // The saved guard had no anchor: it patrols round where it stood.
            TestHost.Frames(100);
            // After the world load the guard is given an anchor where it stood and walks the 6 m
            // circle round it; the plain ZDO is neither restored nor instanced.
            Assert.Equal(savedPos, saved.GetVec3(VirtualAgentDirector.ZdoKeyPatrolAnchor, Vector3.zero));
            Assert.Equal(6f, SimWorld.Flat(savedPos, saved.GetPosition()), 3);
            Assert.Null(ZNetScene.instance.FindInstance(plain));
        }

        /// <summary>
        /// Rect(x, z, width, depth) sets heights: 45 for x 2 to 6 and 12 for x 16 to 20, both
        /// across z 90 to 110. At speed 4 and dt 1 the ZDO steps 4 m, to x 4 on the 45 m ground,
        /// and faces +x. At dt 3.25 it steps 13 m, to x 17, which is 3 m short and inside the
        /// arrival radius, so the call returns true. Its y is 30 rather than 12, since ground below
        /// the water line is snapped up to it. A further call, already arrived, returns true
        /// without moving.
        /// </summary>
        [Fact]
        public void MoveZdoAlongTerrain_StepsAtSpeed_SnapsToGroundAboveWater_ReportsArrival()
        {
            using var host = new TestHost();
            WorldGenerator.HeightAreas.Add((new Rect(2f, 90f, 4f, 20f), 45f));
            WorldGenerator.HeightAreas.Add((new Rect(16f, 90f, 4f, 20f), 12f));
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(0f, TestHost.Ground, 100f), 0);
            var target = new Vector3(20f, 0f, 100f);

            Assert.False(VirtualAgentDirector.MoveZdoAlongTerrain(zdo, target, 4f, 1f));
            Assert.Equal(new Vector3(4f, 45f, 100f), zdo.GetPosition());
            Assert.Equal(Quaternion.LookRotation(Vector3.right), zdo.GetRotation());

            // The step ends 3 m short, inside the arrival radius, over ground below the water line.
            Assert.True(VirtualAgentDirector.MoveZdoAlongTerrain(zdo, target, 4f, 3.25f));
            Assert.Equal(new Vector3(17f, 30f, 100f), zdo.GetPosition());
            Assert.True(VirtualAgentDirector.MoveZdoAlongTerrain(zdo, target, 4f, 1f));
            Assert.Equal(new Vector3(17f, 30f, 100f), zdo.GetPosition());
        }

        /// <summary>
        /// Only a and b go along: villager has a Guard profile, other follows a different leader,
        /// and far is 25 m away, beyond 20 m.
        /// </summary>
        [Fact]
        public void Teleport_TakesPortalFollowersWithin20m_FannedRoundDestination()
        {
            using var host = new TestHost();
            SimWorld.NpcPrefab("VAI_SimCompanion", AgentBehaviorProfile.CreateCompanionDefault("VAI_SimCompanion"));
            Humanoid a = SimWorld.Spawn("VAI_SimCompanion", new Vector3(3f, TestHost.Ground, 0f));
            Humanoid b = SimWorld.Spawn("VAI_SimCompanion", new Vector3(0f, TestHost.Ground, 3f));
            Humanoid villager = SimWorld.Spawn("VAI_SimCompanion", new Vector3(-3f, TestHost.Ground, 0f));
            AgentProfileRegistry.SetInstanceProfile(villager, AgentBehaviorProfile.CreateVillagerDefault("VAI_SimCompanion", NpcRoleFlags.Guard));
            Humanoid other = SimWorld.Spawn("VAI_SimCompanion", new Vector3(0f, TestHost.Ground, -3f));
            Humanoid far = SimWorld.Spawn("VAI_SimCompanion", new Vector3(25f, TestHost.Ground, 0f));
            foreach (Humanoid f in new[] { a, b, villager, far })
                ((MonsterAI)f.GetBaseAI()).SetFollowTarget(host.Player.gameObject);
            ((MonsterAI)other.GetBaseAI()).SetFollowTarget(new GameObject("other_leader"));
            Humanoid[] stay = { villager, other, far };
            Vector3[] stayPos = stay.Select(s => s.transform.position).ToArray();

            var dest = new Vector3(40f, TestHost.Ground, 20f);
            Quaternion rot = Quaternion.Euler(0f, 90f, 0f);
            Assert.True(host.Player.TeleportTo(dest, rot, false));
            // The slots sit 1.8 m from the destination at 150° and 180°, raised by 0.25 and turned
            // by rot. For example, 180° gives local (0, 0.25, -1.8), and a 90° yaw turns that into
            // (-1.8, 0.25, 0), so the slot is at (38.2, Ground + 0.25, 20). Which follower takes
            // which slot is not checked.
            Vector3[] slots = new[] { 150f, 180f }.Select(deg => dest + rot * new Vector3(Mathf.Sin(deg * Mathf.Deg2Rad) * 1.8f, 0.25f, Mathf.Cos(deg * Mathf.Deg2Rad) * 1.8f)).ToArray();
            Assert.NotEqual(a.transform.position, b.transform.position);
            foreach (Humanoid f in new[] { a, b })
            {
                Assert.Contains(slots, s => Vector3.Distance(s, f.transform.position) < 1e-3f);
                // The teleport moves both the transform and the ZDO, and turns the follower to the
                // destination rotation.
                Assert.Equal(f.transform.position, SimWorld.Zdo(f).GetPosition());
                Assert.True(Quaternion.Angle(rot, f.transform.rotation) < 0.01f);
            }
            Assert.Equal(stayPos, stay.Select(s => s.transform.position));

            // Arrived, with them round it: a teleport that does not start (too soon) moves nobody.
            TestHost.Frames(5);
            Assert.Equal(dest, host.Player.transform.position);
            Vector3 aPos = a.transform.position;
            Assert.False(host.Player.TeleportTo(Vector3.zero, Quaternion.identity, false));
            Assert.Equal(aPos, a.transform.position);

            // With portal transit off nobody goes along.
            TestHost.Frames(110);
            ModConfig.EnableFollowerPortalTransit.Value = false;
            aPos = a.transform.position;
            Assert.True(host.Player.TeleportTo(new Vector3(0f, TestHost.Ground, 0f), Quaternion.identity, false));
            Assert.Equal(aPos, a.transform.position);
        }
    }
}
