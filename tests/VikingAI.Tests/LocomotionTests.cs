/*
 * Walkers spawns creatures through TestHost, optionally gives each an instance profile, and sets
 * the game's MonsterAI follow target to a marker object at the goal. Box adds piece-layer
 * colliders for walls, posts, steps and roofs. LocomotionTests step frames and read position,
 * ground contact, look and move directions, and the game's private path list through a Harmony
 * field reference. They cover stuck recovery, walking and running indoors and out, jumps up steps,
 * formation slots, flee strafing and the look override.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Patches;
using VikingAI.Profiles;
using Xunit;
using static VikingAI.Tests.TestHost;

namespace VikingAI.Tests
{
    // Creatures as the game builds them, moved by the game's own AI loop (MonsterAI.UpdateAI).
    internal static class Walkers
    {
        public static T Spawn<T>(string name, Vector3 pos, AgentBehaviorProfile profile = null, Character.Faction faction = Character.Faction.Players) where T : Character
        {
            T c = TestHost.SpawnCreature<T>(name, pos, faction);
            // A profile is set only when given; otherwise the creature keeps what the registry
            // gives it.
            if (profile != null) AgentProfileRegistry.SetInstanceProfile(c, profile);
            return c;
        }

        // Walks toward goal: the game's Follow of a marker there, or, for a formation follower, of a marker that has
        // its first slot there.
        public static T Walker<T>(string name, Vector3 pos, Vector3 goal, AgentBehaviorProfile profile = null) where T : Character
        {
            T c = Spawn<T>(name, pos, profile);
            // A formation follower follows a leader marker placed so that its first slot lands on
            // goal, rather than the goal itself.
            c.GetComponent<MonsterAI>().SetFollowTarget(Marker(profile != null && profile.UseFormationFollowing ? SlotLeader(goal) : goal));
            return c;
        }

        public static GameObject Marker(Vector3 pos)
        {
            // A bare object used only for its position.
            var go = new GameObject("goal");
            go.transform.position = pos;
            return go;
        }

        // Where a leader facing +z stands to have its first formation slot (134 degrees round, 2.6 m back) at slot.
        public static Vector3 SlotLeader(Vector3 slot) => slot - Quaternion.Euler(0f, 134f, 0f) * Vector3.forward * 2.6f;

        public static GameObject Box(Vector3 bottomCenter, Vector3 size)
        {
            // On the piece layer, as built pieces are.
            var go = new GameObject("box") { layer = LayerMask.NameToLayer("piece") };
            go.transform.position = bottomCenter;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            // The centre is raised by half the height, so the position is the bottom centre: with
            // size.y 0.9 the top sits 0.9 m above it.
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            return go;
        }

        public static AgentBehaviorProfile Companion() => AgentBehaviorProfile.CreateCompanionDefault("TestCompanion");
    }

    // Jobs 11 to 15: stuck recovery, walking indoors, ledge jumps, formation following, strafing.
    public class LocomotionTests
    {
        /// <summary>
        /// A reference to BaseAI's private m_path, read to see whether stuck recovery cleared the
        /// path.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> AiPath = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");

        // A walker heading up the z axis from x = 10 into a knee-high wall (the game's path passes over it), with a
        // post close on its right. Returns the first frame it left the ground within 3 s, with its path and facing.
        private static (float time, int pathCount, Vector3 look)? PressAgainstWall(AgentBehaviorProfile profile)
        {
            using var host = new TestHost();
            // With context steering off, only stuck recovery can steer the walker off the wall.
            ModConfig.EnableContextSteering.Value = false;
            Walkers.Box(At(10f, 3f), new Vector3(20f, 0.9f, 0.4f));
            // A post at x 11.0 to 11.4, on the right of a walker heading +z from x = 10, which
            // makes -x the freer side.
            Walkers.Box(At(11.2f, 2.5f), new Vector3(0.4f, 2f, 0.6f));
            Humanoid agent = Walkers.Walker<Humanoid>("TestCompanion", At(10f, 0f), At(10f, 10f), profile);
            float start = Time.time;
            // 150 frames is 3 s.
            for (int i = 0; i < 150; i++)
            {
                TestHost.Frames(1);
                // The first frame off the ground marks the jump.
                if (!agent.IsOnGround())
                    return (Time.time - start, AiPath(agent.GetBaseAI()).Count, agent.GetLookDir());
            }
            // If it never jumped, it must also never have sidestepped.
            Assert.Equal(10f, agent.transform.position.x, 3);
            return null;
        }

        [Fact]
        public void StuckCustomHumanoid_SidestepsToTheFreerSide_DropsItsPath_AndJumps()
        {
            // .Value throws if the companion never jumped.
            var (time, pathCount, look) = PressAgainstWall(Walkers.Companion()).Value;
            // It jumped between 1.2 and 2 s after starting.
            Assert.InRange(time, 1.2f, 2f);
            Assert.Equal(0, pathCount);
            // Facing -x, away from the post, shows it sidestepped to the freer side.
            Assert.True(look.x < -0.95f);

            // Without a profile there is no recovery within 3 s.
            Assert.Null(PressAgainstWall(null));
        }

        [Fact]
        public void CustomNpc_WalksUnderARoofAndInInteriors_RunsOutdoorsAndInFights()
        {
            using var host = new TestHost();
            // A 6 by 6 roof 3 m up, centred on the start, covering z -3..3.
            Walkers.Box(At(10f, 0f, 3f), new Vector3(6f, 0.3f, 6f));
            Humanoid npc = Walkers.Walker<Humanoid>("TestCompanion", At(10f, 0f), At(10f, 20f), Walkers.Companion());
            TestHost.Frames(2);
            Assert.True(npc.IsWalking());
            // Under the roof it walks.
            Assert.False(npc.IsRunning());
            TestHost.Frames(150);
            Assert.True(npc.transform.position.z > 3.5f);
            Assert.False(npc.GetWalk());
            // Past z = 3.5, out from under the roof edge, it runs.
            Assert.True(npc.IsRunning());

            // 4000 m up, with no roof over it, it still walks.
            Humanoid delver = Walkers.Walker<Humanoid>("TestCompanion", At(-10f, 0f, 4000f), At(-10f, 20f, 4000f), Walkers.Companion());
            TestHost.Frames(2);
            Assert.True(delver.IsWalking());

            // Hit under the roof by a greyling: with a combat target it runs there.
            Humanoid fighter = Walkers.Walker<Humanoid>("TestCompanion", At(10f, 0f), At(10f, 20f), Walkers.Companion());
            Humanoid greyling = Walkers.Spawn<Humanoid>("Greyling", At(10f, 14f), faction: Character.Faction.ForestMonsters);
            var hit = new HitData { m_damage = { m_blunt = 1f } };
            hit.SetAttacker(greyling);
            // A 1-point blunt hit from the greyling makes it the fighter's target.
            fighter.Damage(hit);
            TestHost.Frames(2);
            Assert.Same(greyling, fighter.GetComponent<MonsterAI>().GetTargetCreature());
            // With a combat target it runs even under the roof.
            Assert.True(fighter.IsRunning());
        }

        // Whether a custom humanoid jumps within 0.8 s when its next waypoint is on top of a step 1.2 m ahead.
        private static bool JumpsUpStep(float stepHeight, float maxJumpUpHeight)
        {
            using var host = new TestHost();
            // A 4 m wide step spanning z 0.7..3.0. The waypoint at z = 1.2 sits on its top, 0.7 m
            // in from the near face.
            Walkers.Box(At(10f, 1.85f), new Vector3(4f, stepHeight, 2.3f));
            AgentBehaviorProfile profile = Walkers.Companion();
            profile.MaxJumpUpHeight = maxJumpUpHeight;
            Humanoid agent = Walkers.Walker<Humanoid>("TestCompanion", At(10f, 0f), At(10f, 1.2f, stepHeight), profile);
            // 40 frames is 0.8 s.
            for (int i = 0; i < 40; i++)
            {
                TestHost.Frames(1);
                if (!agent.IsOnGround()) return true;
            }
            return false;
        }

        [Fact]
        public void CustomHumanoid_JumpsUpA1mStep_ButNotA0_4mStep_NorWithoutJumpHeight()
        {
            Assert.True(JumpsUpStep(1f, 1.5f));
            Assert.False(JumpsUpStep(0.4f, 1.5f));
            // A 1 m step with 1.5 m allowed is jumped. A 0.4 m step is not, and neither is a 1 m
            // step with no jump height.
            Assert.False(JumpsUpStep(1f, 0f));
        }

        [Fact]
        public void TamedFollowers_TakeDistinctSlotsBehindThePlayer_RunWhenFar_AndStepAsideForAPlayerWalkingIntoThem()
        {
            using var host = new TestHost();
            var followers = new List<Character>();
            foreach (float x in new[] { -2f, 2f })
            {
                // Two wolves 12 m behind the player at x = -2 and x = 2.
                Character wolf = Walkers.Spawn<Character>("Wolf", At(x, -12f));
                wolf.SetTamed(true);
                wolf.GetComponent<MonsterAI>().SetFollowTarget(host.Player.gameObject);
                followers.Add(wolf);
            }
            TestHost.Frames(1);
            // Far from the player, both run from the first frame.
            Assert.All(followers, f => Assert.True(f.IsRunning()));

            TestHost.Frames(250);
            // Sorted by instance ID, followers[0] is the one expected in the 134-degree slot.
            followers.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            // Rank 1 of a leader facing +z: 134 and 226 degrees round, 2.6 m back.
            Assert.True(Vector3.Distance(followers[0].transform.position, At(1.87f, -1.81f)) < 1.15f);
            Assert.True(Vector3.Distance(followers[1].transform.position, At(-1.87f, -1.81f)) < 1.15f);
            // Both stand still once in their slots.
            Assert.All(followers, f => Assert.Equal(Vector3.zero, f.GetMoveDir()));

            Character wolf0 = followers[0];
            Vector3 before = wolf0.transform.position;
            Vector3 away = (before - host.Player.transform.position).normalized;
            host.Player.SetMoveDir(away);
            // The player walks toward wolf0 for 20 frames (0.4 s).
            TestHost.Frames(20);
            host.Player.SetMoveDir(Vector3.zero);
            Vector3 step = wolf0.transform.position - before;
            // Stood still in its slot before; now it has stepped aside, mostly sideways and not toward the player.
            Assert.True(Mathf.Abs(Vector3.Dot(step, Vector3.Cross(Vector3.up, away))) > 0.5f);
            // Its step along the player's walking direction is positive: it gave way rather than
            // stepping toward the player.
            Assert.True(Vector3.Dot(step, away) > 0f);
        }

        [Fact]
        public void FleeingHumanoid_StrafesFacingItsTargetWithin12m_AndKeepsItsIntervalJumps()
        {
            using var host = new TestHost();
            Humanoid greyling = Walkers.Spawn<Humanoid>("Greyling", At(0f, 5f), faction: Character.Faction.ForestMonsters);
            var ai = greyling.GetComponent<MonsterAI>();
            // Flee below half health; the 30-point hit from the player sets it fleeing, as the
            // move check below shows.
            ai.m_fleeIfLowHealth = 0.5f;
            // A 0.5 s jump interval, so at least one jump should fall within the next 0.8 s.
            ai.m_jumpInterval = 0.5f;
            var hit = new HitData { m_damage = { m_blunt = 30f } };
            hit.SetAttacker(host.Player);
            greyling.Damage(hit);

            bool jumped = false;
            for (int i = 0; i < 40; i++)
            {
                TestHost.Frames(1);
                jumped |= !greyling.IsOnGround();
            }
            Vector3 toPlayer = (host.Player.transform.position - greyling.transform.position).normalized;
            Assert.True(Vector3.Dot(greyling.GetLookDir(), toPlayer) > 0.95f);
            // Looking at the player while moving straight away: it strafes backward while fleeing.
            Assert.True(Vector3.Dot(greyling.GetMoveDir().normalized, -toPlayer) > 0.95f);
            Assert.True(jumped);

            // Out past 12 m it turns to face where it runs.
            for (int i = 0; i < 150 && Vector3.Distance(greyling.transform.position, host.Player.transform.position) < 12.5f; i++)
                TestHost.Frames(1);
            // Two frames after passing 12.5 m, the look direction has turned around.
            TestHost.Frames(2);
            // It now faces along its run, opposite the earlier direction to the player.
            Assert.True(Vector3.Dot(greyling.GetLookDir(), -toPlayer) > 0.95f);
        }

        [Fact]
        public void LookOverride_FacesItsDirectionWhileMovingAlongTheSteeredOne()
        {
            using var host = new TestHost();
            Character agent = Walkers.Walker<Character>("Boar", At(10f, 0f), At(10f, 14f));
            // A static override that applies to every agent while set; the finally clears it so
            // later tests are unaffected.
            LocomotionPatches.ActiveLookDirOverride = Vector3.right;
            try { TestHost.Frames(30); }
            finally { LocomotionPatches.ActiveLookDirOverride = null; }
            Assert.Equal(Vector3.right, agent.GetLookDir());
            Assert.Equal(Vector3.forward, agent.GetMoveDir().normalized);
            // It faces +x while moving along +z toward the goal, and has covered more than 1 m.
            Assert.True(agent.transform.position.z > 1f);
        }
    }
}
