/*
 * Holds a reusable one-element inventory array and a look level that starts at -1.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using TortaTra.Backpacks;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly Inventory[] BackpackAlone = new Inventory[1];
        private static int _lookLevel = -1;
    }
}
