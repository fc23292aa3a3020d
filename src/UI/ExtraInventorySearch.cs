/*
 * Reflection handles into InventoryGui's and InventoryGrid's private fields (the open container,
 * the container grid, a grid's elements and its inventory), plus a page title cache keyed on page
 * and language, both starting at -1.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenChest =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ChestGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory =
            AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");

        /// <summary>
        /// The page and language are cached separately, so a change to either one differs from the
        /// cache.
        /// </summary>
        private static int _pageTitlePage = -1;
        private static int _pageTitleLanguage = -1;
    }
}
