/*
 * Around InventoryGui.DoCrafting, records which page holds the item being upgraded and that item's
 * prefab name in static fields for the duration of the craft. The prefix saves the previous values
 * and the finalizer restores them even if crafting throws, so a failed or nested craft leaves the
 * earlier record in place.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CraftDestinationPatch
        {
            /// <summary>Records which page holds the item being upgraded, keeping the previous record.</summary>
            private static void Prefix(InventoryGui __instance, out Tuple<Inventory, string> __state)
            {
                __state = Tuple.Create(_upgradePage, _upgradeName);
                ItemDrop.ItemData upgrading = UpgradeItem.Invoke(__instance);
                // When the feature is unavailable, no page is recorded.
                _upgradePage = Available ? FindPage(upgrading) : null;
                _upgradeName = (upgrading as object) != null ? upgrading.m_dropPrefab?.name : null;
            }

            /// <summary>Puts the record back once the craft has landed.</summary>
            private static void Finalizer(Tuple<Inventory, string> __state)
            {
                if (__state == null) return;
                _upgradePage = __state.Item1;
                _upgradeName = __state.Item2;
            }
        }
    }
}
