using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using UnityEngine;
using TMPro;
using TortaTra.Backpacks;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        /// <summary>Valheim's own placement of an item at a given cell.</summary>
        private static readonly System.Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool> PlaceAt =
            AccessTools.MethodDelegate<System.Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "AddItem",
                    new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }));
    }
}
