/*
 * Keeps a snapshot of every config entry's value, taken at Initialize and again before each
 * LevelGenerator.Start, so ActiveValue reads stay fixed for a level even if the file changes on
 * disk. Initialize must run first: until then the level prefix does nothing and ActiveValue
 * returns each entry's default. Revision rises by one with each snapshot.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using REPOGambling;

namespace repo_gambling_configure_obbetra;

[HarmonyPatch(typeof(LevelGenerator), "Start")]
internal static class LevelConfig
{
    private static ConfigFile? config;
    private static Dictionary<ConfigDefinition, object?> activeValues = new();

    internal static int Revision { get; private set; }

    internal static void Initialize(ConfigFile file)
    {
        config = file;
        Capture();
    }

    /// <summary>
    /// Entries bound after the last snapshot are not in it, so they read as their default until the
    /// next level starts.
    /// </summary>
    internal static T ActiveValue<T>(this ConfigEntry<T> entry) =>
        activeValues.TryGetValue(entry.Definition, out object? value) ? (T)value! : entry.DefaultValue;

    // Reload the config when a level starts, so display and payouts share one snapshot for this level.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void ApplyForLevel()
    {
        if (config is null) return;

        try
        {
            ReloadAndCapture();
            UpgradeDropConfig.LogDetailed("Applied RC settings for this level.");
        }
        catch (Exception ex)
        {
            RepoGamblingConfigurePlugin.Logger.LogWarning(
                "Could not reload the RC config for this level: " + ex.Message);
        }
    }

    private static void ReloadAndCapture()
    {
        bool saveOnSet = config!.SaveOnConfigSet;
        // Turned off so the values Reload assigns don't write the file back; the finally restores
        // the previous setting even if Reload throws.
        config.SaveOnConfigSet = false;

        try
        {
            config.Reload();
            Capture();
        }
        finally
        {
            config.SaveOnConfigSet = saveOnSet;
        }
    }

    private static void Capture()
    {
        Dictionary<ConfigDefinition, object?> captured = new();
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config!)
            captured.Add(pair.Key, pair.Value.BoxedValue);

        // Swapped in whole after filling, so readers never see a half-built dictionary; if Reload
        // throws, the previous snapshot stays active.
        activeValues = captured;
        Revision++;
    }
}
