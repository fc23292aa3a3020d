/*
 * Wires the pages into Valheim's inventory bookkeeping. Reflection handles reach Inventory's
 * private item list and Changed method, as well as Player's OnInventoryChanged. A postfix on
 * Inventory.Changed marks the backpack weight dirty when the owner's main inventory changes, and
 * marks both weight caches dirty when a page changes. A postfix on GetTotalWeight adds the carried
 * backpacks' weight to the main inventory.
 */
using System;
using System.Collections.Generic;
using TortaTra.Backpacks;
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly HashSet<int> TakenSlots = new HashSet<int>();
        private static readonly List<ItemDrop.ItemData> Overlapping = new List<ItemDrop.ItemData>();

        /// <summary>Where Valheim keeps an inventory's items, by field name rather than generated member.</summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items =
            AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

        private static readonly Action<Player> InventoryChanged = AccessTools.MethodDelegate<Action<Player>>(
            AccessTools.Method(typeof(Player), "OnInventoryChanged"));
        private static readonly Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));

        private static readonly List<ItemDrop.ItemData> QueryItems = new List<ItemDrop.ItemData>();
        private static readonly HashSet<string> StockQueries = new HashSet<string>
            { "CountItems", "CountItemsByName", "CountItemsByType", "HaveItem", "GetItem" };
        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static class MainChangedPatch
        {
            private static void Postfix(Inventory __instance)
            {
                // A main inventory change affects only the backpack weight; a page change also
                // invalidates the cached weight that CountedWeight keeps.
                if (_owner != null && __instance == _owner.GetInventory()) _backpackWeightDirty = true;
                else if (_pages != null && Array.IndexOf(_pages, __instance) >= 0) { _countedDirty = true; _backpackWeightDirty = true; }
            }
        }
        [HarmonyPatch(typeof(Inventory), "GetTotalWeight")]
        private static class BackpackWeightPatch
        {
            private static void Postfix(Inventory __instance, ref float __result)
            {
                // Any other inventory keeps Valheim's result unchanged.
                if (IsMain(__instance)) __result += CarriedBackpackWeight();
            }
        }
    }
}
