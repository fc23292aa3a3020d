using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;
using Log = TortaTra.Core.Log;
using Loc = TortaTra.Core.Loc;

namespace TortaTra.Crafting;

// Whenever a crafting station opens and an item in the player's inventory needs repairing,
// repair it - repeatedly, until nothing is left to repair.
[HarmonyPatch]
internal static class AutoRepair
{
    // Caps the loop in case something is ever repairable yet unrepairable, which would
    // otherwise never terminate.
    private const int MaxRepairsPerInteraction = 256;

    // Both methods are private, so they are reached by name rather than referenced directly.
    private static MethodInfo _haveRepairableItems;
    private static MethodInfo _repairOneItem;
    /// <summary>
    /// Set once either lookup or a repair call fails, so later station visits skip the work and log
    /// nothing more this session.
    /// </summary>
    private static bool _unavailable;

    private static bool Resolve()
    {
        if (_unavailable)
        {
            return false;
        }

        // The lookups are cached after the first successful resolve, so reflection runs once per
        // session.
        if (_haveRepairableItems != null && _repairOneItem != null)
        {
            return true;
        }

        _haveRepairableItems = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
        _repairOneItem = AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
        if (_haveRepairableItems == null || _repairOneItem == null)
        {
            _unavailable = true;
            Log.Warning(
                "Automatic repair is off: the game's repair methods were not found "
                + $"(HaveRepairableItems: {_haveRepairableItems != null}, "
                + $"RepairOneItem: {_repairOneItem != null})."
            );
            return false;
        }

        return true;
    }

    private static void Run()
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        if (gui == null || player == null || !Resolve())
        {
            return;
        }

        var repaired = 0;
        try
        {
            // The cap is checked before asking for repairable items, so at most
            // MaxRepairsPerInteraction repairs run per station visit.
            while (repaired < MaxRepairsPerInteraction
                && (bool)_haveRepairableItems.Invoke(gui, null))
            {
                _repairOneItem.Invoke(gui, null);
                repaired++;
            }
        }
        catch (Exception e)
        {
            // Any exception from the reflected calls turns the feature off for the rest of the
            // session rather than failing on every visit.
            _unavailable = true;
            Log.Error($"Automatic repair failed and is now off for this session: {e.Message}");
            return;
        }

        // Nothing was repaired, so no message is shown to the player.
        if (repaired == 0)
        {
            return;
        }

        // Reaching the cap means the loop ended on the count, not because nothing was left to
        // repair.
        if (repaired >= MaxRepairsPerInteraction)
        {
            Log.Warning(
                $"Stopped repairing after {MaxRepairsPerInteraction} items. "
                + "Something is reporting items as repairable without repairing them."
            );
        }

        player.Message(
            MessageHud.MessageType.Center,
            repaired == 1
                ? Loc.T("repair.one")
                : string.Format(Loc.T("repair.many"), repaired)
        );
        Log.Debug($"Repaired {repaired} item(s).");
    }

    // Allow repairing while any crafting station menu is open. Only items that can be
    // repaired at all are let through, and a current crafting station is still required.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CanRepair))]
    private static class CanRepairPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // An item the game already allows is left alone, and only items whose shared data
            // marks them repairable are let through.
            if (__result
                || !Plugin.Active
                || Cfg.RepairAnywhere == null || !Cfg.RepairAnywhere.Value
                || item?.m_shared == null || !item.m_shared.m_canBeReparied)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // Repair still needs some current crafting station; it just does not need to be the
            // one the game would require.
            if (player != null && player.GetCurrentCraftingStation() != null)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    private static class InteractPatch
    {
        private static void Postfix(Humanoid user, bool repeat)
        {
            // Repeat interactions are skipped, so holding the use key does not rerun the repair
            // loop, and only the local player triggers it.
            if (!repeat
                && Plugin.Active
                && Cfg.AutoRepairEnabled != null && Cfg.AutoRepairEnabled.Value
                && user != null && ReferenceEquals(user, Player.m_localPlayer))
            {
                Run();
            }
        }
    }
}
