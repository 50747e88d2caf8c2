namespace VikingAI.Profiles
{
    /// <summary>
    /// Declarative behavior blueprint defining an NPC or monster's locomotion, targeting, and social capabilities.
    /// Constructed at runtime by the profile registry or from ZDO role data.
    /// </summary>
    public sealed class AgentBehaviorProfile
    {
        /// <summary>Name of the prefab this profile targets.</summary>
        public string PrefabName { get; set; } = "";

        /// <summary>Whether this character is a persistent, handcrafted NPC (overrides vanilla randomness).</summary>
        public bool IsCustomNpc { get; set; }

        /// <summary>Role flags dictating behavioral branching (e.g. Guard vs Worker vs Merchant).</summary>
        public NpcRoleFlags Roles { get; set; }

        /// <summary>Allows the NPC to open doors along its movement direction.</summary>
        public bool CanOpenDoors { get; set; }

        /// <summary>Schedule automatic door closure unless other friendly headcounts remain within interaction bounds.</summary>
        public bool AutoCloseDoors { get; set; }

        /// <summary>Maximum ledge height the NPC will jump up onto.</summary>
        public float MaxJumpUpHeight { get; set; }

        /// <summary>Maximum surface height differential NPC will traverse downhill without suffering fall damage (ledges/roofs).</summary>
        public float MaxDropDownHeight { get; set; }

        /// <summary>Enable Siege Controller capacity to target physical structures obstructing primary pathing vectors.</summary>
        public bool AllowSiegeBreachPathing { get; set; }

        /// <summary>Enable circular strafing around the current target while in combat.</summary>
        public bool StrafeInCombat { get; set; }

        /// <summary>Yield follow coordinate pursuit to closest player if explicit movement interaction is asserted.</summary>
        public bool YieldToPlayers { get; set; }

        /// <summary>Enable Follower Arc Manager slot distribution to disperse tamed units laterally.</summary>
        public bool UseFormationFollowing { get; set; }

        /// <summary>Whether the agent may follow through portals.</summary>
        public bool CanTraversePortals { get; set; }

        /// <summary>Allow Combat Token allocator to govern swing decision frequency across hostile groups.</summary>
        public bool UsePackAttackTokens { get; set; }

        /// <summary>Estimated damage per second against structures.</summary>
        public float StructuralDpsEstimate { get; set; } = 25f;

        /// <summary>Weight allocation within shared attacker token budget (higher = aggressive, lower = stand by).</summary>
        public float AttackTokenWeight { get; set; } = 1f;

        /// <summary>Intercept vanilla AI senses (<c>CanSeeTarget</c>, <c>CanHearTarget</c>) to enforce line-of-sight, lighting, noise, and senses.</summary>
        public bool UseSensoryEngine { get; set; }

        /// <summary>Radius within which allies are called for help.</summary>
        public float CallForHelpRadius { get; set; } = 20f;

        /// <summary>
        /// Shallow copy; every member is a value type or a string, so the clone shares no mutable
        /// state.
        /// </summary>
        public AgentBehaviorProfile Clone() => (AgentBehaviorProfile)this.MemberwiseClone();

        /// <summary>
        /// Companions differ from villagers in their portal travel, jump and drop limits, help
        /// radius and Guard role.
        /// </summary>
        public static AgentBehaviorProfile CreateCompanionDefault(string prefabName = "")
        {
            return new AgentBehaviorProfile
            {
                PrefabName = prefabName,
                IsCustomNpc = true,
                Roles = NpcRoleFlags.Companion | NpcRoleFlags.Guard,
                CanOpenDoors = true,
                AutoCloseDoors = true,
                MaxJumpUpHeight = 1.5f,
                MaxDropDownHeight = 3.0f,
                AllowSiegeBreachPathing = false,
                StrafeInCombat = true,
                YieldToPlayers = true,
                UseFormationFollowing = true,
                CanTraversePortals = true,
                UsePackAttackTokens = true,
                AttackTokenWeight = 1.0f,
                UseSensoryEngine = true,
                CallForHelpRadius = 25f
            };
        }

        /// <summary>
        /// Also used to rebuild custom NPCs from their ZDO role flags, so a change here alters
        /// every saved villager when it next loads.
        /// </summary>
        public static AgentBehaviorProfile CreateVillagerDefault(string prefabName = "", NpcRoleFlags roles = NpcRoleFlags.AllSettlement)
        {
            return new AgentBehaviorProfile
            {
                PrefabName = prefabName,
                IsCustomNpc = true,
                Roles = roles,
                CanOpenDoors = true,
                AutoCloseDoors = true,
                MaxJumpUpHeight = 1.2f,
                MaxDropDownHeight = 2.5f,
                AllowSiegeBreachPathing = false,
                StrafeInCombat = true,
                YieldToPlayers = true,
                UseFormationFollowing = true,
                CanTraversePortals = false,
                UsePackAttackTokens = true,
                AttackTokenWeight = 1.0f,
                UseSensoryEngine = true,
                CallForHelpRadius = 30f
            };
        }
    }
}
