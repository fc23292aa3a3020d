/*
 * Holds the half-transparent turn hint colour, a reusable four-corner buffer, and a key look cache
 * that starts at -1.
 */
using HarmonyLib;
using UnityEngine;
using TMPro;
using TortaTra.Backpacks;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly Color TurnHintColour = new Color(1f, 1f, 1f, 0.5f);
        private static readonly Vector3[] HintCorners = new Vector3[4];

        private static int _keysLook = -1;
    }
}
