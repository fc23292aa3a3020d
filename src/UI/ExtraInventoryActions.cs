using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Storage;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        // The number keys and their slots, built once.
        private static SlotKeyBinding[] SlotKeyBindings()
        {
            // Built once: keys changed later keep their entries, because each binding holds its
            // config entry and reads its value when pressed.
            if (_slotKeys != null) return _slotKeys;
            List<SlotKeyBinding> bindings = new List<SlotKeyBinding>(12);
            Add(bindings, Cfg.QuickSlotKeys, SlotKind.Quick);
            Add(bindings, Cfg.FoodSlotKeys, SlotKind.Food);
            Add(bindings, Cfg.AmmoSlotKeys, SlotKind.Ammo);
            _slotKeys = bindings.ToArray();
            return _slotKeys;
        }

        // Each row keeps the slot it stands for, counted from one. A food key is only taken
        // while its slot holds something.
        private static void Add(List<SlotKeyBinding> list, BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut>[] entries, SlotKind kind)
        {
            if (entries == null) return;
            for (int slot = 0; slot < entries.Length; slot++)
            {
                SlotKeyBinding binding = new SlotKeyBinding
                {
                    Entry = entries[slot],
                    Kind = kind,
                    Number = slot + 1
                };
                // The food check reads the slot at press time, so an empty food slot leaves the
                // key free for its normal use.
                OwnKeys.Register(entries[slot], kind == SlotKind.Food
                    ? () => SlotKeysAllowed(Player.m_localPlayer) && ItemIn(binding) != null
                    : (Func<bool>)(() => SlotKeysAllowed(Player.m_localPlayer)));
                list.Add(binding);
            }
        }

        // The chosen key for a slot, or an empty shortcut when there is none.
        private static KeyboardShortcut SlotShortcut(EquipmentSlots.Kind kind, int number)
        {
            BepInEx.Configuration.ConfigEntry<KeyboardShortcut>[] entries;
            switch (kind)
            {
                case EquipmentSlots.Kind.Quick: entries = Cfg.QuickSlotKeys; break;
                case EquipmentSlots.Kind.Food: entries = Cfg.FoodSlotKeys; break;
                case EquipmentSlots.Kind.Ammo: entries = Cfg.AmmoSlotKeys; break;
                default: return KeyboardShortcut.Empty;
            }
            // Numbers count from one, so 1 maps to the first entry; out of range gives an empty
            // shortcut.
            if (entries == null || number < 1 || number > entries.Length) return KeyboardShortcut.Empty;
            return entries[number - 1].Value;
        }

        // The key shown for a slot's cell, or null when the slot has no key.
        private static string Hotkey(Vector2i pos)
        {
            KeyboardShortcut key = SlotShortcut(EquipmentSlots.At(pos), EquipmentSlots.Number(pos));
            return key.MainKey == KeyCode.None ? null : key.ToString();
        }

        // Only for the owner, with the equipment columns on, the mod's panel neither shown nor
        // holding a key, and the player taking input.
        private static bool SlotKeysAllowed(Player player)
        {
            return player != null && player == _owner && Available && EquipmentOn
                && !TortaTraPanel.IsVisible
                && !TortaTraPanel.KeyTaken && Keyboard.current != null
                && PlayerTakesInput(player);
        }

        private static ItemDrop.ItemData ItemIn(SlotKeyBinding binding)
        {
            Vector2i slot = EquipmentSlots.Slot(binding.Kind == SlotKind.Quick ? EquipmentSlots.Kind.Quick
                : binding.Kind == SlotKind.Food ? EquipmentSlots.Kind.Food
                : EquipmentSlots.Kind.Ammo, binding.Number);
            // x below zero means the slot does not exist in the current layout.
            if (slot.x < 0 || Equipment == null) return null;
            return Equipment.GetItemAt(slot.x, slot.y);
        }

        // Whether an inventory is the local player's own or one of the inventories this holds.
        public static bool IsCarried(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            return inventory != null && player != null
                && (inventory == player.GetInventory() || OwnsInventory(inventory));
        }

        // Every shown page in order, then the equipment when asked for and switched on.
        public static void ShownPages(List<Inventory> into, bool withEquipment)
        {
            if (!Available) return;
            foreach (Inventory page in Visible)
            {
                if (page != null) into.Add(page);
            }
            if (withEquipment && EquipmentOn && Equipment != null) into.Add(Equipment);
        }

        public static Inventory Backpack => WornBackpack;

        // What the cursor holds, or null. The game keeps it behind a private field.
        public static ItemDrop.ItemData Held()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return null;
            return DragItem(gui);
        }

        // The slots a grid has, or null without a grid. Private field too.
        public static List<InventoryElement> SlotsOf(InventoryGrid grid)
        {
            if (grid == null) return null;
            return Elements(grid);
        }

        // The game's stack-all button becomes store-nearby, and a copy of take-all becomes restock.
        private static void MakeStorageButtons(Transform stackAll, Transform takeAll)
        {
            _storeButton = Relabel(stackAll, Loc.T("qs.button"), delegate { QuickStack.StoreNearby(Player.m_localPlayer); });
            if (takeAll == null) return;
            GameObject copy = UnityEngine.Object.Instantiate(takeAll.gameObject, takeAll.parent);
            copy.name = "EW_Restock";
            _restockButton = Relabel(copy.transform, Loc.T("rs.button"), delegate { QuickStack.Restock(Player.m_localPlayer); });
            CaltabexUiSkin.DressCopy(copy, takeAll.gameObject);
        }

        // Relabels a button, moves it onto the panel and gives it a new click; null when
        // there is no button.
        private static Button Relabel(Transform part, string text, UnityEngine.Events.UnityAction onClick)
        {
            Button button = part != null ? part.GetComponent<Button>() : null;
            if (button == null) return null;
            TMP_Text label = part.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = text;
                // Two words does not fit the copied size; fit it rather than overlap the grid.
                label.fontSizeMax = label.fontSize;
                label.fontSizeMin = Mathf.Min(10f, label.fontSize);
                label.enableAutoSizing = true;
            }
            RectTransform rect = (RectTransform)part;
            rect.SetParent(_panel.transform, false);
            rect.sizeDelta = new Vector2(StorageButtonWidth, HeaderButtonHeight);
            // The game's own listeners are removed so a click only runs the new action.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
            // Off until they are shown.
            part.gameObject.SetActive(false);
            return button;
        }

        // Restock in the panel's top left corner, store in its top right, `down` below the top.
        private static void PlaceStorageButtons(float down)
        {
            PlaceInCorner(_restockButton, 0f, down);
            PlaceInCorner(_storeButton, 1f, down);
        }

        private static void PlaceInCorner(Button button, float side, float down)
        {
            if (button == null) return;
            RectTransform rect = (RectTransform)button.transform;
            Vector2 corner = new Vector2(side, 1f);
            if (rect.anchorMin != corner || rect.anchorMax != corner || rect.pivot != corner)
            {
                rect.anchorMin = rect.anchorMax = rect.pivot = corner;
            }
            // The left button sits HeaderEdge in from the left; the right one 14 in from the
            // right, since its pivot is at the right edge.
            float inset = side < 0.5f ? HeaderEdge : -14f;
            // 15 up from the given depth lines the button's top up with the title's middle.
            Vector2 anchored = new Vector2(inset, -down + 15f);
            // Only written on a real change, so the layout is not rebuilt every frame.
            if ((rect.anchoredPosition - anchored).sqrMagnitude > 0.01f) rect.anchoredPosition = anchored;
        }

        private static void ShowStorageButtons()
        {
            Show(_storeButton, Cfg.QuickStackEnabled.Value);
            Show(_restockButton, Cfg.RestockEnabled.Value);
        }

        // Switching the pages off must not erase them: what the player can no longer reach is
        // moved to what is still there.
        private static void EmptySwitchedOff()
        {
            if (!Plugin.Active || _owner == null) return;
            // A few seconds' grace for a new owner, with everything taken as on before.
            if (_switchOwner != _owner)
            {
                _switchOwner = _owner;
                _switchAfter = Time.time + SwitchOffGrace;
                // Taking everything as on before means the first real check sees a switch-off as a
                // change, so anything already in a switched-off page is moved out.
                _backpackWasOn = _equipmentWasOn = _pagesWereOn = true;
                // The page count is taken as the full five, so a lower count found after the grace
                // empties the pages past it.
                _countWas = 5;
            }
            // Until the grace ends nothing moves, so settings and pages can load first without
            // their items being taken as orphaned.
            if (Time.time < _switchAfter) return;
            // Nothing moves while dead or during the death transfer; the remembered switches stay
            // as they were, so the move runs once that is over.
            if (_owner.IsDead() || _deathTransfer) return;
            bool pages = PagesOn, equipment = EquipmentOn;
            int count = PageCount;
            int moved = 0;
            int left = 0;
            Inventory body = _owner.GetInventory();
            if (_pagesWereOn && !pages)
            {
                // All pages off: everything in them goes to the body.
                Targets.Clear();
                Targets.Add(body);
                // Pages 0 to 4 are the paged inventories; slot 5 is the equipment, handled apart
                // below, so switching pages off never touches it.
                for (int page = 0; page < 5; page++) Empty(_pages[page], ref moved, ref left);
            }
            else if (pages && (_countWas > count || !_pagesWereOn))
            {
                // Fewer pages: what lies past the count goes to the kept pages, then the body.
                Targets.Clear();
                // Kept pages come before the body, so items stay on a page while one has room and
                // reach the body only after that.
                for (int page = 0; page < count; page++) Targets.Add(_pages[page]);
                Targets.Add(body);
                for (int page = count; page < 5; page++) Empty(_pages[page], ref moved, ref left);
            }
            if (_equipmentWasOn && !equipment)
            {
                Targets.Clear();
                Targets.Add(body);
                Empty(_pages[EquipmentPage], ref moved, ref left);
            }
            // The backpack's own slot keeps up with the switch.
            EmptyBackpackSlot(body, ref moved, ref left);
            // The new state is stored only after the moves, so the next call compares against what
            // was acted on.
            _pagesWereOn = pages;
            _equipmentWasOn = equipment;
            _countWas = count;
            Targets.Clear();

            if (moved > 0 || left > 0)
            {
                // Only the pages still in use and the body are notified here; each emptied page
                // was already notified inside Empty.
                for (int page = 0; page < count; page++) Changed(_pages[page], false, false);
                Changed(body, false, false);
                InventoryChanged(_owner);
                Write(_owner);
                string told = Loc.T("switchoff.moved") + " " + moved;
                if (left > 0) told += "\n" + Loc.T("switchoff.left") + " " + left;
                _owner.Message(MessageHud.MessageType.Center, told);
            }
        }

        // Everything out of one inventory into the targets, worn items first. Stackables top up
        // existing stacks first; what finds no slot stays where it is, taken off if worn.
        private static void Empty(Inventory page, ref int moved, ref int left)
        {
            if (page == null) return;
            List<ItemDrop.ItemData> items = Items(page);
            if (items.Count == 0) return;
            SwitchScratch.Clear();
            // Worn items go first so they get the free slots before loose items do, and a worn
            // item is less likely to be left behind and taken off.
            foreach (ItemDrop.ItemData each in items) if (each.m_equipped) SwitchScratch.Add(each);
            foreach (ItemDrop.ItemData each in items) if (!each.m_equipped) SwitchScratch.Add(each);
            foreach (ItemDrop.ItemData item in SwitchScratch)
            {
                bool worn = item.m_equipped;
                // Worn items never pour into stacks: that would merge the worn object away instead
                // of moving it.
                if (!worn && item.m_shared.m_maxStackSize > 1)
                {
                    // Same stack first, then the slot a new one would take.
                    foreach (Inventory target in Targets)
                    {
                        foreach (ItemDrop.ItemData other in Items(target))
                        {
                            if (item.m_stack <= 0) break;
                            // Same name, quality and world level count as the same stack; variant
                            // is not compared here.
                            if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality
                                || other.m_worldLevel != item.m_worldLevel) continue;
                            int space = other.m_shared.m_maxStackSize - other.m_stack;
                            if (space <= 0) continue;
                            int poured = Mathf.Min(space, item.m_stack);
                            other.m_stack += poured;
                            item.m_stack -= poured;
                        }
                    }
                    // Fully poured into existing stacks: the emptied item is dropped from its page
                    // and counts as moved.
                    if (item.m_stack <= 0)
                    {
                        items.Remove(item);
                        moved++;
                        continue;
                    }
                }
                Inventory room = null;
                Vector2i slot = new Vector2i(-1, -1);
                foreach (Inventory target in Targets)
                {
                    // On the body the first row is tried last, so moved items avoid that row while
                    // any other slot is free.
                    slot = FreeSlot(target, target == _owner.GetInventory());
                    if (slot.x >= 0) { room = target; break; }
                }
                if (room == null)
                {
                    // No room anywhere: it stays, but is no longer worn.
                    left++;
                    // Checks both the flag and the player's own state, since the two can disagree;
                    // either one is enough to take it off.
                    if (worn || _owner.IsItemEquiped(item))
                    {
                        _owner.RemoveEquipAction(item);
                        _owner.UnequipItem(item, false);
                    }
                    continue;
                }
                items.Remove(item);
                // The slot must be set before the item goes into the target's list, since the list
                // is added to directly without any placement by the game.
                item.m_gridPos = slot;
                Items(room).Add(item);
                moved++;
                // Still flagged as worn but no longer equipped: put it on again.
                if (item.m_equipped && !_owner.IsItemEquiped(item))
                {
                    item.m_equipped = false;
                    _owner.EquipItem(item, false);
                }
            }
            SwitchScratch.Clear();
            Changed(page, false, false);
        }

        // The first free slot of an inventory; with the flag set, the first row is tried last.
        private static Vector2i FreeSlot(Inventory target, bool firstRowLast)
        {
            int width = target.GetWidth(), height = target.GetHeight();
            int firstRow = firstRowLast ? 1 : 0;
            for (int pass = 0; pass < 2; pass++)
            {
                // First pass goes from firstRow to the bottom, second pass covers rows above
                // firstRow; with the flag off the second pass is empty.
                int first = pass == 0 ? firstRow : 0, last = pass == 0 ? height : firstRow;
                for (int row = first; row < last; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        if (target.GetItemAt(col, row) == null) return new Vector2i(col, row);
                    }
                }
            }
            // (-1, -1) means full; callers check x < 0.
            return new Vector2i(-1, -1);
        }

        // Which inventory an item is in: -1 for the body, 6 for the backpack, otherwise the
        // page's index. False when it is in none of them.
        private static bool Where(ItemDrop.ItemData item, out int page)
        {
            page = -1;
            if (Items(_owner.GetInventory()).Contains(item)) return true;
            if (_backpack != null && Items(_backpack).Contains(item))
            {
                page = BackpackPage;
                return true;
            }
            if (_pages == null) return false;
            for (int at = 0; at < _pages.Length; at++)
            {
                if (_pages[at] != null && _pages[at].ContainsItem(item))
                {
                    page = at;
                    return true;
                }
            }
            return false;
        }

        // An item this player threw carries where it came from; taken back, it goes into that
        // same slot if it is still there and free. The mark is used up either way.
        private static bool ReturnThrown(ItemDrop.ItemData item, ref bool result)
        {
            // The mark is removed before anything is checked, so a failed return still uses it up,
            // and a picked-up item is never routed twice.
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(ThrownKey, out string value)) return false;
            item.m_customData.Remove(ThrownKey);
            string[] bits = value.Split(',');
            // Expects exactly four parts: thrower id, page, x, y. A different thrower means
            // another player's item, and it goes the normal way.
            if (bits.Length != 4 || !long.TryParse(bits[0], out long thrower) || thrower != _owner.GetPlayerID()
                || !int.TryParse(bits[1], out int page) || !int.TryParse(bits[2], out int x) || !int.TryParse(bits[3], out int y)) return false;
            // -1 body, 6 backpack, 5 equipment only while switched on, 0 to 4 only while pages are
            // on and below the current count; anything else falls back to null.
            Inventory target = page == -1 ? _owner.GetInventory()
                : page == BackpackPage ? (WornBackpack)
                : page == EquipmentPage ? (EquipmentOn ? _pages[EquipmentPage] : null)
                : (page >= 0 && page < PageCount && PagesOn) ? _pages[page] : null;
            if (target == null || x < 0 || y < 0 || x >= target.GetWidth() || y >= target.GetHeight()) return false;
            if (target.GetItemAt(x, y) != null) return false;
            Vector2i slot = new Vector2i(x, y);
            // An equipment slot takes only the kind of item it is for, so a mismatched item is
            // refused and goes the normal way.
            if (IsEquipment(target) && !EquipmentSlots.Takes(slot, item)) return false;
            // The routing flag is raised so the add goes straight into this slot instead of being
            // sent on again; the finally restores it even if AddItem throws.
            bool was = _routingAdd;
            _routingAdd = true;
            try { result = target.AddItem(item, slot); }
            finally { _routingAdd = was; }
            return result;
        }

        // The pack and sort buttons, on the rail below the page buttons.
        private static void MakeTidyButtons(Transform template)
        {
            _packButton = MakeButton(template, 7, Loc.T("tidy.pack.short"), delegate { Tidy(false); });
            _sortButton = MakeButton(template, 8, Loc.T("tidy.sort.short"), delegate { Tidy(true); });
            FitLabel(_packButton);
            FitLabel(_sortButton);
        }

        // The cloned labels carry a fixed font size; they size themselves down to fit instead.
        private static void FitLabel(Button button)
        {
            TMP_Text label = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (label == null) return;
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = Mathf.Min(10f, label.fontSize);
            label.enableAutoSizing = true;
        }

        // Below the last page button, but never lower than the visible panel's bottom allows.
        private static void ArrangeTidyButtons(int nextSlot)
        {
            float step = RailButtonSize;
            // Each rail slot is 50 units down; with nextSlot 3 and a gap of 10, the pack button
            // sits at -160.
            float below = -nextSlot * step - TidyRailGap;
            float y = below;
            if (_rail != null && _panel != null)
            {
                float scale = Mathf.Abs(_rail.lossyScale.y);
                if (scale > 0.0001f)
                {
                    VisiblePanel().GetWorldCorners(Corners);
                    float bottom = Corners[0].y;
                    _rail.GetWorldCorners(Corners);
                    // The lowest y that still fits both buttons: the rail's top less the panel's
                    // bottom, in rail units, less one button and one step for the sort button
                    // below it.
                    float lowest = -((Corners[1].y - bottom) / scale - ButtonSize - step);
                    // Both values are negative, so Max picks the higher of the two.
                    y = Mathf.Max(below, lowest);
                }
            }
            SetRailY(_packButton, y);
            SetRailY(_sortButton, y - step);
        }

        private static void SetRailY(Button button, float y)
        {
            if (button == null) return;
            RectTransform rect = (RectTransform)button.transform;
            Vector2 position = new Vector2(0f, y);
            if ((rect.anchoredPosition - position).sqrMagnitude > 0.01f) rect.anchoredPosition = position;
        }

        // The storage buttons line up with the title's middle, measured from the panel's top in
        // the panel's own units, so the positions hold at any window size.
        private static void PlaceTidyButtons()
        {
            if (_panel == null || _title == null) return;
            RectTransform panel = (RectTransform)_panel.transform;
            RectTransform title = _title.rectTransform;
            panel.GetWorldCorners(Corners);
            float top = Corners[1].y;
            title.GetWorldCorners(Corners);
            float middle = (Corners[0].y + Corners[1].y) * 0.5f;
            float scale = Mathf.Abs(panel.lossyScale.y);
            // A zero scale would divide by zero, so nothing is placed until the panel has a size.
            if (scale < 0.0001f) return;
            // The world distance divided by scale gives panel units; at scale 0.5 a world gap of
            // 40 becomes 80 down.
            PlaceStorageButtons((top - middle) / scale);
        }

        private static void ShowTidyButtons(bool on)
        {
            Show(_packButton, on);
            Show(_sortButton, on);
        }

        private static void Show(Button button, bool on)
        {
            if (button != null && button.gameObject.activeSelf != on) button.gameObject.SetActive(on);
        }

        // ---------- Tidying ----------

        private static void Tidy(bool byName)
        {
            if (!Ready) return;
            InventoryGui gui = InventoryGui.instance;
            // An item from one of the tidied pages held on the cursor is dropped from the cursor
            // first, so rewriting the lists cannot leave it pointing at a moved item.
            if (gui != null && FindPage(DragItem(gui)) != null)
            {
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { null, null, 1 });
            }
            // Everything out of the pages and back in, in reading order.
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();
            Inventory[] pages = TidyPages();
            int count = pages.Length;
            for (int at = 0; at < count; at++)
            {
                Inventory page = pages[at];
                if (page == null) continue;
                List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(page.GetAllItems());
                // Each page keeps its reading order, so a pack without sort keeps the layout close
                // to before.
                items.Sort(AsRead);
                all.AddRange(items);
            }
            if (all.Count == 0)
            {
                Say(Loc.T("tidy.empty"));
                return;
            }
            int before = all.Count;
            Pour(all);
            // Pouring runs before sorting, so stacks merge in reading order and the merged stacks
            // are then sorted.
            if (byName) all.Sort(ByName);
            // Placed into a list per page first, so nothing is lost if they do not all fit.
            List<ItemDrop.ItemData>[] parked = new List<ItemDrop.ItemData>[5];
            int next = 0;
            for (int at = 0; at < count && next < all.Count; at++)
            {
                Inventory page = pages[at];
                if (page == null) continue;
                List<ItemDrop.ItemData> placed = new List<ItemDrop.ItemData>();
                for (int row = 0; row < page.GetHeight() && next < all.Count; row++)
                {
                    for (int col = 0; col < page.GetWidth() && next < all.Count; col++)
                    {
                        ItemDrop.ItemData item = all[next++];
                        item.m_gridPos = new Vector2i(col, row);
                        placed.Add(item);
                    }
                }
                parked[at] = placed;
            }
            if (next < all.Count)
            {
                // The early return comes after m_gridPos was already set on the items; only the
                // page contents are left as they were.
                Log.Warning("Tidying left " + (all.Count - next) + " items without a slot; the pages are left as they were.");
                return;
            }
            for (int at = 0; at < count; at++)
            {
                Inventory page = pages[at];
                if (page == null) continue;
                List<ItemDrop.ItemData> contents = page.GetAllItems();
                // The game's own list is replaced in place, so the page keeps the same list
                // object.
                contents.Clear();
                if (parked[at] != null) contents.AddRange(parked[at]);
            }
            for (int at = 0; at < count; at++)
            {
                if (pages[at] != null) pages[at].m_onChanged?.Invoke();
            }
            // Pour removes the emptied stacks from the list, so the drop in count is how many
            // stacks were merged away.
            int packed = before - all.Count;
            Say(byName ? Loc.T("tidy.sorted") : packed > 0 ? Loc.T("tidy.packed") + " " + packed : Loc.T("tidy.tight"));
        }

        // The inventories the two buttons put to rights: the backpack alone while its page is
        // open, otherwise every page in use.
        private static Inventory[] TidyPages()
        {
            if (_page == BackpackPage && _backpack != null)
            {
                OnlyBackpack[0] = _backpack;
                // A shared array of one is reused, so nothing new is made on each click.
                return OnlyBackpack;
            }
            // Only pages below PageCount are tidied; pages past it are left alone.
            Inventory[] walked = new Inventory[PageCount];
            for (int at = 0; at < walked.Length; at++) walked[at] = _pages[at];
            return walked;
        }

        // Partial stacks of the same thing are poured together, earliest first.
        private static void Pour(List<ItemDrop.ItemData> items)
        {
            for (int at = 0; at < items.Count; at++)
            {
                ItemDrop.ItemData held = items[at];
                if (!Stackable(held)) continue;
                // Stops once the held stack is full; later stacks of the same kind are then poured
                // into by their own pass.
                for (int next = at + 1; next < items.Count && held.m_stack < held.m_shared.m_maxStackSize; next++)
                {
                    ItemDrop.ItemData other = items[next];
                    if (!Stackable(other)) continue;
                    if (!Alike(held, other)) continue;
                    int room = held.m_shared.m_maxStackSize - held.m_stack;
                    int moved = Mathf.Min(room, other.m_stack);
                    held.m_stack += moved;
                    other.m_stack -= moved;
                    if (other.m_stack > 0) continue;
                    // An emptied stack's mark goes to the one it was poured into.
                    if (Favourites.HasMark(other)) Favourites.Mark(held, true);
                    items.RemoveAt(next);
                    // The index steps back so the item shifted into this place is still checked.
                    next--;
                }
            }
        }

        // Anything with custom data of its own keeps its own slot; a favourite mark alone does not count.
        private static bool Stackable(ItemDrop.ItemData item)
        {
            // Items with custom data are never merged, since a merge would drop one item's data; a
            // lone favourite mark is allowed because Pour moves it across.
            return item != null && item.m_shared != null && item.m_shared.m_maxStackSize > 1
                && (item.m_customData == null || item.m_customData.Count == 0
                    || (item.m_customData.Count == 1 && Favourites.HasMark(item)));
        }

        private static bool Alike(ItemDrop.ItemData one, ItemDrop.ItemData other)
        {
            return one.m_shared.m_name == other.m_shared.m_name && one.m_quality == other.m_quality
                && one.m_variant == other.m_variant && one.m_worldLevel == other.m_worldLevel;
        }

        private static int AsRead(ItemDrop.ItemData one, ItemDrop.ItemData other)
        {
            if (one.m_gridPos.y != other.m_gridPos.y) return one.m_gridPos.y - other.m_gridPos.y;
            return one.m_gridPos.x - other.m_gridPos.x;
        }

        private static int ByName(ItemDrop.ItemData one, ItemDrop.ItemData other)
        {
            int compare = string.Compare(Named(one), Named(other), StringComparison.CurrentCultureIgnoreCase);
            if (compare != 0) return compare;
            // Same name: higher quality first, then the larger stack first.
            if (one.m_quality != other.m_quality) return other.m_quality - one.m_quality;
            return other.m_stack - one.m_stack;
        }

        private static string Named(ItemDrop.ItemData item)
        {
            string name = item.m_shared != null ? item.m_shared.m_name : null;
            // An empty or missing name sorts as empty, before named items.
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        private static void Say(string message)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
        }

        // ---------- The worn totem ----------

        // The totem in the equipment's totem slot, or null.
        private static ItemDrop.ItemData TotemItem()
        {
            if (!Ready || !EquipmentOn) return null;
            Inventory equipment = Equipment;
            Vector2i slot = EquipmentSlots.Slot(EquipmentSlots.Kind.Totem, 1);
            ItemDrop.ItemData item = equipment != null && slot.x >= 0 ? equipment.GetItemAt(slot.x, slot.y) : null;
            if (!EquipmentSlots.IsTotem(item)) return null;
            return item;
        }

        internal static int TotemCount()
        {
            // Zero when there is no totem or the equipment is off.
            return TotemItem()?.m_stack ?? 0;
        }

        // Spends one totem from the slot and saves; false when there is none.
        internal static bool UseTotem()
        {
            ItemDrop.ItemData totem = TotemItem();
            if (totem == null) return false;
            // Saved right away so a spent totem is not back after a reload.
            Equipment.RemoveItem(totem, 1);
            Write(_owner);
            return true;
        }

        // ---------- Ordering pours ----------

        // Whether pickups fill the body before the pages.
        private static bool MainFirst => PagesOn && Cfg.MainInventoryFirst != null && Cfg.MainInventoryFirst.Value;

        // The body's own side of a pickup, with the picker remembered while it runs.
        public static bool Receive(Player player, ItemDrop.ItemData item)
        {
            Player was = _picker;
            // The picker is set only for the owner while the mod is available; otherwise it is
            // cleared, so routing leaves other players alone.
            _picker = Available && player == _owner ? _owner : null;
            try { return player.GetInventory().AddItem(item); }
            finally { _picker = was; }
        }

        // ---------- Equipment columns ----------

        // Tops up matching stacks in the equipment from the item; returns how many went in.
        private static int TopUpEquipment(ItemDrop.ItemData item)
        {
            Inventory equipment = Equipment;
            if (!EquipmentOn || equipment == null || item == null || item.m_stack <= 0 || item.m_shared.m_maxStackSize <= 1) return 0;
            // Never more than the item has or more than the equipment's stacks can take, so the
            // add can only top up existing stacks.
            int move = System.Math.Min(item.m_stack, Core.InventoryTransfers.StackSpace(equipment, item));
            if (move <= 0) return 0;
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = move;
            bool was = _routingAdd;
            _routingAdd = true;
            try { equipment.AddItem(added); }
            finally { _routingAdd = was; }
            // AddItem lowers the clone's stack by what could not be added; anything left on the
            // clone did not go in.
            int placed = move - System.Math.Max(0, added.m_stack);
            item.m_stack -= placed;
            return placed;
        }

        private static void TopUpEquipmentFrom(Inventory source, ItemDrop.ItemData item)
        {
            if (source == null || item == null || !source.ContainsItem(item)) return;
            // A clone is topped up, so the source item stays whole and is then reduced through
            // RemoveItem, which keeps the source inventory notified.
            int moved = TopUpEquipment(item.Clone());
            if (moved > 0) source.RemoveItem(item, moved);
        }

        // A detached copy of an inventory's shape and items, notified once.
        private static Inventory CloneInventory(Inventory source)
        {
            Inventory snapshot = new Inventory("", null, source.GetWidth(), source.GetHeight());
            foreach (ItemDrop.ItemData item in Items(source)) Items(snapshot).Add(item.Clone());
            Notify(snapshot);
            return snapshot;
        }

        // ---------- More than one utility ----------

        private static int MaxExtras => EquipmentSlots.Count(EquipmentSlots.Kind.Utility) - 1;

        // Only the owner wears extras, and only while the equipment columns are on.
        private static bool WearsMore(Humanoid who)
        {
            return who != null && who == _owner && Available && EquipmentOn;
        }

        private static bool IsUtility(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
        }

        private static void Refit(Humanoid who)
        {
            SetupEquipment.Invoke(who);
        }

        // The float fields of the shared data that modifiers are read from, resolved once,
        // together with their getters.
        private static System.Reflection.FieldInfo[] ModifierSourceFields()
        {
            if (!_modifierFieldsResolved)
            {
                // Set before the lookup, so a failed lookup is not tried again every call.
                _modifierFieldsResolved = true;
                _modifierSourceFields = ModifierFields?.GetValue(null) as System.Reflection.FieldInfo[];
                _modifierGetters = ModifierGetters(_modifierSourceFields);
            }
            return _modifierSourceFields;
        }

        // One getter per instance float field of the shared data; any other field keeps its
        // place with a null.
        private static HarmonyLib.AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>[] ModifierGetters(System.Reflection.FieldInfo[] fields)
        {
            if (fields == null) return null;
            var getters = new HarmonyLib.AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                // Only the instance float fields on SharedData get a getter; any other entry stays
                // null at the same index, so indexes still match the field array.
                if (field != null && !field.IsStatic && field.FieldType == typeof(float) && field.DeclaringType == typeof(ItemDrop.ItemData.SharedData))
                {
                    getters[i] = HarmonyLib.AccessTools.FieldRefAccess<ItemDrop.ItemData.SharedData, float>(field);
                }
            }
            return getters;
        }

        // ---------- Keeping the belts straight ----------

        // Takes every extra off, last first, with the unequip-all flag up while it runs.
        private static void TakeOffExtras(Humanoid who)
        {
            bool was = _unequippingAll;
            _unequippingAll = true;
            // Walks backwards because unequipping removes the item from Extras.
            try { for (int at = Extras.Count - 1; at >= 0; at--) who.UnequipItem(Extras[at], false); }
            finally { _unequippingAll = was; }
        }

        // Extras come off when the owner can no longer wear more, or when they have left
        // the owner's inventory.
        private static void KeepUtilities()
        {
            if (Extras.Count == 0) return;
            Player who = _owner;
            if (who == null || !WearsMore(who))
            {
                if (who != null) TakeOffExtras(who);
                else Extras.Clear();
                return;
            }
            Inventory inventory = who.GetInventory();
            // Backwards again, since an unequip can take an item out of Extras.
            for (int at = Extras.Count - 1; at >= 0; at--)
            {
                ItemDrop.ItemData extra = Extras[at];
                if (!inventory.ContainsItem(extra)) who.UnequipItem(extra, false);
            }
        }

        // Puts the pending utilities back on if they are still carried and not yet worn.
        private static void RestoreUtilities()
        {
            if (_owner == null) return;
            for (int at = 0; at < PendingUtilities.Count; at++)
            {
                ItemDrop.ItemData extra = PendingUtilities[at];
                if (!_owner.IsItemEquiped(extra) && _owner.GetInventory().ContainsItem(extra))
                {
                    // The flag is cleared first, so the item is equipped fresh instead of passed
                    // over as already worn.
                    extra.m_equipped = false;
                    _owner.EquipItem(extra, false);
                }
            }
            // Cleared every time, so a utility that could not be restored is not tried again.
            PendingUtilities.Clear();
        }
    }
}
