/*
 * Holds the per-character settings that the movement, door, combat, level and sensing patches
 * read, plus two factory presets for mod-controlled characters. Instances can be changed and are
 * shared by reference, so code that must leave a template untouched works on a Clone.
 */
namespace VikingAI.Profiles
{
    public sealed class AgentBehaviorProfile
    {
        public string PrefabName { get; set; } = string.Empty;
        public bool IsCustomNpc { get; set; }
        public NpcRoleFlags Roles { get; set; }
        /// <summary>
        /// When true, the level patches hold the character at level 1 during Awake, when SetLevel
        /// is called and on every GetLevel read.
        /// </summary>
        public bool LockLevel1 { get; set; }

        // Navigation
        public bool CanOpenDoors { get; set; }
        public bool AutoCloseDoors { get; set; }
        /// <summary>
        /// Zero turns off the ledge jump in the MoveTo patch, which jumps only when the next
        /// waypoint is more than 0.55 higher and no higher than this value.
        /// </summary>
        public float MaxJumpUpHeight { get; set; }
        public float MaxDropDownHeight { get; set; }
        public bool AllowSiegeBreachPathing { get; set; }

        // Locomotion
        public bool StrafeInCombat { get; set; }
        public bool YieldToPlayers { get; set; }
        public bool UseFormationFollowing { get; set; }

        // Portal Gating
        public bool CanTraversePortals { get; set; }

        // Combat AI
        public bool UsePackAttackTokens { get; set; }
        public float StructuralDpsEstimate { get; set; } = 25f;

        // Sensing & Stealth
        public bool UseSensoryEngine { get; set; }

        /// <summary>
        /// Read only for custom characters. When true, they walk instead of run inside interiors or
        /// under roofs, unless a MonsterAI has a target.
        /// </summary>
        public bool WalkIndoors { get; set; } = true;
        public float AttackTokenWeight { get; set; } = 1f;
        public float CallForHelpRadius { get; set; } = 20f;

        /// <summary>
        /// Shallow copy. Every member is a value type or an immutable string, so the copy can be
        /// edited without changing the registered template.
        /// </summary>
        public AgentBehaviorProfile Clone()
        {
            return (AgentBehaviorProfile)MemberwiseClone();
        }

        /// <summary>
        /// Companion preset. Compared with the villager preset it has higher jump and drop limits,
        /// may use portals and calls for help within 25. LockLevel1 is left false.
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
                WalkIndoors = true,
                UsePackAttackTokens = true,
                AttackTokenWeight = 1.0f,
                UseSensoryEngine = true,
                CallForHelpRadius = 25f
            };
        }

        /// <summary>
        /// Villager preset. Roles default to every settlement role and portals stay off, but the
        /// registry turns portals back on for any role set that includes Companion.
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
                WalkIndoors = true,
                UsePackAttackTokens = true,
                AttackTokenWeight = 1.0f,
                UseSensoryEngine = true,
                CallForHelpRadius = 30f
            };
        }
    }
}
