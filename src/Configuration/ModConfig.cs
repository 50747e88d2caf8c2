using BepInEx.Configuration;

namespace VikingAI.Configuration
{
    /// <summary>
    /// VikingAI configuration variables.
    /// </summary>
    public static class ModConfig
    {
        public static ConfigEntry<bool> ModEnabled { get; private set; }
        /// <summary>
        /// Each entry is bound once in Init; reading one before Init throws because it is still
        /// null.
        /// </summary>
        public static ConfigEntry<bool> GlobalEmotionalDynamicsEnabled { get; private set; }

        // Advanced enterprise traversal simulation tuning parameters
        public static ConfigEntry<bool> EnableFlowField { get; private set; }
        /// <summary>
        /// An int here, but the coordinator compares it with summed float weights, so fractional
        /// weights fit into it unevenly.
        /// </summary>
        public static ConfigEntry<int> MaxSimultaneousAttackTokens { get; private set; }
        public static ConfigEntry<float> CombatPerchOffsetUnits { get; private set; }
        public static ConfigEntry<float> AffordanceInteractRange { get; private set; }
        public static ConfigEntry<bool> EnableHierarchicalNavGraph { get; private set; }
        public static ConfigEntry<bool> EnableDoorReroute { get; private set; }

        public static void Init(ConfigFile config)
        {
            // Config sections and keys are part of the saved file, so renaming them resets users'
            // settings to the defaults.
            ModEnabled = config.Bind("General", "ModEnabled", true, "Enable or disable VikingAI entirely.");
            GlobalEmotionalDynamicsEnabled = config.Bind("General", "GlobalEmotionalDynamicsEnabled", true, "Master switch for emotion-driven steering modifiers.");

            EnableFlowField = config.Bind("Navigation", "EnableFlowField", true, "Toggle 32m tactical flow field pathing.");
            EnableHierarchicalNavGraph = config.Bind("Navigation", "EnableHierarchicalNavGraph", true, "Toggle global hierarchical multi-zone WaypointPinch nav-graph pathing.");
            EnableDoorReroute = config.Bind("Navigation", "EnableDoorReroute", true, "Allow AI to open and navigate through dynamic world doors instead of circling.");

            // A limit of zero still grants one token when none are held, because an empty list
            // always accepts.
            MaxSimultaneousAttackTokens = config.Bind("Combat", "MaxSimultaneousAttackTokens", 3, "Max simultaneous attack engagement tokens.");
            CombatPerchOffsetUnits = config.Bind("Combat", "CombatPerchOffsetUnits", 2.6f, "Eye-level offset applied to protect targets on elevated platforms.");
            AffordanceInteractRange = config.Bind("Combat", "AffordanceInteractRange", 2.1f, "Interaction reach radius in Unity units.");
        }
    }
}
