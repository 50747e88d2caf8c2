/*
 * Loads the plug-in through the loader and checks what that load leaves behind. The first test
 * compares two counts, which must match. One is the static prefix, postfix and finalizer methods
 * in the plug-in assembly. The other is the patches Harmony reports under ModGuid. It also checks
 * config binding, the sync log line and unpatching on dispose. Other tests cover a load without
 * Jötunn, the ModEnabled switch and each branch of the vikingai console command. TestHost builds a
 * fresh world per test, so nothing carries over except statics the tests reset themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Telemetry;
using Xunit;

namespace VikingAI.Tests
{
    // Jobs 1 and 2: the plug-in as the loader loads it, and its console command.
    public class PluginTests
    {
        /// <summary>
        /// Counts methods, not attributes. A method is counted if it is declared static on any type
        /// in the plug-in assembly, has at least one HarmonyPatch attribute, and is marked prefix,
        /// postfix or finalizer. Transpilers are left out here and in CountAppliedPatches, so the
        /// two totals can be compared.
        /// </summary>
        private static int CountPatchMethods() =>
            typeof(VikingAIPlugin).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Count(m => m.GetCustomAttributes<HarmonyPatch>().Any() &&
                            (m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix)) || m.IsDefined(typeof(HarmonyFinalizer))));

        /// <summary>
        /// Sums, over every method Harmony has patched, the prefixes, postfixes and finalizers
        /// owned by ModGuid. Patches from other owners on the same methods are ignored.
        /// </summary>
        private static int CountAppliedPatches() =>
            Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .Sum(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Count(p => p.owner == VikingAIPlugin.ModGuid));

        [Fact]
        public void Load_AppliesEveryPatch_BindsConfig_HooksSync_AndUnpatchesOnDestroy()
        {
            var output = new StringWriter();
            TextWriter stdout = System.Console.Out;
            // The loader's log lines go to Console.Out, so they are captured here. The finally
            // block restores the writer even when an assert fails, so later tests do not write
            // into this buffer.
            System.Console.SetOut(output);
            try
            {
                // The .cfg is written before loading with a non-default value. Binding must
                // therefore read 5 back rather than overwrite it.
                using (var host = new TestHost(configText: "[Combat]\nMaxSimultaneousAttackTokens = 5\n"))
                {
                    Assert.Contains("[Info   :VikingAI] VikingAI v0.1.1 initializing...", output.ToString());
                    Assert.Contains("[Info   :VikingAI] VikingAI v0.1.1 loaded successfully.", output.ToString());

                    int patchMethods = CountPatchMethods();
                    // The lower bound catches a discovery that found no patch classes at all. The
                    // equality below then shows each discovered method was applied.
                    Assert.True(patchMethods >= 41);
                    Assert.Equal(patchMethods, CountAppliedPatches());

                    // Every ModConfig entry is in the file, and the value already there is read back.
                    string cfg = File.ReadAllText(host.ConfigFile);
                    foreach (PropertyInfo prop in typeof(ModConfig).GetProperties(BindingFlags.Static | BindingFlags.Public))
                    {
                        // The cast assumes every public static property of ModConfig is a config
                        // entry. The newline before the key makes each key match only at the start
                        // of its own line.
                        var entry = (ConfigEntryBase)prop.GetValue(null);
                        Assert.Contains($"\n{entry.Definition.Key} = ", cfg);
                    }
                    Assert.Equal(5, ModConfig.MaxSimultaneousAttackTokens.Value);
                    Assert.Contains("MaxSimultaneousAttackTokens = 5", cfg);

                    // Drives Jötunn's sync hook so the plug-in's handler runs and logs the line
                    // checked below.
                    SynchronizationManager.Instance.ApplyConfigurationSync(true);
                    Assert.Contains("[Info   :VikingAI] Server configuration synchronized successfully.", output.ToString());
                }
                // Disposing reset the world and destroyed the plug-in, so no patch owned by
                // ModGuid may remain.
                Assert.Equal(0, CountAppliedPatches());
            }
            finally
            {
                System.Console.SetOut(stdout);
            }
        }

        [Fact]
        public void Load_IsRefusedWithoutJotunn()
        {
            StandInEngine.ResetWorld();
            // Only VikingAI is offered, with no Jotunn.Main, so it must be absent from PluginInfos
            // and must have patched nothing.
            BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(VikingAIPlugin));
            Assert.False(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(VikingAIPlugin.ModGuid));
            Assert.Equal(0, CountAppliedPatches());
            // Reset again so the refused load leaves nothing for the next test.
            StandInEngine.ResetWorld();
        }

        [Fact]
        public void ModEnabledOff_StopsDirectorAndDebugDrawing()
        {
            using var host = new TestHost();
            var anchor = new Vector3(300f, TestHost.Ground, 0f);
            // The guard is a ZDO 300 m from the player, moved only by the director. Its position
            // shows whether the director ran.
            ZDO guard = VikingAI.Simulation.VirtualAgentDirector.SpawnVirtualAgentZdo("far_guard", anchor, Quaternion.identity, VikingAI.Profiles.NpcRoleFlags.Guard);
            TestHost.Run("vikingai debug grid");
            ModConfig.ModEnabled.Value = false;
            // 100 frames at the default 0.02 s is 2 s. That is enough for the director to move the
            // guard and the overlay to draw, had either run.
            TestHost.Frames(100);
            Assert.Equal(anchor, guard.GetPosition());
            Assert.Empty(GL.Lines);

            ModConfig.ModEnabled.Value = true;
            TestHost.Frames(100);
            Assert.NotEqual(anchor, guard.GetPosition());
            Assert.NotEmpty(GL.Lines);
        }

        [Fact]
        public void ConsoleCommand_EveryBranch()
        {
            using var host = new TestHost();
            // The bare command only prints usage.
            Assert.StartsWith("Usage: vikingai debug", TestHost.Run("vikingai"));

            // "debug" with no mode selects All, "none" selects Off, and names match regardless of
            // case.
            Assert.Equal("[VikingAI] Debug overlay mode: All", TestHost.Run("vikingai debug"));
            Assert.Equal("[VikingAI] Debug overlay mode: Off", TestHost.Run("vikingai debug none"));
            Assert.Equal("[VikingAI] Debug overlay mode: Grid", TestHost.Run("vikingai debug GRID"));
            // A named mode toggles its flag: senses is added to Grid, then grid removes Grid and
            // leaves Senses.
            Assert.Equal("[VikingAI] Debug overlay mode: Grid, Senses", TestHost.Run("vikingai debug senses"));
            Assert.Equal("[VikingAI] Debug overlay mode: Senses", TestHost.Run("vikingai debug grid"));
            // Starting from Senses, toggling these five flags on gives All. All is therefore the
            // union of these six flags.
            foreach (string mode in new[] { "flow", "steering", "tokens", "affordances", "grid" })
                TestHost.Run("vikingai debug " + mode);
            Assert.Equal(DebugDrawMode.All, NavDebugOverlay.ActiveMode);

            // An unknown mode prints an error and leaves the active mode as it was.
            Assert.StartsWith("Unknown debug mode 'bogus'", TestHost.Run("vikingai debug bogus"));
            Assert.Equal(DebugDrawMode.All, NavDebugOverlay.ActiveMode);
            Assert.Equal("[VikingAI] Debug overlay mode: Off", TestHost.Run("vikingai debug off"));

            ExampleWorld.PlacePiece<Door>("door", new Vector3(0f, TestHost.Ground, 6f), new Vector3(2f, 2.5f, 0.2f));
            // The stats line counts the door just placed.
            Assert.Contains("Doors: 1,", TestHost.Run("vikingai stats"));
            Assert.StartsWith("Unknown subcommand.", TestHost.Run("vikingai frobnicate"));
        }
    }
}
