/*
 * Guards the worn backpack and takes over equip calls for backpack items. Three prefixes that run
 * first refuse adds, placements and grid drops into the backpack for any item that Allowed
 * rejects, reporting false and skipping Valheim. Toggle, equip and unequip calls on the owner for
 * backpack items are routed to PutBackpackOn and TakeBackpackOff, either directly or through the
 * timed queues. UnequipAllItems is followed by clearing the backpacks' equipped flag in Equipment
 * directly.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TortaTra.Backpacks;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        private static class NoBackpackAddPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Other inventories, and allowed items, fall through to Valheim untouched.
                if (__instance == null || __instance != _backpack || Allowed(item)) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static class NoBackpackPlacePatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Applies the same rule to placement at a given cell, so neither AddItem overload
                // can slip past it.
                if (__instance == null || __instance != _backpack || Allowed(item)) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static class NoBackpackDropPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Checks the grid's inventory instead, because a drop arrives through the grid
                // rather than the inventory.
                if (_backpack == null || __instance.GetInventory() != _backpack || Allowed(item)) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyPatch(typeof(Player), "ToggleEquipped")]
        private static class BackpackTogglePatch
        {
            private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!BackpackItem.Is(item) || __instance != _owner) return true;
                // Set before any refusal, so even a refused toggle reports true to its caller.
                __result = true;
                // A backpack already in the slot is being taken off; any other backpack is being
                // put on.
                bool off = item == BackpackInSlot();
                // Refused while attacking or when the wear or take-off check fails; the original
                // never runs for backpacks.
                if ((off ? !CanTakeBackpackOff() : !CanWearBackpack(item)) || __instance.InAttack()) return false;
                // Items with no equip time change at once; timed ones go through Player's equip
                // and unequip queues.
                if (item.m_shared.m_equipDuration <= 0f)
                {
                    if (off) TakeBackpackOff(item);
                    else PutBackpackOn(item);
                }
                else if (off) QueueUnequip.Invoke(__instance, item);
                else QueueEquip.Invoke(__instance, item);
                return false;
            }
        }
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class BackpackOnPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!BackpackItem.Is(item) || __instance != _owner) return true;
                // PutBackpackOn runs only if CanWearBackpack passes, because && short-circuits.
                __result = CanWearBackpack(item) && PutBackpackOn(item);
                return false;
            }
        }
        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class BackpackOffPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!BackpackItem.Is(item) || __instance != _owner) return true;
                // While BackpackItem.Upgrading is set, the unequip is swallowed without taking the
                // backpack off.
                if (!BackpackItem.Upgrading) TakeBackpackOff(item);
                return false;
            }
        }
        [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
        private static class BackpackUnequipAllPatch
        {
            /// <summary>Clears the flag directly instead of unequipping.</summary>
            private static void Postfix(Humanoid __instance)
            {
                // Only the owner's unequip-all is followed up, and only when Equipment exists.
                if (__instance != _owner || Equipment == null) return;
                bool any = false;
                foreach (ItemDrop.ItemData held in Items.Invoke(Equipment))
                    if (held.m_equipped && BackpackItem.Is(held)) { held.m_equipped = false; any = true; }
                // Notify and PagesChanged run only when at least one backpack was cleared.
                if (!any) return;
                Notify(Equipment);
                PagesChanged();
            }
        }
    }
}
