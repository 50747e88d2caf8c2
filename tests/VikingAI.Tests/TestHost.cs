using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

// Patches and the game's statics are global, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingAI.Tests
{
    /// <summary>
    /// The host's part for one test: a fresh stand-in world, the loader loading Jötunn and VikingAI with a .cfg
    /// file of its own, the game's managers and, unless asked otherwise, the local player at the origin.
    /// Disposing destroys the world, and with it the plug-in, which unpatches.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "vikingai-tests", Guid.NewGuid().ToString("N"));
        public readonly Player Player;
        public static float Ground => WorldGenerator.GroundHeight;

        public TestHost(bool withPlayer = true, string configText = null)
        {
            StandInEngine.ResetWorld();
            // Time moves on past every time-keyed cache of the last world (nav sectors rebuild after 12 s).
            StandInEngine.RunFrame(15f);
            VikingAI.Telemetry.NavDebugOverlay.ActiveMode = VikingAI.Telemetry.DebugDrawMode.Off;
            Directory.CreateDirectory(ConfigDir);
            if (configText != null) File.WriteAllText(ConfigFile, configText);
            Paths.ConfigPath = ConfigDir;
            Chainloader.LoadPlugins(typeof(Jotunn.Main), typeof(VikingAIPlugin));
            ExampleWorld.CreateManagers();
            if (withPlayer) Player = ExampleWorld.SpawnPlayer(new Vector3(0f, Ground, 0f));
        }

        public string ConfigFile => Path.Combine(ConfigDir, VikingAIPlugin.ModGuid + ".cfg");

        // A point on the flat ground, or up metres above it.
        public static Vector3 At(float x, float z, float up = 0f) => new Vector3(x, Ground + up, z);

        public static void Frames(int count = 1, float dt = 0.02f) => StandInEngine.RunFrames(count, dt);

        // A creature as the game builds one, woken only once all is set (so its profile sees its AI and agent type).
        public static T SpawnCreature<T>(string name, Vector3 pos, Character.Faction faction = Character.Faction.ForestMonsters, float health = 50f,
            bool withAI = true, float yaw = 0f, Pathfinding.AgentType agentType = Pathfinding.AgentType.Humanoid) where T : Character
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.height = 1.8f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            go.AddComponent<ZNetView>();
            T c = go.AddComponent<T>();
            c.m_name = name;
            c.m_faction = faction;
            c.m_health = health;
            if (withAI)
            {
                var ai = go.AddComponent<MonsterAI>();
                ai.m_randomMoveRange = 0f;
                ai.m_pathAgentType = agentType;
            }
            go.SetActive(true);
            return c;
        }

        public static string Run(string line)
        {
            int before = Console.instance.PrintedLines.Count;
            Console.instance.TryRunCommand(line);
            return string.Join("\n", Console.instance.PrintedLines.GetRange(before, Console.instance.PrintedLines.Count - before));
        }

        public void Dispose()
        {
            StandInEngine.ResetWorld();
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }
    }
}
