/*
 * Patches two Valheim paths for backpack items. The tooltip postfix rewrites a backpack's weight
 * line so it shows its own weight plus its share of the stored contents. The pickup patch takes a
 * snapshot of a backpack before the single-item Inventory.AddItem and counts the carried backpacks
 * before and after the call. If the add reports success but the count did not rise, the patch
 * removes the item, restores its stack and contents data, and changes the result to false.
 */
using System;
using HarmonyLib;
using TortaTra.Backpacks;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class BackpackTooltipPatch
        {
            /// <summary>Folds the contents weight in after the item's own, like any other.</summary>
            private static void Postfix(ItemDrop.ItemData item, bool crafting, ref string __result)
            {
                if (crafting || __result == null || !Plugin.Active || !BackpackItem.Is(item)) return;
                // The contents' weight scaled by the configured share: for example, 40 stored at a
                // share of 0.5 adds 20.
                float stored = StoredWeight(item) * BackpackWeightShare;
                // The backpack being worn contributes no body weight (0), and any other backpack
                // keeps its own weight.
                float body = item == _backpackItem && _backpackItem != null ? 0f : item.GetWeight(-1);
                // Nothing needs rewriting when there is no stored weight and the body weight
                // equals the value already shown.
                if (stored <= 0f && body == item.GetWeight(-1)) return;
                // The line is matched as exact text, so the format must match the tooltip's own
                // output; if no match is found, the tooltip is left as it is.
                string key = "\n$item_weight: <color=orange>" + item.GetWeight(-1).ToString("0.0") + "</color>";
                int at = __result.IndexOf(key, StringComparison.Ordinal);
                if (at < 0) return;
                __result = __result.Remove(at, key.Length).Insert(at,
                    "\n$item_weight: <color=orange>" + (body + stored).ToString("0.0") + "</color>");
            }
        }

        private sealed class BackpackReceipt
        {
            public ItemDrop.ItemData Item;
            public string Contents;
            public int Stack;
            public int Count;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        private static class BackpackPickupReceiptPatch
        {
            [HarmonyPriority(800)]
            private static void Prefix(Inventory __instance, ItemDrop.ItemData item, out BackpackReceipt __state)
            {
                __state = null;
                if (_picker == null || !IsMain(__instance) || !BackpackItem.Is(item)) return;
                item.m_customData.TryGetValue(BackpackKey, out string contents);
                __state = new BackpackReceipt { Item = item, Contents = contents, Stack = item.m_stack };
                // An uncertain count drops the snapshot, so the postfix does nothing.
                __state.Count = CountCarriedBackpacks(__state, out bool uncertain);
                if (uncertain) __state = null;
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(BackpackReceipt __state, ref bool __result)
            {
                if (__state == null || !__result) return;
                int count = CountCarriedBackpacks(__state, out bool uncertain);
                // A count that rose means the backpack really was stored, so only a success with
                // no rise is undone.
                if (uncertain || count > __state.Count) return;
                RemoveRejectedBackpack(__state.Item);
                __state.Item.m_stack = __state.Stack;
                // Contents that were absent before the add are removed again instead of being
                // written back as null.
                if (__state.Contents == null) __state.Item.m_customData.Remove(BackpackKey);
                else __state.Item.m_customData[BackpackKey] = __state.Contents;
                __result = false;
                Log.Warning("Backpack pickup reported success without storing the backpack; pickup rejected.");
            }
        }
    }
}
