using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    /// <summary>
    /// While an item is dragged, the cells of a grid it may not be dropped on are tinted red.
    /// Other mods add the rules (see CompanionApi.AddDropRule): each answers whether the item may
    /// go to that cell of that inventory, and a cell any rule refuses is marked.
    /// </summary>
    internal static class DropMark
    {
        public static readonly List<Func<Inventory, Vector2i, ItemDrop.ItemData, bool>> Rules =
            new List<Func<Inventory, Vector2i, ItemDrop.ItemData, bool>>();

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// Keeps each marked image's original colour so the tint can be undone.
        /// </summary>
        private static readonly Dictionary<Image, Color> Marked = new Dictionary<Image, Color>();
        private static readonly Color Refused = new Color(1f, 0.22f, 0.22f, 1f);

        private static bool Allows(Inventory inventory, Vector2i cell, ItemDrop.ItemData item)
        {
            foreach (Func<Inventory, Vector2i, ItemDrop.ItemData, bool> rule in Rules)
                if (!rule(inventory, cell, item)) return false;
            return true;
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class MarkPatch
        {
            private static void Postfix(InventoryGrid __instance)
            {
                // Without rules and without marks there is nothing to judge or to undo.
                if (Rules.Count == 0 && Marked.Count == 0) return;
                ItemDrop.ItemData dragged = InventoryGui.instance != null ? DragItem(InventoryGui.instance) : null;
                Inventory inventory = __instance.GetInventory();
                foreach (InventoryElement element in Elements(__instance))
                {
                    Image image = element != null && element.m_button != null ? element.m_button.targetGraphic as Image : null;
                    if (image == null) continue;
                    if (dragged != null && !Allows(inventory, element.Position, dragged))
                    {
                        // The original is stored once, so a later frame never takes the red for it;
                        // its alpha stays, so faded cells stay faded.
                        if (!Marked.ContainsKey(image)) Marked[image] = image.color;
                        image.color = new Color(Refused.r, Refused.g, Refused.b, Marked[image].a);
                    }
                    else if (Marked.TryGetValue(image, out Color previous))
                    {
                        image.color = previous;
                        Marked.Remove(image);
                    }
                }
            }
        }
    }
}
