/*
 * Makes a held backpack count as worn for its owner, and lets carried backpacks affect portal use.
 * IsItemEquiped reports true for the owner's backpack slot item when that item is flagged
 * equipped. An inventory that carries pages loses teleportability when any carried backpack has
 * the never flag, or the no-portal flag without an override.
 */
using HarmonyLib;
using UnityEngine;
using TortaTra.Backpacks;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
        private static class BackpackWornPatch
        {
            /// <summary>Uniqueness counts a held backpack as worn, so a second one is refused.</summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The result is only ever raised from false to true, never lowered.
                if (!__result && item != null && item.m_equipped
                    && __instance == _owner && BackpackItem.Is(item) && item == BackpackSlotItem())
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
        private static class BackpackPortalPatch
        {
            /// <summary>Carried backpacks follow the portal rules for what they hold.</summary>
            private static void Postfix(Inventory __instance, bool allowAllItems, ref bool __result)
            {
                if (!__result || !CarriesPages(__instance)) return;
                int flags = CarriedBackpackFlags();
                // The never flag blocks teleporting outright, even when allowAllItems is set.
                if ((flags & FlagNever) != 0)
                {
                    __result = false;
                    return;
                }
                // The no-portal flag gives way to allowAllItems or to the world's teleport-all
                // global key; with no ZoneSystem, the key counts as unset.
                if ((flags & FlagNoPortal) != 0 && !allowAllItems
                    && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)))
                    __result = false;
            }
        }
    }
}
