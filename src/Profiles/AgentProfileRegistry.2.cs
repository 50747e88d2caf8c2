/*
 * Resolves the behavior profile for each character and caches it in a ConditionalWeakTable keyed
 * by that character. GetProfile returns the cached profile when there is one. Otherwise it clones
 * a prefab profile registered under the cleaned name, or builds a default from configuration and
 * the character's agent type. A ZDO custom-NPC marker replaces that profile with villager
 * defaults, and the result is cached. Every lookup reapplies configuration-driven flags, so config
 * changes reach cached profiles. SetInstanceProfile replaces the cached entry and can write the
 * marker and role bits to the ZDO for GetProfile to read back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using VikingAI.Configuration;

namespace VikingAI.Profiles
{
    /// <summary>
    /// Registry binding AgentBehaviorProfiles to character instances.
    /// Uses System.Runtime.CompilerServices.ConditionalWeakTable so profiles are released together with their characters.
    /// Supports ZDO persistence for custom role overrides.
    /// </summary>
    public static class AgentProfileRegistry
    {
        /// <summary>
        /// String keys hashed into the integer ZDO keys that store the role flags, the custom NPC
        /// marker and the two exemption values.
        /// </summary>
        public static readonly int ZdoKeyRoleFlags = "VAI_v1_Roles".GetStableHashCode();
        public static readonly int ZdoKeyCustomNpc = "VAI_v1_IsNpc".GetStableHashCode();
        public static readonly int ZdoKeyPerceptionExempt = "VAI_PerceptionExempt".GetStableHashCode();
        public static readonly int ZdoKeySoMExempt = "SoMStealthExempt".GetStableHashCode();

        private static readonly AccessTools.FieldRef<Character, ZNetView> _charNView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// Gives other code access to the character's private network view; returns null for a null
        /// character.
        /// </summary>
        public static ZNetView GetNView(Character character)
        {
            if (character == null) return null;
            return _charNView(character);
        }

        // Per-prefab profile overrides registered by name
        private static readonly Dictionary<string, AgentBehaviorProfile> _prefabProfiles =
            new(StringComparer.OrdinalIgnoreCase);

        // Weakly keyed profiles bound to living entities
        private static readonly ConditionalWeakTable<Character, AgentBehaviorProfile> _instanceProfiles = new();

        /// <summary>
        /// Stored under the cleaned name and matched case-insensitively, so "Troll(Clone)" and
        /// "troll" reach the same entry; a later registration for that name replaces the earlier
        /// one. GetProfile clones the stored profile, so later edits to it affect only characters
        /// resolved afterwards.
        /// </summary>
        public static void RegisterPrefabProfile(string prefabName, AgentBehaviorProfile profile)
        {
            if (string.IsNullOrEmpty(prefabName) || profile == null) return;
            profile.PrefabName = prefabName;
            _prefabProfiles[CleanName(prefabName)] = profile;
        }

        public static void SetInstanceProfile(Character character, AgentBehaviorProfile profile, bool persistRoleToZdo = false)
        {
            if (character == null || profile == null) return;
            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
            // first.
            _instanceProfiles.Remove(character);
            _instanceProfiles.Add(character, profile);

            var nview = GetNView(character);
            // Only the owner writes to the ZDO; without ownership the profile is cached locally
            // only.
            if (persistRoleToZdo && nview != null && nview.IsValid() && nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();
                zdo.Set(ZdoKeyCustomNpc, profile.IsCustomNpc);
                zdo.Set(ZdoKeyRoleFlags, (int)profile.Roles);
            }
        }

        public static AgentBehaviorProfile GetProfile(Character character)
        {
            // A null character gets a fresh default profile that is not cached.
            if (character == null) return new AgentBehaviorProfile();

            if (_instanceProfiles.TryGetValue(character, out var activeInstance))
            {
                // Cached profiles are updated in place from the current configuration on every
                // lookup.
                SyncDynamicTamedFlags(character, activeInstance);
                return activeInstance;
            }

            // Instance names carry suffixes such as "(Clone)", which CleanName strips before
            // matching.
            string prefabName = CleanName(character.gameObject.name);

            AgentBehaviorProfile profile;
            if (_prefabProfiles.TryGetValue(prefabName, out var genericProfile))
            {
                // Cloned so that per-character flag syncing does not change the shared registered
                // profile.
                profile = genericProfile.Clone();
            }
            else
            {
                profile = BuildDynamicDefaultProfile(character, prefabName);
            }

            // Check the network ZDO for custom NPC role declarations
            var nview = GetNView(character);
            if (nview != null && nview.IsValid())
            {
                ZDO zdo = nview.GetZDO();
                // A ZDO custom NPC marker overrides both the registered and the built profile,
                // using villager defaults with the stored role bits; companions also get portal
                // traversal.
                if (zdo != null && zdo.GetBool(ZdoKeyCustomNpc, false))
                {
                    int rawFlags = zdo.GetInt(ZdoKeyRoleFlags, 0);
                    profile = AgentBehaviorProfile.CreateVillagerDefault(prefabName, (NpcRoleFlags)rawFlags);
                    if ((profile.Roles & NpcRoleFlags.Companion) != 0) profile.CanTraversePortals = true;
                }
            }

            SyncDynamicTamedFlags(character, profile);
            // The lookup above found no entry for this character, so Add does not meet an existing
            // key.
            _instanceProfiles.Add(character, profile);
            return profile;
        }

        private static AgentBehaviorProfile BuildDynamicDefaultProfile(Character character, string prefabName)
        {
            bool isHumanoid = character is Humanoid;
            BaseAI baseAi = character.GetBaseAI();
            Pathfinding.AgentType agtType = baseAi != null ? baseAi.m_pathAgentType : Pathfinding.AgentType.Humanoid;

            float baseWeight = 1.0f;
            // Large agent types get weight 1.5 in the shared attack token budget. Every other type
            // gets 1.0, including characters without a BaseAI, which are treated as Humanoid.
            if (agtType == Pathfinding.AgentType.TrollSize || agtType == Pathfinding.AgentType.Abomination ||
                agtType == Pathfinding.AgentType.HugeSize || agtType == Pathfinding.AgentType.GoblinBruteSize) baseWeight = 1.5f;

            return new AgentBehaviorProfile
            {
                PrefabName = prefabName,
                IsCustomNpc = false,
                Roles = NpcRoleFlags.None,
                CanOpenDoors = false,
                AutoCloseDoors = false,
                MaxJumpUpHeight = ModConfig.VanillaEnemiesJumpLedges.Value ? 1.4f : 0f,
                MaxDropDownHeight = ModConfig.VanillaEnemiesJumpLedges.Value ? 2.5f : 0f,
                AllowSiegeBreachPathing = ModConfig.VanillaEnemiesBreachWeakWalls.Value,
                StrafeInCombat = isHumanoid && ModConfig.VanillaHumanoidsStrafeInCombat.Value,
                YieldToPlayers = character.IsTamed(),
                UseFormationFollowing = character.IsTamed(),
                CanTraversePortals = false,
                UsePackAttackTokens = ModConfig.VanillaEnemiesUsePackTokens.Value,
                AttackTokenWeight = baseWeight,
                UseSensoryEngine = ModConfig.VanillaEnemiesUseSensoryEngine.Value,
                CallForHelpRadius = 20f
            };
        }

        private static void SyncDynamicTamedFlags(Character character, AgentBehaviorProfile profile)
        {
            // Tamed characters always take the yield and formation settings from configuration,
            // even when the profile was built as a custom NPC, and skip the untamed refresh below.
            if (character.IsTamed())
            {
                profile.YieldToPlayers = ModConfig.EnablePlayerYieldOnApproach.Value;
                profile.UseFormationFollowing = ModConfig.EnableFollowerFormations.Value;
                return;
            }

            // Untamed characters fall back to vanilla parameters
            // only if their profile was not explicitly constructed as a custom NPC.
            if (!profile.IsCustomNpc)
            {
                // These values mirror BuildDynamicDefaultProfile, so a cached default profile
                // tracks the current config.
                profile.UsePackAttackTokens = ModConfig.VanillaEnemiesUsePackTokens.Value;
                profile.StrafeInCombat = character is Humanoid && ModConfig.VanillaHumanoidsStrafeInCombat.Value;
                profile.MaxJumpUpHeight = ModConfig.VanillaEnemiesJumpLedges.Value ? 1.4f : 0f;
                profile.MaxDropDownHeight = ModConfig.VanillaEnemiesJumpLedges.Value ? 2.5f : 0f;
                profile.AllowSiegeBreachPathing = ModConfig.VanillaEnemiesBreachWeakWalls.Value;
                profile.UseSensoryEngine = ModConfig.VanillaEnemiesUseSensoryEngine.Value;
            }
        }

        private static string CleanName(string name)
        {
            // Cuts at the first "(" only when it is not the first character: "Troll(Clone)"
            // becomes "Troll", "(x)" is only trimmed, and a name without "(" is just trimmed.
            int idx = name.IndexOf('(');
            if (idx > 0) return name.Substring(0, idx).Trim();
            return name.Trim();
        }

        public static bool IsPerceptionExempt(Character character)
        {
            var nview = GetNView(character);
            if (nview == null || !nview.IsValid()) return false;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return false;
            
            // A non-zero value under either exemption key makes the character exempt; an invalid
            // view or a missing ZDO counts as not exempt.
            return zdo.GetInt(ZdoKeyPerceptionExempt, 0) != 0 || zdo.GetInt(ZdoKeySoMExempt, 0) != 0;
        }
    }
}
