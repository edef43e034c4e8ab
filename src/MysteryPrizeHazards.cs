/*
 * Carries out the grenade and monster Mystery Prize outcomes. Grenades reuse REPOGambling's
 * private SpecialPrize through a delegate bound once, and their chat line is picked at random for
 * the spinner's own client. AwardMonster spawns one random enemy at the truck's safety spawn point
 * and plays a scare sound on this machine. It then passes the enemy's name to
 * MysteryPrizeMessageRelay so the spinner gets the warning.
 */
using System;
using System.Linq;
using HarmonyLib;
using REPOGambling;
using REPOLib.Modules;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

internal static class MysteryPrizeHazards
{
    private static readonly Action<Transform?> GrenadePrize = AccessTools.MethodDelegate<Action<Transform?>>(
        AccessTools.Method(typeof(EnvironmentPlacementPatch), "SpecialPrize"));

    private static readonly string[] GrenadeLines =
    {
        "FRAG OUT!!!",
        "THERE IS 5 OF THEM", 
        "ITS BOOM TIME!!!",
        "RUUUUUNNN", 
        "RUN BOY!!! RUNNNN!!!", 
        "WHO SENT THIS PACKAGE"
    };

    // Reuse REPOGambling's own grenade prize at the supplied wheel position.
    internal static void SpawnGrenades(Transform? wheel)
    {
        if (wheel != null) GrenadePrize(wheel);
    }

    internal static void AnnounceGrenades(PlayerAvatar? spinner) =>
        MysteryPrizeVoice.QueueRandom(spinner, "grenade", GrenadeLines, Color.red);

    internal static void AwardMonster(Transform? wheel, PlayerAvatar? spinner)
    {
        TruckSafetySpawnPoint? spawnPoint = TruckSafetySpawnPoint.instance;
        var monsters = Enemies.AllEnemies;

        if (spawnPoint == null || monsters.Count == 0)
        {
            UpgradeDropConfig.LogDetailed("Mystery Prize could not spawn a monster: no truck spawn point or enemy pool.");
            return;
        }

        // Random.Range with ints excludes the upper bound, so any index from 0 to Count - 1 can be
        // picked.
        var spawned = Enemies.SpawnEnemy(monsters[UnityEngine.Random.Range(0, monsters.Count)],
            spawnPoint.transform.position, Quaternion.identity, false);
        if (spawned is null || spawned.Count == 0) return;

        // Takes the first non-null spawned enemy's name; an empty name later gives the default
        // warning line.
        string monsterName = spawned.FirstOrDefault(monster => monster != null)?.enemyName ?? string.Empty;
        UpgradeDropConfig.LogDetailed("Mystery Prize spawned a monster at the truck: " + monsterName + ".");

        AudioScare.instance?.PlaySoft();
        MysteryPrizeMessageRelay.Deliver(wheel, spinner, MysteryPrizeMessageRelay.Message.Monster, monsterName);
    }
}
