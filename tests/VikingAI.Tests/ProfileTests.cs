/*
 * Checks how AgentProfileRegistry.GetProfile picks and keeps a creature's behaviour profile.
 * Vanilla creatures get a default shaped by agent type. ModConfig switches are reread on each
 * lookup and written into the same cached object. A prefab template is cloned per instance. The
 * custom-NPC flag and role flags on the ZDO choose between the template with those roles and the
 * villager preset. A profile set with persistence is rebuilt for the next instance of the same
 * ZDO. Perception exemption follows either of two ZDO keys.
 */
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Profiles;
using Xunit;

namespace VikingAI.Tests
{
    // Job 29: behaviour profiles.
    public class ProfileTests
    {
        [Fact]
        public void VanillaDefault_FromAgentTypeAndConfig_SwitchesReadOnEachLookup_TamedFromConfig()
        {
            using var host = new TestHost();
            // The two creatures differ in agent type (Humanoid and TrollSize) and in component
            // type (Humanoid and plain Character). Those are the only inputs the defaults below
            // can differ on.
            var greydwarf = TestHost.SpawnCreature<Humanoid>("Greydwarf(Clone)", new Vector3(40f, TestHost.Ground, 0f));
            var troll = TestHost.SpawnCreature<Character>("Troll(Clone)", new Vector3(0f, TestHost.Ground, 40f), agentType: Pathfinding.AgentType.TrollSize);
            TestHost.Frames(2);

            AgentBehaviorProfile g = AgentProfileRegistry.GetProfile(greydwarf);
            AgentBehaviorProfile t = AgentProfileRegistry.GetProfile(troll);
            // The "(Clone)" suffix of the object name is dropped from PrefabName.
            Assert.Equal("Greydwarf", g.PrefabName);
            Assert.False(g.IsCustomNpc || g.CanOpenDoors || g.CanTraversePortals || g.YieldToPlayers);
            Assert.Equal(1f, g.AttackTokenWeight);
            // The troll weighs 1.5 attack tokens against the greydwarf's 1, so the pack token
            // budget fills sooner with trolls.
            Assert.Equal(1.5f, t.AttackTokenWeight);
            Assert.True(g.StrafeInCombat && g.UsePackAttackTokens && g.AllowSiegeBreachPathing && g.UseSensoryEngine);
            Assert.False(t.StrafeInCombat);

            ModConfig.VanillaEnemiesUsePackTokens.Value = false;
            ModConfig.VanillaHumanoidsStrafeInCombat.Value = false;
            ModConfig.VanillaEnemiesBreachWeakWalls.Value = false;
            ModConfig.VanillaEnemiesUseSensoryEngine.Value = false;
            // Same object as before: the lookup rewrites the cached profile's switches in place,
            // so a reference held elsewhere sees the new values.
            Assert.Same(g, AgentProfileRegistry.GetProfile(greydwarf));
            Assert.False(g.StrafeInCombat || g.UsePackAttackTokens || g.AllowSiegeBreachPathing || g.UseSensoryEngine);

            // Once tamed, the troll's yield and formation flags follow EnablePlayerYieldOnApproach
            // and EnableFollowerFormations. Each change shows only after the next GetProfile call.
            troll.SetTamed(true);
            ModConfig.EnablePlayerYieldOnApproach.Value = false;
            AgentProfileRegistry.GetProfile(troll);
            Assert.False(t.YieldToPlayers);
            Assert.True(t.UseFormationFollowing);
            ModConfig.EnablePlayerYieldOnApproach.Value = true;
            ModConfig.EnableFollowerFormations.Value = false;
            AgentProfileRegistry.GetProfile(troll);
            Assert.True(t.YieldToPlayers);
            Assert.False(t.UseFormationFollowing);
        }

        [Fact]
        public void Template_ClonedPerInstance_CustomFlagGivesVillagerOrTemplate_WithStoredRoles()
        {
            using var host = new TestHost();
            AgentBehaviorProfile template = AgentBehaviorProfile.CreateCompanionDefault();
            // One prefab gets a template and one gets none. The none case lets the flagged spawns
            // below fall back to the villager preset.
            SimWorld.NpcPrefab("VAI_ProfTemplate", template);
            SimWorld.NpcPrefab("VAI_ProfPlain", null);

            Humanoid a = SimWorld.Spawn("VAI_ProfTemplate", new Vector3(4f, TestHost.Ground, 0f));
            Humanoid b = SimWorld.Spawn("VAI_ProfTemplate", new Vector3(-4f, TestHost.Ground, 0f));
            AgentBehaviorProfile pa = AgentProfileRegistry.GetProfile(a);
            AgentBehaviorProfile pb = AgentProfileRegistry.GetProfile(b);
            // Each instance of a templated prefab gets its own clone. Changing pa's jump height to
            // 9 leaves pb and the template at 1.5.
            Assert.NotSame(pa, pb);
            Assert.Equal("VAI_ProfTemplate", pa.PrefabName);
            pa.MaxJumpUpHeight = 9f;
            Assert.Equal(1.5f, pb.MaxJumpUpHeight);
            Assert.Equal(1.5f, template.MaxJumpUpHeight);

            // The custom flag on the ZDO: the template with the stored roles, else the villager preset.
            Humanoid guard = SimWorld.Spawn("VAI_ProfTemplate", new Vector3(0f, TestHost.Ground, 4f), z => Flag(z, NpcRoleFlags.Guard));
            AgentBehaviorProfile pg = AgentProfileRegistry.GetProfile(guard);
            Assert.Equal(NpcRoleFlags.Guard, pg.Roles);
            // A flagged spawn of a templated prefab keeps the template's values (jump 1.5) but
            // takes its roles from the ZDO.
            Assert.Equal(1.5f, pg.MaxJumpUpHeight);

            Humanoid companion = SimWorld.Spawn("VAI_ProfPlain", new Vector3(0f, TestHost.Ground, -4f), z => Flag(z, NpcRoleFlags.Companion | NpcRoleFlags.Farmer));
            Humanoid farmer = SimWorld.Spawn("VAI_ProfPlain", new Vector3(6f, TestHost.Ground, 6f), z => Flag(z, NpcRoleFlags.Farmer));
            Humanoid plain = SimWorld.Spawn("VAI_ProfPlain", new Vector3(-6f, TestHost.Ground, 6f));
            AgentBehaviorProfile pc = AgentProfileRegistry.GetProfile(companion);
            AgentBehaviorProfile pf = AgentProfileRegistry.GetProfile(farmer);
            Assert.True(pc.IsCustomNpc && pf.IsCustomNpc);
            Assert.Equal(NpcRoleFlags.Companion | NpcRoleFlags.Farmer, pc.Roles);
            // Without a template, the flagged NPC gets the villager preset: jump 1.2, not the
            // companion template's 1.5.
            Assert.Equal(1.2f, pc.MaxJumpUpHeight);
            Assert.True(pc.CanTraversePortals);
            // Portal use comes from the Companion role: the companion has it and the plain farmer
            // does not.
            Assert.False(pf.CanTraversePortals);
            // With no flag on the ZDO, the same prefab gives a non-custom default.
            Assert.False(AgentProfileRegistry.GetProfile(plain).IsCustomNpc);
        }

        /// <summary>
        /// Writes the two ZDO keys the registry reads to tell a custom NPC and its roles. Roles are
        /// stored as the int value of the flags.
        /// </summary>
        private static void Flag(ZDO zdo, NpcRoleFlags roles)
        {
            zdo.Set(AgentProfileRegistry.ZdoKeyCustomNpc, true);
            zdo.Set(AgentProfileRegistry.ZdoKeyRoleFlags, (int)roles);
        }

        [Fact]
        public void SetInstanceProfile_PersistedRebuiltByNextInstance_PerceptionExemptFollowsEitherFlag()
        {
            using var host = new TestHost();
            SimWorld.NpcPrefab("VAI_ProfPersist", null);
            Humanoid kept = SimWorld.Spawn("VAI_ProfPersist", new Vector3(5f, TestHost.Ground, 0f));
            Humanoid lost = SimWorld.Spawn("VAI_ProfPersist", new Vector3(-5f, TestHost.Ground, 0f));
            AgentBehaviorProfile companion = AgentBehaviorProfile.CreateCompanionDefault("VAI_ProfPersist");
            // The third argument persists the profile on the ZDO. "lost" is set without it, so
            // only "kept" can outlive its instance.
            AgentProfileRegistry.SetInstanceProfile(kept, companion, true);
            AgentProfileRegistry.SetInstanceProfile(lost, AgentBehaviorProfile.CreateCompanionDefault("VAI_ProfPersist"));
            Assert.Same(companion, AgentProfileRegistry.GetProfile(kept));
            ZDO keptZdo = SimWorld.Zdo(kept), lostZdo = SimWorld.Zdo(lost);

            // Unloaded and loaded again: a new instance of each ZDO.
            SimWorld.PlayerAt(host.Player, 500f);
            SimWorld.PlayerAt(host.Player, 0f);
            var keptAgain = ZNetScene.instance.FindInstance(keptZdo).GetComponent<Character>();
            var lostAgain = ZNetScene.instance.FindInstance(lostZdo).GetComponent<Character>();
            Assert.NotSame(kept, keptAgain);
            // No profile is cached for the new instance, so the stored one is rebuilt. That
            // rebuild gives a custom NPC with portal use and the companion default's stored roles.
            AgentBehaviorProfile rebuilt = AgentProfileRegistry.GetProfile(keptAgain);
            Assert.True(rebuilt.IsCustomNpc && rebuilt.CanTraversePortals);
            Assert.Equal(NpcRoleFlags.Companion | NpcRoleFlags.Guard, rebuilt.Roles);
            // The unpersisted profile died with its instance, so the reload gets the plain
            // default.
            Assert.False(AgentProfileRegistry.GetProfile(lostAgain).IsCustomNpc);

            Assert.False(AgentProfileRegistry.IsPerceptionExempt(keptAgain));
            keptZdo.Set(AgentProfileRegistry.ZdoKeyPerceptionExempt, 1);
            // Either exemption key set to a non-zero value makes the creature exempt. Clearing one
            // leaves the other in force.
            Assert.True(AgentProfileRegistry.IsPerceptionExempt(keptAgain));
            keptZdo.Set(AgentProfileRegistry.ZdoKeyPerceptionExempt, 0);
            keptZdo.Set(AgentProfileRegistry.ZdoKeySoMExempt, 1);
            Assert.True(AgentProfileRegistry.IsPerceptionExempt(keptAgain));
        }
    }
}
