/*
 * Keeps state for the backpack weight text: a dirty flag that starts true so the first check
 * recomputes, a cache of weights keyed by string, and delegates bound to Player's private equip
 * and unequip queueing methods.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using TMPro;
using HarmonyLib;
using TortaTra.Backpacks;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static bool _backpackWeightDirty = true;

        private static readonly Dictionary<string, float> ParsedWeights = new Dictionary<string, float>();

        /// <summary>
        /// Both delegates are bound once, when the type loads, so each call skips any reflective
        /// lookup.
        /// </summary>
        private static readonly System.Action<Player, ItemDrop.ItemData> QueueEquip =
            AccessTools.MethodDelegate<System.Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "QueueEquipAction"));
        private static readonly System.Action<Player, ItemDrop.ItemData> QueueUnequip =
            AccessTools.MethodDelegate<System.Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "QueueUnequipAction"));
    }
}
