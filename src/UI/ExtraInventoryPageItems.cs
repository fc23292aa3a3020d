/*
 * Manages extra inventory pages and an optional backpack for the local player's owner, and stores
 * those pages as raw item records. Tick runs each frame: it rebinds the owner, restores page
 * equipment once the pages become available, and unequips page items when they stop being
 * available. The query helpers (CarriedItems, Holding, PageItems, AllPlayerItems, FillQueryItems,
 * RemoveFromPage) let main-inventory lookups also see counted pages and the worn backpack. On
 * load, ReadStoredPage cuts saved items into raw records, and LoadPages places them on pages and
 * rebuilds Inventory objects from them; items that cannot be placed or whose prefab is unknown are
 * set aside and written back by SavePage. Static state such as _pages, _owner, _kept, TakenSlots
 * and QueryItems is shared by all these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        internal static OwnPosition HudPosition => _hudPosition;

        /// <summary>
        /// Pins a label to the top edge of its parent across the full width, minus 2 units on the
        /// left and 2 + corner on the right. Example: corner 20 gives sizeDelta.x -24 and x offset
        /// -10, so the insets are 12 - 10 = 2 on the left and 12 + 10 = 22 on the right. The height
        /// is tall when it is positive, otherwise size + 4.
        /// </summary>
        private static void TopLabel(TMP_Text label, string text, float size, float corner = 0, float tall = 0)
        {
            RectTransform rect = label.rectTransform;
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            rect.anchoredPosition = new Vector2(-corner * 0.5f, -2);
            rect.sizeDelta = new Vector2(-4 - corner, tall > 0 ? tall : size + 4);
            label.enabled = true;
            label.richText = true;
            label.text = text;
            label.alignment = TextAlignmentOptions.Top;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.enableAutoSizing = false;
            label.fontSize = size;
            label.overflowMode = TextOverflowModes.Overflow;
        }

        /// <summary>
        /// Returns true with the entry unchanged when it already has the wanted format. The only
        /// conversion it does is 109 to 110: it flips one bit in a copy of the record and keeps the
        /// result only if both formats decode to the same item.
        /// </summary>
        private static bool TryUpgradeStored(StoredItem entry, int format, out StoredItem upgraded)
        {
            upgraded = entry;
            if (entry.Format == format)
            {
                return true;
            }

            // The length floor of 9 bytes covers the leading int and the four single bytes that
            // LegacyMarker reads before any optional fields.
            if (entry.Format != 109 || format != 110 || entry.Bytes.Length < 9)
            {
                return false;
            }

            try
            {
                ZPackage legacy = new ZPackage(entry.Bytes);
                (int prefab, ItemDrop.ItemData oldItem) = ItemDrop.ItemData.Load(legacy, (Version.Item)entry.Format);
                // Both the prefab and the full consumption of the bytes must match, so a record
                // with leftover or missing bytes is never converted.
                if (prefab != entry.Prefab || legacy.GetPos() != legacy.Size())
                {
                    return false;
                }

                int marker = LegacyMarker(entry.Bytes);
                if (marker < 0)
                {
                    return false;
                }

                // The record is cloned so that entry.Bytes stays untouched whenever any later
                // check rejects the conversion.
                byte[] migrated = (byte[])entry.Bytes.Clone();
                // Clears only bit 0 of the byte found by LegacyMarker and leaves the other bits as
                // they are.
                migrated[marker] &= unchecked((byte)~1);
                ZPackage modern = new ZPackage(migrated);
                (int newPrefab, ItemDrop.ItemData newItem) = ItemDrop.ItemData.Load(modern, (Version.Item)format);
                // The converted record must read under the new format to the same prefab, use up
                // every byte, and compare equal field by field with the old item.
                if (newPrefab != prefab || modern.GetPos() != modern.Size() || !SameStoredData(oldItem, newItem))
                {
                    return false;
                }

                upgraded = new StoredItem(migrated, entry.Prefab, 110);
                return true;
            }

            catch (IOException)
            {
                return false;
            }

            catch (ArgumentException)
            {
                return false;
            }

            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks a format-109 record field by field to find the offset of its final byte. It
        /// returns -1 unless that byte is the very last byte of the record.
        /// </summary>
        private static int LegacyMarker(byte[] bytes)
        {
            ZPackage package = new ZPackage(bytes);
            package.ReadInt();

            package.ReadByte();
            package.ReadByte();
            package.ReadByte();
            // Each set bit in this flags byte adds the optional field read just below it. Bit 128
            // adds a counted list of string pairs.
            byte flags = package.ReadByte();
            if ((flags & 4) != 0)
            {
                package.ReadUShort();
            }

            if ((flags & 8) != 0)
            {
                package.ReadUShort();
            }

            if ((flags & 16) != 0)
            {
                package.ReadInt();
            }

            if ((flags & 32) != 0)
            {
                package.ReadLong();
                package.ReadString();
            }

            if ((flags & 64) != 0)
            {
                package.ReadInt();
            }

            int custom = (flags & 128) != 0 ? package.ReadNumItems() : 0;
            for (int i = 0; i < custom; i++)
            {
                package.ReadString();
                package.ReadString();
            }

            // The marker is the position just before the last byte read. If any bytes follow that
            // byte, the layout is not the expected one.
            int marker = package.GetPos();
            package.ReadByte();
            return package.GetPos() != package.Size() ? -1 : marker;
        }

        /// <summary>
        /// Compares every field that the conversion could disturb, then compares the custom data as
        /// key/value sets. The count check plus the lookup of each old key together rule out extra
        /// or missing keys.
        /// </summary>
        private static bool SameStoredData(ItemDrop.ItemData oldItem, ItemDrop.ItemData newItem)
        {
            if (oldItem.m_stack != newItem.m_stack || oldItem.m_quality != newItem.m_quality ||
                oldItem.m_variant != newItem.m_variant || oldItem.m_worldLevel != newItem.m_worldLevel ||
                oldItem.m_durability != newItem.m_durability || !oldItem.m_gridPos.Equals(newItem.m_gridPos) ||
                oldItem.m_equipped != newItem.m_equipped || oldItem.m_pickedUp != newItem.m_pickedUp ||
                oldItem.m_cheated != newItem.m_cheated || oldItem.m_crafterID != newItem.m_crafterID ||
                oldItem.m_crafterName != newItem.m_crafterName || oldItem.m_customData.Count != newItem.m_customData.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, string> pair in oldItem.m_customData)
            {
                if (!newItem.m_customData.TryGetValue(pair.Key, out string value) || value != pair.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hooks every page's change event to PagesChanged and asks the next Tick that finds the
        /// pages available to restore equipment.
        /// </summary>
        private static void AttachPages()
        {
            foreach (Inventory page in _pages)
            {
                page.m_onChanged += PagesChanged;
            }

            _restoreEquipment = true;
        }

        /// <summary>
        /// Rereads the pages whenever the local player object differs from the stored owner, for
        /// example after a respawn or a new session. The HUD is updated even when the pages are not
        /// ready.
        /// </summary>
        public static void Tick()
        {
            if (Player.m_localPlayer != null && _owner != Player.m_localPlayer)
            {
                Read(Player.m_localPlayer);
            }

            UpdateHud();
            if (!Ready)
            {
                return;
            }

            bool available = Available;
            // Runs only once after each AttachPages. Page items flagged as equipped but not
            // actually worn by the owner are equipped again.
            if (available && _restoreEquipment)
            {
                _restoreEquipment = false;
                for (int page = 0; page < _pages.Length; page++)
                {
                    // Loops over a copy of each page's list, so equipping can change the page
                    // without breaking the loop.
                    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Items(_pages[page])))
                    {
                        // The flag is cleared before EquipItem so the item is not skipped as
                        // already equipped.
                        if (Counts(page) && item.m_equipped && !_owner.IsItemEquiped(item))
                        {
                            item.m_equipped = false;
                            _owner.EquipItem(item, false);
                        }
                    }
                }

                RestoreUtilities();
                PagesChanged();
            }

            KeepUtilities();
            EmptySwitchedOff();
            TickBackpack();
            // Runs on the frame the pages stop being available: every page item's equip action is
            // removed and the item is unequipped.
            if (_wasAvailable && !available)
            {
                foreach (Inventory page in _pages)
                {
                    foreach (ItemDrop.ItemData item in Items(page))
                    {
                        _owner.RemoveEquipAction(item);
                        _owner.UnequipItem(item, false);
                    }
                }

                // If the item being dragged lives on a page, the drag is cancelled through the
                // private SetupDragItem method.
                if (InventoryGui.instance != null && FindPage(DragItem(InventoryGui.instance)) != null)
                {
                    AccessTools.Method(typeof(InventoryGui), "SetupDragItem")
                               .Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                }
            }

            _wasAvailable = available;
        }

        /// <summary>
        /// Shows the owner's equipped page items on a player object other than the local one. The
        /// object's inventory list is swapped for a longer one while EquipItem runs.
        /// </summary>
        private static void DressPreview(Player player)
        {
            if (player == null || player == Player.m_localPlayer || _pages == null || _unreadable ||
                (!PagesOn && !EquipmentOn))
            {
                return;
            }

            List<ItemDrop.ItemData> extra = new List<ItemDrop.ItemData>();
            for (int page = 0; page < _pages.Length; page++)
            {
                if (!Counts(page))
                {
                    continue;
                }

                foreach (ItemDrop.ItemData item in Items(_pages[page]))
                {
                    if (item.m_equipped)
                    {
                        extra.Add(item);
                    }
                }
            }

            // With nothing equipped on the counted pages, the inventory is left untouched.
            if (extra.Count == 0)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> original = Items(inventory);
            List<ItemDrop.ItemData> scan = new List<ItemDrop.ItemData>(original);
            scan.AddRange(extra);
            // The item list is replaced for the duration of EquipItem so the page items are found
            // in the inventory; the finally block always puts the original list back, even if
            // equipping throws.
            Items(inventory) = scan;
            try
            {
                foreach (ItemDrop.ItemData item in extra)
                {
                    // The flag is cleared before each call and set afterwards, so the item ends
                    // marked as equipped whatever EquipItem did with it.
                    item.m_equipped = false;
                    player.EquipItem(item, false);
                    item.m_equipped = true;
                }
            }

            finally
            {
                Items(inventory) = original;
            }
        }

        /// <summary>
        /// Gives the page grid its own UI group at the player grid's priority and appends it to the
        /// GUI's group array, so gamepad focus can move onto it. It then wires the grid's up and
        /// down edges to page changes.
        /// </summary>
        private static void ConfigureNavigation(InventoryGui gui)
        {
            _pageGroup = _panel.GetComponent<UIGroupHandler>() ?? _panel.AddComponent<UIGroupHandler>();
            _pageGroup.m_groupPriority = gui.m_playerGrid.m_uiGroup.m_groupPriority;
            _pageGroup.m_defaultElement = null;
            _pageGroup.m_enableWhenActiveAndGamepad = null;
            _pageGroup.SetActive(false);
            _grid.m_uiGroup = _pageGroup;
            List<UIGroupHandler> groups = new List<UIGroupHandler>(gui.m_uiGroups) { _pageGroup };
            gui.m_uiGroups = groups.ToArray();

            _grid.OnMoveToUpperInventoryGrid = pos => {
                // Moving up goes to the previous ordinary page, from page 0 to the worn backpack,
                // and otherwise back to the bottom row of the main inventory. The row value 4 is
                // clamped by Focus to the grid's last row.
                if (_page > 0 && _page != EquipmentPage && _page != BackpackPage)
                {
                    ChangePage(_page - 1);
                    Focus(gui, _grid, pos.x, 4);
                }

                else if (_page == 0 && WornBackpack != null)
                {
                    ChangePage(BackpackPage);
                    Focus(gui, _grid, pos.x, 4);
                }

                else
                {
                    Focus(gui, gui.m_playerGrid, pos.x, _owner.GetInventory().GetHeight() - 1);
                }
            };

            _grid.OnMoveToLowerInventoryGrid = pos => {
                // Moving down goes from the backpack to page 0 (only when pages are on), then
                // through the pages in order. From the last page it goes to an open chest, but
                // only when that chest is not one of this mod's own pages.
                if (_page == BackpackPage && PagesOn)
                {
                    ChangePage(0);
                    Focus(gui, _grid, pos.x, 0);
                }

                else if (_page != BackpackPage && _page < PageCount - 1)
                {
                    ChangePage(_page + 1);
                    Focus(gui, _grid, pos.x, 0);
                }

                else if (OpenChest.Invoke(gui) != null && !OwnPage(OpenChest.Invoke(gui)))
                {
                    Focus(gui, ChestGrid.Invoke(gui), pos.x, 0);
                }
            };
        }

        /// <summary>
        /// Picks the page to show and rebinds the grid to it. The backpack page is only reachable
        /// while a backpack is worn.
        /// </summary>
        private static void ChangePage(int page)
        {
            if (page == BackpackPage && WornBackpack != null)
            {
                _page = BackpackPage;
            }

            else
            {
                // When only the equipment feature is on, every request goes to the equipment page.
                if (!PagesOn && EquipmentOn)
                {
                    page = EquipmentPage;
                }

                // Other values are clamped into the ordinary pages. Example: with PageCount 3, a
                // request for 5 shows page 2 and a request for -1 shows page 0.
                _page = page == EquipmentPage && EquipmentOn ? EquipmentPage : Mathf.Clamp(page, 0, PageCount - 1);
            }

            if (_grid == null)
            {
                return;
            }

            // Writes the grid's private inventory field through an accessor, then resets the view
            // so it redraws the new page.
            GridInventory.Invoke(_grid) = Current;
            _grid.ResetView();
        }

        /// <summary>
        /// Moves gamepad selection to (x, y), clamped into the target grid, and activates the
        /// grid's UI group. It also records which grid got focus and on which frame.
        /// </summary>
        private static void Focus(InventoryGui gui, InventoryGrid target, int x, int y)
        {
            if (target == null || target.GetInventory() == null)
            {
                return;
            }

            target.SetGamepadSelection(new Vector2i(Mathf.Clamp(x, 0, target.GetInventory().GetWidth() - 1),
                                                    Mathf.Clamp(y, 0, target.GetInventory().GetHeight() - 1)));
            SetGroup.Invoke(gui, new object[] { target.m_uiGroup, false });
            _focusGrid = target;
            _focusFrame = Time.frameCount;
        }

        /// <summary>
        /// Quest items are restricted except while _internalPlayerMove is set.
        /// </summary>
        private static bool RestrictedQuestItem(ItemDrop.ItemData.SharedData shared) =>
            shared.m_questItem && !_internalPlayerMove;

        /// <summary>
        /// Repairs an inventory's list in place. Entries that are null or have a stack of zero or
        /// less are dropped, then items sharing a slot are moved to free slots.
        /// </summary>
        private static void Spread(Inventory inventory)
        {
            if (inventory == null)
            {
                return;
            }

            List<ItemDrop.ItemData> items = Items(inventory);
            int dropped =
                items.RemoveAll(item => item == null || !(item.m_stack > 0));
            if (dropped > 0)
            {
                Core.Log.Warning(
                    dropped + " items of none in " + inventory.GetName() +
                    " were left behind by a move; removed.");
                Changed(inventory, false, false);
            }

            // TakenSlots and Overlapping are shared static sets, cleared here before each use. The
            // first item seen on a slot keeps it, and every later one on the same slot is queued
            // to move.
            TakenSlots.Clear();
            Overlapping.Clear();
            foreach (ItemDrop.ItemData item in items)
            {
                if (!TakenSlots.Add(Key(item.m_gridPos.x, item.m_gridPos.y)))
                {
                    Overlapping.Add(item);
                }
            }

            if (Overlapping.Count == 0)
            {
                return;
            }

            int moved = 0;
            // Each queued item takes the first free slot, scanning row by row. When the inventory
            // is full, the remaining items keep their overlapping positions.
            foreach (ItemDrop.ItemData item in Overlapping)
            {
                Vector2i free = FirstFree(inventory);
                if (free.x < 0)
                {
                    break;
                }

                item.m_gridPos = free;
                TakenSlots.Add(Key(free.x, free.y));
                moved++;
            }

            Core.Log.Warning(
                Overlapping.Count + " items lay on a taken slot in " + inventory.GetName() + "; " + moved +
                " moved to free slots" + (moved < Overlapping.Count ? ", the rest found none" : "") + ".");
            Overlapping.Clear();
            Changed(inventory, false, false);
        }

        /// <summary>
        /// Every own inventory this mod has.
        /// </summary>
        internal static IEnumerable<Inventory> OwnInventories()
        {
            // Null pages are skipped. The backpack is yielded whether or not it is worn.
            if (_pages != null)
            {
                foreach (Inventory page in _pages)
                {
                    if (page != null)
                    {
                        yield return page;
                    }
                }
            }

            if (_backpack != null)
            {
                yield return _backpack;
            }
        }

        /// <summary>
        /// Packs a slot into one int. Example: (3, 2) becomes 2 * 4096 + 3 = 8195. Keys stay
        /// distinct as long as x is below 4096.
        /// </summary>
        private static int Key(int x, int y) => y * 4096 + x;

        /// <summary>
        /// Scans row by row, left to right, against TakenSlots. It returns (-1, -1) when every slot
        /// is taken.
        /// </summary>
        private static Vector2i FirstFree(Inventory inventory)
        {
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    if (!TakenSlots.Contains(Key(x, y)))
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// False while a death transfer is running, so page contents are not treated as carried
        /// during it.
        /// </summary>
        private static bool Available => Enabled && Ready && !_deathTransfer;

        /// <summary>
        /// True only for the owner's own main inventory, and only while the pages are available.
        /// </summary>
        private static bool IsMain(Inventory inventory) => Available && inventory == _owner.GetInventory();

        /// <summary>
        /// What a player physically carries now: main, this mod's pages, backpack.
        /// </summary>
        internal static void CarriedItems(Player player, List<ItemDrop.ItemData> into)
        {
            if (player == null)
            {
                return;
            }

            // Any player's main inventory is always added. Pages and the worn backpack are added
            // only for the owner, and only once the pages are ready.
            into.AddRange(Items(player.GetInventory()));
            if (player != _owner || !Ready)
            {
                return;
            }

            for (int page = 0; page < _pages.Length; page++)
            {
                if (Counts(page) && _pages[page] != null)
                {
                    into.AddRange(Items(_pages[page]));
                }
            }

            if (WornBackpack != null)
            {
                into.AddRange(Items(WornBackpack));
            }
        }

        /// <summary>
        /// The main inventory is checked first. Page and backpack lookups are made only for the
        /// owner; any other player gets null.
        /// </summary>
        internal static Inventory Holding(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return null;
            }

            Inventory main = player.GetInventory();
            if (main != null && Items(main).Contains(item))
            {
                return main;
            }

            return player != _owner ? null : FindPage(item);
        }

        /// <summary>
        /// Searches every page, including pages that Counts would skip, and then the backpack even
        /// when it is not worn.
        /// </summary>
        private static Inventory FindPage(ItemDrop.ItemData item)
        {
            if (!Ready || item == null)
            {
                return null;
            }

            foreach (Inventory page in _pages)
            {
                if (Items(page).Contains(item))
                {
                    return page;
                }
            }

            return _backpack != null && Items(_backpack).Contains(item) ? _backpack : null;
        }

        internal static List<ItemDrop.ItemData> PageItems()
        {
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();
            // Returns an empty list unless the pages are available and belong to the current local
            // player.
            if (!Available || _owner != Player.m_localPlayer)
            {
                return all;
            }

            for (int page = 0; page < _pages.Length; page++)
            {
                if (Counts(page))
                {
                    all.AddRange(Items(_pages[page]));
                }
            }

            Inventory backpack = WornBackpack;
            if (backpack != null)
            {
                all.AddRange(Items(backpack));
            }

            return all;
        }

        /// <summary>
        /// These two calls must be paired, since the depth is only a counter.
        /// </summary>
        internal static void BeginPlayerRead() => _playerReadDepth++;

        internal static void EndPlayerRead() => _playerReadDepth--;

        /// <summary>
        /// Counts the items first so the list is sized exactly before it is filled. The order is
        /// main inventory, counted pages, then the worn backpack.
        /// </summary>
        private static List<ItemDrop.ItemData> AllPlayerItems(Inventory main)
        {
            List<ItemDrop.ItemData> mainItems = Items(main);
            int count = mainItems.Count;
            for (int page = 0; page < _pages.Length; page++)
            {
                if (Counts(page))
                {
                    count += Items(_pages[page]).Count;
                }
            }

            Inventory backpack = WornBackpack;
            if (backpack != null)
            {
                count += Items(backpack).Count;
            }

            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(count);
            all.AddRange(mainItems);
            for (int page = 0; page < _pages.Length; page++)
            {
                if (Counts(page))
                {
                    all.AddRange(Items(_pages[page]));
                }
            }

            if (backpack != null)
            {
                all.AddRange(Items(backpack));
            }

            return all;
        }

        private static List<ItemDrop.ItemData> FillQueryItems(Inventory main) => FillQueryItems(main, CraftingBackpack);

        /// <summary>
        /// Refills and returns the shared QueryItems list, so a caller must finish with the result
        /// before the next call reuses it. The order is main, counted pages, then the given
        /// backpack when it is not null.
        /// </summary>
        private static List<ItemDrop.ItemData> FillQueryItems(Inventory main, Inventory backpack)
        {
            QueryItems.Clear();
            QueryItems.AddRange(Items(main));
            for (int page = 0; page < _pages.Length; page++)
            {
                if (Counts(page))
                {
                    QueryItems.AddRange(Items(_pages[page]));
                }
            }

            if (backpack != null)
            {
                QueryItems.AddRange(Items(backpack));
            }

            return QueryItems;
        }

        /// <summary>
        /// Unlike Available, this ignores Enabled and checks only that the pages are ready and the
        /// inventory is the owner's main one.
        /// </summary>
        private static bool CarriesPages(Inventory inventory) =>
            Ready && !_deathTransfer && inventory == _owner.GetInventory();

        /// <summary>
        /// Uses the same shared list as FillQueryItems. It adds every page without the Counts check
        /// and adds no backpack.
        /// </summary>
        private static List<ItemDrop.ItemData> FillAllItems(Inventory main)
        {
            QueryItems.Clear();
            QueryItems.AddRange(Items(main));
            foreach (Inventory page in _pages)
            {
                QueryItems.AddRange(Items(page));
            }

            return QueryItems;
        }

        /// <summary>
        /// Returns true when it does nothing: the inventory is not the owner's main one, the item
        /// is already in main, or no page holds the item. Otherwise it removes from the page that
        /// holds the item, stores the outcome in result and returns false.
        /// </summary>
        private static bool RemoveFromPage(Inventory inventory, ItemDrop.ItemData item, bool whole, int amount,
                                           ref bool result)
        {
            if (!IsMain(inventory))
            {
                return true;
            }

            if (Items(inventory).Contains(item))
            {
                return true;
            }

            Inventory page = FindPage(item);
            if (page == null)
            {
                return true;
            }

            // When whole is set, the item's full current stack is removed and amount is ignored.
            result = page.RemoveItem(item, whole ? item.m_stack : amount);
            return false;
        }

        /// <summary>
        /// A null name or a negative quality matches any item. With worldLevel set, an item matches
        /// only if its world level is at least the game's current one.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel) =>
            (name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality) &&
            (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);

        /// <summary>
        /// Runs on every page change. It marks the backpack weight and the counts as stale, syncs
        /// the backpack, clears cached source counts and raises the owner's inventory change.
        /// </summary>
        private static void PagesChanged()
        {
            if (!Ready || _deathTransfer)
            {
                return;
            }

            _backpackWeightDirty = true;
            _countedDirty = true;
            SyncBackpack();
            ItemSources.InvalidateCounts();
            InventoryChanged(_owner);
        }

        private static void Notify(Inventory inventory) => Changed(inventory, false, false);

        private static void RailLook()
        {
            // Restyling is skipped while the UI style version, the rail object and its child count
            // all stay the same. Adding a button to the rail therefore triggers a restyle.
            if (_railLook == CaltabexUi.Version && _railDressed == _rail && _railParts == _rail.childCount)
            {
                return;
            }

            _railLook = CaltabexUi.Version;
            _railDressed = _rail;
            _railParts = _rail.childCount;
            bool palette = CaltabexUi.On;
            // Only buttons whose target graphic is an Image are restyled. The sprite is replaced
            // only when the palette is on.
            foreach (Button button in _rail.GetComponentsInChildren<Button>(true))
            {
                if (!(button.targetGraphic is Image image))
                {
                    continue;
                }

                if (palette)
                {
                    image.sprite = CaltabexUiDecor.WindowSprite();
                }

                CaltabexUiDecor.Window(image, palette);
            }

            if (palette)
            {
                if (_tabs != null)
                {
                    foreach (Button tab in _tabs)
                    {
                        CaltabexUiChosen.Mark(tab);
                    }
                }

                CaltabexUiChosen.Mark(_chestButton);
                CaltabexUiChosen.Mark(_equipButton);
                CaltabexUiChosen.Mark(_backpackButton);
            }
        }

        /// <summary>Item format the running game writes.</summary>
        private static int ItemFormat
        {
            // Computed once and cached: an empty 1x1 inventory is saved, and the int at the start
            // of its data is read back.
            get
            {
                if (_itemFormat == null)
                {
                    ZPackage probe = new ZPackage();
                    new Inventory("", null, 1, 1).Save(probe);
                    probe.SetPos(0);
                    _itemFormat = probe.ReadInt();
                }

                return _itemFormat.Value;
            }
        }

        /// <summary>
        /// Returns one empty list per stored page, for the case where nothing has been set aside.
        /// </summary>
        private static List<StoredItem>[] NoKept()
        {
            List<StoredItem>[] kept = new List<StoredItem>[StoredPages];
            for (int page = 0; page < StoredPages; page++)
            {
                kept[page] = new List<StoredItem>();
            }

            return kept;
        }

        /// <summary>
        /// Splits a stored page into raw item records, each tagged with its prefab and format. A
        /// format below 109 or newer than the running game's throws.
        /// </summary>
        private static List<StoredItem> ReadStoredPage(ZPackage package)
        {
            int format = package.ReadInt();
            if (format < 109 || format > ItemFormat)
            {
                throw new InvalidOperationException("Unsupported item format: " + format);
            }

            int count = package.ReadUShort();
            List<StoredItem> stored = new List<StoredItem>(count);
            for (int i = 0; i < count; i++)
            {
                // The item is decoded once to learn where its record ends. The package is then
                // rewound to copy the exact bytes of that record.
                int start = package.GetPos();
                (int prefab, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(package, (Version.Item)format);
                int end = package.GetPos();
                // Items with a stack of zero or less are dropped with a warning. The read position
                // is already past them, so the next record is unaffected.
                if (item.m_stack <= 0)
                {
                    Core.Log.Warning("An item of none on a stored page was left out (left behind by a move).");
                    continue;
                }

                package.SetPos(start);
                byte[] record = package.ReadByteArray(end - start);
                // LoadPages edits bytes 4 and 5 directly as the grid x and y. Any record whose
                // bytes there do not match the decoded position is rejected.
                if (record.Length <= 5 || record[4] != item.m_gridPos.x || record[5] != item.m_gridPos.y)
                {
                    throw new InvalidOperationException("Unsupported item position layout: " + format);
                }

                stored.Add(new StoredItem(record, prefab, format));
            }

            return stored;
        }

        private static bool Known(int prefab) =>
            prefab != 0 && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null;

        /// <summary>The item data of a prefab, or null when it has none.</summary>
        private static ItemDrop.ItemData PrefabItem(int prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;

        /// <summary>Builds the six pages from stored items; entries without a known item, or without
        /// room, are kept aside in <paramref name="kept"/>.</summary>
        private static Inventory[] LoadPages(List<StoredItem>[] stored, List<StoredItem>[] kept, int layout)
        {
            // When the stored layout differs from the current one, the slot bytes of equipment
            // records are rewritten in place. This changes the stored arrays themselves.
            if (stored[EquipmentPage] != null && layout != CurrentLayout)
            {
                foreach ((byte[] bytes, int prefab) in stored[EquipmentPage])
                {
                    Vector2i slot = EquipmentSlots.FromLayout(layout, new Vector2i(bytes[4], bytes[5]));
                    bytes[4] = (byte)slot.x;
                    bytes[5] = (byte)slot.y;
                }

                Core.Log.Info("Equipment page moved from layout " + layout + " to layout " + CurrentLayout + ".");
            }

            List<StoredItem>[] pages = new List<StoredItem>[StoredPages];
            HashSet<Vector2i>[] taken = new HashSet<Vector2i>[StoredPages];
            List<(StoredItem Item, int Home)> displaced = new List<(StoredItem, int)>();
            for (int page = 0; page < StoredPages; page++)
            {
                pages[page] = new List<StoredItem>();
                taken[page] = new HashSet<Vector2i>();
                if (stored[page] == null)
                {
                    continue;
                }

                foreach (StoredItem entry in stored[page])
                {
                    byte[] record = entry.Bytes;
                    int prefab = entry.Prefab;
                    // Records with an unknown prefab are set aside on their own page unchanged, so
                    // they are written back on save.
                    if (!Known(prefab))
                    {
                        kept[page].Add(entry);
                        continue;
                    }

                    Vector2i slot = new Vector2i(record[4], record[5]);
                    // Every record from pages 3 and 4 is sent to the displaced list, whatever its
                    // slot.
                    if (page >= 3 && page < 5)
                    {
                        displaced.Add((entry, page));
                        continue;
                    }

                    // A record stays where it is only if its slot is inside the grid, was not
                    // already claimed on that page and, on the equipment page, fits the item.
                    if ((page != EquipmentPage || EquipmentSlots.Fits(slot, PrefabItem(prefab))) &&
                        slot.x < Width &&
                        slot.y < Height && taken[page].Add(slot))
                    {
                        pages[page].Add(entry);
                    }

                    else
                    {
                        displaced.Add((entry, page));
                    }
                }
            }

            foreach ((StoredItem entry, int home) in displaced)
            {
                byte[] record = entry.Bytes;
                bool placed = false;
                // Displaced records are placed only on pages 0 to 2. The search starts at the home
                // page when that page is below 3, otherwise at page 0, and wraps around. Example:
                // home 1 tries pages 1, 2, 0; home 4 tries 0, 1, 2.
                int start = home < 3 ? home : 0;
                for (int step = 0; step < 3 && !placed; step++)
                {
                    int page = (start + step) % 3;
                    for (int y = 0; y < Height && !placed; y++)
                    {
                        for (int x = 0; x < Width && !placed; x++)
                        {
                            if (!taken[page].Add(new Vector2i(x, y)))
                            {
                                continue;
                            }

                            // The new slot is written into the record bytes, so the item loads at
                            // that position.
                            record[4] = (byte)x;
                            record[5] = (byte)y;
                            pages[page].Add(entry);
                            placed = true;
                        }
                    }
                }

                // A record that finds no free slot on any of the three pages is set aside on its
                // home page.
                if (!placed)
                {
                    kept[home].Add(entry);
                }
            }

            // Every set-aside record must convert to the current format; otherwise loading throws.
            // The message states that the original data is preserved.
            for (int source = 0; source < kept.Length; source++)
            {
                for (int i = 0; i < kept[source].Count; i++)
                {
                    if (!TryUpgradeStored(kept[source][i], ItemFormat, out StoredItem upgraded))
                    {
                        throw new InvalidOperationException(
                            "Stored prefab " + kept[source][i].Prefab + " in item format " + kept[source][i].Format +
                            " cannot be safely migrated to " + ItemFormat + "; original data preserved");
                    }

                    kept[source][i] = upgraded;
                }
            }

            Inventory[] inventories = new Inventory[StoredPages];
            for (int page = 0; page < StoredPages; page++)
            {
                inventories[page] = NewPage(page);
                // Records are grouped by format because each package carries a single format
                // header, followed by its record count and the raw records.
                Dictionary<int, List<StoredItem>> groups = new Dictionary<int, List<StoredItem>>();
                foreach (StoredItem entry in pages[page])
                {
                    if (!groups.TryGetValue(entry.Format, out List<StoredItem> group))
                    {
                        groups[entry.Format] = group = new List<StoredItem>();
                    }

                    group.Add(entry);
                }

                foreach (KeyValuePair<int, List<StoredItem>> group in groups)
                {
                    ZPackage package = new ZPackage();
                    package.Write(group.Key);
                    package.Write((ushort)group.Value.Count);
                    foreach (StoredItem entry in group.Value)
                    {
                        WriteRaw(package, entry.Bytes);
                    }

                    package.SetPos(0);
                    Inventory expected = NewPage(page);
                    // _loadingPages is set only while this temporary page loads, and it is cleared
                    // in finally even if Load throws.
                    _loadingPages = true;
                    try
                    {
                        expected.Load(package);
                    }

                    finally
                    {
                        _loadingPages = false;
                    }
                    // Throws if fewer items come out than records went in, so a partial load never
                    // replaces the stored data.
                    if (Items(expected).Count < group.Value.Count)
                    {
                        throw new InvalidOperationException("An item could not be made; original data preserved");
                    }

                    Items(inventories[page]).AddRange(Items(expected));
                }

                // The change notice is raised before the final count check, which compares all
                // groups against the records placed on the page.
                Notify(inventories[page]);
                if (Items(inventories[page]).Count < pages[page].Count)
                {
                    throw new InvalidOperationException("An item could not be made; original data preserved");
                }
            }

            return inventories;
        }

        /// <summary>
        /// Writes a page in the same layout it was saved in, with any set-aside records appended.
        /// Without set-aside records, the page's own save data is copied as is.
        /// </summary>
        private static bool SavePage(ZPackage package, Inventory page, List<StoredItem> kept)
        {
            ZPackage probe = new ZPackage();
            page.Save(probe);
            if (kept == null || kept.Count == 0)
            {
                WriteRaw(package, probe.GetArray());
                return true;
            }

            probe.SetPos(0);
            // The set-aside records are converted to the format the page was just saved in. If any
            // cannot be converted, it returns false before anything is written to package.
            int format = probe.ReadInt();
            List<StoredItem> preserved = new List<StoredItem>(kept.Count);
            foreach (StoredItem entry in kept)
            {
                if (!TryUpgradeStored(entry, format, out StoredItem upgraded))
                {
                    return false;
                }

                preserved.Add(upgraded);
            }

            int count = probe.ReadUShort();
            int size = probe.Size() - probe.GetPos();
            // The combined count must fit the ushort header. Example: 10 saved items plus 3
            // set-aside records gives a header count of 13.
            if (count + preserved.Count > ushort.MaxValue)
            {
                return false;
            }

            package.Write(format);
            package.Write((ushort)(count + preserved.Count));
            // The page's item bytes follow the new header, and the set-aside records are then
            // appended after them.
            WriteRaw(package, probe.ReadByteArray(size));
            foreach (StoredItem entry in preserved)
            {
                WriteRaw(package, entry.Bytes);
            }

            return true;
        }

        /// <summary>
        /// Copies the bytes one at a time, so records sit back to back in the layout that
        /// ReadStoredPage splits.
        /// </summary>
        private static void WriteRaw(ZPackage package, byte[] bytes)
        {
            foreach (byte value in bytes)
            {
                package.Write(value);
            }
        }

        /// <summary>
        /// Totals the set-aside records across all pages. It is 0 when none are held.
        /// </summary>
        private static int KeptCount()
        {
            int count = 0;
            if (_kept != null)
            {
                foreach (List<StoredItem> page in _kept)
                {
                    count += page.Count;
                }
            }

            return count;
        }

        private static int SlotKeysVersion => OwnKeys.Version;

        internal static void RegisterSlotKeys() => SlotKeyBindings();
    }
}
