using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private const int MinPages = 1;
        private const int MaxPages = 3;
        private const int StoredPages = 6;
        private const int FirstLayout = 1;
        private const int CurrentLayout = 4;
        private const float RailButtonSize = 50f;

        private static void HookRailButtons()
        {
            // Listeners are added once for each rail; a rebuilt rail is a new object and so gets
            // them again, and an unchanged one never gets them twice.
            if (_collapseHookedRail == _rail) return;
            _collapseHookedRail = _rail;
            if (_tabs != null)
                for (int i = 0; i < _tabs.Length; i++)
                    if (_tabs[i] != null) _tabs[i].onClick.AddListener(ExpandFromRail);
            if (_equipButton != null) _equipButton.onClick.AddListener(ExpandFromRail);
        }

        /// <summary>Fold away or bring back the extra inventory, without forgetting which page was showing,
        /// which chest tab was open, or what was half-dragged.</summary>
        private static void ToggleCollapsed(InventoryGui gui)
        {
            // Clearing _chestTab as well matters; otherwise a chest still open would keep the
            // group hidden behind its tab.
            if (_collapsed) { _chestTab = false; _collapsed = false; }   // the next refresh brings it back
            else Collapse(gui);
        }

        /// <summary>Fold away, showing the chest tab while a chest is open and moving the focus to the
        /// player's own grid when the pages had it.</summary>
        private static void Collapse(InventoryGui gui)
        {
            if (gui == null || !Enabled || !Ready) return;
            if (DragItem.Invoke(gui) != null) return;   // dropping on the group we are folding into is not a step we can undo well

            if (OpenChest.Invoke(gui) != null) _chestTab = true;
            // Focus is moved to the last row of the player's grid so keyboard or pad focus does
            // not stay on slots that are about to be hidden.
            if (_pageGroup != null && _pageGroup.IsActive && gui.m_playerGrid != null && gui.m_playerGrid.GetInventory() != null)
                Focus(gui, gui.m_playerGrid, 0, gui.m_playerGrid.GetInventory().GetHeight() - 1);
            _collapsed = true;
        }

        /// <summary>Clicking a page's button on the rail brings the folded group back.</summary>
        private static void ExpandFromRail() { _collapsed = false; }

        /// <summary>Forget the component references hanging off the destroyed UI, so the rail is rebuilt.</summary>
        private static void ClearCollapseUiReferences()
        {
            _collapseRail = null;
            _collapseButton = null;
            _collapseLabel = null;
            // Clearing this too lets HookRailButtons hook the new rail after a rebuild.
            _collapseHookedRail = null;
        }

        /// <summary>How many pages are carried, from the setting.</summary>
        public static int PageCount
        {
            get
            {
                // Before the settings exist, three pages are assumed.
                int count = Cfg.ExtraPageCount != null ? Cfg.ExtraPageCount.Value : 3;
                // A setting outside the range is pulled in, so a value of 0 gives 1 page and 9
                // gives 3.
                return Mathf.Clamp(count, MinPages, MaxPages);
            }
        }

        /// <summary>The pages shown and switched between, first page first: all carried, or fewer when
        /// the setting asks for that. Held for as long as the count does, because it is handed to the
        /// grid and to the tabs every frame and a fresh array each time is needless work.</summary>
        private static Inventory[] Visible
        {
            get
            {
                // NoPages is returned when storage pages are off, so callers get an empty array
                // and never null.
                if (!PagesOn) return NoPages;
                int count = PageCount;
                // Rebuilt when the count changes, or when the pages were read again (the first
                // array entry no longer matches), so the cached array never shows pages that
                // belong to an older read.
                if (_visible == null || _visible.Length != count ||
                    (_pages != null && _visible.Length > 0 && _visible[0] != _pages[0]))
                {
                    _visible = new Inventory[count];
                    // Only the first count pages are copied; the equipment and backpack slots
                    // further along are never part of this array.
                    if (_pages != null) Array.Copy(_pages, _visible, count);
                }
                return _visible;
            }
        }

        /// <summary>The title shown above the pages.</summary>
        internal static TMP_Text PagesTitle { get { return _title; } }

        /// <summary>True when there is anything to show here: the storage pages or the equipment.</summary>
        public static bool Enabled { get { return Plugin.Active && (PagesOn || EquipmentOn); } }

        /// <summary>Whether the storage pages are shown; the equipment page is switched separately.</summary>
        public static bool PagesOn { get { return Cfg.ExtraInventory == null || Cfg.ExtraInventory.Value; } }

        /// <summary>Whether the equipment page is shown; a missing setting counts as on.</summary>
        internal static bool EquipmentOn { get { return Cfg.EquipmentPage == null || Cfg.EquipmentPage.Value; } }

        /// <summary>The equipment page's inventory, or null before the pages are read.</summary>
        private static Inventory Equipment { get { return _pages != null ? _pages[EquipmentPage] : null; } }

        /// <summary>True for the equipment page, whose cells each take their own kind of item.</summary>
        private static bool IsEquipment(Inventory inventory)
        {
            return inventory != null && inventory == Equipment;
        }

        /// <summary>An empty page for this slot: storage pages and the equipment are all 8 by 5.</summary>
        private static Inventory NewPage(int index)
        {
            return new Inventory(index == EquipmentPage ? "Equipment" : "Extra page " + (index + 1), null, Width, Height);
        }

        /// <summary>Whether the page at this index is in use: a carried storage page, or the equipment
        /// while it is shown.</summary>
        private static bool Counts(int index)
        {
            // Equipment and backpack are checked before the page count, because their indices (5
            // and 6) lie past MaxPages and would otherwise always count as unused.
            if (index == EquipmentPage) return EquipmentOn;
            if (index == BackpackPage) return false;
            if (!PagesOn) return false;
            return index < PageCount;
        }

        /// <summary>Shown page's inventory, or null before the pages are read.</summary>
        public static Inventory Current
        {
            get
            {
                // The backpack slot may hold a null _backpack when none is worn.
                if (_page == BackpackPage) return _backpack;
                return _pages != null ? _pages[_page] : null;
            }
        }

        /// <summary>The carried storage pages that are shown, first page first.</summary>
        public static List<Inventory> Carried()
        {
            List<Inventory> found = new List<Inventory>();
            if (_pages == null || !PagesOn) return found;
            for (int i = 0; i < PageCount; i++)
                if (_pages[i] != null) found.Add(_pages[i]);
            return found;
        }

        // --- state -------------------------------------------------------------

        private static bool OwnsInventory(Inventory inventory)
        {
            // Checking Ready first matters: with _pages null, Array.IndexOf would throw.
            return Ready && inventory != null && ((Array.IndexOf(_pages, inventory) >= 0) || inventory == _backpack);
        }

        /// <summary>True while the pages are readable, ours, and worth showing.</summary>
        private static bool Ready
        {
            // A player that is not the local one, or a read that failed, leaves the pages out of
            // use.
            get { return !_unreadable && _pages != null && _owner != null && _owner == Player.m_localPlayer; }
        }

        // --- reading and writing -----------------------------------------------

        private static void Read(Player player)
        {
            // Unhooked first, so that a second read for the same player does not leave the old
            // pages still calling PagesChanged.
            if (_pages != null)
                foreach (Inventory page in _pages) page.m_onChanged -= PagesChanged;

            // Extras is only cleared when the character changes; reading the same character again
            // leaves it as it was.
            if (_owner != player) Extras.Clear();
            _owner = player;
            _page = 0;
            _unreadable = false;
            _toldUnreadable = false;
            _deathTransfer = false;
            _wasAvailable = false;

            DetachBackpack();          // the worn set belongs to the character, not to the storage data
            _backpackUnreadable = false;
            _toldBackpackUnreadable = false;

            // All six slots are made up front, even when fewer pages are carried or stored, so
            // index lookups such as the equipment slot at 5 never run past the end.
            _pages = new Inventory[StoredPages];
            _visible = null;
            _kept = NoKept();
            for (int i = 0; i < StoredPages; i++) _pages[i] = NewPage(i);

            // No saved data, or an empty string, starts a new character with empty pages and
            // nothing kept.
            if (!player.m_customData.TryGetValue(DataKey, out string data) || string.IsNullOrEmpty(data))
            {
                AttachPages();
                return;
            }

            try
            {
                ZPackage package = new ZPackage(data);
                int stored = package.ReadInt();
                // A count outside 1 to 6 throws, which drops into the catch below and marks the
                // data unreadable instead of reading past the end of the package.
                if (stored < 1 || stored > StoredPages)
                    throw new InvalidOperationException("Unsupported extra inventory page count: " + stored);

                List<StoredItem>[] pages = new List<StoredItem>[StoredPages];
                for (int i = 0; i < stored; i++) pages[i] = ReadStoredPage(package);
                List<StoredItem>[] kept = NoKept();

                // Data saved without a layout key is read as the first layout.
                int layout = player.m_customData.TryGetValue(LayoutKey, out string text) && int.TryParse(text, out int parsed) ? parsed : FirstLayout;
                // Items that cannot be placed end up in kept, one list per page, so that Write
                // stores them again as they were.
                _pages = LoadPages(pages, kept, layout);
                _kept = kept;
                _visible = null;
                AttachPages();

                int keptTotal = KeptCount();
                if (keptTotal > 0)
                {
                    Log.Warning(keptTotal + " stored item(s) have no available item prefab or no free slot. Their data is retained; available items and equipment remain usable.");
                    HashSet<int> reported = new HashSet<int>();
                    // Each unknown prefab hash is logged once, even when many kept items share it.
                    for (int page = 0; page < _kept.Length; page++)
                        foreach (StoredItem item in _kept[page])
                            if (!Known(item.Prefab) && reported.Add(item.Prefab))
                                Log.Warning("Unavailable stored item prefab hash " + item.Prefab + ", item format " + item.Format + ", page " + (page + 1) + ". Data retained.");
                }
            }
            catch (Exception error)
            {
                // From here Ready is false, so the pages are neither shown nor written until the
                // next read.
                _unreadable = true;
                Log.Error("The extra inventory could not be read, so it is left untouched and will not be saved over: " + error.Message);
            }
        }

        private static void TellIfUnreadable()
        {
            // Told once per read, and only once the extra inventory is switched on and a local
            // player can show the message.
            if (!_unreadable || _toldUnreadable || !Enabled || Player.m_localPlayer == null) return;
            _toldUnreadable = true;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("extra.unreadable"));
        }

        private static void Write(Player player)
        {
            // Nothing is written while the pages could not be read, or for another character than
            // the one they were read for, so stored data this code cannot read is never saved
            // over.
            if (_pages == null || player != _owner || _unreadable) return;

            ZPackage package = new ZPackage();
            package.Write(StoredPages);
            // Every stored slot is written, hidden ones too, each with its kept items; if any page
            // cannot be saved, the whole write stops before the character data is touched, so the
            // last good copy stays.
            for (int i = 0; i < _pages.Length; i++)
                if (!SavePage(package, _pages[i], _kept != null ? _kept[i] : null))
                {
                    Log.Error("The game now saves items differently from how the kept ones were stored, so the extra inventory is not saved over this time.");
                    return;
                }

            // The layout key is written as the newest layout, so the next read treats this data as
            // current.
            player.m_customData[DataKey] = package.GetBase64();
            player.m_customData[LayoutKey] = CurrentLayout.ToString();
        }

        // --- the panel ---------------------------------------------------------

        // The panel is a copy of the chest panel: same scroll frame, same size, same pictured bar.
        private static void Build(InventoryGui gui)
        {
            // Built once per chest panel; a second call while a panel exists does nothing.
            if (_panel != null || gui == null || gui.m_container == null) return;

            _chest = gui.m_container;
            _chestMoved = false;
            _sized = false;

            _panel = UnityEngine.Object.Instantiate(_chest.gameObject, _chest.parent);
            _panel.name = PanelName;

            Transform sortRow = Utils.FindChild(_panel.transform, "BV_ChestSort", Utils.IterativeSearchType.DepthFirst);
            if (sortRow != null)
            {
                // The row is switched off before Destroy because Destroy only takes effect at the
                // end of the frame, and the copied sort row must not show or take input until
                // then.
                sortRow.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(sortRow.gameObject);
            }

            _grid = _panel.GetComponentInChildren<InventoryGrid>(true);
            if (_grid == null)
            {
                Log.Warning("The chest panel has no grid to copy; the extra inventory is not built.");
                // Without a grid the copy is thrown away and _panel is left null, so Build runs
                // again next time.
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                return;
            }

            // The copied grid still holds the chest's slots.
            foreach (Transform child in _grid.m_gridRoot) UnityEngine.Object.Destroy(child.gameObject);

            // The copy wears the same skin as the chest panel.
            CaltabexUiSkin.Dress(_panel, _grid.m_gridRoot).Pictures(new[] { _grid.m_gridRoot });

            // Both grids share the handlers of the chest's grid, so whichever panel is shown drives both.
            Handlers(ChestGrid.Invoke(gui), _grid);

            ConfigureNavigation(gui);
            _reported = false;

            _title = Counterpart(gui.m_containerName, _panel.transform)?.GetComponent<TMP_Text>();

            // The weight row and the drop button belong to the chest, not to the pages.
            Transform weight = Counterpart(gui.m_containerWeight, _panel.transform);
            // When the weight text sits inside its own row, the whole row is hidden, not just the
            // text.
            Hide(weight != null && weight.parent != _panel.transform ? weight.parent : weight);
            Hide(Counterpart(gui.m_dropButton, _panel.transform));

            // The chest's stack and take-all buttons become the pages' own storage buttons.
            Transform takeAll = Counterpart(gui.m_takeAllButton, _panel.transform);
            MakeStorageButtons(Counterpart(gui.m_stackAllButton, _panel.transform), takeAll);
            Rail(takeAll);
            // The take-all button is read by Rail for placing before it is hidden, so these three
            // steps must stay in this order.
            Hide(takeAll);

            // The copy starts hidden; Refresh decides when it shows.
            _panel.SetActive(false);
        }

        /// <summary>The part of the copy that stands where this part stands in the chest panel, found by
        /// its place among its siblings at each level; null for a part outside the chest panel.</summary>
        private static Transform Counterpart(Component part, Transform copy)
        {
            if (part == null) return null;
            List<int> path = new List<int>();
            Transform at = part.transform;
            for (; at != null && at != _chest; at = at.parent) path.Add(at.GetSiblingIndex());
            if (at == null) return null;
            Transform found = copy;
            for (int i = path.Count - 1; i >= 0 && found != null; i--)
                found = path[i] < found.childCount ? found.GetChild(path[i]) : null;
            return found;
        }

        /// <summary>Switches a part of the copy off; a part the copy lacks is left alone.</summary>
        private static void Hide(Transform part)
        {
            if (part != null) part.gameObject.SetActive(false);
        }

        /// <summary>Gives the copied grid the chest grid's handlers, which a copy does not carry over.</summary>
        private static void Handlers(InventoryGrid from, InventoryGrid to)
        {
            if (from == null) return;
            foreach (FieldInfo field in HandlerFields()) field.SetValue(to, field.GetValue(from));
        }

        /// <summary>The grid's own delegate fields: what it calls when a slot is clicked or left.</summary>
        private static IEnumerable<FieldInfo> HandlerFields()
        {
            foreach (FieldInfo field in typeof(InventoryGrid).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (typeof(Delegate).IsAssignableFrom(field.FieldType)) yield return field;
        }

        /// <summary>The rail beside the panel, each button a copy of the given one: the chest tab, the
        /// backpack, one tab per storage page, the equipment, and the pack and sort buttons.</summary>
        private static void Rail(Transform template)
        {
            if (template == null || template.GetComponent<Button>() == null) return;
            GameObject rail = new GameObject("EW_ExtraRail", typeof(RectTransform));
            _rail = (RectTransform)rail.transform;
            // Beside the panel, not inside it, so the rail stays while the panel is folded away.
            _rail.SetParent(_panel.transform.parent, false);
            _rail.anchorMin = _rail.anchorMax = _rail.pivot = new Vector2(0f, 1f);
            _rail.sizeDelta = new Vector2(ButtonSize, ButtonSize);

            // Clicking the chest tab shows the open chest in the pages' place.
            _chestButton = MakeButton(template, CollapseSlotsMax, Loc.T("extra.chest"), delegate { _chestTab = true; });
            _chestIcon = ChestIcon(_chestButton.transform);
            _chestLabel = _chestButton.GetComponentInChildren<TMP_Text>(true);
            _dressedFor = null;   // the new button is dressed on the next pass

            MakeBackpackButton(template);
            // Every tab opens its page and leaves the chest tab.
            _tabs = new Button[MostPages];
            for (int i = 0; i < _tabs.Length; i++)
            {
                int page = i;
                _tabs[i] = MakeButton(template, CollapseSlotsMax + 2 + i, (i + 1).ToString(), delegate { ChangePage(page); _chestTab = false; });
            }

            _equipButton = MakeButton(template, CollapseSlotsMax + 2 + MostPages, string.Empty, delegate { ChangePage(EquipmentPage); _chestTab = false; });
            _equipIcon = ChestIcon(_equipButton.transform);
            _equipIcon.name = "EW_EquipIcon";
            GameObject face = new GameObject("EW_EquipFace", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            RectTransform faceRect = (RectTransform)face.transform;
            faceRect.SetParent(_equipButton.transform, false);
            faceRect.anchorMin = Vector2.zero;
            faceRect.anchorMax = Vector2.one;
            faceRect.offsetMin = new Vector2(6f, 6f);
            faceRect.offsetMax = new Vector2(-6f, -6f);
            _equipFace = face.GetComponent<RawImage>();
            _equipFace.raycastTarget = false;
            _equipFace.enabled = false;
            _nextEquipFace = 0f;   // the new button gets its face on the next pass

            MakeTidyButtons(template);
        }

        /// <summary>A copy of the template on the rail, the given number of rows down, with its own label
        /// and click.</summary>
        private static Button MakeButton(Transform template, int index, string label, UnityEngine.Events.UnityAction onClick)
        {
            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, _rail);
            copy.name = "EW_RailButton" + index;
            copy.SetActive(true);
            RectTransform rect = (RectTransform)copy.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            rect.anchoredPosition = new Vector2(0f, -index * RailButtonSize);
            Button button = copy.GetComponent<Button>();
            button.interactable = true;
            // The copied button's own listeners are dropped so a click only does this.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
            // The label is set after dressing, so the dressing cannot overwrite it.
            CaltabexUiSkin.DressCopy(copy, template.gameObject);
            TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
            if (text != null) text.text = label;
            return button;
        }

        /// <summary>Keeps the rail a gap right of the panel shown now, top edges level, and dressed.</summary>
        private static void PlaceRail()
        {
            if (_rail == null) return;
            VisiblePanel().GetWorldCorners(Corners);
            MoveTopLeft(_rail, new Vector2(Corners[2].x + RailGap(), Corners[1].y));
            RailLook();
        }

        /// <summary>The gap between the panel and the rail, in world units: a share of the slot spacing,
        /// so its scale is the slots' scale.</summary>
        private static float RailGap()
        {
            if (_grid == null || _grid.m_gridRoot == null) return 0f;
            return _grid.m_gridRoot.TransformVector(new Vector3(GapSlots * _grid.m_elementSpace, 0f, 0f)).x;
        }

        /// <summary>The panel shown in the group's place: the chest while its tab is up, else the group's own.</summary>
        private static RectTransform VisiblePanel()
        {
            return _chestTab && _chest != null ? _chest : (RectTransform)_panel.transform;
        }

        /// <summary>Shows or hides the chest's weight: the row it sits in, or the text alone.</summary>
        private static void ShowChestWeight(InventoryGui gui, bool show)
        {
            Transform weight = gui.m_containerWeight != null ? gui.m_containerWeight.transform : null;
            if (weight != null && weight.parent != _chest) weight = weight.parent;
            if (weight != null && weight.gameObject.activeSelf != show) weight.gameObject.SetActive(show);
        }

        /// <summary>The equipment tab wears the character's face, drawn again at most once a second; without
        /// a face it shows the chest armour's faint picture, and without either its title.</summary>
        private static void DressEquipmentButton()
        {
            if (Time.unscaledTime < _nextEquipFace) return;
            _nextEquipFace = Time.unscaledTime + 1f;
            CharacterView.KeepFace();
            Texture face = CharacterView.Face;
            if (_equipFace != null)
            {
                if (_equipFace.texture != face) _equipFace.texture = face;
                _equipFace.enabled = face != null;
            }
            Sprite icon = face == null ? Silhouette(EquipmentSlots.Kind.Chest) : null;
            if (_equipIcon != null)
            {
                _equipIcon.sprite = icon;
                _equipIcon.enabled = icon != null;
            }
            TMP_Text label = _equipButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = face == null && icon == null ? Loc.T("equipment.title") : string.Empty;
        }

        /// <summary>True when this container is drawn as the group's own page.</summary>
        private static bool OwnPage(Container chest)
        {
            return chest != null && DrawsOwnPage != null && DrawsOwnPage(chest);
        }

        /// <summary>The panel while the group is ready, or null otherwise.</summary>
        internal static RectTransform ChestSlot { get; private set; }

        /// <summary>Whether this pass showed the open container as the group's own page.</summary>
        internal static bool OwnPageShown { get; private set; }

        private static void Refresh(InventoryGui gui)
        {
            TellIfUnreadable();
            if (_panel == null || _grid == null) { ChestSlot = null; OwnPageShown = false; return; }

            bool ready = Enabled && Ready;

            // A page that is no longer there hands over to one that is.
            if (ready && _page == BackpackPage && WornBackpack == null) ChangePage(EquipmentOn ? EquipmentPage : 0);
            // With a count lowered from 3 to 2 while page 3 (index 2) was shown, the page moves to
            // index 1.
            if (ready && _page != EquipmentPage && _page != BackpackPage && _page >= PageCount) ChangePage(PageCount - 1);
            if (ready && _page == EquipmentPage && !EquipmentOn) ChangePage(0);   // switched off between them
            if (ready && _page != EquipmentPage && _page != BackpackPage && !PagesOn) ChangePage(EquipmentPage);

            // A chest newly opened shows its own tab; closing it drops the tab.
            bool hasChest = ready && _chest != null && _chest.gameObject.activeInHierarchy && OpenChest.Invoke(gui) != null;
            // The tab is only forced on when a chest opens, so the player can switch away from it
            // while the chest stays open.
            if (hasChest && !_chestWasOpen) _chestTab = true;   // a chest newly found is what this tab is for
            if (!hasChest) _chestTab = false;
            _chestWasOpen = hasChest;
            bool chestTab = hasChest && _chestTab;

            // With the fold button off, the group is never folded away.
            if (!ready || !Cfg.FoldButton.Value) _collapsed = false;

            // The group is hidden behind the chest tab or folded away.
            bool collapsed = chestTab || _collapsed;
            bool active = ready && !collapsed;

            // The panel is handed out even while it is folded, so other code can place itself
            // against it.
            ChestSlot = ready ? (RectTransform)_panel.transform : null;

            // Whether the group's own page -- rucksack or corpse -- is what the chest tab shows.
            OwnPageShown = chestTab && OwnPage(OpenChest.Invoke(gui));
            if (_panel.activeSelf != active) _panel.SetActive(active);

            // The rail shows only while the group is ready.
            if (_rail != null && _rail.gameObject.activeSelf != ready)
                _rail.gameObject.SetActive(ready);

            // The chest's weight row is only hidden while the storage pages are in use.
            ShowChestWeight(gui, !ready || !PagesOn);

            if (active)
            {
                TurnPagesByWheel();
                Draw(gui);
                Fit();
            }

            // The chest panel stays laid out but is faded while the group stands in its place, so
            // nothing needs to be rebuilt when switching back.
            FadeChest(!hasChest || chestTab);
            Stack(gui, hasChest);
            PlaceRail();
            PlaceTidyButtons();
            ArrangeRail(gui, hasChest, chestTab, collapsed);
            ArrangeCollapseButton(gui);

            if (!ready) return;
            if (_title != null) _title.text = _page == EquipmentPage ? Loc.T("equipment.title") : (_page == BackpackPage ? BackpackTitle() : PageTitle());

            // Every tab but the shown one can be clicked, and all of them while the group is folded away.
            for (int i = 0; _tabs != null && i < _tabs.Length; i++)
                _tabs[i].interactable = collapsed || i != _page;
            // Same here: while the group is folded away, every tab is ready to bring it back.
            if (_equipButton != null) _equipButton.interactable = collapsed || _page != EquipmentPage;
            // Tidy buttons show only for a page that holds storage: a worn backpack, or a storage
            // page; never for equipment.
            ShowTidyButtons(!collapsed && (_page == BackpackPage ? _backpack != null : PagesOn && _page != EquipmentPage));
            ShowStorageButtons();
        }

        // The title is built only when the page, the language or the count changes, not every frame.
        private static string PageTitle()
        {
            int language = Loc.Version;
            int count = PageCount;
            if (_pageTitle == null || _pageTitlePage != _page || _pageTitleLanguage != language || _pageTitleCount != count)
            {
                _pageTitle = Loc.T("extra.title") + "  " + (_page + 1) + "/" + count;
                _pageTitlePage = _page;
                _pageTitleLanguage = language;
                _pageTitleCount = count;
            }
            return _pageTitle;
        }

        // Once the drawing fails it fails every frame, so only the first failure is reported,
        // with the state that explains it.
        private static void Draw(InventoryGui gui)
        {
            try
            {
                _grid.UpdateInventory(Current, Player.m_localPlayer, DragItem.Invoke(gui));
                // The slots are dressed for the equipment page or for a storage page.
                DressSlots(_page == EquipmentPage);
            }
            catch (Exception error)
            {
                // _reported is cleared only on Build, so after a rebuild a new failure is reported
                // once more.
                if (_reported) return;
                _reported = true;
                Log.Error("The extra inventory could not draw its page: " + error.Message + ". Reported once; it will keep failing silently until fixed.\n" + Diagnose());
            }
        }

        /// <summary>Names what is missing right now, for the one report.</summary>
        private static string Diagnose()
        {
            List<string> empty = new List<string>();
            // Destroyed Unity objects are not null in C#, but their overloaded == reports them as
            // null, which is why both checks are made.
            void Check(string name, object value) { if (value == null || (value is UnityEngine.Object o && o == null)) empty.Add(name); }

            Check("grid.m_inventory", GridInventory.Invoke(_grid));
            Check("grid.m_uiGroup", _grid.m_uiGroup);
            Check("grid.m_elementPrefab", _grid.m_elementPrefab);
            Check("grid.m_gridRoot", _grid.m_gridRoot);
            Check("grid.m_tooltipAnchor", _grid.m_tooltipAnchor);
            Check("EventSystem.current", UnityEngine.EventSystems.EventSystem.current);
            foreach (FieldInfo handler in HandlerFields())
                Check("grid." + handler.Name + " (handler)", handler.GetValue(_grid));
            Check("ZoneSystem.instance", ZoneSystem.instance);

            List<InventoryElement> elements = Elements.Invoke(_grid);
            // -1 stands for an element list that could not be got at all, as opposed to an empty
            // one.
            int count = elements != null ? elements.Count : -1;
            if (elements != null)
                for (int i = 0; i < elements.Count; i++)
                {
                    InventoryElement node = elements[i];
                    string at = "element[" + i + "].";
                    if (node == null) { empty.Add(at.TrimEnd('.')); continue; }
                    Check(at + "m_icon", node.m_icon);
                    Check(at + "m_durability", node.m_durability);
                    Check(at + "m_equiped", node.m_equiped);
                    Check(at + "m_queued", node.m_queued);
                    Check(at + "m_noteleport", node.m_noteleport);
                    Check(at + "m_food", node.m_food);
                    Check(at + "m_tooltip", node.m_tooltip);
                    Check(at + "m_quality", node.m_quality);
                    Check(at + "m_amount", node.m_amount);
                    Check(at + "m_selected", node.m_selected);
                    Check(at + "m_dropFocus", node.m_dropFocus);
                    // Element 0 is always checked in full; after it the loop stops at the first
                    // element that adds a gap.
                    if (empty.Count > 0 && i > 0) break;     // the first gap is enough to name
                }

            return "  elements: " + count
                 + ", page " + (Current != null ? Current.GetWidth() + "x" + Current.GetHeight() : "none")
                 + "\n  empty: " + (empty.Count == 0 ? "nothing - the failure is elsewhere" : string.Join(", ", empty));
        }

        /// <summary>Puts the panel a gap below the inventory panel, on its left edge, or at the player's own
        /// place for it, and moves the chest panel to the same spot while it is open.</summary>
        private static void Stack(InventoryGui gui, bool chestOpen)
        {
            RectTransform self = (RectTransform)_panel.transform;
            float floor = InventoryBottom(gui);
            float gap = GapWorld(gui);
            gui.m_player.GetWorldCorners(Corners);
            Vector2 topLeft = new Vector2(Corners[0].x, floor - gap);
            if (CaltabexUi.On) topLeft.y = CaltabexUiStackTop(gui, self, topLeft.y);
            topLeft = OwnPagesPlace(self, topLeft, chestOpen);
            MoveTopLeft(self, topLeft);

            // Moved back once more after the chest closes, then left alone.
            if (_chest != null && (chestOpen || _chestMoved))
            {
                MoveTopLeft(_chest, topLeft);
                _chestMoved = chestOpen;
            }
        }

        /// <summary>Under the bar: the group's top is measured from the bar's bottom edge, less a small pad,
        /// and shifted by how far the group's top stands from the top of the panel shown now.</summary>
        private static float CaltabexUiStackTop(InventoryGui gui, RectTransform ours, float fallback)
        {
            RectTransform bar = gui.m_player.Find("Bkg") as RectTransform;
            if (bar == null) return fallback;

            bar.GetWorldCorners(Corners);
            float barBottom = Corners[0].y;
            ours.GetWorldCorners(Corners);
            float groupTop = Corners[1].y;
            VisiblePanel().GetWorldCorners(Corners);
            float panelTop = Corners[1].y;
            // A 6 unit pad in the bar's local space, turned into world units so it scales along
            // with the bar.
            float offset = bar.TransformVector(new Vector3(0f, 6f, 0f)).y;
            return barBottom - offset + (groupTop - panelTop);
        }

        private static void MoveTopLeft(RectTransform mover, Vector2 topLeft)
        {
            mover.GetWorldCorners(Corners);
            Vector3 shift = new Vector3(topLeft.x - Corners[1].x, topLeft.y - Corners[1].y, 0f);
            // Moves smaller than 0.01 world units are skipped, so a layout that is already in
            // place is not dirtied every frame.
            if (shift.sqrMagnitude > 0.0001f) mover.position += shift;
        }

        /// <summary>The group's own place, read once from the saved settings.</summary>
        internal static void InitPagesPosition()
        {
            _pagesPosition = new OwnPosition(Cfg.PagesMoved, Cfg.PagesX, Cfg.PagesY, null);
        }

        internal static void SeedPagesPosition() { if (_pagesPosition != null) _pagesPosition.Seed(_panel != null); }

        internal static OwnPosition PagesPosition { get { return _pagesPosition; } }

        /// <summary>The group's place: the automatic one unless the player moved it, with its own share
        /// recorded either way so a move made now is anchored where it was made.</summary>
        private static Vector2 OwnPagesPlace(RectTransform ours, Vector2 auto, bool chestOpen)
        {
            if (_pagesPosition == null) return auto;
            RectTransform canvasRoot = HudPlacement.RootCanvas(ours, ref _pagesCanvas);
            if (canvasRoot == null) return auto;

            ours.GetWorldCorners(Corners);
            float width = Corners[2].x - Corners[0].x;
            float height = Corners[1].y - Corners[0].y;
            // With a chest open the space needed is the larger of the two panels, since the chest
            // stands in the same spot.
            if (_chest != null && chestOpen) { _chest.GetWorldCorners(Corners); width = Mathf.Max(width, Corners[2].x - Corners[0].x); height = Mathf.Max(height, Corners[1].y - Corners[0].y); }
            // The rail sits beside the panel, so its width and gap add to the width while only its
            // height is compared.
            if (_rail != null && _rail.gameObject.activeSelf) { _rail.GetWorldCorners(Corners); width += RailGap() + (Corners[2].x - Corners[0].x); height = Mathf.Max(height, Corners[1].y - Corners[0].y); }

            Vector2 size = new Vector2(width, height);
            Vector2 framePlus;
            Vector2 frameOuter;
            HudPlacement.Frame(canvasRoot, out framePlus, out frameOuter);
            // The automatic place is recorded as a share of the frame every pass, even when not
            // moved, so a drag starts from where the group is seen.
            _pagesPosition.SetAuto(HudPlacement.ShareOf(framePlus, frameOuter, new Vector2(auto.x, auto.y - height), size));
            _pagesPosition.Room = HudPlacement.RoomInPixels(frameOuter, size);
            if (!Cfg.PagesMoved.Value) return auto;
            Vector2 low = HudPlacement.MinAt(framePlus, frameOuter, size, _pagesPosition.Share);
            // Positions are handled by their bottom-left corner, so the height is added back to
            // give the top-left.
            return new Vector2(low.x, low.y + height);
        }

        /// <summary>Hides the chest panel while the group is shown in its place, without touching its layout.</summary>
        private static void FadeChest(bool visible)
        {
            if (_chest == null) return;
            if (_chestFade == null)
            {
                _chestFade = _chest.GetComponent<CanvasGroup>();
                if (_chestFade == null)
                {
                    // A chest panel that never had a CanvasGroup is only given one when it must
                    // first be hidden.
                    if (visible) return;   // never took out, so there is nothing to bring back
                    _chestFade = _chest.gameObject.AddComponent<CanvasGroup>();
                }
            }
            _chestFade.alpha = visible ? 1f : 0f;
            _chestFade.blocksRaycasts = visible;
        }

        private static void ArrangeRail(InventoryGui gui, bool chestOpen, bool showChest, bool hidden)
        {
            if (_chestButton == null || _tabs == null) return;

            if (_chestButton.gameObject.activeSelf != chestOpen) _chestButton.gameObject.SetActive(chestOpen);
            if (chestOpen)
            {
                _chestButton.interactable = !showChest;
                DressChestButton(OpenChest.Invoke(gui));
                ((RectTransform)_chestButton.transform).anchoredPosition = new Vector2(0f, -CollapseSlots * RailButtonSize);
            }

            // The rail runs from the top: the fold slots, then the chest button when a chest is
            // open, then the backpack, the storage pages and the equipment, each one 50 units
            // lower.
            int index = CollapseSlots + (chestOpen ? 1 : 0);
            index += ArrangeBackpackButton(index, hidden);
            int shown = PagesOn ? PageCount : 0;
            for (int i = 0; i < _tabs.Length; i++)
            {
                bool active = i < shown;
                if (_tabs[i].gameObject.activeSelf != active) _tabs[i].gameObject.SetActive(active);
                ((RectTransform)_tabs[i].transform).anchoredPosition = new Vector2(0f, -(index + i) * RailButtonSize);
            }

            // The armour page's own button, in its own place below the storage pages'.
            if (_equipButton != null)
            {
                bool wanted = EquipmentOn;
                if (_equipButton.gameObject.activeSelf != wanted) _equipButton.gameObject.SetActive(wanted);
                ((RectTransform)_equipButton.transform).anchoredPosition = new Vector2(0f, -(index + shown) * RailButtonSize);
                DressEquipmentButton();
            }

            // Tidy buttons start below the equipment button, or in its place when equipment is
            // off.
            ArrangeTidyButtons(index + shown + (EquipmentOn ? 1 : 0));
        }

        /// <summary>What the chest button should wear this pass. Skipped while the container has not
        /// changed, because this runs every frame and sprites and labels do not.</summary>
        private static void DressChestButton(Container chest)
        {
            // Dressing runs again only when the open container changes; closing the chest passes
            // null, which also counts as a change.
            if (chest == _dressedFor) return;
            _dressedFor = chest;

            Piece piece = chest != null ? chest.GetComponent<Piece>() : null;
            Sprite sign = piece != null ? piece.m_icon : null;
            // A container drawn as the group's own page wears its name, so it keeps reading as the page it opens.
            bool shown = OwnPage(chest);

            // The chest's own icon, where the container has a piece to take it from.
            if (_chestIcon != null)
            {
                _chestIcon.sprite = sign;
                _chestIcon.enabled = sign != null;
            }

            // With the sign up, the button is the sign and nothing else. Without it the word carries
            // the job on its own.
            if (_chestLabel != null)
            {
                // A label is only shown when there is no icon; an own-page container shows its
                // name, anything else shows the general chest word.
                _chestLabel.text = sign != null ? string.Empty : (shown ? Localization.instance.Localize(chest.GetHoverName()) : Loc.T("extra.chest"));
                _chestLabel.enableAutoSizing = true;
                _chestLabel.fontSizeMin = 8f;
            }
        }

        private static Image ChestIcon(Transform button)
        {
            GameObject icon = new GameObject("EW_ChestIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rect = (RectTransform)icon.transform;
            rect.SetParent(button, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(6f, 6f);
            rect.offsetMax = new Vector2(-6f, -6f);

            Image image = icon.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            // The icon starts hidden, and DressChestButton turns it on once there is a sprite to
            // show.
            image.enabled = false;
            return image;
        }

        /// <summary>The gap between the inventory and the pages, in world units: a share of the slot
        /// spacing of the inventory's own grid, so its scale is their scale.</summary>
        private static float GapWorld(InventoryGui gui)
        {
            InventoryGrid grid = gui.m_playerGrid != null ? gui.m_playerGrid : _grid;
            if (grid == null || grid.m_gridRoot == null) return 0f;
            // For example, an element spacing of 70 gives a gap of 21 units in the grid's space,
            // which is then turned into world units.
            return grid.m_gridRoot.TransformVector(new Vector3(0f, 0.3f * grid.m_elementSpace, 0f)).y;
        }

        /// <summary>The inventory panel's bottom edge, or lower where the room the panel keeps above its
        /// slots, mirrored below them, reaches further down.</summary>
        private static float InventoryBottom(InventoryGui gui)
        {
            gui.m_player.GetWorldCorners(Corners);
            float panelTop = Corners[1].y;
            float floor = Corners[0].y;
            if (gui.m_playerGrid == null || gui.m_playerGrid.m_gridRoot == null) return floor;

            float slotsTop = float.MinValue, slotsBottom = float.MaxValue;
            foreach (Transform child in gui.m_playerGrid.m_gridRoot)
            {
                // Inactive slots are left out, so hidden rows do not move the edge.
                if (!child.gameObject.activeInHierarchy || !(child is RectTransform rect)) continue;
                rect.GetWorldCorners(Corners);
                slotsTop = Mathf.Max(slotsTop, Corners[1].y);
                slotsBottom = Mathf.Min(slotsBottom, Corners[0].y);
            }
            // With no active slots to measure, the panel's own bottom edge is used.
            if (slotsBottom == float.MaxValue) return floor;

            // The space above the slots is mirrored below them: with the panel top 20 above the
            // slots, the floor is at least 20 below the lowest slot.
            float below = Mathf.Max(0f, panelTop - slotsTop);
            float mirrored = slotsBottom - below;
            return Mathf.Min(floor, mirrored);
        }

        private static void Fit()
        {
            if (_sized) return;   // once only: the container's size may be shared with other UI

            ScrollRect scroll = _panel.GetComponentInChildren<ScrollRect>(true);
            RectTransform viewport = scroll != null
                ? (scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform)
                : _grid.m_gridRoot.parent as RectTransform;
            // A viewport with no height yet is not laid out, so _sized stays false and this is
            // tried again next frame.
            if (viewport == null || viewport.rect.height <= 0f) return;

            _sized = true;

            // Room for five rows of slots and the grid's padding.
            float want = Height * _grid.m_elementSpace + 4f - viewport.rect.height;
            if (want <= 0.5f) return;

            ((RectTransform)_panel.transform).sizeDelta += new Vector2(0f, want);

            // A viewport that does not stretch with the panel grows by the same amount.
            if (Mathf.Approximately(viewport.anchorMin.y, viewport.anchorMax.y))
                viewport.sizeDelta += new Vector2(0f, want);

            // The scrollbar is switched off once five rows fit.
            if (_grid.m_scrollbar != null) _grid.m_scrollbar.gameObject.SetActive(false);
        }
    }
}
