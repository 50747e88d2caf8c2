/*
 * Exercises the brain pipeline, the attack-token coordinator, pack flanking, target scoring and
 * investigation on creatures the game updates frame by frame. Each test builds its own world
 * inside a disposed TestHost, then steps frames. It reads the outcome back through
 * BrainPipeline.GetActiveModule, the creature's sensory track, its position and the GUI labels the
 * debug draw leaves. HoldModule and FlatScorer are registered into shared registries. Their fixed
 * Ids let a second registration show that a matching Id replaces the first.
 */
using System.Linq;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Profiles;
using VikingAI.Tactics;
using Xunit;
using static VikingAI.Tests.SensesTests;
using static VikingAI.Tests.TestHost;

namespace VikingAI.Tests
{
    // Jobs 18, 19 and 20: the brain pipeline, pack flanking and investigation on creatures the game updates.
    public class BrainTests
    {
        // A module that takes over one given creature and holds it still.
        private sealed class HoldModule : IAIBrainModule
        {
            /// <summary>
            /// Fixed for every instance, so registering a second HoldModule replaces the first
            /// rather than adding a rival bid.
            /// </summary>
            public string Id => "Tests.Hold";
            /// <summary>
            /// The only creature this module bids for. Reassigning it moves the bid to another
            /// creature without registering again.
            /// </summary>
            public BaseAI For;
            /// <summary>
            /// Bid for For: 90 outbids the game's own update in these tests, and 0 hands the
            /// creature back to the game.
            /// </summary>
            public float Utility = 90f;
            /// <summary>
            /// Counts Tick calls, so after 10 frames a value of 10 shows the module ran once per
            /// frame.
            /// </summary>
            public int Ticks;
            /// <summary>
            /// Every other creature gets 0, so the module never takes over creatures it was not
            /// aimed at.
            /// </summary>
            public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile) => ai == For ? Utility : 0f;
            public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
            {
                Ticks++;
                // Stopping movement each tick is what keeps the creature exactly at its spawn
                // point while the module holds it.
                ai.StopMoving();
                // Returning true reports the tick as handled; the pipeline test then sees no alert
                // and no movement from the game's own logic.
                return true;
            }
        }

        /// <summary>
        /// Gives every candidate the same score, so any change in the total is exactly this
        /// scorer's share.
        /// </summary>
        private sealed class FlatScorer : ITargetScorer
        {
            public float Score;
            public string Id => "Tests.Flat";
            public float ScoreTarget(BaseAI ai, Character agent, AgentBehaviorProfile profile, Character candidateTarget) => Score;
        }

        /// <summary>
        /// Horizontal distance only: (3, 9, 4) against (0, 0, 0) gives 5, whatever the heights.
        /// </summary>
        private static float DistXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        [Fact]
        public void Pipeline_TopModuleReplacesGameUpdate_TargetStillUpdated_SameIdReplaces_SleeperLeftToGame()
        {
            using var host = new TestHost();
            Humanoid greyling = Spawn(At(0f, 8f));
            // The game's own senses, so the game's UpdateTarget picks the player on the first update.
            greyling.GetComponent<ZNetView>().GetZDO().Set(AgentProfileRegistry.ZdoKeyPerceptionExempt, 1);
            MonsterAI ai = AI(greyling);
            var hold = new HoldModule { For = ai };
            // Registered before the first frame, so the module wins from the first update on.
            BrainPipeline.RegisterModule(hold);

            TestHost.Frames(10);
            // One tick per frame over 10 frames, with no frame left to the game.
            Assert.Equal(10, hold.Ticks);
            Assert.Same(hold, BrainPipeline.GetActiveModule(ai));
            // The player still became the target while the module held the creature, so target
            // selection kept running.
            Assert.Same(host.Player, ai.GetTargetCreature());
            Assert.False(ai.IsAlerted());
            // Not alerted and not moved an inch: the game's alert and movement steps were skipped
            // while the module held it.
            Assert.Equal(At(0f, 8f), greyling.transform.position);

            var replacement = new HoldModule { For = ai };
            BrainPipeline.RegisterModule(replacement);
            TestHost.Frames(5);
            // Same Id as hold, so hold stops at 10 ticks and only the replacement counts the next
            // 5 frames.
            Assert.Equal(10, hold.Ticks);
            Assert.Equal(5, replacement.Ticks);

            // With its bid at 0 no module wants the creature, so the game's update runs again.
            replacement.Utility = 0f;
            TestHost.Frames(10);
            Assert.Null(BrainPipeline.GetActiveModule(ai));
            Assert.True(ai.IsAlerted());
            // Now alerted, and it has moved from z = 8 toward the player standing at the origin.
            Assert.True(greyling.transform.position.z < 7.5f);

            // Spawned without AI, then given a MonsterAI set to sleep.
            Humanoid sleeper = Spawn(At(20f, 20f), withAI: false);
            var sleeperAI = sleeper.gameObject.AddComponent<MonsterAI>();
            sleeperAI.m_sleeping = true;
            replacement.For = sleeperAI;
            replacement.Utility = 90f;
            // The module bids 90 for the sleeper, yet its tick count stays at 5 and no module is
            // active, so a sleeping creature stays with the game.
            TestHost.Frames(10);
            Assert.Equal(5, replacement.Ticks);
            Assert.Null(BrainPipeline.GetActiveModule(sleeperAI));
        }

        [Fact]
        public void PackFlank_ThreeTokenHoldersAttack_FourthCirclesFacingPlayer_AndDebugDrawsTokens()
        {
            using var host = new TestHost();
            Player player = host.Player;
            // Enough health to survive 200 frames of attacks from three creatures.
            player.m_health = 10000f;
            // Three tokens for four pack members, so exactly one creature is left without one.
            ModConfig.MaxSimultaneousAttackTokens.Value = 3;
            // No strafing, so only the flank module turns the circling creature to the player.
            ModConfig.VanillaHumanoidsStrafeInCombat.Value = false;
            // Turns on the token debug draw, whose labels are counted at the end.
            TestHost.Run("vikingai debug tokens");
            // Four creatures 6 m from the player on each axis, yawed to face the origin, e.g. yaw
            // 270 at (6, 0) faces -x.
            Humanoid[] pack = { Spawn(At(0f, 6f)), Spawn(At(6f, 0f), yaw: 270f), Spawn(At(-6f, 0f), yaw: 90f), Spawn(At(0f, -6f), yaw: 0f) };
            TestHost.Frames(200);

            // Only a creature run by the flank module counts as a flanker; Assert.Single then
            // demands exactly one.
            Humanoid[] flankers = pack.Where(c => BrainPipeline.GetActiveModule(c.GetBaseAI()) is PackFlankBrainModule).ToArray();
            Humanoid flanker = Assert.Single(flankers);
            // The three token holders have no active module, so the game's own AI does their
            // attacking.
            Assert.All(pack.Except(flankers), c => Assert.Null(BrainPipeline.GetActiveModule(c.GetBaseAI())));
            // Lost health proves the token holders' attacks landed.
            Assert.True(player.GetHealth() < player.GetMaxHealth());
            // The flanker circles at 3.5 to 6.5 m instead of closing in.
            Assert.InRange(DistXZ(flanker.transform.position, player.transform.position), 3.5f, 6.5f);
            Vector3 toPlayer = player.transform.position - flanker.transform.position;
            toPlayer.y = 0f;
            // A dot product over 0.9 means the flanker faces within about 26 degrees of the
            // player.
            Assert.True(Vector3.Dot(flanker.transform.forward, toPlayer.normalized) > 0.9f);
            // Label counts the token debug draw left with three holders and one flanker.
            Assert.Equal(6, GUI.Labels.Count(l => l.text == "[TOKEN: ENGAGE]"));
            Assert.Equal(2, GUI.Labels.Count(l => l.text == "[FLANKING RING]"));
        }

        [Fact]
        public void AttackTokens_ExpireUnlessRenewed_MuchCloserAgentTakesOldToken()
        {
            using var host = new TestHost();
            Player player = host.Player;
            // Three slots for six agents.
            ModConfig.MaxSimultaneousAttackTokens.Value = 3;
            // far[4] stands a little closer than the others, not much closer.
            Humanoid[] far = new[] { At(-2f, 10f), At(-1f, 10f), At(0f, 10f), At(1f, 10f), At(0f, 9.8f) }.Select(p => Spawn(p, withAI: false)).ToArray();
            Humanoid near = Spawn(At(0f, 2f), withAI: false);
            // True when the agent is granted a token or keeps the one it already holds.
            bool Ask(Character c) => CombatPackCoordinator.RequestOrHoldAttackToken(c, AgentProfileRegistry.GetProfile(c), player);

            // The first three fill all slots and the fourth is refused.
            Assert.True(Ask(far[0]) && Ask(far[1]) && Ask(far[2]));
            Assert.False(Ask(far[3]));
            // 50 frames of 0.02 s, so the tokens are 1 s old.
            TestHost.Frames(50);
            // Tokens younger than 1.8 s are not taken, even by a much closer agent.
            Assert.False(Ask(near));
            // far[0] and far[1] renew theirs at t = 1 s, while far[2]'s is left unrenewed.
            Assert.True(Ask(far[0]) && Ask(far[1]));
            // t = 2 s.
            TestHost.Frames(50);
            // Only 0.2 m closer than the holders, far[4] is still refused.
            Assert.False(Ask(far[4]));
            // 8 m closer than the holders, near now gets a token.
            Assert.True(Ask(near));
            // far[0], which held one a second ago, has lost it.
            Assert.False(Ask(far[0]));
            // 45 frames more: t = 2.9 s.
            TestHost.Frames(45);
            // far[2] stopped asking 2.9 s ago and its token expired; far[1]'s renewed one holds.
            Assert.True(Ask(far[3]));
            // Slots are now held by near, far[1] and far[3], so far[4] still gets none.
            Assert.False(Ask(far[4]));
        }

        [Fact]
        public void PackFlank_RaisedUnreachablePlayerGives75_BowUserLeftAlone()
        {
            using var host = new TestHost();
            Player player = host.Player;
            // The mod's nav grid reads a solid box as a deck it can reach; without it the game's path fails.
            ModConfig.EnableHierarchicalNavGraph.Value = false;
            // An 8 by 8 box 3 m high, with the player placed on its top 3 m up.
            Walkers.Box(At(0f, 0f), new Vector3(8f, 3f, 8f));
            player.transform.position = At(0f, 0f, 3f);

            // Melee and archer stand 10 m either side, each yawed toward the box.
            Humanoid melee = Spawn(At(10f, 0f), yaw: 270f), archer = Spawn(At(-10f, 0f), yaw: 90f);
            var bow = new ItemDrop.ItemData();
            bow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            // A 20 m attack range on the bow makes the archer a ranged fighter.
            bow.m_shared.m_aiAttackRange = 20f;
            archer.GetInventory().AddItem(bow);
            archer.EquipItem(bow);
            Hit(melee, player);
            Hit(archer, player);
            TestHost.Frames(5);

            IAIBrainModule module = BrainPipeline.GetActiveModule(melee.GetBaseAI());
            Assert.IsType<PackFlankBrainModule>(module);
            // For a raised player the melee creature cannot reach, the flank module bids exactly
            // 75.
            Assert.Equal(75f, module.EvaluateUtility(melee.GetBaseAI(), melee, AgentProfileRegistry.GetProfile(melee)));
            Assert.Null(BrainPipeline.GetActiveModule(archer.GetBaseAI()));
            // The bow user gets a zero bid and no active module, so the game keeps control of it.
            Assert.Equal(0f, module.EvaluateUtility(archer.GetBaseAI(), archer, AgentProfileRegistry.GetProfile(archer)));
        }

        [Fact]
        public void TargetScore_SumsDefaultProximityAndRegisteredScorers_SameIdReplaces()
        {
            using var host = new TestHost();
            // 10 m in front of the player.
            Humanoid greyling = Spawn(At(0f, 10f), yaw: 0f);
            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(greyling);
            float Score() => CombatPackCoordinator.EvaluateTotalTargetScore(greyling.GetBaseAI(), greyling, profile, host.Player);

            // The default proximity term alone gives 50 at 10 m, checked to 3 decimals.
            Assert.Equal(50f, Score(), 3);
            CombatPackCoordinator.RegisterTargetScorer(new FlatScorer { Score = 5f });
            // 50 + 5: registered scorers add to the total.
            Assert.Equal(55f, Score(), 3);
            // Same Id as the first FlatScorer, so this one replaces it. The total falls back to 50
            // instead of staying at 55.
            CombatPackCoordinator.RegisterTargetScorer(new FlatScorer { Score = 0f });
            Assert.Equal(50f, Score(), 3);
        }

        [Fact]
        public void Investigate_SuspiciousStopsAndLooks_AlertedWalksThereAndSearchesUntilTimeout()
        {
            using var host = new TestHost();
            Player player = host.Player;
            // A greyling walking toward a marker, with the player walking softly behind it.
            Humanoid greyling = Spawn(At(0f, 4f), yaw: 90f);
            // Following a marker 9 m along +x keeps the greyling walking, so the check below can
            // show it stopping.
            AI(greyling).SetFollowTarget(Walkers.Marker(At(9f, 4f)));
            player.SetWalk(true);
            player.SetMoveDir(Vector3.right);
            SensoryTrack track = Track(greyling);
            Vector3 moveBefore = Vector3.zero;
            // Steps at most 100 frames until the stage leaves Unaware. moveBefore keeps the move
            // direction from the frame before the change.
            for (int i = 0; i < 100 && track.Stage == DetectionStage.Unaware; i++)
            {
                moveBefore = greyling.GetMoveDir();
                TestHost.Frames(1);
            }
            // Stopping the player ends the footsteps, so the frames after this add no new noise.
            player.SetMoveDir(Vector3.zero);
            Assert.Equal(DetectionStage.Suspicious, track.Stage);
            // It was still walking right up to the change.
            Assert.True(moveBefore.magnitude > 0.5f);
            TestHost.Frames(10);
            Assert.Equal(DetectionStage.Suspicious, track.Stage);
            // Suspicious means standing still, not walking on to the marker.
            Assert.Equal(Vector3.zero, greyling.GetMoveDir());
            Vector3 toSound = track.LastKnownPos - greyling.transform.position;
            toSound.y = 0f;
            // A dot product over 0.99 means it looks within about 8 degrees of the last known
            // position.
            Assert.True(Vector3.Dot(greyling.GetLookDir(), toSound.normalized) > 0.99f);

            // With no decay the searcher cannot fall back to a calmer stage during the search,
            // which is set to last 5 s.
            ModConfig.DetectionDecayRate.Value = 0f;
            ModConfig.SearchDurationSeconds.Value = 5f;
            Humanoid searcher = Spawn(At(0f, 60f), yaw: 0f);
            // A small roam range and a short interval keep the search wandering close to the
            // centre.
            AI(searcher).m_randomMoveRange = 2f;
            AI(searcher).m_randomMoveInterval = 0.4f;
            Vector3 centre = At(0f, 68f);
            // A projectile-hit noise 8 m ahead with a 10 m range alerts the searcher at once.
            BaseAI.DoProjectileHitNoise(centre, 10f, null);
            Assert.Equal(DetectionStage.Alerted, Track(searcher).Stage);
            // 125 frames is 2.5 s, enough to walk the 8 m.
            TestHost.Frames(125);
            Assert.True(DistXZ(searcher.transform.position, centre) < 2.2f);
            Vector3 arrived = searcher.transform.position;
            // 1.5 s later it is still investigating, has moved off its arrival point, and stays
            // within 3 m of the centre.
            TestHost.Frames(75);
            Assert.IsType<InvestigateBrainModule>(BrainPipeline.GetActiveModule(searcher.GetBaseAI()));
            Assert.NotEqual(arrived, searcher.transform.position);
            Assert.True(DistXZ(searcher.transform.position, centre) < 3f);
            // 5.2 s after the noise, past the 5 s search, the module has let go.
            TestHost.Frames(60);
            Assert.Null(BrainPipeline.GetActiveModule(searcher.GetBaseAI()));
        }
    }
}
