// Stand-in for the game's console: prints lines and runs typed commands from the command table.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Prints to standard output and records each line in PrintedLines, instead of showing an in-game
/// console window.
/// </summary>
public class Console
{
    private static Console s_instance;

    public static Console instance => s_instance ??= new Console();

    public static Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>();

    public List<string> PrintedLines = new List<string>();

    static Console() => StandInEngine.WorldReset += () => s_instance = null;

    public void Print(string text)
    {
        System.Console.WriteLine(text);
        PrintedLines.Add(text);
    }

    public void TryRunCommand(string line)
    {
        string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string name = words[0].ToLowerInvariant();
        if (Commands.TryGetValue(name, out var command)) command(words[1..]);
        else Print("Unknown command: " + words[0]);
    }
}
