/*
 * When InventoryGui is destroyed, a postfix that runs last resets the collapsed flag and calls
 * ClearCollapseUiReferences, so a rebuilt GUI starts expanded.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
        private static class CollapseDestroyPatch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                _collapsed = false;
                ClearCollapseUiReferences();
            }
        }
    }
}
