/*
 * Declares and binds the mod's settings through BepInEx so they can be changed in the config file.
 * Init binds each entry under one of six sections: General, Navigation, Locomotion, Perception,
 * Vanilla, Simulation or Combat. Every property stays null until Init has run, so Init must be
 * called before anything reads a setting. Callers such as the brain pipeline read the live .Value
 * on each use, so edits to an entry show up without a restart.
 */
using BepInEx.Configuration;

namespace VikingAI.Configuration
{
    /// <summary>
    /// VikingAI configuration variables.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Master switch. The brain pipeline reads it first and does nothing while it is false, so
        /// this must be bound before any AI tick.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled { get; private set; }
        public static ConfigEntry<bool> GlobalEmotionalDynamicsEnabled { get; private set; }

        // Advanced enterprise traversal simulation tuning parameters
        public static ConfigEntry<bool> EnableFlowField { get; private set; }
        /// <summary>
        /// Used as a weight budget rather than a head count. With the default 3, three attackers of
        /// weight 1 fit at once, or six attackers of the minimum weight 0.5. An attacker is always
        /// granted a token when no tokens are held, even if this is set to 0.
        /// </summary>
        public static ConfigEntry<int> MaxSimultaneousAttackTokens { get; private set; }
        public static ConfigEntry<float> CombatPerchOffsetUnits { get; private set; }
        public static ConfigEntry<float> AffordanceInteractRange { get; private set; }
        public static ConfigEntry<bool> EnableHierarchicalNavGraph { get; private set; }
        public static ConfigEntry<bool> EnableDoorReroute { get; private set; }
        public static ConfigEntry<bool> EnableTileSeamCostFix { get; private set; }
        public static ConfigEntry<float> TileSeamCostModifier { get; private set; }
        public static ConfigEntry<int> MaxAsyncTileBuildsPerTick { get; private set; }
        public static ConfigEntry<bool> EnableContextSteering { get; private set; }
        public static ConfigEntry<bool> EnableCrowdSeparation { get; private set; }
        public static ConfigEntry<bool> EnablePlayerYieldOnApproach { get; private set; }
        public static ConfigEntry<bool> EnableFollowerFormations { get; private set; }
        public static ConfigEntry<bool> EnableFollowerPortalTransit { get; private set; }
        public static ConfigEntry<float> DoorAutoCloseDelay { get; private set; }
        public static ConfigEntry<bool> EnableSensoryPerceptionEngine { get; private set; }
        public static ConfigEntry<float> VisionConeHalfAngle { get; private set; }
        public static ConfigEntry<float> MaxVisualRange { get; private set; }
        public static ConfigEntry<float> MaxHearingRange { get; private set; }
        public static ConfigEntry<float> AlertGainRate { get; private set; }
        public static ConfigEntry<float> SuspicionGainRate { get; private set; }
        public static ConfigEntry<float> DetectionDecayRate { get; private set; }
        public static ConfigEntry<float> SearchDurationSeconds { get; private set; }
        public static ConfigEntry<bool> VanillaEnemiesUseSensoryEngine { get; private set; }
        public static ConfigEntry<bool> VanillaEnemiesUsePackTokens { get; private set; }
        public static ConfigEntry<bool> VanillaEnemiesBreachWeakWalls { get; private set; }
        public static ConfigEntry<bool> VanillaHumanoidsStrafeInCombat { get; private set; }
        public static ConfigEntry<bool> EnableUnloadedZoneSimulation { get; private set; }
        public static ConfigEntry<float> VirtualTickIntervalSeconds { get; private set; }

        /// <summary>
        /// Bind returns the entry already stored in the config file when the section and key exist.
        /// The defaults below only apply when a key is absent, so changing a default here does not
        /// change installs that already have a value.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            ModEnabled = config.Bind("General", "ModEnabled", true, "Enable or disable VikingAI entirely.");
            GlobalEmotionalDynamicsEnabled = config.Bind("General", "GlobalEmotionalDynamicsEnabled", true, "Master switch for emotion-driven steering modifiers.");

            EnableFlowField = config.Bind("Navigation", "EnableFlowField", true, "Toggle 32m tactical flow field pathing.");
            EnableHierarchicalNavGraph = config.Bind("Navigation", "EnableHierarchicalNavGraph", true, "Toggle global hierarchical multi-zone WaypointPinch nav-graph pathing.");
            EnableDoorReroute = config.Bind("Navigation", "EnableDoorReroute", true, "Allow AI to open and navigate through dynamic world doors instead of circling.");
            // This switch and the next two entries sit together in the Navigation section. The
            // modifier only matters while this switch is on.
            EnableTileSeamCostFix = config.Bind("Navigation", "EnableTileSeamCostFix", true, "Apply TileSeamCostModifier as the navmesh link cost across tile seams.");
            TileSeamCostModifier = config.Bind("Navigation", "TileSeamCostModifier", 2f, "Navmesh link cost used across tile seams while the fix is on.");
            // The description counts the game's own build within this limit. So a value of 3
            // leaves room for two extra builds on each update.
            MaxAsyncTileBuildsPerTick = config.Bind("Navigation", "MaxAsyncTileBuildsPerTick", 3, "Navmesh tile builds per pathfinding update, the game's own one included.");
            // Measured from when the agent has left the doorway, not from when the door opened.
            DoorAutoCloseDelay = config.Bind("Navigation", "DoorAutoCloseDelay", 3f, "Seconds after an agent has left a doorway before the door it opened closes.");

            EnableContextSteering = config.Bind("Locomotion", "EnableContextSteering", true, "Resolve every AI move direction through context steering.");
            EnableCrowdSeparation = config.Bind("Locomotion", "EnableCrowdSeparation", true, "Keep neighbouring agents apart while moving.");
            EnablePlayerYieldOnApproach = config.Bind("Locomotion", "EnablePlayerYieldOnApproach", true, "Followers step aside when a player walks into them.");
            EnableFollowerFormations = config.Bind("Locomotion", "EnableFollowerFormations", true, "Followers take formation slots behind their leader.");
            EnableFollowerPortalTransit = config.Bind("Locomotion", "EnableFollowerPortalTransit", true, "Followers within reach travel through portals with their leader.");

            EnableSensoryPerceptionEngine = config.Bind("Perception", "EnableSensoryPerceptionEngine", true, "Decide sight and hearing with the sensory memory engine.");
            // This is a half-angle, so the default 60 degrees gives a 120-degree cone in total.
            VisionConeHalfAngle = config.Bind("Perception", "VisionConeHalfAngle", 60f, "Half-angle of the vision cone in degrees.");
            MaxVisualRange = config.Bind("Perception", "MaxVisualRange", 40f, "Upper limit of visual range in metres.");
            MaxHearingRange = config.Bind("Perception", "MaxHearingRange", 30f, "Upper limit of hearing range in metres.");
            // The two gain rates are added per stimulus event, while DetectionDecayRate is
            // subtracted per second. At the defaults, one sighting (+1) fades after 4 seconds
            // without stimulus (0.25 per second).
            AlertGainRate = config.Bind("Perception", "AlertGainRate", 1f, "Detection gained per sighting.");
            SuspicionGainRate = config.Bind("Perception", "SuspicionGainRate", 1f, "Detection gained per heard sound.");
            DetectionDecayRate = config.Bind("Perception", "DetectionDecayRate", 0.25f, "Detection lost per second without stimulus.");
            SearchDurationSeconds = config.Bind("Perception", "SearchDurationSeconds", 15f, "Seconds an alerted agent searches the last known position.");

            VanillaEnemiesUseSensoryEngine = config.Bind("Vanilla", "VanillaEnemiesUseSensoryEngine", true, "Vanilla creatures use the sensory perception engine.");
            VanillaEnemiesUsePackTokens = config.Bind("Vanilla", "VanillaEnemiesUsePackTokens", true, "Vanilla creatures share attack tokens and flank.");
            VanillaEnemiesBreachWeakWalls = config.Bind("Vanilla", "VanillaEnemiesBreachWeakWalls", true, "Vanilla creatures may path through weak walls to break them.");
            // The four Vanilla entries apply these behaviours to the game's own creatures rather
            // than only to agents configured by the mod.
            VanillaHumanoidsStrafeInCombat = config.Bind("Vanilla", "VanillaHumanoidsStrafeInCombat", true, "Vanilla humanoids face their target while moving in combat.");

            EnableUnloadedZoneSimulation = config.Bind("Simulation", "EnableUnloadedZoneSimulation", true, "Tick tracked agents while their zone is unloaded.");
            // Only matters while EnableUnloadedZoneSimulation is on. A value of 1 means one tick
            // per second for each unloaded agent.
            VirtualTickIntervalSeconds = config.Bind("Simulation", "VirtualTickIntervalSeconds", 1f, "Seconds between ticks of unloaded agents.");

            MaxSimultaneousAttackTokens = config.Bind("Combat", "MaxSimultaneousAttackTokens", 3, "Max simultaneous attack engagement tokens.");
            // The value is in Unity units, applied at eye level, and is used for targets standing
            // on raised platforms.
            CombatPerchOffsetUnits = config.Bind("Combat", "CombatPerchOffsetUnits", 2.6f, "Eye-level offset applied to protect targets on elevated platforms.");
            // The value is in Unity units, the same as metres in the game.
            AffordanceInteractRange = config.Bind("Combat", "AffordanceInteractRange", 2.1f, "Interaction reach radius in Unity units.");
        }
    }
}
