/*
 * Adds the "vikingai" console command through Jotunn. "debug" sets or toggles the overlay's draw
 * flags, and "stats" prints how many pieces of each kind are tracked. Register must be called once
 * to add the command. Run parses the arguments case-insensitively and reports the resulting mode
 * after each debug change.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using VikingAI.Configuration;

namespace VikingAI.Telemetry
{
    /// <summary>
    /// VikingAI diagnostic command capabilities.
    /// </summary>
    public sealed class VikingAIConsoleCommand : ConsoleCommand
    {
        public override string Name => "vikingai";
        public override string Help => "VikingAI diagnostic telemetry and debug visualization (subcommands: debug, stats)";
        /// <summary>
        /// Available without enabling cheats.
        /// </summary>
        public override bool IsCheat => false;

        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new VikingAIConsoleCommand());
        }

        public override void Run(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.instance.Print("Usage: vikingai debug [grid|flow|steering|tokens|affordances|senses|all|off] | vikingai stats");
                return;
            }

            // Subcommands and modes are lowercased, so "DEBUG Grid" works.
            string sub = args[0].ToLowerInvariant();
            if (sub == "debug")
            {
                // "vikingai debug" with no mode turns everything on.
                string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "all";
                switch (mode)
                {
                    case "off":
                    case "none":
                        NavDebugOverlay.ActiveMode = DebugDrawMode.Off;
                        break;
                    // Single modes toggle, so repeating "debug grid" switches the grid off again
                    // while leaving other flags as they are.
                    case "grid": ToggleFlag(DebugDrawMode.Grid); break;
                    case "flow": ToggleFlag(DebugDrawMode.Flow); break;
                    case "steering": ToggleFlag(DebugDrawMode.Steering); break;
                    case "tokens": ToggleFlag(DebugDrawMode.Tokens); break;
                    case "affordances": ToggleFlag(DebugDrawMode.Affordances); break;
                    case "senses": ToggleFlag(DebugDrawMode.Senses); break;
                    // "all" replaces the current flags rather than toggling them.
                    case "all":
                        NavDebugOverlay.ActiveMode = DebugDrawMode.All;
                        break;
                    default:
                        Console.instance.Print($"Unknown debug mode '{mode}'. Valid modes: grid, flow, steering, tokens, affordances, senses, all, off");
                        // Returns here so an invalid mode does not print the unchanged mode as if
                        // it had been set.
                        return;
                }
                Console.instance.Print($"[VikingAI] Debug overlay mode: {NavDebugOverlay.ActiveMode}");
            }
            else if (sub == "stats")
            {
                // Each count is read from the piece registry when the command runs.
                Console.instance.Print($"[VikingAI] Tracked pieces — Doors: {Core.PieceRegistry.Doors.Count}, " +
                    $"Smelters: {Core.PieceRegistry.Smelters.Count}, Containers: {Core.PieceRegistry.Containers.Count}, " +
                    $"Fireplaces: {Core.PieceRegistry.Fireplaces.Count}, Plants: {Core.PieceRegistry.Plants.Count}, " +
                    $"Pickables: {Core.PieceRegistry.Pickables.Count}, Beds: {Core.PieceRegistry.Beds.Count}, Chairs: {Core.PieceRegistry.Chairs.Count}");
            }
            else
            {
                Console.instance.Print("Unknown subcommand. Usage: vikingai debug [mode] | vikingai stats");
            }
        }

        /// <summary>
        /// Options offered for completing the first argument.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string> { "debug", "stats" };

        private static void ToggleFlag(DebugDrawMode flag)
        {
            // If the flag is set it is cleared, otherwise it is set. Other flags are untouched.
            if ((NavDebugOverlay.ActiveMode & flag) != DebugDrawMode.Off)
                NavDebugOverlay.ActiveMode &= ~flag;
            else
                NavDebugOverlay.ActiveMode |= flag;
        }
    }
}
