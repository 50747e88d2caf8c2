/*
 * Checks the sensory engine on MonsterAI creatures that the game updates once per TestHost.Frames
 * step. Tests cover how detection builds through its stages and what stops or shortens sight. They
 * also cover hearing, decay and falling back to the game's senses. Further tests check NoMonsters,
 * damage alarms, projectile noise and hostility. Spawn, AI, Track and Hit are internal, so other
 * test classes can reuse them. Detects spawns a single observer, watches it, then removes it, so
 * the cases in one test can run one after another on the same world.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Profiles;
using VikingAI.Tactics;
using Xunit;
using static VikingAI.Tests.TestHost;

namespace VikingAI.Tests
{
    // Jobs 16, 17 and 21: senses, alarms and hostility on creatures the game updates each frame.
    public class SensesTests
    {
        // A creature as the game builds one; yaw 180 faces the player at the origin from +z. Without AI it only stands.
        internal static Humanoid Spawn(Vector3 pos, float yaw = 180f, Character.Faction faction = Character.Faction.ForestMonsters, bool withAI = true, string name = "Greyling") =>
            TestHost.SpawnCreature<Humanoid>(name, pos, faction, 200f, withAI, yaw);

        /// <summary>
        /// Valid only for creatures spawned with AI, which get a MonsterAI.
        /// </summary>
        internal static MonsterAI AI(Character c) => (MonsterAI)c.GetBaseAI();
        /// <summary>
        /// Tracks are keyed by the creature's BaseAI, so reading one never needs the creature to
        /// have sensed anything yet.
        /// </summary>
        internal static SensoryTrack Track(Character c) => SensoryMemoryController.GetOrCreateTrack(c.GetBaseAI());

        internal static void Hit(Character target, Character attacker)
        {
            // A 5-point slash hit with the attacker set goes through the game's damage path. The
            // alarm tests rely on that path to engage the victim and know who struck.
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 5f } };
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        // Spawns an observer, lets the game update it for up to 0.4 s and tells whether it picked up any stimulus.
        private static bool Detects(Vector3 pos, float yaw = 180f)
        {
            Humanoid observer = Spawn(pos, yaw);
            bool detected = false;
            // 20 frames at the default 0.02 s is 0.4 s. The loop stops on the first frame the
            // detection level rises above zero.
            for (int i = 0; i < 20 && !detected; i++)
            {
                TestHost.Frames(1);
                detected = Track(observer).DetectionLevel > 0f;
            }
            Object.Destroy(observer.gameObject);
            // The target's cover is sampled at most four times a second: let the next case see a fresh sample.
            TestHost.Frames(15);
            return detected;
        }

        [Fact]
        public void Senses_PlayerInFront_BuildsThroughStages_AndDebugDrawsThem()
        {
            using var host = new TestHost();
            TestHost.Run("vikingai debug senses");
            // 10 m in front and facing the player, well inside day sight range.
            Humanoid greyling = Spawn(At(0f, 10f));
            var stages = new List<DetectionStage> { Track(greyling).Stage };
            var labels = new HashSet<string>();
            // 60 frames is 1.2 s. Each stage change is recorded once, and the first word of every
            // debug label drawn is collected.
            for (int i = 0; i < 60; i++)
            {
                TestHost.Frames(1);
                DetectionStage stage = Track(greyling).Stage;
                if (stages[^1] != stage) stages.Add(stage);
                foreach (var (_, text) in GUI.Labels) labels.Add(text.Split(' ')[0]);
            }
            // The exact sequence shows no stage was skipped or repeated on the way to Engaged.
            Assert.Equal(new[] { DetectionStage.Unaware, DetectionStage.Suspicious, DetectionStage.Alerted, DetectionStage.Engaged }, stages);
            Assert.Same(host.Player, Track(greyling).Target);
            Assert.Same(host.Player, AI(greyling).GetTargetCreature());
            // Every one of the three stage words was drawn as a label at some point.
            Assert.Subset(labels, new HashSet<string> { "Suspicious", "Alerted", "Engaged" });
        }

        [Fact]
        public void Sight_FailsBehind_BehindWall_InMist_AndBeyondRange()
        {
            using var host = new TestHost();
            Assert.True(Detects(At(0f, 10f)));
            // Yaw 0 faces away from the player, and 42 m is past sight range, so neither case
            // detects.
            Assert.False(Detects(At(0f, 10f), yaw: 0f));
            Assert.False(Detects(At(0f, 42f)));

            // A 4 m wall halfway between observer and player blocks the line of sight at 10 m.
            GameObject wall = Walkers.Box(At(0f, 5f), new Vector3(4f, 4f, 0.3f));
            Assert.False(Detects(At(0f, 10f)));
            Object.Destroy(wall);

            // A 3 m mist volume around the player hides it at 10 m. The mist stays for the rest of
            // this test, which checks nothing after it.
            new GameObject("mist").AddComponent<ParticleMist>().AddMistVolume(At(0f, 0f), 3f);
            Assert.False(Detects(At(0f, 10f)));
        }

        [Fact]
        public void SightRange_ShortenedByNightShadowFoliageCrouch_LengthenedByFire()
        {
            using var host = new TestHost();
            Assert.True(Detects(At(0f, 32f)));

            // A day fraction of 0 is night, which pulls sight below 32 m. A burning fire pit 1.2 m
            // from the player lights it enough to be seen again.
            EnvMan.instance.m_dayFraction = 0f;
            Assert.False(Detects(At(0f, 32f)));
            Fireplace fire = ExampleWorld.PlacePiece<Fireplace>("fire_pit", At(1.2f, 0f), new Vector3(0.8f, 0.4f, 0.8f));
            Assert.True(Detects(At(0f, 32f)));
            Object.Destroy(fire.gameObject);
            EnvMan.instance.m_dayFraction = 0.4f;

            // A sun pitched 80° down and a 3 m roof over the player put it in shadow. The roof
            // uses the piece layer so it counts as cover.
            var sun = new GameObject("sun").AddComponent<Light>();
            sun.transform.rotation = Quaternion.Euler(80f, 0f, 0f);
            RenderSettings.sun = sun;
            var roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
            roof.transform.position = At(0f, 0f, 3f);
            roof.AddComponent<BoxCollider>().size = new Vector3(3f, 0.2f, 3f);
            Assert.False(Detects(At(0f, 32f)));
            Object.Destroy(roof);

            // A small collider named Bush01 beside the player counts as foliage cover.
            var bush = new GameObject("Bush01") { layer = LayerMask.NameToLayer("Default") };
            bush.transform.position = At(-1.2f, 0f, 0.5f);
            bush.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1f, 0.6f);
            Assert.False(Detects(At(0f, 32f)));
            Object.Destroy(bush);

            host.Player.SetCrouch(true);
            // Crouching brings the sight range below 32 m but leaves it above 18 m.
            Assert.False(Detects(At(0f, 32f)));
            Assert.True(Detects(At(0f, 18f)));
        }

        [Fact]
        public void Hearing_FollowsAcousticRadius_AndIndoorCap()
        {
            using var host = new TestHost();
            Player player = host.Player;
            // Observers face away, so only hearing can pick the player up.
            Assert.False(Detects(At(0f, 1f), yaw: 0f));
            // Walking along +x. The 15 frames let the movement state settle before the observer
            // spawns.
            player.SetMoveDir(Vector3.right);
            TestHost.Frames(15);
            // The observer stands 13 m behind the player with yaw 270, facing away from it. A walk
            // is not heard at 13 m but a run is.
            Assert.False(Detects(player.transform.position - new Vector3(13f, 0f, 0f), yaw: 270f));
            player.SetRun(true);
            TestHost.Frames(15);
            Assert.True(Detects(player.transform.position - new Vector3(13f, 0f, 0f), yaw: 270f));

            // High above the ground the player counts as indoors. The capped hearing range then
            // lies between 10 and 13 m for the same run.
            player.transform.position = new Vector3(0f, 5000f, 0f);
            TestHost.Frames(15);
            Assert.False(Detects(player.transform.position - new Vector3(13f, 0f, 0f), yaw: 270f));
            Assert.True(Detects(player.transform.position - new Vector3(10f, 0f, 0f), yaw: 270f));
        }

        [Fact]
        public void Detection_DecaysAfterQuietSpell_AndStagesFallBack()
        {
            using var host = new TestHost();
            Humanoid greyling = Spawn(At(0f, 10f), yaw: 0f);
            // Ghost mode keeps the player from being sensed directly, so only the hit raises
            // detection.
            host.Player.SetGhostMode(true);
            Hit(greyling, host.Player);
            SensoryTrack track = Track(greyling);
            Assert.Equal(DetectionStage.Engaged, track.Stage);
            // Detection stays at 1 for 1.2 s after the hit. It drops to Alerted by 2.2 s and to
            // Suspicious by 3.7 s.
            TestHost.Frames(60);
            Assert.Equal(1f, track.DetectionLevel);
            TestHost.Frames(50);
            Assert.Equal(DetectionStage.Alerted, track.Stage);
            TestHost.Frames(75);
            Assert.Equal(DetectionStage.Suspicious, track.Stage);
        }

        [Fact]
        public void GameSenses_WhenExemptOrWithoutEngine_NothingSensedUnderNoMonsters()
        {
            using var host = new TestHost();
            EnvMan.instance.m_dayFraction = 0f;
            // Three observers at 20 m, at night: one uses the engine, one is exempt through its
            // ZDO, one has a profile with the engine off.
            Humanoid engine = Spawn(At(-3f, 20f)), exempt = Spawn(At(0f, 20f)), plain = Spawn(At(3f, 20f));
            exempt.GetComponent<ZNetView>().GetZDO().Set(AgentProfileRegistry.ZdoKeyPerceptionExempt, 1);
            AgentBehaviorProfile noEngine = AgentBehaviorProfile.CreateCompanionDefault();
            noEngine.UseSensoryEngine = false;
            AgentProfileRegistry.SetInstanceProfile(plain, noEngine);
            TestHost.Frames(2);
            // At night 20 m is beyond the engine's sight; the game's own sight ignores the dark.
            Assert.Null(AI(engine).GetTargetCreature());
            Assert.Same(host.Player, AI(exempt).GetTargetCreature());
            Assert.Same(host.Player, AI(plain).GetTargetCreature());
            // The exempt creature's track is never fed, so it stays at 0.
            Assert.Equal(0f, Track(exempt).DetectionLevel);

            foreach (Humanoid c in new[] { engine, exempt, plain }) Object.Destroy(c.gameObject);
            EnvMan.instance.m_dayFraction = 0.4f;
            // Under NoMonsters a creature 5 m away, facing the player, gains neither a target nor
            // detection in 0.6 s.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoMonsters);
            Humanoid wild = Spawn(At(0f, 5f));
            TestHost.Frames(30);
            Assert.Null(AI(wild).GetTargetCreature());
            Assert.Equal(0f, Track(wild).DetectionLevel);
        }

        [Fact]
        public void Alarm_DamageEngages_AndCallsUnalertedAlliesInRadius()
        {
            using var host = new TestHost();
            Player player = host.Player;
            // All face away from the still player, so none senses it by itself.
            Humanoid victim = Spawn(At(0f, 8f), yaw: 0f), ally = Spawn(At(4f, 12f), yaw: 0f),
                     far = Spawn(At(0f, 30f), yaw: 0f), busy = Spawn(At(-4f, 12f), yaw: 0f),
                     other = Spawn(At(-40f, -40f), faction: Character.Faction.Undead, withAI: false);
            // A noise from "other" alerts "busy" first. Later, "busy" keeps "other" as its target,
            // because the alarm only calls unalerted allies.
            BaseAI.DoProjectileHitNoise(busy.transform.position, 1f, other);
            Assert.Equal(DetectionStage.Alerted, Track(busy).Stage);

            // The hit engages the victim at once. The allies change only over the next frames.
            Hit(victim, player);
            Assert.Equal(DetectionStage.Engaged, Track(victim).Stage);
            Assert.Same(player, Track(victim).Target);
            TestHost.Frames(3);
            // "ally" is about 5.7 m from the victim and gets Alerted on the player at the player's
            // spot. "far" is 22 m away and stays Unaware.
            Assert.Equal(DetectionStage.Alerted, Track(ally).Stage);
            Assert.Same(player, Track(ally).Target);
            Assert.Equal(player.transform.position, Track(ally).LastKnownPos);
            Assert.Same(other, Track(busy).Target);
            Assert.Equal(DetectionStage.Unaware, Track(far).Stage);
        }

        [Fact]
        public void ProjectileHit_IsSoundImpulseAtCentre_NothingUnderNoMonsters()
        {
            using var host = new TestHost();
            Humanoid greyling = Spawn(At(0f, 10f), yaw: 0f);
            Vector3 centre = At(2f, 12f);
            // A strength 5 noise about 2.8 m from the greyling gives a detection level of 0.55 to
            // 3 places. The last known position is the impact point, not the shooter.
            BaseAI.DoProjectileHitNoise(centre, 5f, host.Player);
            SensoryTrack track = Track(greyling);
            Assert.Equal(0.55f, track.DetectionLevel, 3);
            Assert.Equal(centre, track.LastKnownPos);
            Assert.Same(host.Player, track.Target);
            // The game's own reaction (alert and target) is replaced.
            Assert.False(AI(greyling).IsAlerted());
            Assert.Null(AI(greyling).GetTargetCreature());

            Humanoid other = Spawn(At(10f, 10f), yaw: 0f);
            // Under NoMonsters the same noise sets neither the track nor the game's alert.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoMonsters);
            BaseAI.DoProjectileHitNoise(At(10f, 12f), 5f, host.Player);
            Assert.Equal(0f, Track(other).DetectionLevel);
            Assert.False(AI(other).IsAlerted());
        }

        [Fact]
        public void Hostility_CustomPlayersNpcAndAnimals_AreNotEnemies_OtherPairsKeepGame()
        {
            using var host = new TestHost();
            // The villager is given the villager profile. That profile makes it a custom NPC on
            // the Players faction.
            Humanoid villager = Spawn(At(0f, 20f), faction: Character.Faction.Players, withAI: false, name: "Villager");
            AgentProfileRegistry.SetInstanceProfile(villager, AgentBehaviorProfile.CreateVillagerDefault());
            Humanoid deer = Spawn(At(5f, 20f), faction: Character.Faction.AnimalsVeg, withAI: false, name: "Deer");
            Humanoid greyling = Spawn(At(-5f, 20f), withAI: false);

            // Custom Players NPCs and animals are not enemies in either order. The villager still
            // treats the greyling as an enemy, and the player and deer keep the game's own answer.
            Assert.False(BaseAI.IsEnemy(villager, deer));
            Assert.False(BaseAI.IsEnemy(deer, villager));
            Assert.True(BaseAI.IsEnemy(villager, greyling));
            Assert.True(BaseAI.IsEnemy(host.Player, deer));
            Assert.True(BaseAI.IsEnemy(deer, host.Player));
        }
    }
}
