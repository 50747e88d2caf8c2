// Stand-in for the game's Localization: replaces $tokens from a word table.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    static Localization() { StandInEngine.WorldReset += () => s_instance = null; }

    public static Localization instance => s_instance ??= new Localization();

    // Stand-in only: adds a word to the table (key with or without the leading $).
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }
}
