/*
 * On a throttled pass, this finds beehives and fermenters within 64 units of a living player and
 * handles the ones this client owns. It hands their finished output to Collector.StoreAt, then
 * resets the station's ZDO state. Bee boxes go through BeeBox.HarvestInto with the same store
 * callback. If any pass moves something, the cached ItemSources counts are invalidated. Storing
 * always comes before the reset, so a refused item leaves the station as it was.
 */
using System;
using System.Collections.Generic;
using TortaTra.Bees;
using TortaTra.Collect;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Refill;
using UnityEngine;

namespace TortaTra.Cooking;

// Passive yield tick (Lazy Harvest). Ready honey in beehives and finished fermenter output are handed to the
// collector before Valheim spawns them, along with bee box harvests. Owned stations only.
internal static class LazyHarvest
{
    private const float PassSeconds = 5f; // no need to hammer the world lists

    /// <summary>
    /// Game time before which Tick does nothing; it starts at 0, so the first eligible tick runs at
    /// once.
    /// </summary>
    private static float _nextPass;

    /// <summary>
    /// Reused buffers that StationIndex fills and that are cleared after each loop, so stations
    /// from one pass never carry into the next.
    /// </summary>
    private static readonly List<Beehive> Hives = new List<Beehive>(16);
    private static readonly List<Fermenter> Barrels = new List<Fermenter>(16);

    private static bool On => Cfg.LazyHarvest != null && Cfg.LazyHarvest.Value && Plugin.Active;

    public static void Tick(Player player)
    {
        if (!On || player == null || player.IsDead() || Time.time < _nextPass) return;
        _nextPass = Time.time + PassSeconds;
        var at = player.transform.position;
        bool moved = false;
        StationIndex.CollectBeehives(at, 64f, Hives);
        // Because |= does not short-circuit, every hive is still harvested after the first
        // success.
        foreach (var hive in Hives) moved |= Harvest(hive);
        Hives.Clear();
        StationIndex.CollectFermenters(at, 64f, Barrels);
        foreach (var barrel in Barrels) moved |= Tap(barrel);
        Barrels.Clear();
        moved |= BeeBox.HarvestInto(at, 64f, Collector.StoreAt);
        if (moved) ItemSources.InvalidateCounts();
    }

    private static ZDO Owned(Component station)
    {
        var nview = station != null ? station.GetComponent<ZNetView>() : null;
        // Only the owner may write the ZDO, so stations owned by another peer are skipped.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return null;
        return nview.GetZDO();
    }

    // Prefab item clone with the given stack size.
    private static ItemDrop.ItemData Stack(ItemDrop prefab, int amount)
    {
        if (prefab == null || amount <= 0) return null;
        var item = prefab.m_itemData.Clone();
        item.m_dropPrefab = prefab.gameObject;
        item.m_stack = amount;
        return item;
    }

    private static bool Harvest(Beehive hive)
    {
        var zdo = Owned(hive);
        if (zdo == null || hive.m_honeyItem == null) return false;
        int level = zdo.GetInt(ZDOVars.s_level, 0);
        if (level <= 0) return false;
        // The yield is per level, so level 4 with ScaleDrops returning 1 gives a stack of 4.
        int amount = level * Game.instance.ScaleDrops(hive.m_honeyItem.m_itemData, 1);
        var pos = hive.m_spawnPoint != null ? hive.m_spawnPoint.position : hive.transform.position;
        if (!Collector.StoreAt(pos, Stack(hive.m_honeyItem, amount))) return false;
        zdo.Set(ZDOVars.s_level, 0); // vanilla harvest: empty the hive
        Game.instance.IncrementPlayerStat(PlayerStatType.BeesHarvested, level);
        return true;
    }

    private static bool Tap(Fermenter barrel)
    {
        var zdo = Owned(barrel);
        if (zdo == null || barrel.m_conversion == null) return false;
        int content = zdo.GetInt(ZDOVars.s_content);
        if (content == 0) return false;
        long start = zdo.GetLong(ZDOVars.s_startTime);
        // The start time is stored as DateTime ticks. Output counts as ready only when elapsed
        // seconds strictly exceed the duration, so with a duration of 2400 an elapsed time of
        // exactly 2400 still waits.
        if (start == 0 || (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds <= barrel.m_fermentationDuration)
        {
            return false;
        }
        Fermenter.ItemConversion conv = null;
        // Content holds the stable hash of the input prefab name. If no conversion matches it, the
        // barrel is left alone.
        foreach (var candidate in barrel.m_conversion)
        {
            if (candidate?.m_from != null && candidate.m_from.gameObject.name.GetStableHashCode() == content)
            {
                conv = candidate;
                break;
            }
        }
        if (conv?.m_to == null) return false;
        var pos = barrel.m_outputPoint != null ? barrel.m_outputPoint.position : barrel.transform.position;
        if (!Collector.StoreAt(pos, Stack(conv.m_to, conv.m_producedItems))) return false; // refused → left for the vanilla tap
        zdo.Set(ZDOVars.s_content, 0); // vanilla Tap, sans the fall-to-floor spawn
        zdo.Set(ZDOVars.s_startTime, 0L);
        zdo.Set(ZDOVars.s_cheatedQueued, false);
        barrel.m_tapEffects.Create(barrel.transform.position, barrel.transform.rotation);
        return true;
    }
}
