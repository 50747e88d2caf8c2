using UnityEngine;
using VikingAI.FlowField;
using Xunit;
using static VikingAI.Tests.TestHost;

namespace VikingAI.Tests
{
    // Job 8: the tactical flow field round a target (the local player, standing in cell x 0..2, z 0..2).
    public class FlowFieldTests
    {
        private static readonly Vector3 TargetCell = At(1f, 1f);
        // Sample points at the middle of flow cells round the target (rows z = 9 and z = -9 and two on the grid's edges).
        private static readonly Vector3[] Points = { At(-3f, 9f), At(3f, 9f), At(-3f, -9f), At(3f, -9f), At(-9f, 1f), At(11f, 1f), At(-31f, -15f), At(-31f, -31f) };

        private static Vector3 Flow(TacticalFlowField field, Vector3 at)
        {
            Assert.True(field.TrySampleFlow(at, out Vector3 dir));
            return dir;
        }

        [Fact]
        public void Field_LeadsTowardTheTarget()
        {
            using var host = new TestHost();
            TacticalFlowField field = TacticalFlowField.GetOrUpdateForTarget(host.Player);
            foreach (Vector3 p in Points)
                Assert.True(Vector3.Dot(Flow(field, p), (TargetCell - p).normalized) > 0.9f, p.ToString());
        }

        [Fact]
        public void Field_LeadsRoundBlockedCells_AndCrowds()
        {
            using var host = new TestHost();
            // A wall piece over the flow cells x -4..4 of row z 4..6, and four characters in each cell x -4..4 of row z -6..-4.
            ExampleWorld.PlacePiece<WearNTear>("stone_wall", At(0f, 5.5f), new Vector3(8f, 2f, 0.6f));
            for (int x = -3; x <= 3; x += 2)
                for (int k = 0; k < 4; k++)
                    TestHost.SpawnCreature<Character>("Neck", At(x, -5f), withAI: false);
            TestHost.Frames(1);

            TacticalFlowField field = TacticalFlowField.GetOrUpdateForTarget(host.Player);
            // Straight toward the target these would turn inward; round the wall and the crowd they turn outward.
            Assert.True(Flow(field, At(-3f, 9f)).x < 0f);
            Assert.True(Flow(field, At(3f, 9f)).x > 0f);
            Assert.True(Flow(field, At(-3f, -9f)).x < 0f);
            Assert.True(Flow(field, At(3f, -9f)).x > 0f);
        }

        [Fact]
        public void Field_RecentresAfterAMoveOfMoreThan3m_AndFailsOffTheGrid()
        {
            using var host = new TestHost();
            TacticalFlowField field = TacticalFlowField.GetOrUpdateForTarget(host.Player);
            Assert.Equal(new Vector3(-32f, TestHost.Ground, -32f), field.OriginWorld);
            Assert.False(field.TrySampleFlow(At(40f, 0f), out _));

            host.Player.transform.position = At(2.5f, 0f);
            Assert.Equal(-32f, TacticalFlowField.GetOrUpdateForTarget(host.Player).OriginWorld.x);
            host.Player.transform.position = At(4f, 0f);
            Assert.Equal(-28f, TacticalFlowField.GetOrUpdateForTarget(host.Player).OriginWorld.x);
            Assert.True(Vector3.Dot(Flow(field, At(-8f, 1f)), Vector3.right) > 0.9f);
        }
    }
}
