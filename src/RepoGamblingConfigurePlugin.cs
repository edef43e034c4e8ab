/*
 * Plugin entry point: Awake makes the plugin object a hidden root object and applies every Harmony
 * patch in the assembly. Start binds the config classes and passes the gambling mod's prize
 * entries to the mystery-prize patch.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

[BepInPlugin("obbetra.RepoGamblingConfigureRC", "REPO Gambling Configure", "0.3.0")]
[BepInDependency("DirtyGames.REPOGambling", "1.8.0")]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class RepoGamblingConfigurePlugin : BaseUnityPlugin
{

    internal static RepoGamblingConfigurePlugin Instance { get; private set; } = null!;
    /// <summary>
    /// Static logger that forwards to the instance's BepInEx logger; it works only after Awake has
    /// set Instance.
    /// </summary>
    internal new static ManualLogSource Logger => Instance._logger;
    private ManualLogSource _logger => base.Logger;

    private void Awake()
    {
        Instance = this;

        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        new Harmony(Info.Metadata.GUID).PatchAll();

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} loaded.");
    }

    private void Start()
    {
        UpgradeDropConfig.Bind(Config);
        MonsterVoiceConfig.Bind(Config);
        MysteryShopRewardConfig.Bind(Config);
        LevelConfig.Initialize(Config);
        // Gets the gambling plugin from BepInEx's loaded-plugin table; the indexer throws if the
        // GUID is absent, and the cast throws if the plugin has another type.
        var reward = (REPOGambling.REPOGambling)BepInEx.Bootstrap.Chainloader.PluginInfos["DirtyGames.REPOGambling"].Instance;
        MysteryPrizePatch.RegisterOutcomes(reward.prizeEntries);
        UpgradeDropRollTranspiler.LogPatchCounts();
    }
}
