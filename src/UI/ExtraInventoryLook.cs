/*
 * State for the panel's look: silhouette sprites per equipment kind with a faint tint, saved label
 * states, a seven-point bolt outline, 8 by 5 tables of slot labels and topics, caches for
 * language, keys and rail parts, and a delegate bound to Player's private TakeInput.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TortaTra.Backpacks;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly Dictionary<EquipmentSlots.Kind, Sprite> Silhouettes = new Dictionary<EquipmentSlots.Kind, Sprite>();
        private static readonly Color SilhouetteColor = new Color(0.75f, 0.72f, 0.68f, 0.2f);
        private static readonly Dictionary<TMP_Text, LabelWas> LabelsWere = new Dictionary<TMP_Text, LabelWas>();

        private static readonly Vector2[] Bolt = { new Vector2(35f, 10f), new Vector2(21f, 34f),
            new Vector2(30f, 34f), new Vector2(26f, 54f), new Vector2(43f, 27f), new Vector2(34f, 27f),
            new Vector2(39f, 10f) };

        /// <summary>
        /// The label and topic tables have the same 8 by 5 shape, so one index pair addresses both.
        /// </summary>
        private static readonly string[,] SlotLabels = new string[8, 5];
        private static readonly string[,] SlotTopics = new string[8, 5];
        private static int _slotTextLanguage = -1, _slotTextKeys = -1;

        private static int _railLook = -1, _railParts = -1;

        /// <summary>
        /// Bound once via reflection, so each call skips any reflective lookup.
        /// </summary>
        private static readonly System.Func<Player, bool> PlayerTakesInput =
            AccessTools.MethodDelegate<System.Func<Player, bool>>(
                AccessTools.Method(typeof(Player), "TakeInput"));

        /// <summary>
        /// Both flags start true.
        /// </summary>
        private static bool _pagesWereOn = true, _equipmentWasOn = true;
        /// <summary>
        /// Starts at five, all the paged slots, so the first check treats any lower page count as a change.
        /// </summary>
        private static int _countWas = 5;
    }
}
