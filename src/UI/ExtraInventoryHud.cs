/*
 * State for the HUD slots: the food, ammo and quick rows, a last value per row, a translucent
 * square colour, binding caches that start at -1, a set of part names, and three food squares.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TortaTra.Backpacks;
using TortaTra.Config;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly List<HudSlot> HudSlots = new List<HudSlot>();
        private static readonly EquipmentSlots.Kind[] HudRows = new[] {
            EquipmentSlots.Kind.Food, EquipmentSlots.Kind.Ammo, EquipmentSlots.Kind.Quick };
        /// <summary>
        /// Sized from HudRows, so each row has exactly one entry.
        /// </summary>
        private static readonly int[] HudLast = new int[HudRows.Length];
        private static readonly Color HudSquare = new Color(0f, 0f, 0f, 0.38f);

        /// <summary>
        /// Both caches start at -1, so they track language and keys separately.
        /// </summary>
        private static int _hudBindingsLanguage = -1, _hudBindingsKeys = -1;

        private static readonly HashSet<string> HudParts = new HashSet<string>
            { "icon", "durability", "equiped", "queued", "selected", "binding", "amount" };
        private static readonly Image[] HudFoodSquares = new Image[3];
    }
}
