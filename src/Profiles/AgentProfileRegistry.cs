/*
 * Finds the behaviour profile for each character and keeps it for as long as that character lives.
 * A lookup first checks a per-instance weak table. If nothing is there, it clones a profile
 * registered under the prefab name, or builds a default from the character's AI and the config. A
 * networked flag on the character's ZDO can then replace that with a settlement preset that
 * carries stored role bits. Tamed and vanilla flags are copied from config again on every lookup,
 * so config changes apply without rebuilding. SetInstanceProfile can override one character and
 * can also persist its role bits, so other peers rebuild the same profile.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using VikingAI.Configuration;

namespace VikingAI.Profiles
{
    public static class AgentProfileRegistry
    {
        /// <summary>
        /// Keys are hashed once. The role bits are stored as an int under this key, and the custom
        /// flag is stored as a bool under the next one.
        /// </summary>
        public static readonly int ZdoKeyRoleFlags = "VAI_v1_Roles".GetStableHashCode();

        public static readonly int ZdoKeyCustomNpc = "VAI_v1_IsNpc".GetStableHashCode();
        /// <summary>
        /// If either of these two ints is nonzero, IsPerceptionExempt returns true.
        /// </summary>
        public static readonly int ZdoKeyPerceptionExempt = "VAI_PerceptionExempt".GetStableHashCode();
        public static readonly int ZdoKeySoMExempt = "SoMStealthExempt".GetStableHashCode();

        /// <summary>
        /// Gives direct access to Character's private m_nview field, so no reflection runs on each
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> _charNView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// Keyed by the cleaned prefab name and compared case-insensitively, so "troll" and
        /// "Troll(Clone)" reach the same entry.
        /// </summary>
        private static readonly Dictionary<string, AgentBehaviorProfile> _prefabProfiles = new Dictionary<string, AgentBehaviorProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The keys are weak, so an entry disappears together with its Character and destroyed
        /// characters never need to be removed by hand.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, AgentBehaviorProfile> _instanceProfiles =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, AgentBehaviorProfile>();

        public static ZNetView GetNView(Character character)
        {
            if (character == null) return null;
            return _charNView(character);
        }

        public static void RegisterPrefabProfile(string prefabName, AgentBehaviorProfile profile)
        {
            if (string.IsNullOrEmpty(prefabName) || profile == null) return;
            // The stored template has its name overwritten. Lookups use clones of it, so edits
            // made to one character never reach the template.
            profile.PrefabName = prefabName;
            _prefabProfiles[CleanName(prefabName)] = profile;
        }

        public static void SetInstanceProfile(Character character, AgentBehaviorProfile profile, bool persistRoleToZdo = false)
        {
            if (character == null || profile == null) return;
            // ConditionalWeakTable.Add throws if the key already exists, so any old entry is
            // removed first. This also replaces a profile that GetProfile cached earlier.
            _instanceProfiles.Remove(character);
            _instanceProfiles.Add(character, profile);

            // Only the owning peer writes the ZDO. Other peers receive the values through sync and
            // apply them on their own first GetProfile call.
            if (persistRoleToZdo)
            {
                ZNetView nview = GetNView(character);
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    ZDO zdo = nview.GetZDO();
                    zdo.Set(ZdoKeyCustomNpc, profile.IsCustomNpc);
                    zdo.Set(ZdoKeyRoleFlags, (int)profile.Roles);
                }
            }
        }

        public static AgentBehaviorProfile GetProfile(Character character)
        {
            // A null character gets a new profile with all defaults, and that profile is not
            // cached.
            if (character == null) return new AgentBehaviorProfile();

            // Cached path. The ZDO check below runs only on a character's first lookup, so role
            // bits written later are picked up only if SetInstanceProfile replaces the entry.
            if (_instanceProfiles.TryGetValue(character, out AgentBehaviorProfile cached))
            {
                SyncDynamicTamedFlags(character, cached);
                return cached;
            }

            string name = CleanName(character.gameObject.name);
            AgentBehaviorProfile profile;

            if (_prefabProfiles.TryGetValue(name, out AgentBehaviorProfile p))
            {
                profile = p.Clone();
            }
            else
            {
                profile = BuildDynamicDefaultProfile(character, name);
            }

            ZNetView nview = GetNView(character);
            if (nview != null && nview.IsValid())
            {
                ZDO zdo = nview.GetZDO();
                // The networked flag overrides both sources above. For example, a prefab with no
                // registered template that carries the flag and role bits becomes a villager
                // preset with those bits.
                if (zdo != null && zdo.GetBool(ZdoKeyCustomNpc, false))
                {
                    int storedRoles = zdo.GetInt(ZdoKeyRoleFlags, 0);
                    if (_prefabProfiles.TryGetValue(name, out AgentBehaviorProfile matched))
                    {
                        profile = matched.Clone();
                        profile.Roles = (NpcRoleFlags)storedRoles;
                    }
                    else
                    {
                        profile = AgentBehaviorProfile.CreateVillagerDefault(name, (NpcRoleFlags)storedRoles);
                    }

                    // Any profile that holds the Companion role may use portals, even one built
                    // from the villager preset, where portals start off.
                    if ((profile.Roles & NpcRoleFlags.Companion) != 0)
                    {
                        profile.CanTraversePortals = true;
                    }
                }
            }

            SyncDynamicTamedFlags(character, profile);
            // Add cannot hit an existing key here, because TryGetValue above found no entry for
            // this character.
            _instanceProfiles.Add(character, profile);
            return profile;
        }

        public static bool IsPerceptionExempt(Character character)
        {
            ZNetView nview = GetNView(character);
            if (nview == null || !nview.IsValid()) return false;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return false;
            return zdo.GetInt(ZdoKeyPerceptionExempt, 0) != 0 || zdo.GetInt(ZdoKeySoMExempt, 0) != 0;
        }

        private static AgentBehaviorProfile BuildDynamicDefaultProfile(Character character, string prefabName)
        {
            bool isHumanoid = character is Humanoid;
            BaseAI ai = character.GetBaseAI();
            // A character without a BaseAI is treated as Humanoid-sized.
            Pathfinding.AgentType agentType = ai != null ? ai.m_pathAgentType : Pathfinding.AgentType.Humanoid;

            // The four large agent types count 1.5 toward pack attack tokens. All other types
            // count 1.0.
            float weight = (agentType == Pathfinding.AgentType.TrollSize || agentType == Pathfinding.AgentType.Abomination ||
                            agentType == Pathfinding.AgentType.HugeSize || agentType == Pathfinding.AgentType.GoblinBruteSize) ? 1.5f : 1.0f;

            // Vanilla characters get no door use, jumps or drops. Tamed ones yield to players and
            // follow in formation, and the combat and sensing options come from config.
            return new AgentBehaviorProfile
            {
                PrefabName = prefabName,
                IsCustomNpc = false,
                Roles = NpcRoleFlags.None,
                CanOpenDoors = false,
                AutoCloseDoors = false,
                MaxJumpUpHeight = 0f,
                MaxDropDownHeight = 0f,
                AllowSiegeBreachPathing = ModConfig.VanillaEnemiesBreachWeakWalls.Value,
                StrafeInCombat = isHumanoid && ModConfig.VanillaHumanoidsStrafeInCombat.Value,
                YieldToPlayers = character.IsTamed(),
                UseFormationFollowing = character.IsTamed(),
                CanTraversePortals = false,
                UsePackAttackTokens = ModConfig.VanillaEnemiesUsePackTokens.Value,
                AttackTokenWeight = weight,
                UseSensoryEngine = ModConfig.VanillaEnemiesUseSensoryEngine.Value,
                CallForHelpRadius = 20f
            };
        }

        /// <summary>
        /// Runs on every lookup. Tamed characters take their yield and formation flags from config.
        /// Untamed vanilla characters refresh their combat, breach and sensing flags and keep a
        /// jump height of zero. Untamed custom characters are left as they were built.
        /// </summary>
        private static void SyncDynamicTamedFlags(Character character, AgentBehaviorProfile profile)
        {
            if (character.IsTamed())
            {
                profile.YieldToPlayers = ModConfig.EnablePlayerYieldOnApproach.Value;
                profile.UseFormationFollowing = ModConfig.EnableFollowerFormations.Value;
            }
            else if (!profile.IsCustomNpc)
            {
                profile.UsePackAttackTokens = ModConfig.VanillaEnemiesUsePackTokens.Value;
                profile.StrafeInCombat = (character is Humanoid) && ModConfig.VanillaHumanoidsStrafeInCombat.Value;
                profile.MaxJumpUpHeight = 0f;
                profile.AllowSiegeBreachPathing = ModConfig.VanillaEnemiesBreachWeakWalls.Value;
                profile.UseSensoryEngine = ModConfig.VanillaEnemiesUseSensoryEngine.Value;
            }
        }

        /// <summary>
        /// Cuts everything from the first '(' and trims, so "Greyling(Clone)" becomes "Greyling". A
        /// name that starts with '(' is only trimmed, because the bracket index must be above zero
        /// to cut.
        /// </summary>
        private static string CleanName(string name)
        {
            int bracket = name.IndexOf('(');
            return bracket > 0 ? name.Substring(0, bracket).Trim() : name.Trim();
        }
    }
}
