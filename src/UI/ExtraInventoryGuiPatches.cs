/*
 * Makes extra inventory pages and an equipment-slot page act as part of the local player's
 * inventory by patching the game's inventory, player, death and inventory-screen methods through
 * Harmony. When a new item will not fit in the main inventory, it is spread over the equipment
 * slots, the main grid and the visible pages. Player save writes the page state and player load
 * reads it back. On death, page items are appended under the main grid so the tombstone collects
 * them, and a finalizer restores what is left. Shared static flags (_routingCreate, _routingAdd,
 * _deathTransfer, _preservePageDrag, _internalPlayerMove) are set in prefixes and restored in
 * finally blocks or finalizers, so nested calls see them only while the patched call runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TortaTra.Core;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        /// <summary>
        /// Patches the by-name overload of Inventory.AddItem, which creates a fresh item from its
        /// prefab name.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        private static class CreatePlayerItemPatch
        {
            // Runs as the last prefix on this overload, so the earlier prefixes have already run
            // when this one decides whether to take over creation.
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(
                Inventory __instance,
                string name,
                int stack,
                int quality,
                int variant,
                long crafterID,
                string crafterName,
                Vector2i position,
                bool cheated,
                bool pickedUp,
                bool dropIfFullInv,
                ref ItemDrop.ItemData __result)
            {
                // Only the main inventory is redirected. _routingCreate is set during the
                // redirect, so the nested AddItem calls below (including the ones on __instance)
                // fall straight through to the original method instead of recursing.
                if (!IsMain(__instance) || _routingCreate)
                    return true;
                // An unknown prefab name is left for the original method to handle.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab == null)
                    return true;
                // The clone is only a measuring copy with the requested quality, world level and
                // stack. It is used for the capacity checks and is never added itself.
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_quality = quality;
                data.m_worldLevel = (byte)Game.m_worldLevel;
                data.m_stack = stack;
                // An upgrade is a create with an explicit position (x >= 0) for the item name held
                // in _upgradeName while an upgrade page exists. It goes wholly to that page.
                bool upgrade = _upgradePage != null && name == _upgradeName && position.x >= 0;
                // When the main inventory alone can hold the whole stack, the original runs
                // unchanged. For example, a stack of 5 with capacity 7 is not redirected.
                if (!upgrade && InventoryTransfers.Capacity(__instance, data) >= stack)
                    return true;

                _routingCreate = true;
                // The previous _routingAdd value is kept so the finally block restores it rather
                // than forcing it false, which keeps an enclosing routed add intact.
                bool wasRouting = _routingAdd;
                _routingAdd = true;
                try
                {
                    if (upgrade)
                    {
                        __result = _upgradePage.AddItem(name, stack, quality, variant, crafterID, crafterName, position, cheated, pickedUp, dropIfFullInv);
                        return false;
                    }
                    // The fill order is the main inventory first, then each visible page in the
                    // order Visible yields them.
                    List<Inventory> targets = new List<Inventory> { __instance };
                    targets.AddRange(Visible);
                    int remaining = stack;
                    Inventory slots = Equipment;
                    // Only stackable items (max stack above 1) first top up existing stacks in the
                    // equipment page. Non-stacking items never enter the slots through this path.
                    int toSlots = EquipmentOn && slots != null && data.m_shared.m_maxStackSize > 1
                        ? Math.Min(remaining, InventoryTransfers.StackSpace(slots, data))
                        : 0;
                    if (toSlots > 0)
                    {
                        ItemDrop.ItemData inSlots = slots.AddItem(name, toSlots, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), cheated, pickedUp, false);
                        // If the slot add fails, nothing is subtracted, and the whole stack
                        // continues to the other targets.
                        if (inSlots != null)
                        {
                            __result = inSlots;
                            remaining -= toSlots;
                        }
                    }
                    foreach (Inventory target in targets)
                    {
                        if (remaining == 0)
                            break;
                        // Each target takes as much as it can hold. For example, with a stack of
                        // 30, 10 going to slots, a main capacity of 15 and a page capacity of 20,
                        // the main inventory gets 15 and the page gets 5.
                        int take = Math.Min(remaining, InventoryTransfers.Capacity(target, data));
                        if (take > 0)
                        {
                            ItemDrop.ItemData added = target.AddItem(name, take, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), cheated, pickedUp, dropIfFullInv);
                            // A null from AddItem stops the distribution, and whatever is left
                            // falls through to the final add on the main inventory.
                            if (added == null)
                                break;
                            __result = added;
                            remaining -= take;
                            if (remaining == 0)
                                break;
                        }
                    }
                    // The leftover goes to the main inventory with the caller's dropIfFullInv. If
                    // that add yields null, the last successful part is still returned as the
                    // result.
                    if (remaining > 0)
                        __result = __instance.AddItem(name, remaining, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), cheated, pickedUp, dropIfFullInv) ?? __result;
                    return false;
                }
                finally
                {
                    // Both flags are reset even if an add throws, so later creations are not stuck
                    // in routing mode.
                    _routingCreate = false;
                    _routingAdd = wasRouting;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Load", new Type[] { typeof(ZPackage) })]
        private static class LoadPatch
        {
            private static void Postfix(Player __instance)
            {
                // Runs after the game has finished loading the player, so the page state is read
                // into an already populated player, and the preview is dressed afterwards.
                Read(__instance);
                DressPreview(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "Save", new Type[] { typeof(ZPackage) })]
        private static class SavePatch
        {
            // A prefix, so the page state is written before the game serialises the player into
            // the package.
            private static void Prefix(Player __instance)
            {
                Write(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class ShowPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                Build(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class UpdatePatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                Refresh(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class MovePatch
        {
            /// <summary>
            /// If an earlier prefix already cancelled the original (__runOriginal false), this
            /// keeps it cancelled. Otherwise it handles only a move-click on the page grid (_grid)
            /// with nothing dragged and a non-quest item, and moves that item into the open chest.
            /// </summary>
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal)
            {
                if (!__runOriginal)
                    return false;
                if (mod != InventoryGrid.Modifier.Move || item == null || _grid == null || grid != _grid || DragItem(__instance) != null || item.m_shared.m_questItem)
                    return true;

                Container chest = OpenChest(__instance);
                // With no chest open, the click gets the game's normal handling.
                if (chest == null)
                    return true;
                Player player = Player.m_localPlayer;
                // While teleporting, the click is swallowed and nothing moves.
                if (player == null || player.IsTeleporting())
                    return false;

                // The item is unequipped before the move so the player is never left wearing an
                // item that now sits in the chest.
                player.RemoveEquipAction(item);
                player.UnequipItem(item, true);
                chest.GetInventory().MoveItemToThis(grid.GetInventory(), item);
                __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                return false;
            }
        }

        /// <summary>
        /// A snapshot taken before the tombstone is built. It holds the main inventory's original
        /// list and height, the original grid position of each page item, and the totems that stay
        /// on the equipment page.
        /// </summary>
        private sealed class DeathState
        {
            public Inventory Main;
            public List<ItemDrop.ItemData> MainItems;
            public int Height;
            public readonly Dictionary<ItemDrop.ItemData, Vector2i> Positions = new Dictionary<ItemDrop.ItemData, Vector2i>();
            public readonly HashSet<ItemDrop.ItemData> Kept = new HashSet<ItemDrop.ItemData>();
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class DeathPatch
        {
            private static void Prefix(Player __instance, out DeathState __state)
            {
                __state = null;
                // Acts only once pages are ready, only for the owning player, and not while a
                // transfer is already running. A null state tells the finalizer to do nothing.
                if (!Ready || __instance != _owner || _deathTransfer)
                    return;
                Inventory main = __instance.GetInventory();
                // MainItems keeps the main inventory's own list object, and all is a new list that
                // replaces it for the duration of the tombstone call.
                __state = new DeathState { Main = main, MainItems = Items(main), Height = main.GetHeight() };
                List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(__state.MainItems);
                foreach (ItemDrop.ItemData item in __state.MainItems)
                    MarkHome(item, MainHome, item.m_gridPos);
                int count = 0;
                for (int i = 0; i < _pages.Length; i++)
                {
                    foreach (ItemDrop.ItemData item in Items(_pages[i]))
                    {
                        // With KeepsTotem set, the item in the equipment page's totem slot is not
                        // handed to the tombstone and stays on its page.
                        if (i == EquipmentPage && Info.DeathRespawn.KeepsTotem && EquipmentSlots.At(item.m_gridPos) == EquipmentSlots.Kind.Totem)
                        {
                            __state.Kept.Add(item);
                            continue;
                        }
                        MarkHome(item, i, item.m_gridPos);
                        __state.Positions.Add(item, item.m_gridPos);
                        // Page items are packed row by row under the original rows. With width 8
                        // and height 4, item 0 goes to (0,4) and item 9 to (1,5).
                        item.m_gridPos = new Vector2i(count % main.GetWidth(), __state.Height + count / main.GetWidth());
                        all.Add(item);
                        count++;
                    }
                }
                _deathTransfer = true;
                Items(main) = all;
                // The height grows by the number of rows needed, rounded up. For 9 items at width
                // 8 that is (9 + 7) / 8 = 2 extra rows.
                main.SetHeight(__state.Height + (count + main.GetWidth() - 1) / main.GetWidth());
            }

            /// <summary>
            /// A finalizer runs even when CreateTombStone throws, so the main inventory is always
            /// put back once a state was created.
            /// </summary>
            private static void Finalizer(DeathState __state)
            {
                if (__state == null)
                    return;
                try
                {
                    // Items still in the expanded main list after the tombstone is built are the
                    // ones that stayed with the player. Their home marks are dropped.
                    HashSet<ItemDrop.ItemData> survivors = new HashSet<ItemDrop.ItemData>(Items(__state.Main));
                    foreach (ItemDrop.ItemData item in survivors)
                        ClearHome(item);
                    // The original main list loses the items that left, then becomes the
                    // inventory's list again, so the appended page items leave the main grid.
                    __state.MainItems.RemoveAll(item => !survivors.Contains(item));
                    Items(__state.Main) = __state.MainItems;
                    foreach (Inventory pageInventory in _pages)
                    {
                        // Page lists drop the items that went to the tombstone. The kept totems
                        // are spared because they were never in the main list and so are not among
                        // the survivors.
                        Items(pageInventory).RemoveAll(item => !survivors.Contains(item) && !__state.Kept.Contains(item));
                        foreach (ItemDrop.ItemData item in Items(pageInventory))
                        {
                            // Page items that stayed get back the grid positions they had before
                            // they were packed below the main grid.
                            if (__state.Positions.TryGetValue(item, out Vector2i position))
                                item.m_gridPos = position;
                        }
                    }
                    __state.Main.SetHeight(__state.Height);
                }
                finally
                {
                    // Cleared in finally so a failed restore does not leave the save and show
                    // spreading patches disabled.
                    _deathTransfer = false;
                }
                // Notification and the save of the page state happen only after the lists,
                // positions and height are restored.
                Notify(__state.Main);
                foreach (Inventory inventory in _pages)
                    Notify(inventory);
                Write(_owner);
            }
        }

        [HarmonyPatch]
        private static class ContainerDragPatch
        {
            /// <summary>
            /// The same prefix and finalizer are applied to both UpdateContainer and
            /// CloseContainer.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(InventoryGui), "UpdateContainer");
                yield return AccessTools.Method(typeof(InventoryGui), "CloseContainer");
            }

            private static void Prefix(out bool __state)
            {
                // While either method runs, _preservePageDrag is true, so KeepPageDragPatch can
                // stop those calls from clearing a drag that started on a page. The previous value
                // is restored afterwards, which allows nesting.
                __state = _preservePageDrag;
                _preservePageDrag = true;
            }

            private static void Finalizer(bool __state)
            {
                _preservePageDrag = __state;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        private static class KeepPageDragPatch
        {
            private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
            {
                // Only calls that clear the drag (a null item) are considered, and only while
                // preservation is on and the feature is enabled.
                if (!_preservePageDrag || item != null || !Enabled)
                    return true;
                Inventory inventory = DragInventory(__instance);
                ItemDrop.ItemData dragged = DragItem(__instance);
                // The original is skipped, keeping the drag, only when the drag comes from an
                // owned page that still contains the dragged item.
                return !OwnsInventory(inventory) || dragged == null || !inventory.ContainsItem(dragged);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class HideDragPatch
        {
            private static void Prefix(out bool __state)
            {
                // Hiding the inventory turns preservation off for the call, so closing the screen
                // clears a page drag as normal.
                __state = _preservePageDrag;
                _preservePageDrag = false;
            }

            private static void Finalizer(bool __state)
            {
                _preservePageDrag = __state;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static class SlotDropPatch
        {
            /// <summary>
            /// The item's home mark is cleared on any drop into a grid, since a manual placement
            /// replaces the recorded home. Drops that involve the equipment page on neither side
            /// are left to the game.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
            {
                Inventory to = __instance.GetInventory();
                ClearHome(item);
                if (item == null || (!IsEquipment(to) && !IsEquipment(fromInventory)))
                    return true;
                // For equipment drops, EquipmentSlots.MayDrop decides. A refusal returns false
                // without running the original.
                if (EquipmentSlots.MayDrop(to, IsEquipment(to), IsEquipment(fromInventory), item, amount, pos))
                    return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static class SlotPlacePatch
        {
            // Guards the positional AddItem overload on the equipment page. During page loading
            // the Fits check applies, otherwise the Takes check, and a failed check refuses the
            // placement.
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, int x, int y, ref bool __result)
            {
                if (!IsEquipment(__instance))
                    return true;
                if (!(_loadingPages ? EquipmentSlots.Fits(new Vector2i(x, y), item) : EquipmentSlots.Takes(new Vector2i(x, y), item)))
                {
                    __result = false;
                    return false;
                }
                // A totem slot takes a single item and only when it is empty. Lowering amount
                // through the ref parameter makes the original place one item, so a stack of 3
                // places 1.
                if (EquipmentSlots.At(x, y) == EquipmentSlots.Kind.Totem)
                {
                    if (__instance.GetItemAt(x, y) != null)
                    {
                        __result = false;
                        return false;
                    }
                    if (amount > 1)
                        amount = 1;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        private static class SlotAddPatch
        {
            // Runs before other prefixes. Equipment pages never use the game's automatic
            // placement: EquipmentSlots.Add picks the cell and calls AddAt to place the item
            // there.
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!IsEquipment(__instance) || item == null)
                    return true;
                __result = EquipmentSlots.Add(__instance, item, (x, y) => AddAt(__instance, item, x, y));
                return false;
            }

            private static void AddAt(Inventory inventory, ItemDrop.ItemData item, int x, int y)
            {
                // The whole stack is placed at the chosen cell.
                PlaceAt(inventory, item, item.m_stack, x, y, false);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class SlotOnEquipPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // After the owner successfully equips an item while the equipment page is on, the
                // item is moved to its slot.
                if (__result && __instance == _owner && Available && EquipmentOn)
                    SendToSlot(item);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class RefusedSlotPatch
        {
            /// <summary>
            /// Tints the grid cells red where the current drag would be refused. RedBackgrounds
            /// remembers each tinted image's original colour so it can be restored once the cell
            /// accepts the drag again.
            /// </summary>
            private static void Postfix(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                List<InventoryElement> elements = Elements(__instance);
                if (gui == null || elements == null)
                    return;
                ItemDrop.ItemData dragged = DragItem(gui);
                Inventory from = DragInventory(gui);
                Inventory to = __instance.GetInventory();
                bool judge = dragged != null && Available && (IsEquipment(to) || IsEquipment(from));
                // Nothing to judge and nothing to restore means no cell needs touching.
                if (!judge && RedBackgrounds.Count == 0)
                    return;
                foreach (InventoryElement element in elements)
                {
                    Image image = element != null && element.m_button != null ? element.m_button.targetGraphic as Image : null;
                    if (image == null)
                        continue;
                    if (judge && !EquipmentSlots.MayDrop(to, IsEquipment(to), IsEquipment(from), dragged, DragAmount(gui), element.Position))
                    {
                        if (!RedBackgrounds.ContainsKey(image))
                            RedBackgrounds[image] = image.color;
                        // The red colour keeps the original alpha, so faded cells stay faded.
                        image.color = new Color(Refused.r, Refused.g, Refused.b, RedBackgrounds[image].a);
                        continue;
                    }
                    if (RedBackgrounds.TryGetValue(image, out Color previous))
                    {
                        image.color = previous;
                        RedBackgrounds.Remove(image);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class SlotShiftClickPatch
        {
            /// <summary>
            /// A split-click on a single item with nothing dragged is turned into a quick move:
            /// onto the equipment page, or off it when clicked there.
            /// </summary>
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal)
            {
                if (!__runOriginal)
                    return false;
                if (mod != InventoryGrid.Modifier.Split || item == null || item.m_stack != 1 || grid == null || DragItem(__instance) != null || !Available || !EquipmentOn)
                    return true;
                Player player = Player.m_localPlayer;
                Inventory from = grid.GetInventory();
                Inventory slots = Equipment;
                if (player == null || player != _owner || from == null || slots == null || player.IsTeleporting())
                    return true;
                // If the quick move fails, the game's normal split handling runs instead.
                bool done = from == slots ? TakeOff(player, slots, item) : PutOn(player, from, slots, item);
                if (!done)
                    return true;
                __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                return false;
            }

            private static bool PutOn(Player player, Inventory from, Inventory slots, ItemDrop.ItemData item)
            {
                // Quest items may be put on only from the player's main inventory or one of the
                // mod's own inventories.
                bool spare = from == player.GetInventory() || OwnsInventory(from);
                if (item.m_shared.m_questItem && !spare)
                    return false;
                // Home returns a negative x when the item has no slot on the equipment page.
                Vector2i home = EquipmentSlots.Home(slots, item);
                if (home.x < 0)
                    return false;
                return Move(player, from, item, slots, home);
            }

            private static bool TakeOff(Player player, Inventory slots, ItemDrop.ItemData item)
            {
                Inventory mainInventory = player.GetInventory();
                // Free cells are searched in the main inventory from row 1 downwards, with row 0
                // last (band 1), and then in each visible page. For a height of 4 the row order is
                // 1, 2, 3, 0.
                for (int band = 0; band < 2; band++)
                {
                    for (int row = band == 0 ? 1 : 0; row < (band == 0 ? mainInventory.GetHeight() : 1); row++)
                    {
                        for (int column = 0; column < mainInventory.GetWidth(); column++)
                        {
                            if (mainInventory.GetItemAt(column, row) == null)
                                return Move(player, slots, item, mainInventory, new Vector2i(column, row));
                        }
                    }
                }
                foreach (Inventory page in Visible)
                {
                    for (int row = 0; row < Height; row++)
                    {
                        for (int column = 0; column < Width; column++)
                        {
                            if (page.GetItemAt(column, row) == null)
                                return Move(player, slots, item, page, new Vector2i(column, row));
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Moves the item to pos, swapping with the item already there, and keeps the worn
            /// state of both items. Both are unequipped first and re-equipped in their new cells.
            /// </summary>
            private static bool Move(Player player, Inventory from, ItemDrop.ItemData item, Inventory to, Vector2i pos)
            {
                if (!EquipmentSlots.MayDrop(to, IsEquipment(to), IsEquipment(from), item, item.m_stack, pos))
                    return false;
                ItemDrop.ItemData displaced = to.GetItemAt(pos.x, pos.y);
                bool wearingMoved = player.IsItemEquiped(item);
                bool wearingDisplaced = displaced != null && player.IsItemEquiped(displaced);
                Vector2i origin = item.m_gridPos;
                player.RemoveEquipAction(item);
                player.UnequipItem(item, false);
                if (displaced != null)
                {
                    player.RemoveEquipAction(displaced);
                    player.UnequipItem(displaced, false);
                }
                bool placed;
                if (displaced != null && displaced != item)
                {
                    // The moving item leaves its cell first so the displaced item can take its
                    // original position.
                    from.RemoveItem(item);
                    from.MoveItemToThis(to, displaced, displaced.m_stack, origin.x, origin.y);
                    placed = to.MoveItemToThis(from, item, item.m_stack, pos.x, pos.y);
                }
                else
                    placed = to.MoveItemToThis(from, item, item.m_stack, pos.x, pos.y);
                if (wearingMoved)
                {
                    // The item now at the target cell is looked up again and equipped, rather than
                    // reusing the old reference.
                    ItemDrop.ItemData worn = to.GetItemAt(pos.x, pos.y);
                    if (worn != null)
                        player.EquipItem(worn, false);
                }
                if (wearingDisplaced)
                {
                    ItemDrop.ItemData worn = from.GetItemAt(origin.x, origin.y);
                    if (worn != null)
                        player.EquipItem(worn, false);
                }
                return placed;
            }
        }

        /// <summary>
        /// An inclusive rectangle of columns and rows. Holds accepts only a Spot that is known, not
        /// in the picture, and inside both ranges.
        /// </summary>
        private struct Group
        {
            public int FromCol;
            public int ToCol;
            public int FromRow;
            public int ToRow;

            public Group(int fromCol, int toCol, int fromRow, int toRow)
            {
                FromCol = fromCol;
                ToCol = toCol;
                FromRow = fromRow;
                ToRow = toRow;
            }

            public bool Holds(Spot spot)
            {
                return spot.Known && !spot.InPicture && spot.Col >= FromCol && spot.Col <= ToCol && spot.Row >= FromRow && spot.Row <= ToRow;
            }
        }

        /// <summary>
        /// Per-slot HUD state: grid and cell positions, UI parts, layout snapshots for restoring,
        /// and the last drawn sprite, stack, max stack and durability. The last stack and max stack
        /// start at int.MinValue and the last durability at -1.
        /// </summary>
        private sealed class HudSlot
        {
            public Vector2i Pos;
            public Vector2i Cell;
            public EquipmentSlots.Kind Kind;
            public int Number;
            public int Row;
            public GameObject Go;
            public Image Icon;
            public GuiBar Durability;
            public TMP_Text Amount;
            public GameObject Equipped;
            public TMP_Text Binding;
            public GameObject Square;
            public Vector2 Size;
            public RectSnapshot KeyRect;
            public RectSnapshot AmountRect;
            public RectSnapshot IconRect;
            public TextSnapshot KeyText;
            public TextSnapshot AmountText;
            public CanvasGroup EquippedFade;
            public bool Dressed;
            public Color KeyColour;
            public bool KeyColourKept;
            public Image EquippedMark;
            public bool Covered;
            public ItemDrop.ItemData Item;
            public Sprite EmptySprite;
            public Sprite LastSprite;
            public bool LastBroken;
            public int LastStack = int.MinValue;
            public int LastMaxStack = int.MinValue;
            public float LastDurability = -1f;
        }

        private struct RectSnapshot
        {
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;
            public Vector2 AnchoredPosition;
            public Vector2 SizeDelta;

            /// <summary>
            /// Captures the five layout values that Apply writes back.
            /// </summary>
            public static RectSnapshot Of(RectTransform rect)
            {
                return new RectSnapshot { AnchorMin = rect.anchorMin, AnchorMax = rect.anchorMax, Pivot = rect.pivot, AnchoredPosition = rect.anchoredPosition, SizeDelta = rect.sizeDelta };
            }

            public void Apply(RectTransform rect)
            {
                // Anchors and pivot are set before size and position, since the last two are read
                // relative to them.
                rect.anchorMin = AnchorMin;
                rect.anchorMax = AnchorMax;
                rect.pivot = Pivot;
                rect.sizeDelta = SizeDelta;
                rect.anchoredPosition = AnchoredPosition;
            }
        }

        private struct TextSnapshot
        {
            public TextAlignmentOptions Alignment;
            public bool AutoSize;
            public float Size;
            public float Min;
            public float Max;

            public static TextSnapshot Of(TMP_Text text)
            {
                return new TextSnapshot { Alignment = text.alignment, AutoSize = text.enableAutoSizing, Size = text.fontSize, Min = text.fontSizeMin, Max = text.fontSizeMax };
            }

            public void Apply(TMP_Text text)
            {
                // The shared material is read first and assigned again after the font settings
                // change, so the text ends with the material it had before.
                Material material = text.fontSharedMaterial;
                text.alignment = Alignment;
                text.enableAutoSizing = AutoSize;
                text.fontSizeMin = Min;
                text.fontSizeMax = Max;
                text.fontSize = Size;
                text.fontSharedMaterial = material;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
        private static class FocusFramePatch
        {
            /// <summary>
            /// Skips the gamepad update of _focusGrid for the frame in which it was focused
            /// (_focusFrame).
            /// </summary>
            private static bool Prefix(InventoryGrid __instance)
            {
                return _focusGrid != __instance || _focusFrame != Time.frameCount;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "MoveToLowerInventoryGrid")]
        private static class NavigateDownPatch
        {
            private static bool Prefix(InventoryGui __instance, Vector2i previousGridPosition)
            {
                // Moving down from the active player grid enters the page grid at page 0, row 0,
                // in the same column.
                if (!Available || _grid == null || !_panel.activeInHierarchy || !__instance.m_playerGrid.m_uiGroup.IsActive)
                    return true;
                ChangePage(0);
                Focus(__instance, _grid, previousGridPosition.x, 0);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "MoveToUpperInventoryGrid")]
        private static class NavigateUpPatch
        {
            private static bool Prefix(InventoryGui __instance, Vector2i previousGridPosition)
            {
                // Moving up from the active chest grid enters the last page at row 4, in the same
                // column.
                if (!Available || _grid == null || !_panel.activeInHierarchy || !ChestGrid(__instance).m_uiGroup.IsActive)
                    return true;
                ChangePage(PageCount - 1);
                Focus(__instance, _grid, previousGridPosition.x, 4);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "GetSelectedGamepadElement")]
        private static class SelectedPagePatch
        {
            private static bool Prefix(ref RectTransform __result)
            {
                // While the page group is active and shown, the gamepad selection is reported from
                // the page grid.
                if (!Available || _grid == null || _pageGroup == null || !_pageGroup.IsActive || !_panel.activeInHierarchy)
                    return true;
                __result = _grid.GetGamepadSelectedElement();
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "ClearTouchSelection")]
        private static class ClearPageTouchPatch
        {
            /// <summary>
            /// Clearing the game's touch selection also clears it on the page grid.
            /// </summary>
            private static void Postfix()
            {
                if (_grid != null)
                    _grid.ClearTouchSelection();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class InternalQuestMovePatch
        {
            /// <summary>
            /// _internalPlayerMove is true only while a drag goes between the player's main
            /// inventory and the mod's own inventories. The previous value is restored in the
            /// finalizer.
            /// </summary>
            private static void Prefix(InventoryGui __instance, InventoryGrid grid, out bool __state)
            {
                __state = _internalPlayerMove;
                Inventory from = DragInventory(__instance);
                Inventory to = grid.GetInventory();
                _internalPlayerMove = Available && DragItem(__instance) != null && (from == _owner.GetInventory() || OwnsInventory(from)) && (to == _owner.GetInventory() || OwnsInventory(to));
            }

            private static void Finalizer(bool __state)
            {
                _internalPlayerMove = __state;
            }

            /// <summary>
            /// Each ldfld of SharedData.m_questItem becomes a call to RestrictedQuestItem. The call
            /// takes the same SharedData reference off the stack and pushes a bool, so the
            /// surrounding IL stays valid.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                FieldInfo quest = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_questItem");
                MethodInfo check = AccessTools.Method(typeof(ExtraInventory), "RestrictedQuestItem");
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, quest))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = check;
                    }
                    yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
        private static class DestroyPageUiPatch
        {
            /// <summary>
            /// The page panel and rail are destroyed with the inventory screen, and all references
            /// are nulled so no patch touches destroyed objects.
            /// </summary>
            private static void Prefix()
            {
                if (_panel != null)
                    UnityEngine.Object.Destroy(_panel);
                if (_rail != null)
                    UnityEngine.Object.Destroy(_rail.gameObject);
                _panel = null;
                _grid = null;
                _rail = null;
                _pageGroup = null;
                _focusGrid = null;
            }
        }

        [HarmonyPatch(typeof(Inventory), "Save")]
        private static class SpreadOnSavePatch
        {
            /// <summary>
            /// Before the main inventory or the backpack is saved, its items are spread. This is
            /// skipped during a death transfer, when the main list temporarily holds page items.
            /// </summary>
            private static void Prefix(Inventory __instance)
            {
                if (_owner == null || _deathTransfer)
                    return;
                if (__instance == _owner.GetInventory() || (__instance != null && __instance == _backpack))
                    Spread(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class SpreadOnShowPatch
        {
            /// <summary>
            /// Each time the inventory screen opens, the main inventory and every owned inventory
            /// are spread, except during a death transfer.
            /// </summary>
            private static void Postfix()
            {
                if (_owner == null || _deathTransfer)
                    return;
                Spread(_owner.GetInventory());
                foreach (Inventory inventory in OwnInventories())
                    Spread(inventory);
            }
        }
    }
}
