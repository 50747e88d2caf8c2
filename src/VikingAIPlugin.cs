using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using VikingAI.Configuration;
using VikingAI.Patches;
using VikingAI.Telemetry;

namespace VikingAI
{
    /// <summary>
    /// Official VikingAI Plugin Entry Point.
    /// Jotunn framework integration for server config synchronization.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class VikingAIPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so UnpatchAll(ModGuid) removes only patches
        /// applied under it.
        /// </summary>
        public const string ModGuid = "com.vallerex.vikingai";
        public const string ModName = "VikingAI";
        public const string ModVersion = "0.1.1";

        private Harmony _harmony;

        public static VikingAIPlugin Instance { get; private set; }
        public static ManualLogSource Log { get; internal set; }

        private void Awake()
        {
            Instance = this;
            Log = this.Logger;

            // The version string is repeated by hand here and below, so it must be kept in step
            // with ModVersion.
            Log.LogInfo("VikingAI v0.1.1 initializing...");

            // Initialize Config binding
            ModConfig.Init(Config);

            // Register behavioral brain modules
            VikingAI.Tactics.BrainPipeline.RegisterModule(new VikingAI.Tactics.PackFlankBrainModule());
            // Registering a module with an existing Id replaces the earlier one, so a module
            // registered later takes over that slot.
            VikingAI.Tactics.BrainPipeline.RegisterModule(new VikingAI.Tactics.InvestigateBrainModule());
            VikingAI.Tactics.BrainPipeline.RegisterModule(new VikingAI.NPC.Utility.SmartAffordanceBrainModule());

            // Register overlay component & Jotunn command
            gameObject.AddComponent<VikingAI.Telemetry.NavDebugOverlay>();
            VikingAIConsoleCommand.Register();

            // Apply Harmony Patches
            _harmony = new Harmony(ModGuid);
            // Patches are applied after config and modules exist, because patched game methods may
            // read ModConfig or the pipeline as soon as they run.
            _harmony.PatchAll();

            Log.LogInfo("VikingAI v0.1.1 loaded successfully.");

            // Hook Jotunn server configuration synchronization if present
            if (Chainloader.PluginInfos.ContainsKey(Jotunn.Main.ModGuid))
            {
                // The call is kept in its own non-inlined method so the Jotunn manager type is
                // only resolved when the plugin is present.
                HookJotunnSync();
            }
        }

        private void Update()
        {
            // Disabling the mod stops both director updates and debug drawing, but patches stay
            // applied.
            if (!ModConfig.ModEnabled.Value)
                return;

            // Tick autonomous Level-of-Detail frame rate throttling and discrete anchor updates
            VikingAI.Simulation.VirtualAgentDirector.UpdateDirector(UnityEngine.Time.deltaTime);

            // Render 3D World-Space Debug Telemetry if any diagnostic flag is active
            if (NavDebugOverlay.ActiveMode != DebugDrawMode.Off)
            {
                // These only enqueue lines and labels; NavDebugOverlay draws them later in
                // OnRenderObject and OnGUI.
                VikingAI.Navigation.NavGraphManager.DrawDebugTelemetry();
                VikingAI.FlowField.TacticalFlowField.DrawDebugTelemetry();
                VikingAI.NPC.Affordances.AffordanceRegistry.DrawDebugTelemetry();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may have failed before the Harmony instance was
            // created.
            _harmony?.UnpatchAll(ModGuid);
        }
    }
}
