/*
 * Intercepts shift-click moves in InventoryGui so that, on the page checked here, items move
 * between the worn backpack and the player's main inventory. The prefix defers to Valheim in every
 * case it does not handle and refuses disallowed items with a message. Otherwise it unequips the
 * item, moves it, and then plays the move effect or shows the no-room message. The FieldRefs read
 * InventoryGui's private drag state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class BackpackMovePatch
        {
            /// <summary>Routes shift-clicks between the backpack and the main inventory.</summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal)
            {
                // If an earlier prefix already skipped the original, this one performs no move
                // either.
                if (!__runOriginal) return false;
                if (mod != InventoryGrid.Modifier.Move || item?.m_shared == null || grid == null || DragItem.Invoke(__instance) != null
                    || !Available || _page != 6 || _panel == null || !_panel.activeSelf) return true;
                Inventory backpack = WornBackpack;
                Player player = Player.m_localPlayer;
                Inventory source = grid.GetInventory();
                if (backpack == null || player == null || player != _owner || source == null)
                    return true;
                Inventory main = player.GetInventory();
                // Only moves between these two inventories are handled; a grid for any other
                // inventory falls through to Valheim.
                Inventory target = source == backpack ? main : source == main ? backpack : null;
                if (target == null) return true;
                // Returning false swallows the click: nothing moves while teleporting or for quest
                // items.
                if (player.IsTeleporting() || item.m_shared.m_questItem) return false;
                if (target == backpack && !Allowed(item))
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("backpack.notinside"));
                    return false;
                }
                player.RemoveEquipAction(item);
                // The item is unequipped before the move, so it does not stay equipped once it has
                // left its inventory.
                player.UnequipItem(item, true);
                int stack = item.m_stack;
                target.MoveItemToThis(source, item);
                // Success is judged afterwards: either the item left the source, or part of its
                // stack moved.
                if (!Items.Invoke(source).Contains(item) || item.m_stack < stack)
                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1, default);
                else player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return false;
            }
        }
        private static readonly Dictionary<Image, Color> RedBackgrounds = new Dictionary<Image, Color>();
        private static readonly Color Refused = new Color(1f, 0.22f, 0.22f, 1f);
    }
}
