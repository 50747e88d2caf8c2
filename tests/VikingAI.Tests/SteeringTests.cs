/*
 * Walks Boars and a Wolf toward goals and measures how far they bend off a straight line. The
 * setups cover a fire, a neighbour, an obstacle, a nearby player, an added contributor and the
 * debug rays. Helpers each build their own TestHost, so one test can compare a run with a feature
 * on against a run with it off. Each config switch is set after the host has loaded the plug-in
 * and before any frame runs.
 */
using System.Linq;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Locomotion;
using VikingAI.Profiles;
using Xunit;

namespace VikingAI.Tests
{
    // Job 9: context steering of every MoveTowards the game's AI makes.
    public class SteeringTests
    {
        private static float G => TestHost.Ground;

        // Lowest x reached while walking 2 s up the z axis from x = 10 with a burning fire pit at x = 10.8, z = 4.
        private static float MinXPastFire(bool steering)
        {
            using var host = new TestHost();
            ModConfig.EnableContextSteering.Value = steering;
            // The fire's centre is 0.8 m right of the walker's line at z 4.
            ExampleWorld.PlacePiece<Fireplace>("fire_pit", new Vector3(10.8f, G, 4f), new Vector3(1f, 0.4f, 1f));
            Character agent = Walkers.Walker<Character>("Boar", new Vector3(10f, G, 0f), new Vector3(10f, G, 14f));
            float minX = 10f;
            // 100 frames at 0.02 s is 2 s, recording the lowest x reached.
            for (int i = 0; i < 100; i++)
            {
                TestHost.Frames(1);
                minX = Mathf.Min(minX, agent.transform.position.x);
            }
            // The walker must have passed the fire, so a low minimum is not just from standing
            // still.
            Assert.True(agent.transform.position.z > 6f);
            return minX;
        }

        [Fact]
        public void Walker_BendsAwayFromBurningFire_AndWalksStraightWithSteeringOff()
        {
            // Steering bends the walker at least 0.4 m off its line. With steering off it stays on
            // x 10 to 3 places.
            Assert.True(MinXPastFire(true) < 9.6f);
            Assert.Equal(10f, MinXPastFire(false), 3);
        }

        // Gap between two agents that start 0.6 m apart side by side, each walking 1.6 s to a goal straight ahead.
        private static float GapAfterWalkingSideBySide(bool separation)
        {
            using var host = new TestHost();
            ModConfig.EnableCrowdSeparation.Value = separation;
            Character a = Walkers.Walker<Character>("Boar", new Vector3(9.7f, G, 0f), new Vector3(9.7f, G, 14f));
            Character b = Walkers.Walker<Character>("Boar", new Vector3(10.3f, G, 0f), new Vector3(10.3f, G, 14f));
            // 80 frames at 0.02 s is 1.6 s. The two walkers start 0.6 m apart.
            TestHost.Frames(80);
            return b.transform.position.x - a.transform.position.x;
        }

        [Fact]
        public void AgentsSideBySide_PushApart()
        {
            // Separation widens the gap past 0.66 m. Without it the gap stays 0.6 m.
            Assert.True(GapAfterWalkingSideBySide(true) > 0.66f);
            Assert.Equal(0.6f, GapAfterWalkingSideBySide(false), 3);
        }

        [Fact]
        public void ObstacleAhead_TurnsTheWalkerBeforeContact()
        {
            using var host = new TestHost();
            // A post right of the line, so the game's straight path still passes, but the body would not.
            Walkers.Box(new Vector3(10.6f, G, 5f), new Vector3(1f, 2f, 0.4f));
            Character agent = Walkers.Walker<Character>("Boar", new Vector3(10f, G, 0f), new Vector3(10f, G, 14f));
            float zWhenTurned = float.NaN;
            for (int i = 0; i < 150; i++)
            {
                TestHost.Frames(1);
                // Records z on the first frame the walker is 0.1 m left of its line.
                if (float.IsNaN(zWhenTurned) && agent.transform.position.x < 9.9f) zWhenTurned = agent.transform.position.z;
            }
            // The turn must start before z 4.3, which is 0.5 m short of the post's near face at
            // 4.8.
            Assert.True(zWhenTurned < 5f - 0.2f - 0.5f);
            Assert.True(agent.transform.position.z > 6f);
        }

        [Fact]
        public void TamedFollower_YieldsFromPlayerWithin2_6m()
        {
            using var host = new TestHost();
            // The player is about 2.4 m from the follower and just right of its path.
            host.Player.transform.position = new Vector3(10.3f, G, 2.4f);
            Character follower = Walkers.Spawn<Character>("Wolf", new Vector3(10f, G, 0f));
            follower.SetTamed(true);
            follower.GetComponent<MonsterAI>().SetFollowTarget(Walkers.Marker(Walkers.SlotLeader(new Vector3(10f, G, 14f))));
            TestHost.Frames(2);
            // A look direction below -0.3 in x means the follower veers left, away from the
            // player, right after spawning.
            Assert.True(follower.GetLookDir().x < -0.3f);
        }

        /// <summary>
        /// Adds interest toward -x scaled by Weight. The fixed Id makes a later registration
        /// replace an earlier one.
        /// </summary>
        private sealed class Veer : ISteeringContributor
        {
            public float Weight;
            public string Id => "Tests.Veer";
            public int Priority => 60;
            public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map) =>
                map.AddDirectionalInterest(new Vector3(-1f, 0f, 0f), Weight);
        }

        [Fact]
        public void RegisteredContributor_TakesPart_AndOneWithTheSameIdReplacesIt()
        {
            using var host = new TestHost();
            Character agent = Walkers.Walker<Character>("Boar", new Vector3(10f, G, 0f), new Vector3(10f, G, 14f));
            try
            {
                SteeringPipeline.RegisterContributor(new Veer { Weight = 3f });
                TestHost.Frames(2);
                // Weight 3 outweighs the pull toward the goal at +z, turning the look direction
                // almost fully to -x.
                Assert.True(agent.GetLookDir().x < -0.9f);
            }
            finally
            {
                // The pipeline outlives the world: what stays registered adds nothing.
                SteeringPipeline.RegisterContributor(new Veer { Weight = 0f });
            }
            TestHost.Frames(2);
            // The walker is back on its straight line, so the weight-3 contributor was replaced
            // rather than kept alongside the weight-0 one.
            Assert.Equal(0f, agent.GetLookDir().x, 3);
        }

        [Fact]
        public void DebugSteering_DrawsTheMapRaysOfAMovingAgent()
        {
            using var host = new TestHost();
            Walkers.Walker<Character>("Boar", new Vector3(10f, G, 0f), new Vector3(10f, G, 14f));
            TestHost.Frames(2);
            // With the overlay off, a moving agent draws nothing.
            Assert.Empty(GL.Lines);

            TestHost.Run("vikingai debug steering");
            TestHost.Frames(1);
            // Interest rays (green) fan round the goal direction, and the resolved direction (cyan) points at it.
            Assert.Contains(GL.Lines, l => l.color.Equals(Color.cyan) && (l.b - l.a).normalized == Vector3.forward);
            Assert.True(GL.Lines.Count(l => l.color.Equals(Color.green)) >= 5);
        }
    }
}
