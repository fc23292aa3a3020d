using System.Reflection;
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        /// <summary>
        /// The frame focus was last taken, so it is taken at most once per frame.
        /// </summary>
        private static int _focusFrame = -1;

        /// <summary>Valheim's own group setter, taking keyboard focus to the group it is given.</summary>
        private static readonly MethodInfo SetGroup = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup",
            new System.Type[] { typeof(UIGroupHandler), typeof(bool) });
    }
}
