/*
 * Makes the Service Station always offer a Gambling room and, if the host enables it, one extra
 * vanilla dead end. Two LevelGenerator.Start prefixes run in a set order. The Priority.First one
 * records the non-gambling dead-end pool, and the Priority.Last one then replaces ModulesDeadEnd1
 * with a single Gambling room. A ModuleGeneration prefix then opens a grid tile as a dead end and
 * appends one room from the recorded pool. OriginalDeadEnds and GamblingRoom are the shared state,
 * and a null in either stops the later steps.
 */
using HarmonyLib;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

// Captures the Service Station's ordinary dead-end pool. That pool also contains Gambling
// rooms, which must be excluded so the vanilla spawn chance does not count as our extra room.
[HarmonyPatch(typeof(LevelGenerator), "Start")]
internal static class ShopDeadEndCapturePatch
{
    /// <summary>
    /// Cached per Level because ModulesDeadEnd1 is edited in place below; on a later visit the live
    /// list holds only the Gambling room and any secret room, so reading it again would lose the
    /// vanilla pool.
    /// </summary>
    private static readonly Dictionary<Level, List<PrefabRef>> OriginalPools = [];

    internal static List<PrefabRef> OriginalDeadEnds { get; private set; }
    internal static PrefabRef GamblingRoom { get; set; } = null;

    internal static bool IsGamblingRoom(PrefabRef prefab)
    {
        // Matches on the end of the resource path, ignoring case; a null prefab or path counts as
        // not gambling.
        var path = prefab?.ResourcePath;
        return path != null && (
            path.EndsWith(" - Gambling Room", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(" - Solo Wheel", StringComparison.OrdinalIgnoreCase));
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void CaptureOriginalDeadEnds()
    {
        // Cleared on every Start, so on any other level both later patches see null and do
        // nothing.
        OriginalDeadEnds = null;
        GamblingRoom = null;

        var level = RunManager.instance?.levelCurrent;
        if (level == null || level.NarrativeName != "Service Station")
            return;

        if (!OriginalPools.TryGetValue(level, out var vanillaDeadEnds))
        {
            vanillaDeadEnds = [.. level.ModulesDeadEnd1.Where(prefab => prefab != null && !IsGamblingRoom(prefab))];
            OriginalPools.Add(level, vanillaDeadEnds);
        }

        OriginalDeadEnds = vanillaDeadEnds;
    }
}

[HarmonyPatch(typeof(LevelGenerator), "Start")]
internal static class ShopGamblingRoomPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static void GuaranteeGamblingRoom()
    {
        if (ShopDeadEndCapturePatch.OriginalDeadEnds == null)
            return;

        var modules = RunManager.instance.levelCurrent.ModulesDeadEnd1;
        // A Gambling room already in the pool is reused; only when none is there is one loaded
        // from the gambling mod's bundle.
        var gambling = modules.FirstOrDefault(ShopDeadEndCapturePatch.IsGamblingRoom);
        if (gambling == null)
        {
            var bundleModules = ((REPOGambling.REPOGambling)BepInEx.Bootstrap.Chainloader.PluginInfos["DirtyGames.REPOGambling"].Instance)
                .LoadModulePrefabsFromBundle();
            if (bundleModules == null || bundleModules.Count == 0)
            {
                RepoGamblingConfigurePlugin.Logger.LogWarning(
                    "Guaranteed Gambling room skipped: no Gambling room prefab was available.");
                return;
            }

            // Picks a bundled module at random, then reuses its network prefab reference if one is
            // already registered under the shop modules path, or registers a new one there.
            var module = bundleModules[UnityEngine.Random.Range(0, bundleModules.Count)];
            var reference = "Level/Shop/Modules/" + module.name;
            gambling = NetworkPrefabs.GetNetworkPrefabRef(reference) ??
                NetworkPrefabs.RegisterNetworkPrefab(reference, module);
        }

        if (gambling == null)
            return;

        // Emptying the list leaves the Gambling room as the only dead-end choice; setting
        // GamblingRoom is what lets the secret patch run.
        modules.Clear();
        modules.Add(gambling);
        ShopDeadEndCapturePatch.GamblingRoom = gambling;
        UpgradeDropConfig.LogShopInfo("Guaranteed Gambling room selected: " + gambling.ResourcePath);
    }
}

// Adds an extra dead end on an inactive tile that touches exactly one active normal tile,
// drawing its room from the vanilla dead-end pool before the normal module generation.
[HarmonyPatch(typeof(LevelGenerator), "ModuleGeneration")]
internal static class ShopSecretPlacementPatch
{
    private static readonly (int dx, int dy)[] Directions = [(-1, 0), (1, 0), (0, -1), (0, 1)];

    [HarmonyPrefix]
    private static void TryAddSecretDeadEnd(LevelGenerator.Tile[,] ___LevelGrid)
    {
        var originalDeadEnds = ShopDeadEndCapturePatch.OriginalDeadEnds;
        // Skips the secret when the option is off, on a client, outside the Service Station, with
        // an empty vanilla pool, or when no Gambling room was guaranteed.
        if (!LevelConfig.ActiveValue(UpgradeDropConfig.TrySpawnShopSecret) || !SemiFunc.IsMasterClientOrSingleplayer() || originalDeadEnds == null ||
            originalDeadEnds.Count == 0 || ShopDeadEndCapturePatch.GamblingRoom == null)
        {
            return;
        }

        // Host-only configurable chance.
        var chance = LevelConfig.ActiveValue(UpgradeDropConfig.ShopSecretSpawnChance);
        // A chance of 0 or less never spawns, and 1 or more spawns without a roll; at 0.25, a roll
        // of 0.6 skips and a roll of 0.1 goes ahead.
        if (chance <= 0f || (chance < 1f && UnityEngine.Random.value >= chance))
        {
            UpgradeDropConfig.LogShopInfo($"Shop secret skipped by the host's spawn chance ({chance:0.00}).");
            return;
        }

        if (___LevelGrid == null)
        {
            UpgradeDropConfig.LogShopInfo("Shop secret skipped: the Shop grid was unavailable.");
            return;
        }

        var sockets = FindDeadEndSockets(___LevelGrid);
        if (sockets.Count == 0)
        {
            UpgradeDropConfig.LogShopInfo("Shop secret skipped: this layout had no eligible second dead-end socket.");
            return;
        }

        var socket = sockets[UnityEngine.Random.Range(0, sockets.Count)];
        var secretDeadEnd = originalDeadEnds[UnityEngine.Random.Range(0, originalDeadEnds.Count)];
        // Marks the tile before ModuleGeneration runs and adds one vanilla room to the dead-end
        // list next to the Gambling room.
        socket.active = true;
        socket.type = Module.Type.DeadEnd;
        RunManager.instance.levelCurrent.ModulesDeadEnd1.Add(secretDeadEnd);
        UpgradeDropConfig.LogShopInfo($"Shop secret queued at ({socket.x}, {socket.y}): {secretDeadEnd.ResourcePath}");
    }

    /// <summary>
    /// Returns inactive tiles whose only active orthogonal neighbour is a Normal tile.
    /// </summary>
    private static List<LevelGenerator.Tile> FindDeadEndSockets(LevelGenerator.Tile[,] grid)
    {
        var result = new List<LevelGenerator.Tile>();
        for (var x = 0; x < grid.GetLength(0); x++)
        {
            for (var y = 0; y < grid.GetLength(1); y++)
            {
                if (grid[x, y].active)
                    continue;

                // Holds the one active neighbour found so far; a second active neighbour, or any
                // active non-Normal one, clears it and ends the scan. Out-of-grid and inactive
                // neighbours are ignored. For example, an inactive edge tile with only a Normal
                // tile beside it qualifies, but one touching two Normal tiles does not.
                LevelGenerator.Tile neighbour = null;
                foreach (var (dx, dy) in Directions)
                {
                    var nx = x + dx;
                    var ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= grid.GetLength(0) || ny >= grid.GetLength(1) || !grid[nx, ny].active)
                        continue;
                    if (neighbour != null || grid[nx, ny].type != Module.Type.Normal)
                    {
                        neighbour = null;
                        break;
                    }
                    neighbour = grid[nx, ny];
                }

                if (neighbour != null)
                    result.Add(grid[x, y]);
            }
        }

        return result;
    }
}
