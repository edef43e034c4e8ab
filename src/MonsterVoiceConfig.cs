/*
 * Binds a toggle and one string entry per listed monster, then turns a monster name into the line
 * to announce. GetLine rejects malformed names, maps two names onto other monsters' entries, and
 * binds an entry on first use for unlisted names. It returns the trimmed custom line only when the
 * toggle and that line, both read from LevelConfig's level snapshot, are set; otherwise it returns
 * the fixed default. Bind must run before GetLine or SetUseCustomLines.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace repo_gambling_configure_obbetra;

internal static class MonsterVoiceConfig
{
    private const string DefaultLine = "Something is coming";

    private static readonly string[] MonsterNames =
    [
        "Animal", "Apex Predator", "Banger", "Bella", "Birthday Boy", "Bowtie", "Chef", "Cleanup Crew",
        "Clown", "Elsa", "Gambit", "Gnome", "Headgrab", "Headman", "Heart Hugger", "Hidden", "Huntsman",
        "Loom", "Mentalist", "Oogly", "Peeper", "Pony", "Reaper", "Robe", "Rugrat", "Shadow Child",
        "Spewer", "Tick", "Trudge", "Upscream"
    ];

    /// <summary>
    /// Caches bound entries by exact, case-sensitive name so each name is bound only once.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> Lines = new(StringComparer.Ordinal);
    private static ConfigFile? config;
    private static ConfigEntry<bool>? useCustomLines;

    internal static ConfigEntry<bool> UseCustomLines => useCustomLines!;

    internal static void Bind(ConfigFile file)
    {
        config = file;
        useCustomLines = file.Bind(
            "QOL",
            "Use Custom Monster Lines",
            false,
            "Use the voice lines under [Monster Voice Lines] when a Mystery Prize spawns a monster.");

        foreach (string monsterName in MonsterNames)
            BindLine(monsterName);
    }

    /// <summary>
    /// Writes the live value, but GetLine reads the snapshot, so the change shows only after
    /// LevelConfig next captures.
    /// </summary>
    internal static void SetUseCustomLines(bool enabled) =>
        useCustomLines!.Value = enabled;

    internal static string GetLine(string monsterName)
    {
        // Blank names, names with surrounding whitespace and names holding these characters get the
        // default line, so such names never reach Bind as a key.
        if (string.IsNullOrWhiteSpace(monsterName) || monsterName != monsterName.Trim()
            || monsterName.IndexOfAny(['=', '\r', '\n', '\t', '[', ']', '\\', '"', '\'']) >= 0)
        {
            return DefaultLine;
        }

        // Snatcher uses the Pony line and Virus uses the Mentalist line.
        string normalizedName = monsterName switch
        {
            "Snatcher" => "Pony",
            "Virus" => "Mentalist",
            _ => monsterName
        };

        // A name first seen here is bound now but is missing from the snapshot, so it reads empty
        // and gets the default line until the next level.
        string line = BindLine(normalizedName).ActiveValue();
        return useCustomLines!.ActiveValue() && !string.IsNullOrWhiteSpace(line)
            ? line.Trim()
            : DefaultLine;
    }

    private static ConfigEntry<string> BindLine(string monsterName)
    {
        if (Lines.TryGetValue(monsterName, out ConfigEntry<string>? line))
            return line;

        line = config!.Bind(
            "Monster Voice Lines",
            monsterName,
            string.Empty,
            "Voice line for this monster. Blank uses the default warning.");
        Lines.Add(monsterName, line);
        return line;
    }
}
