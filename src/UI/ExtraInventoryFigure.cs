/*
 * State for drawing the page figure: six cell groups, each with a background image and a cached
 * look value, translucent field and figure colours, a reusable cell list with room for 40, and a
 * corner buffer.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        /// <summary>
        /// Each group is a block of cells: first and last column, then first and last row.
        /// </summary>
        private static readonly Group[] PageGroups = new[] {
            new Group(0, 0, 0, 3), new Group(1, 1, 0, 3),
            new Group(6, 6, 0, 2), new Group(7, 7, 0, 2),
            new Group(6, 7, 3, 3), new Group(0, 7, 4, 4) };

        private static readonly Color FieldColour = new Color(0f, 0f, 0f, 0.3f);
        /// <summary>
        /// Both arrays are sized from PageGroups, giving one image and one look entry per group.
        /// </summary>
        private static readonly Image[] Fields = new Image[PageGroups.Length];
        private static readonly int[] FieldLooks = new int[PageGroups.Length];

        private static readonly Color FigureColour = new Color(1f, 1f, 1f, 0.5f);

        private static readonly List<Cell> CellBuffer = new List<Cell>(40);

        private static readonly Vector3[] CellCorners = new Vector3[4];

        /// <summary>
        /// Starts at -1, like the other look caches.
        /// </summary>
        private static int _figureFieldLook = -1;
    }
}
