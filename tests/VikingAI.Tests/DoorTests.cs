/*
 * Builds a wall with a door in its gap, spawns walkers that follow a marker beyond it, and steps
 * 0.02 s frames until the door's ZDO state changes. Agents open doors in their way, and doors shut
 * again after ModConfig.DoorAutoCloseDelay unless someone stands in the doorway. Keyed doors and
 * creatures without a profile leave doors shut, and a door is not reopened within 1.5 s. The last
 * test calls DoorTraversalController directly for ray blocking, opening and the choice of a
 * transit door.
 */
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Locomotion;
using VikingAI.Profiles;
using Xunit;
using static VikingAI.Tests.TestHost;

namespace VikingAI.Tests
{
    // Job 10: agents open the doors on their way, and close them behind them.
    public class DoorTests
    {

        // A wall along z = 5 with a closed door (facing +z) in the gap at x = 10.
        private static Door DoorInWall()
        {
            // Two 12 m walls centred at x = 3 and x = 17 span -3..9 and 11..23, leaving a 2 m gap
            // at x 9..11 for the door.
            Walkers.Box(At(3f, 5f), new Vector3(12f, 2.5f, 0.4f));
            Walkers.Box(At(17f, 5f), new Vector3(12f, 2.5f, 0.4f));
            return ExampleWorld.PlacePiece<Door>("wood_door", At(10f, 5f), new Vector3(2f, 2.5f, 0.2f));
        }

        /// <summary>
        /// 0 is shut and 1 is open away from the villager's side, as the tests below read it.
        /// </summary>
        private static int State(Door door) => door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state);

        private static Character Villager(Vector3 pos, Vector3 goal) =>
            Walkers.Walker<Humanoid>("TestVillager", pos, goal, AgentBehaviorProfile.CreateVillagerDefault("TestVillager", NpcRoleFlags.None));

        /// <summary>
        /// Steps one frame at a time and returns Time.time at the first check that passes. If
        /// maxSeconds runs out, the final assert fails the test; with maxSeconds 2 that is at most
        /// 100 frames.
        /// </summary>
        private static float RunUntil(System.Func<bool> done, float maxSeconds)
        {
            for (float t = 0f; t < maxSeconds; t += 0.02f)
            {
                if (done()) return Time.time;
                TestHost.Frames(1);
            }
            Assert.True(done());
            return Time.time;
        }

        [Fact]
        public void Villager_OpensTheDoorAhead_WalksThrough_AndItClosesAfterTheDelay()
        {
            using var host = new TestHost();
            Door door = DoorInWall();
            Character villager = Villager(At(10f, 1f), At(10f, 11f));

            // The time the door first left the shut state, the start of the auto-close delay.
            float opened = RunUntil(() => State(door) != 0, 2f);
            Assert.Equal(1, State(door)); // swung away from the villager, who stands on its back side
            RunUntil(() => villager.transform.position.z > 7f, 3f);
            // Runs up to 0.1 s before the delay ends; the cast truncates, so it stops at or just
            // short of that point.
            TestHost.Frames((int)((opened + ModConfig.DoorAutoCloseDelay.Value - 0.1f - Time.time) / 0.02f));
            Assert.Equal(1, State(door));
            TestHost.Frames(10);
            // Shut within 10 frames (0.2 s) of the delay ending.
            Assert.Equal(0, State(door));
        }

        [Fact]
        public void Door_StaysOpenWhileSomeoneStandsInTheDoorway()
        {
            using var host = new TestHost();
            Door door = DoorInWall();
            Villager(At(10f, 1f), At(10f, 11f));
            float opened = RunUntil(() => State(door) != 0, 2f);
            // The player stands in the doorway, 0.5 m past the door.
            host.Player.transform.position = At(10f, 5.5f);
            // 0.5 s past the delay the door is still open.
            TestHost.Frames((int)((opened + ModConfig.DoorAutoCloseDelay.Value + 0.5f - Time.time) / 0.02f));
            Assert.Equal(1, State(door));
            host.Player.transform.position = At(0f, 0f);
            TestHost.Frames(2);
            // Once the doorway is clear it shuts within 2 frames.
            Assert.Equal(0, State(door));
        }

        // Whether the door in the wall is still shut after a walker spent 2 s pressing against it on its way to a
        // goal up behind it (so high that the game's straight path passes over the door).
        private static bool StaysShut(bool keyed, AgentBehaviorProfile profile)
        {
            using var host = new TestHost();
            Door door = DoorInWall();
            // Giving the door a key item makes it a locked door.
            if (keyed) door.m_keyItem = new GameObject("CryptKey").AddComponent<ItemDrop>();
            // 1.5 m past the wall and 5 m up, out of reach, so the walker keeps pressing against
            // the door.
            Vector3 goal = At(10f, 6.5f) + Vector3.up * 5f;
            Walkers.Walker<Humanoid>("Greyling", At(10f, 1f), goal, profile);
            // 100 frames is 2 s.
            TestHost.Frames(100);
            return State(door) == 0;
        }

        [Fact]
        public void KeyedDoor_AndACreatureThatMayNotOpenDoors_LeaveTheDoorShut()
        {
            Assert.True(StaysShut(true, AgentBehaviorProfile.CreateVillagerDefault("Greyling", NpcRoleFlags.None)));
            // No profile: a greyling on its own must not open an unlocked door either.
            Assert.True(StaysShut(false, null));
        }

        [Fact]
        public void Door_IsNotToggledAgainWithin1_5s()
        {
            using var host = new TestHost();
            Door door = DoorInWall();
            Villager(At(10f, 2f), At(10f, 11f));
            float opened = RunUntil(() => State(door) != 0, 2f);
            // Shutting it right after it opens tests the re-toggle guard.
            door.GetComponent<ZNetView>().InvokeRPC("UseDoor", false); // someone shuts it in the villager's face
            // Up to 1.4 s after opening, the door stays shut; the following RunUntil then needs it
            // open again within 3 s.
            TestHost.Frames((int)((opened + 1.4f - Time.time) / 0.02f));
            Assert.Equal(0, State(door));
            RunUntil(() => State(door) != 0, 3f);
        }

        [Fact]
        public void OpenDoor_IsPathBlockedByStructure_AndTryFindTransitDoor_AnswerFromTheWorld()
        {
            using var host = new TestHost();
            // Two free-standing doors with no wall, so only the doors block rays.
            Door near = ExampleWorld.PlacePiece<Door>("wood_door", At(10f, 5f), new Vector3(2f, 2.5f, 0.2f));
            Door far = ExampleWorld.PlacePiece<Door>("wood_door", At(20f, 5f), new Vector3(2f, 2.5f, 0.2f));
            // Placed at its own goal so it does not walk.
            Character villager = Villager(At(10f, 3f), At(10f, 3f));

            Assert.True(DoorTraversalController.IsPathBlockedByStructure(At(10f, 3f), At(10f, 8f), out RaycastHit hit));
            // The closed near door is what stops the ray from z = 3 to z = 8.
            Assert.Same(near.gameObject, hit.collider.gameObject);
            Assert.True(DoorTraversalController.OpenDoor(near, villager));
            Assert.Equal(1, State(near));
            // Once the door is open the same ray passes.
            Assert.False(DoorTraversalController.IsPathBlockedByStructure(At(10f, 3f), At(10f, 8f), out _));

            // Searching 20 m round the route from (14, 0) to (15, 10) picks the near door. The
            // entrance and exit are 1.5 m either side of its plane at z = 5.
            Assert.True(DoorTraversalController.TryFindTransitDoor(At(14f, 0f), At(15f, 10f), 20f, out Door best, out Vector3 entrance, out Vector3 exit));
            Assert.Same(near, best);
            Assert.Equal(At(10f, 3.5f), entrance);
            Assert.Equal(At(10f, 6.5f), exit);
            // With a post between it and its entrance, the nearer door loses to the reachable one.
            Walkers.Box(At(12f, 2f), new Vector3(1f, 2f, 1f));
            Assert.True(DoorTraversalController.TryFindTransitDoor(At(14f, 0f), At(15f, 10f), 20f, out best, out entrance, out _));
            Assert.Same(far, best);
            Assert.Equal(At(20f, 3.5f), entrance);

            far.m_keyItem = new GameObject("CryptKey").AddComponent<ItemDrop>();
            Assert.False(DoorTraversalController.OpenDoor(far, villager));
            // A keyed door makes OpenDoor return false and leaves its state at 0.
            Assert.Equal(0, State(far));
        }
    }
}
