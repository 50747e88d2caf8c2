// The example: the loader loads Jötunn and VikingAI, the stand-in world runs frames, and each line typed on
// standard input goes to the game console until input ends.
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // The loader runs before the game builds its world, as in the game.
        Chainloader.LoadPlugins(typeof(Jotunn.Main), typeof(VikingAI.VikingAIPlugin));
        ExampleWorld.Build();
        StandInEngine.RunFrames(10);

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            System.Console.WriteLine("> " + line.Trim());
            Console.instance.TryRunCommand(line);
            StandInEngine.RunFrames(5);
        }
    }
}
