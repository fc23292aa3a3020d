/*
 * Builds and runs an in-game settings window for the mod's config entries, as static methods that
 * share one set of static state. Build creates the window once: a sidebar of own and sibling-mod
 * tabs, a scrolling stage, a search box, a Simple/All switch and a footer. ShowCategory clears the
 * stage and refills it through BuildCategory, whose Add* helpers each create a row object, bind a
 * Row handler to one entry and register the row in dictionaries keyed by that object. Those
 * dictionaries drive ApplySimple, FilterRows and ApplyPermissions; Tick must run each frame, and
 * server-wide changes are pushed only when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TortaTra.UI
{
    /// <summary>The mod's own settings window: a category sidebar, a searchable list of rows and a footer.</summary>
    /// <remarks>
    ///   Every sizing container is a <see cref="RectTransform"/> positioned directly in panel units;
    ///   <see cref="ScreenFit"/> scales the whole window to the screen and <see cref="ScrollSpeed"/>
    ///   keeps the wheel in step with it.
    /// </remarks>
    internal static class TortaTraPanel
    {
        // Widths do not change with the number of tabs. Only <see cref="PanelHeight"/> does.
        private const float PanelWidth = 1240f;
        /// <summary>
        /// Height of the window with up to BaseTabs sidebar entries; CreatePanel adds one
        /// CategoryStep for each further visible tab, so 16 visible tabs give 960 + 2 × 54 = 1068.
        /// </summary>
        private const float BaseHeight = 960f;
        // The tab count the base height was measured against.
        private const int BaseTabs = 14;
        /// <summary>
        /// Left inset of the sidebar, also used as the right-hand margin of the window and around
        /// the footer parts.
        /// </summary>
        private const float SidebarLeft = 18f;
        /// <summary>
        /// Looked up among the mod's packed files; when it is absent the window shows a text title
        /// in its place.
        /// </summary>
        private const string LogoFile = "TortaTra_logo.png";
        private const float LogoTop = 14f;
        private const float LogoHeight = 66f;
        private const float SidebarWidth = 220f;
        /// <summary>
        /// The largest vertical distance between sidebar buttons; CreateSidebar may use less, and
        /// CreatePanel grows the window by this amount for each tab past BaseTabs.
        /// </summary>
        private const float CategoryStep = 54f;
        /// <summary>
        /// Button height the sidebar span is measured with: the span gets CategoryStep minus this
        /// added so the last button can end flush with SidebarBottom.
        /// </summary>
        private const float CategoryHeight = 50f;
        /// <summary>
        /// Left edge of everything right of the sidebar: 18 margin plus 220 sidebar plus a 14 gap.
        /// </summary>
        private const float ContentLeft = 252f;
        /// <summary>
        /// Top of the first sidebar button, and of the search box and view buttons, which share
        /// this line.
        /// </summary>
        private const float ContentTop = 118f;
        private const float SearchHeight = 32f;
        private const float SearchGap = 8f;
        private const float SearchWidth = 300f;
        private const float SearchRight = 52f;
        /// <summary>
        /// Room kept under the list for the footer; the saved note, status line and close button
        /// are placed from PanelHeight minus this.
        /// </summary>
        private const float ContentBottom = 86f;
        /// <summary>
        /// Base height of a row with a one-line description; ShowText grows it when the text needs
        /// more.
        /// </summary>
        private const float RowHeight = 58f;
        /// <summary>
        /// Base height of number and position rows, which stack the label, description, field and
        /// slider.
        /// </summary>
        private const float NumericHeight = 110f;
        private const int NameSize = 20;
        private const int TextSize = 15;
        private const int TitleSize = 21;
        private const int HintSize = 16;
        private const float ControlWidth = 170f;
        private const float ControlMargin = 16f;
        /// <summary>
        /// Width of a hotkey row's default button, which sits left of the key button.
        /// </summary>
        private const float ResetWidth = 84f;
        /// <summary>
        /// Top of the scroll view, 40 below ContentTop, leaving room for the 32-high search box and
        /// view buttons above it.
        /// </summary>
        private const float ListTop = 158f;

        /// <summary>
        /// Root of the window; null until Build succeeds and again after Destroy, and most methods
        /// return early while it is.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// Content transform of the scroll view that rows are parented to; its VerticalLayoutGroup
        /// stacks them in the order they are created.
        /// </summary>
        private static Transform _content;
        private static ScrollRect _scroll;
        private static TMP_Text _statusText;
        private static TMP_Text _adminText;
        private static TMP_Text _titleText;
        /// <summary>
        /// Cached logo sprite, paired with the flag below that stops OwnPicture from looking again
        /// once the logo is known to be missing.
        /// </summary>
        private static Sprite _logo;
        private static bool _logoMissing;
        private static TMP_Text _hintText;
        /// <summary>
        /// The CaltabexUi.On value the window was built with; Tick rebuilds the window when the
        /// live value differs.
        /// </summary>
        private static bool _builtCaltabexUi;
        /// <summary>
        /// Mirror of the last GUIManager.BlockInput call, so SetInputBlocked calls it only on a
        /// change.
        /// </summary>
        private static bool _inputBlocked;
        /// <summary>
        /// Set when an admin-only setting changes in the window; CommitSharedChanges clears it and
        /// pushes once when the window closes.
        /// </summary>
        private static bool _sharedChanged;
        /// <summary>
        /// Position of the next row in its block, used for the stripe colour; BeginBlock and
        /// ClearContent reset it so each block starts on the same stripe.
        /// </summary>
        private static int _rowIndex;
        /// <summary>
        /// The hotkey row waiting for a key press, or null; at most one row captures at a time.
        /// </summary>
        private static HotkeyRow _capturing;
        private static TMP_InputField _search;
        /// <summary>
        /// True while the stage holds every category's rows for search; ClearContent resets it, so
        /// the next query builds them again.
        /// </summary>
        private static bool _searchBuilt;
        /// <summary>
        /// Focus of the search box as seen at the last SearchEscape call.
        /// </summary>
        private static bool _searchWasFocused;
        /// <summary>
        /// The category BuildCategory is filling, read by Detail while its rows are created.
        /// </summary>
        private static Category _building;
        private static Button _simpleButton;
        private static Button _allButton;

        /// <summary>
        /// Own tabs in sidebar order. Keys must stay the last value: sibling tabs are numbered as
        /// the values after it, so the first sibling is (Category)13.
        /// </summary>
        private enum Category
        {
            General,
            Inventory,
            Backpack,
            Crafting,
            Sources,
            Storage,
            Stations,
            Portals,
            World,
            Map,
            Hud,
            Display,
            Keys
        }

        /// <summary>
        /// Lower limit of the sidebar span, 30 below the top of the footer area; at the base height
        /// 960 - 86 + 30 = 904, with the forum button just under it.
        /// </summary>
        private static float SidebarBottom => PanelHeight - ContentBottom + 30f;

        /// <summary>A sibling mod's tab, registered before the categories are built.</summary>
        internal static ModTab AddModTab(string guid, string prefix, string name, int order)
        {
            ModTab mod = new ModTab(guid, prefix, name, order);
            // Insertion keeps the list sorted by Order, and a tab with an Order already present
            // goes after the existing ones: orders 1, 3 plus a new 3 end as 1, 3, new 3.
            int at = 0;
            while (at < ModTabs.Count && ModTabs[at].Order <= order) at++;
            ModTabs.Insert(at, mod);
            return mod;
        }

        private static ModTab TabOf(Category category)
        {
            // Sibling tabs are the values past Keys: with Keys at 12, category 13 gives index 0
            // and 14 gives 1; every own category, and any value past the registered tabs, gives
            // null.
            int index = (int)category - (int)Category.Keys - 1;
            return index < 0 || index >= ModTabs.Count ? null : ModTabs[index];
        }

        private static List<Category> AllCategories()
        {
            // Every category in the enum, in order; the sibling tabs occupy one slot each after Keys.
            List<Category> all = new List<Category>((Category[])Enum.GetValues(typeof(Category)));
            // These unnamed values are handled by the default branches of KeyFor and
            // BuildCategory.
            for (int i = 0; i < ModTabs.Count; i++) all.Add(Category.Keys + 1 + i);
            return all;
        }

        private static bool Shown(Category category)
        {
            ModTab mod = TabOf(category);
            // Own tabs are always shown; a sibling tab only when its mod reports Installed.
            return category <= Category.Keys || (mod != null && mod.Installed);
        }

        /// <summary>True while the box is asking which key to bind - the game's key echo stays shut.</summary>
        public static bool KeyTaken => _capturing != null || Time.frameCount == _capturedFrame
            || SearchTyping;

        /// <summary>Whether the window shows only the settings kept for Simple view.</summary>
        private static bool Simple => Cfg.SimpleView == null || Cfg.SimpleView.Value;

        /// <summary>Whether a category's rows are sorted into Simple view at all.</summary>
        /// <remarks>
        ///   Keys holds key bindings, not settings, and a sibling's own tab is not one of our
        ///   enum's categories, so neither is thinned.
        /// </remarks>
        private static bool Sorted(Category category)
            => category != Category.Keys && TabOf(category) == null;

        /// <summary>Whether a row is one Simple view hides, and so carries the detail tag.</summary>
        private static bool Detail(string key) => Sorted(_building) && key != null && !SimpleKeys.Contains(key);

        /// <summary>
        /// Both buttons sit on the search box's line at the left of the stage: Simple spans x 252
        /// to 382 and All 388 to 518, each 130 wide and 32 high.
        /// </summary>
        private static void CreateViewSwitch()
        {
            _simpleButton = ConfigureButton(CaltabexUi.Button(Loc.T("view.simple"), _panel.transform, 130f, 32f, 15f).gameObject);
            Place(_simpleButton.gameObject, ContentLeft, 858f, ContentTop, 150f);
            _simpleButton.onClick.AddListener(delegate { SetSimple(true); });
            _allButton = ConfigureButton(CaltabexUi.Button(Loc.T("view.all"), _panel.transform, 130f, 32f, 15f).gameObject);
            Place(_allButton.gameObject, 388f, 722f, ContentTop, 150f);
            _allButton.onClick.AddListener(delegate { SetSimple(false); });
            FitButtonText(_simpleButton);
            FitButtonText(_allButton);
            HighlightView();
        }

        private static void HighlightView()
        {
            bool simple = Simple;
            foreach (Button button in new[] { _simpleButton, _allButton })
            {
                if (button == null) continue;
                // Reads as (button == _simpleButton) == simple, so the Simple button is lit in
                // Simple view and the All button otherwise.
                bool on = button == _simpleButton == simple;
                CaltabexUi.Lit(button, on);
                TMP_Text label = button.GetComponentInChildren<TMP_Text>();
                // Lit labels take the text colour under the CaltabexUi look and the accent colour
                // without it; unlit labels take the idle colour.
                if (label != null) label.color = on ? (CaltabexUi.On ? CaltabexUi.Text : CaltabexUi.Accent) : CaltabexUi.Idle;
            }
        }

        private static void SetSimple(bool simple)
        {
            // Without a config entry nothing can be stored, and the view stays Simple because
            // Simple treats a null entry as on.
            if (Cfg.SimpleView == null) return;
            // Writing only on a difference leaves the entry untouched when the active button is
            // pressed again.
            if (Cfg.SimpleView.Value != simple) Cfg.SimpleView.Value = simple;
            HighlightView();
            // Searching hides nothing by view - turning this on must not jump the player out
            // of a search they did not end.
            if (_query.Length == 0) ShowCategory(_category, keepSearch: true);
        }

        /// <summary>Thins an opened category to what the toggle keeps, and keeps it explaining itself.</summary>
        /// <remarks>
        ///   Deactivated rather than removed. One <see cref="AddMoreRow"/> at the end counts what
        ///   was hidden and switches to the full view.
        /// </remarks>
        private static void ApplySimple(Category category)
        {
            // Nothing is hidden in All view, for Keys and sibling tabs, or before the stage
            // exists; search results are built without this pass.
            if (!Simple || !Sorted(category) || _content == null) return;

            // Which blocks keep at least one row, so their titles can follow their rows.
            HashSet<int> keeping = new HashSet<int>();
            int hidden = 0;
            // First pass: each keyed row outside SimpleKeys is deactivated and counted, and each
            // kept row marks its block; hints and the version line have no key and stay as they
            // are.
            for (int i = 0; i < _content.childCount; i++)
            {
                GameObject go = _content.GetChild(i).gameObject;
                if (go.name == "BlockTitle" || !RowKeys.TryGetValue(go, out string key)) continue;
                if (SimpleKeys.Contains(key)) { if (RowBlock.TryGetValue(go, out int b)) keeping.Add(b); continue; }
                go.SetActive(false);
                hidden++;
            }

            // A title goes away with its own rows, or it would be left standing over nothing.
            // Stripes are laid out in order across what is left.
            int shown = 0;
            // Second pass: titles of blocks with no kept row are hidden, and kept rows are
            // restriped from zero across the whole category, so with rows 2 and 3 hidden, row 4
            // takes the stripe row 2 had.
            for (int i = 0; i < _content.childCount; i++)
            {
                GameObject go = _content.GetChild(i).gameObject;
                if (go.name == "BlockTitle") { go.SetActive(RowBlock.TryGetValue(go, out int b) && keeping.Contains(b)); continue; }
                if (!go.activeSelf || !RowKeys.ContainsKey(go)) continue;
                Image image = go.GetComponent<Image>();
                if (image != null) image.color = Stripe(shown);
                shown++;
            }
            // The More row appears only when something was hidden, so a category wholly in the
            // simple set gets no extra button.
            if (hidden > 0) AddMoreRow(hidden);
        }

        private static void AddMoreRow(int hidden)
        {
            // A fixed 52-high row whose button fills its width less 14 px each side; its caption
            // gets the hidden count through string.Format, and pressing it switches to All view.
            GameObject row = new GameObject("More", typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(_content, false);
            LayoutElement element = row.GetComponent<LayoutElement>();
            element.preferredHeight = 52f;
            element.minHeight = 52f;
            element.flexibleWidth = 1f;

            Button button = ConfigureButton(CaltabexUi.Button(
                string.Format(Loc.T("view.more"), hidden), row.transform, 300f, 40f, 15f).gameObject);
            RectTransform rect = (RectTransform)button.transform;
            rect.anchorMin = new Vector2(0f, 0.5f); rect.anchorMax = new Vector2(1f, 0.5f);
            rect.offsetMin = new Vector2(14f, -20f); rect.offsetMax = new Vector2(-14f, 20f);
            button.onClick.AddListener(delegate { SetSimple(false); });
            FitButtonText(button);
        }

        /// <summary>True while the caret is in the search box - the game's own keys stay away.</summary>
        private static bool SearchTyping => (_search != null && _search.isFocused)
                                            || _searchWasFocused || Time.frameCount == _leftSearchFrame;

        /// <summary>Whether the window is on screen right now.</summary>
        public static bool IsVisible => _panel != null && _panel.activeSelf;

        /// <summary>Builds the window and parents it to the GUI's front layer. Does nothing headless.</summary>
        public static void Build()
        {
            // A second call does nothing while the window exists, and nothing is built without
            // Jotunn's GUIManager or when it reports a headless run.
            if (_panel != null || GUIManager.Instance == null || GUIManager.IsHeadless()) return;
            // A failed build is torn down by Destroy, so no half-built window is kept; _panel is
            // null again and the next Toggle tries anew.
            try
            {
                // The language is refreshed first because every caption is read from Loc while
                // building.
                Loc.Refresh();
                CreatePanel();
            }
            catch (Exception exception)
            {
                Log.Error($"Could not build the TortaTra window: {exception}");
                Destroy();
            }
        }

        /// <summary>Removes the window and forgets everything it held.</summary>
        public static void Destroy()
        {
            // Ends capture and gives input back to the game before the maps are emptied. _category
            // is left as it is, which Rebuild relies on to reopen the same tab.
            _capturing = null;
            SetInputBlocked(false);
            Rows.Clear();
            RowTexts.Clear();
            RowBlock.Clear();
            RowKeys.Clear();
            BlockNames.Clear();
            Frames.Clear();
            FullSizes.Clear();
            _lastRow = null;
            _search = null; _allButton = null;
            _simpleButton = null;
            _query = string.Empty; _searchBuilt = false;
            CategoryButtons.Clear();
            ButtonCategories.Clear();
            _content = null;
            _scroll = null;
            _statusText = null;
            _forumButton = null;
            _forumArmedUntil = 0f;
            _adminText = null;
            _titleText = null;
            _hintText = null;
            if (_panel != null)
            {
                // Destroying the root takes every row, button and label with it; the maps above
                // only held references into it.
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
            }
        }

        /// <summary>Opens or closes the window.</summary>
        public static void Toggle()
        {
            // The window is built on first use; if building failed it stays closed.
            if (_panel == null) Build();
            if (_panel == null) return;
            SetVisible(!_panel.activeSelf);
        }

        /// <summary>Shows or hides the window.</summary>
        public static void SetVisible(bool visible)
        {
            // Asking for the current state does nothing, so repeated calls neither rebuild rows
            // nor push settings twice.
            if (_panel == null || _panel.activeSelf == visible) return;

            if (visible)
            {
                // Opening rebuilds the current category from scratch, so rows show present values
                // in the present language, then fits the window to the screen of the moment.
                Loc.Refresh();
                ShowCategory(_category);
                UpdateStatus();
                ScrollSpeed.Apply(_scroll);
                ScreenFit.Apply(_panel, PanelWidth, PanelHeight);
            }
            else
            {
                // Closing ends any capture first so that row shows its key again, then sends
                // server-wide changes once.
                StopCapture();
                CommitSharedChanges();
            }
            // A forum press that was still asking is dropped with the window.
            if (!visible && _forumArmedUntil > 0f) ForumCaption(false);
            // Input is blocked only while the window shows.
            _panel.SetActive(visible);
            SetInputBlocked(visible);
        }

        /// <summary>Stops keypresses reaching the game while the window is open.</summary>
        private static void SetInputBlocked(bool blocked)
        {
            if (_inputBlocked == blocked) return;
            _inputBlocked = blocked;
            GUIManager.BlockInput(blocked);
        }

        /// <summary>Refreshes the values shown by the rows currently on screen.</summary>
        public static void RefreshValues()
        {
            // Rows reread their entries in place and permissions are worked out again; no rows are
            // created or destroyed, so a search in progress keeps its results.
            if (_panel == null) return;
            foreach (Row row in Rows) row.Pull();
            ApplyPermissions();
        }

        private static void Rebuild()
        {
            // Recreates the window from nothing, as AddLanguage and Tick ask for, keeping the open
            // tab and whether it was on screen.
            bool visible = IsVisible;
            Category last = _category;
            Destroy();
            Build();
            _category = last;
            // The opening steps of SetVisible are repeated here; scroll speed was already applied
            // when CreateContent ran.
            if (_panel != null && visible)
            {
                Loc.Refresh();
                ShowCategory(last);
                UpdateStatus();
                ScreenFit.Apply(_panel, PanelWidth, PanelHeight);
                _panel.SetActive(true);
                // Destroy already called BlockInput(false); clearing the flag makes sure the next
                // call reaches GUIManager and blocks input again.
                _inputBlocked = false;
                SetInputBlocked(true);
            }
        }

        /// <summary>Builds the whole window: logo, vertical category sidebar, content stage, search and footer.</summary>
        private static void CreatePanel()
        {
            // Visible tabs are counted before anything is placed, because PanelHeight feeds every
            // later position: 13 own tabs plus 3 installed siblings give 960 + 2 × 54 = 1068.
            int visible = 0;
            foreach (Category category in AllCategories()) if (Shown(category)) visible++;
            PanelHeight = BaseHeight + Math.Max(0, visible - BaseTabs) * CategoryStep;
            // Recording the look used here lets Tick spot a later change and rebuild.
            _builtCaltabexUi = CaltabexUi.On;
            _panel = CaltabexUi.Window(GUIManager.CustomGUIFront.transform, PanelWidth, PanelHeight, true);
            // Created hidden; SetVisible shows it.
            _panel.SetActive(false);
            bool logo = CreateLogo();
            if (!logo)
            {
                _titleText = Label(Loc.T("title"), _panel.transform, 24, true, CaltabexUi.Accent);
                Place(_titleText.gameObject, SidebarLeft, SidebarLeft, ControlMargin, 42f);
                CaltabexUi.TitleLook(_titleText);
                _titleText.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            }
            // The admin note goes just under whichever heading is shown: y 86 under the logo,
            // which ends at 80, or y 46 under the text title, which ends at 42.
            float footer = logo ? ContentBottom : 46f;
            _adminText = Label(string.Empty, _panel.transform, BaseTabs, false, Color.white, body: true);
            Place(_adminText.gameObject, SidebarLeft, SidebarLeft, footer, footer + 22f);
            _adminText.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            // ShowCategory comes last because it needs the stage and search box created by the
            // calls before it.
            CreateSidebar();
            CreateContent();
            CreateSearch();
            CreateViewSwitch();
            CreateFooter();
            ShowCategory(_category);
        }

        private static bool CreateLogo()
        {
            Sprite sprite = LogoSprite();
            // A missing sprite, or one with no height, falls back to the text title; the height
            // check also keeps the width division below from dividing by zero.
            if (sprite == null || sprite.rect.height <= 0f) return false;

            GameObject logo = new GameObject(logoName, typeof(RectTransform));
            logo.transform.SetParent(_panel.transform, false);
            Image image = logo.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            // Width from the art, at the logo's fixed height.
            float width = LogoHeight * sprite.rect.width / sprite.rect.height;
            // Place takes insets, so the right inset is the panel width less the left inset and
            // the logo width: art of 300 × 100 gives a logo 198 wide, from x 18 to 216 and y 14 to
            // 80.
            Place(logo, SidebarLeft, PanelWidth - SidebarLeft - width, LogoTop, LogoTop + LogoHeight);
            return true;
        }

        /// <summary>The mod's logo, or null when it is not packed.</summary>
        internal static Sprite LogoSprite() => OwnPicture(LogoFile, ref _logo, ref _logoMissing, "the logo");

        /// <summary>A picture packed with the mod, loaded once; a missing one is logged once and remembered.</summary>
        private static Sprite OwnPicture(string name, ref Sprite cached, ref bool missing, string without)
        {
            // Returns at once when the picture is cached or known missing, so the packed lookup
            // and its log line happen at most once.
            if (cached != null | missing) return cached;
            if (!Packed.Has(name))
            {
                missing = true;
                Log.Debug(name + " is not in the mod; the window goes without " + without + ".");
                return null;
            }
            // A packed file that yields no sprite is remembered as missing too.
            cached = Packed.Sprite(name);
            missing = cached == null;
            return cached;
        }

        private static void CreateSidebar()
        {
            // Our own categories first, then each installed sibling's tab.
            CategoryButtons.Clear();
            ButtonCategories.Clear();
            List<Category> all = AllCategories();
            int count = 0;
            foreach (Category c in all) if (Shown(c)) count++;
            // The step shrinks to what the span allows when a mod's own tabs arrive.
            float step = Mathf.Min(CategoryStep, (SidebarBottom - ContentTop + CategoryStep - CategoryHeight) / Mathf.Max(1, count));
            // At the base height the span gives (904 - 118 + 4) / 13 ≈ 60.8, so the step stays at
            // 54 and each button is 50 high; the step shrinks only when the count outgrows the
            // span.
            float height = step - 4f;
            float top = ContentTop;
            foreach (Category category in all)
            {
                if (!Shown(category)) continue;

                // A copy for the click handler; the two lists are filled together so
                // HighlightCategory can pair each button with its category by index.
                Category captured = category;
                GameObject go = CaltabexUi.Button(Loc.T(KeyFor(category)), _panel.transform, SidebarWidth, height, SidebarLeft).gameObject;
                Place(go, SidebarLeft, PanelWidth - SidebarLeft - SidebarWidth, top, top + height);
                Button button = ConfigureButton(go);
                button.onClick.AddListener(delegate { ShowCategory(captured); });
                FitButtonText(button);
                CategoryButtons.Add(button);
                ButtonCategories.Add(captured);
                top += step;
            }
        }

        private static void CreateContent()
        {
            // The scroll view fills the stage under the search line: 1240 - 252 - 18 = 970 wide
            // and, at the base height, 960 - 158 - 86 = 716 high.
            GameObject scrollView = CaltabexUi.ScrollView(_panel.transform, PanelWidth - ContentLeft - SidebarLeft, PanelHeight - ListTop - ContentBottom);
            Place(scrollView, ContentLeft, SidebarLeft, ListTop, PanelHeight - ContentBottom);
            // A mat behind the rows rather than a panel around them.
            CaltabexUi.Inset(_panel.transform, (RectTransform)scrollView.transform);

            ScrollRect scroll = scrollView.GetComponentInChildren<ScrollRect>(true);
            // Every row is parented to this content rect, so building cannot continue without it;
            // the exception is caught in Build.
            if (scroll == null || scroll.content == null) throw new InvalidOperationException("Jotunn's scroll view has no content rect.");
            _content = scroll.content.transform;
            _scroll = scroll;
            ScrollSpeed.Apply(scroll);

            // The group stacks rows top-down at full width with the heights their LayoutElements
            // ask for, and the fitter grows the content to their total so the scroll range matches
            // the rows.
            VerticalLayoutGroup group = Ensure<VerticalLayoutGroup>(_content.gameObject);
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.UpperLeft;
            group.spacing = 2f;
            group.padding = new RectOffset(0, 0, 4, 12);

            ContentSizeFitter fitter = Ensure<ContentSizeFitter>(_content.gameObject);
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>The box at the top of the stage; every entry in the window, matching label and description.</summary>
        private static void CreateSearch()
        {
            // Placed from x 888 to 1188 on the view buttons' line; every change of its text goes
            // to OnSearch.
            _search = CaltabexUi.Input(_panel.transform, TMP_InputField.ContentType.Standard, Loc.T("panel.search"), ControlMargin, 200f, SearchHeight);
            Place(_search.gameObject, PanelWidth - SearchRight - SearchWidth, SearchRight, ContentTop, 150f);
            _search.onValueChanged.AddListener(OnSearch);
        }

        /// <summary>Filters what is shown; an empty box goes back to the opened category.</summary>
        private static void OnSearch(string text)
        {
            // Surrounding spaces are ignored and an unchanged query does nothing, so typing a
            // trailing space does not refilter.
            string query = (text ?? string.Empty).Trim();
            if (query == _query) return;
            _query = query;

            // keepSearch stops ShowCategory from writing to the box while it may still hold spaces
            // or be in use.
            if (query.Length == 0) { ShowCategory(_category, keepSearch: true); return; }

            // Every category is built once per search and later keystrokes only refilter; any
            // ShowCategory in between clears the flag, so the next search builds again.
            if (!_searchBuilt) BuildEverything();
            FilterRows();
        }

        /// <summary>Puts every category's rows in the stage once, so search can reach them all.</summary>
        private static void BuildEverything()
        {
            // Hints and the version line are left out, a group title heads each category, and
            // Simple view is not applied, so any row can be found.
            ClearContent();
            foreach (Category category in AllCategories())
            {
                if (!Shown(category)) continue;
                AddGroupTitle(category);
                BuildCategory(category, false);
            }
            _searchBuilt = true;
            ApplyPermissions();
            HighlightCategory();
        }

        private static void FilterRows()
        {
            if (_content == null) return;
            GameObject header = null;
            bool matched = false;
            int shown = 0;
            // A match on any row of a block, or on the block's own name, shows the whole block.
            HashSet<int> matchedBlocks = new HashSet<int>();
            // Blocks are gathered first, from row texts and block names, because a row in a block
            // can only be decided once its whole block is known.
            foreach (KeyValuePair<GameObject, int> entry in RowBlock)
                if (RowTexts.TryGetValue(entry.Key, out string t)
                    && t.IndexOf(_query, StringComparison.CurrentCultureIgnoreCase) >= 0) matchedBlocks.Add(entry.Value);
            foreach (KeyValuePair<int, string> block in BlockNames)
                if (block.Value.IndexOf(_query, StringComparison.CurrentCultureIgnoreCase) >= 0) matchedBlocks.Add(block.Key);
            // One pass over the children in order: each group title stays hidden unless some row
            // before the next group title is shown; the last title is settled after the loop.
            for (int i = 0; i < _content.childCount; i++)
            {
                GameObject go = _content.GetChild(i).gameObject;
                if (go.name == "GroupTitle")
                {
                    if (header != null) header.SetActive(matched);
                    header = go;
                    matched = false;
                    continue;
                }
                // Rows and titles in a block follow the block; rows outside any block match on
                // their own label and description, case-insensitively in the current culture; a
                // child in neither map is hidden.
                bool show = RowBlock.TryGetValue(go, out int block) ? matchedBlocks.Contains(block)
                    : RowTexts.TryGetValue(go, out string text) && text.IndexOf(_query, StringComparison.CurrentCultureIgnoreCase) >= 0;
                if (go.activeSelf != show) go.SetActive(show);
                if (!show) continue;
                matched = true;
                Image image = go.GetComponent<Image>();
                if (image != null) image.color = Stripe(shown);
                shown++;
            }
            if (header != null) header.SetActive(matched);
            // The list jumps back to the top after each change of the query.
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>The background of the index-th visible row.</summary>
        private static Color Stripe(int index) => CaltabexUi.Stripe(index);

        /// <summary>
        /// A 42-high heading between categories in search results; FilterRows finds it by the name
        /// GroupTitle and hides it when nothing under it matches.
        /// </summary>
        private static void AddGroupTitle(Category category)
        {
            GameObject row = new GameObject("GroupTitle", typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(_content, false);
            LayoutElement element = row.GetComponent<LayoutElement>();
            element.preferredHeight = 42f;
            element.minHeight = 42f;
            element.flexibleWidth = 1f;

            TMP_Text title = Label(Loc.T(KeyFor(category)), row.transform, 22, true, CaltabexUi.Heading);
            title.alignment = CaltabexUi.Align(TextAnchor.LowerLeft);
            StretchIn(title.gameObject, LogoTop, LogoTop, 4f, 38f);
            FitText(title, RowWidth() - 28f);
        }

        /// <summary>Backs out of the search box before the game's own escape hears it as "close the window".</summary>
        private static void SearchEscape()
        {
            // Escape in the box drops its focus and clears the selection, so the box stops taking
            // keys.
            bool focused = _search != null && _search.isFocused;
            if (focused && Input.GetKeyDown(KeyCode.Escape))
            {
                _search.DeactivateInputField();
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                focused = false;
            }
            // The frame in which focus was lost is stored, so SearchTyping, and with it KeyTaken,
            // still holds for that frame and the same Escape does not close the window too.
            if (_searchWasFocused && !focused) _leftSearchFrame = Time.frameCount;
            _searchWasFocused = focused;
        }

        private static void CreateFooter()
        {
            // The saved note and the status line stack under the list, from the stage's left edge
            // to 198 from the right, leaving room for the close button.
            _hintText = Label(Loc.T("saved"), _panel.transform, 13, false, new Color(0.7f, 0.7f, 0.65f), body: true);
            Place(_hintText.gameObject, ContentLeft, SidebarLeft + 180f, PanelHeight - ContentBottom + 8f, PanelHeight - ContentBottom + 28f);
            _hintText.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            FitText(_hintText, PanelWidth - ContentLeft - SidebarLeft - 180f);

            _statusText = Label(string.Empty, _panel.transform, 13, false, Color.white, body: true);
            Place(_statusText.gameObject, ContentLeft, SidebarLeft + 180f, PanelHeight - ContentBottom + 30f, PanelHeight - ContentBottom + 52f);
            _statusText.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);

            // The close button sits bottom right, 160 wide, from PanelHeight - 74 to PanelHeight -
            // 32, which at the base height is y 886 to 928.
            GameObject close = CaltabexUi.Button(Loc.T("btn.close"), _panel.transform, 160f, 42f, SidebarLeft).gameObject;
            Place(close, PanelWidth - SidebarLeft - 160f, SidebarLeft,
                  PanelHeight - ContentBottom + 12f, PanelHeight - ContentBottom + CategoryStep);
            ConfigureButton(close).onClick.AddListener(delegate { SetVisible(false); });
            FitButtonText(close.GetComponent<Button>());

            // The forum button goes under the sidebar, from SidebarBottom + 4 to + 40 (908 to 944
            // at the base height), and starts unarmed.
            GameObject forum = CaltabexUi.Button(Loc.T("btn.forum"), _panel.transform, SidebarWidth, 36f, 15f).gameObject;
            Place(forum, SidebarLeft, PanelWidth - SidebarLeft - SidebarWidth, SidebarBottom + 4f, SidebarBottom + 40f);
            _forumButton = ConfigureButton(forum);
            _forumButton.onClick.AddListener(ForumClicked);
            _forumArmedUntil = 0f;
            FitButtonText(_forumButton);
        }

        /// <summary>The forum link asks first: only a second press within <see cref="ForumConfirmSeconds"/> opens it.</summary>
        private const string ForumLink = "https://forum.zenderen.example";

        /// <summary>Long enough to come back and press the same button; short enough that a walked-off press has to ask again.</summary>
        private const float ForumConfirmSeconds = 4f;

        private static Button _forumButton;
        /// <summary>
        /// Unscaled time at which a first forum press runs out; 0 when nothing is armed.
        /// </summary>
        private static float _forumArmedUntil;
        /// <summary>
        /// Left indent of rows inside a block; AddSibling uses twice this for rows under a master
        /// in the same section.
        /// </summary>
        private const float BlockIndent = 24f;
        /// <summary>
        /// The switch that rows being added now depend on, with the reason text below it; AddRow
        /// copies both into each new row.
        /// </summary>
        private static ConfigEntry<bool> _blockMaster;
        private static string _blockMasterWhy;
        /// <summary>
        /// Extra left inset for the current row's label and slider.
        /// </summary>
        private static float _indent;
        /// <summary>
        /// Set only while BeginBlock adds a block's master row, making its label bold and giving it
        /// the accent bar.
        /// </summary>
        private static bool _headerNext;
        /// <summary>
        /// Numbers blocks within one build of the stage; the current number is in _block, which is
        /// -1 outside a block.
        /// </summary>
        private static int _blockCount;
        /// <summary>
        /// The row object CreateRow made last; AddRow looks up its frame through it.
        /// </summary>
        private static GameObject _lastRow;
        /// <summary>
        /// Main-key candidates, worked out once by KeyboardKeys.
        /// </summary>
        private static KeyCode[] _keyboardKeys;

        /// <summary>
        /// Handle to Jotunn's sync call, looked up on the first push and kept.
        /// </summary>
        private static MethodInfo _pushToServer;

        private static void ForumClicked()
        {
            // A second press while armed opens the link and disarms; any other press arms it for
            // ForumConfirmSeconds of unscaled time, which the game's time scale does not affect.
            if (_forumArmedUntil > 0f && Time.unscaledTime < _forumArmedUntil)
            {
                ForumCaption(false);
                MainMenuEntry.Browse(ForumLink);
                return;
            }
            _forumArmedUntil = Time.unscaledTime + ForumConfirmSeconds;
            ForumCaption(true);
        }

        private static void ForumCaption(bool asking)
        {
            // Returning to the plain caption also disarms, so Tick, SetVisible and a completed
            // press all end the wait the same way.
            if (!asking) _forumArmedUntil = 0f;
            if (_forumButton == null) return;
            TMP_Text label = _forumButton.GetComponentInChildren<TMP_Text>();
            if (label == null) return;
            label.text = Loc.T(asking ? "forum.confirm" : "btn.forum");
            FitButtonText(_forumButton);
        }

        /// <summary>
        /// Both the keyboard's Escape and the pad's B button count as backing out.
        /// </summary>
        private static bool EscapePressed() => ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB");

        /// <summary>Closes the window on Escape where there is no game menu to do it.</summary>
        public static void CloseOnEscapeWithoutMenu()
        {
            // Covers the case with no game Menu to carry the Harmony prefix below; the window
            // closes only when no capture or search has taken the key.
            if (IsVisible && Menu.instance == null && !KeyTaken && EscapePressed()) SetVisible(false);
        }

        private static string KeyFor(Category category)
        {
            switch (category)
            {
                case Category.General: return "cat.general";
                case Category.Inventory: return "cat.inventory";
                case Category.Backpack: return "cat.backpack";
                case Category.Crafting: return "cat.crafting";
                case Category.Sources: return "cat.sources";
                case Category.Storage: return "cat.storage";
                case Category.Stations: return "cat.stations";
                case Category.Portals: return "cat.portals";
                case Category.World: return "cat.world";
                case Category.Map: return "cat.map";
                case Category.Hud: return "cat.hud";
                case Category.Display: return "cat.display";
                case Category.Keys: return "cat.keys";
                // A sibling tab uses its own TitleKey; an unknown value falls back to the Keys
                // caption.
                default: return TabOf(category)?.TitleKey ?? "cat.keys";
            }
        }

        private static void ShowCategory(Category category) => ShowCategory(category, false);

        private static void ShowCategory(Category category, bool keepSearch)
        {
            // A tab that is no longer shown, such as an uninstalled sibling's, falls back to
            // General; the choice is stored even before the stage exists so Build opens on it.
            if (!Shown(category)) category = Category.General;
            _category = category;
            if (_content == null) return;

            // Picking a tab ends a search: the box is emptied without firing OnSearch, so the
            // query is cleared by hand.
            if (!keepSearch && _search != null && _search.text.Length > 0)
            {
                _search.SetTextWithoutNotify(string.Empty);
                _query = string.Empty;
            }
            // Order: rebuild the rows, thin them for Simple view, enable or explain each one, then
            // light the tab's button.
            ClearContent();
            BuildCategory(category, true);
            ApplySimple(category);
            ApplyPermissions();
            HighlightCategory();
        }

        private static void ClearContent()
        {
            // Object.Destroy takes effect at the end of the frame, so old children stay under the
            // content until then; emptying the maps is what makes later passes this frame pass
            // them by.
            for (int i = _content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
            // Rows being destroyed cannot capture, so capture is dropped without restoring any
            // label.
            _capturing = null;
            Rows.Clear();
            RowTexts.Clear();
            RowBlock.Clear();
            RowKeys.Clear();
            BlockNames.Clear();
            Frames.Clear();
            FullSizes.Clear();
            _lastRow = null;
            _blockCount = 0;
            _rowIndex = 0;
            // The next build starts outside any block.
            EndBlock();
            _searchBuilt = false;
        }

        private static void BuildCategory(Category category, bool withHint)
        {
            // Hints and the version line appear only when withHint is set; BuildEverything passes
            // false, and _withHint goes back to true at the end.
            _withHint = withHint;
            _building = category;
            // Every BeginBlock ends the block before it, so blocks never nest: rows after a new
            // BeginBlock belong to the new block, and rows after EndBlock stand alone.
            EndBlock();
            switch (category)
            {
                case Category.General:
                    AddHint("general.hint");
                    AddToggle(Cfg.ModEnabled, "ModEnabled");
                    AddNumber(Cfg.ScanInterval, null, "ScanInterval");
                    BeginBlock(Cfg.CaltabexSkills, "CaltabexSkills");
                    AddToggle(Cfg.CombatTempo, "CombatTempo");
                    EndBlock();
                    AddToggle(Cfg.ArmorSetBonus, "ArmorSetBonus");
                    AddToggle(Cfg.DeathRespawn, "DeathRespawn");
                    AddLanguage();
                    // The two extra keys replace the On and Off captions on this toggle.
                    AddToggle(Cfg.CaltabexUi, "CaltabexUi", null, "btn.betrui", "btn.valheim");
                    AddToggle(Cfg.LoadingScreen, "LoadingScreen");
                    AddToggle(Cfg.ShowStatusMessages, "ShowStatusMessages");
                    AddToggle(Cfg.VerboseLog, "VerboseLog");
                    AddVersion();
                    break;
                case Category.Inventory:
                    AddHint("inventory.hint");
                    BeginBlock("block.items");
                    AddNumber(null, Cfg.StackFactor, "StackFactor");
                    AddNumber(null, Cfg.ItemWeight, "ItemWeight");
                    EndBlock();
                    BeginBlock(Cfg.ExtraInventory, "ExtraInventory");
                    AddNumber(null, Cfg.ExtraPageCount, "ExtraPageCount");
                    AddToggle(Cfg.MainInventoryFirst, "MainInventoryFirst");
                    EndBlock();
                    BeginBlock(Cfg.EquipmentPage, "EquipmentPage");
                    AddToggle(Cfg.EquipmentCharacter, "EquipmentCharacter");
                    BeginBlock("block.pages");
                    AddNumber(null, Cfg.ExtraInventoryWeight, "ExtraInventoryWeight");
                    AddToggle(Cfg.FoldButton, "FoldButton");
                    // Runs before the PagesMoved toggle and the two position rows are created and
                    // pull their values.
                    ExtraInventory.SeedPagesPosition();
                    AddToggle(Cfg.PagesMoved, "PagesMoved", null, "btn.own", "btn.auto");
                    AddPosition(ExtraInventory.PagesPosition, true, "PagesX");
                    AddPosition(ExtraInventory.PagesPosition, false, "PagesY");
                    EndBlock();
                    AddToggle(Cfg.TrashBin, "TrashBin");
                    AddToggle(Cfg.TooltipCompare, "TooltipCompare");
                    AddToggle(Cfg.AutoEquipArmor, "AutoEquipArmor");
                    break;
                case Category.Backpack:
                    AddHint("backpack.hint");
                    BeginBlock(Cfg.Backpack, "Backpack");
                    AddNumber(null, Cfg.BackpackContentWeight, "BackpackContentWeight");
                    AddToggle(Cfg.BackpackPickupFirst, "BackpackPickupFirst");
                    AddToggle(Cfg.BackpackForCrafting, "BackpackForCrafting");
                    AddToggle(Cfg.BackpackInBackpack, "BackpackInBackpack");
                    // One titled block per backpack tier, each gated by the Backpack switch; the
                    // first tier's cost row has its own label key.
                    for (int i = 0; i < Cfg.BackpackCosts.Length; i++)
                    {
                        BeginBlock("block.backpack" + (i + 1).ToString(), Cfg.Backpack, Needs(Loc.T("Backpack")));
                        AddNumber(null, Cfg.BackpackColumns[i], "BackpackColumns");
                        AddNumber(null, Cfg.BackpackRows[i], "BackpackRows");
                        AddText(Cfg.BackpackCosts[i], i == 0 ? "BackpackCostMake" : "BackpackCost");
                    }
                    EndBlock();
                    AddToggle(Cfg.BackpackOnBack, "BackpackOnBack");
                    break;
                case Category.Crafting:
                    AddHint("crafting.hint");
                    BeginBlock("block.nearby");
                    AddToggle(Cfg.CraftFromContainers, "CraftFromContainers");
                    AddToggle(Cfg.BuildFromContainers, "BuildFromContainers");
                    AddNumber(Cfg.CraftRange, null, "CraftRange");
                    BeginBlock("block.repair");
                    AddToggle(Cfg.AutoRepairEnabled, "AutoRepairEnabled");
                    AddToggle(Cfg.RepairAnywhere, "RepairAnywhere");
                    BeginBlock(Cfg.Salvage, "Salvage");
                    AddNumber(null, Cfg.SalvageReturn, "SalvageReturn");
                    EndBlock();
                    AddToggle(Cfg.MultiCraftEnabled, "MultiCraftEnabled");
                    AddToggle(Cfg.CraftingSearch, "CraftingSearch");
                    break;
                case Category.Sources:
                    AddHint("sources.hint");
                    BeginBlock(Cfg.UseContainers, "UseContainers");
                    AddToggle(Cfg.UseForeignPrivateContainers, "UseForeignPrivateContainers");
                    EndBlock();
                    AddToggle(Cfg.UseDrawers, "UseDrawers");
                    AddToggle(Cfg.UseGroundItems, "UseGroundItems");
                    BeginBlock("block.keep");
                    AddNumber(null, Cfg.KeepInContainer, "KeepInContainer");
                    AddText(Cfg.ReservedItems, "ReservedItems");
                    break;
                case Category.Storage:
                    AddHint("storage.hint");
                    BeginBlock(Cfg.CollectEnabled, "CollectEnabled");
                    AddNumber(Cfg.CollectRange, null, "CollectRange");
                    BeginBlock("block.drawers");
                    AddToggle(Cfg.DrawersFirst, "DrawersFirst", null, "btn.drawers", "btn.chests");
                    AddToggle(Cfg.DrawerAutoAssign, "DrawerAutoAssign");
                    BeginBlock("section.quickstack");
                    AddToggle(Cfg.QuickStackEnabled, "QuickStackEnabled");
                    AddToggle(Cfg.RestockEnabled, "RestockEnabled");
                    AddNumber(Cfg.QuickStackRange, null, "QuickStackRange");
                    AddToggle(Cfg.ChestCategories, "ChestCategories");
                    AddToggle(Cfg.ChestSortButton, "ChestSortButton");
                    BeginBlock("section.build");
                    AddToggle(Cfg.BuildDrawers, "BuildDrawers");
                    AddNumber(null, Cfg.DrawerCapacity, "DrawerCapacity");
                    AddToggle(Cfg.BuildFeedingTrough, "BuildFeedingTrough");
                    AddToggle(Cfg.BuildBeeBoxes, "BuildBeeBoxes");
                    break;
                case Category.Stations:
                    AddHint("stations.hint");
                    AddToggle(Cfg.ManualRefill, "ManualRefill");
                    AddNumber(Cfg.StationSupplyRange, null, "StationSupplyRange");
                    AddText(Cfg.BlockedStationItems, "BlockedStationItems");
                    BeginBlock(Cfg.RefillEnabled, "RefillEnabled");
                    AddToggle(Cfg.RefillFuel, "RefillFuel");
                    AddToggle(Cfg.RefillMaterial, "RefillMaterial");
                    AddToggle(Cfg.StationChoice, "StationChoice");
                    // The station list is a second block gated by RefillEnabled, so every station
                    // toggle shows the same reason while refill is off.
                    BeginBlock("section.stations", Cfg.RefillEnabled, Needs(Loc.T("RefillEnabled")));
                    AddToggle(Cfg.StationSmelter, "StationSmelter");
                    AddToggle(Cfg.StationKiln, "StationKiln");
                    AddToggle(Cfg.StationBlastFurnace, "StationBlastFurnace");
                    AddToggle(Cfg.StationCookingStation, "StationCookingStation");
                    AddToggle(Cfg.StationFrostFoundry, "StationFrostFoundry");
                    AddToggle(Cfg.StationFermenter, "StationFermenter");
                    AddToggle(Cfg.StationWindmill, "StationWindmill");
                    AddToggle(Cfg.StationSpinningWheel, "StationSpinningWheel");
                    AddToggle(Cfg.StationEitrRefinery, "StationEitrRefinery");
                    AddToggle(Cfg.StationCampfire, "StationCampfire");
                    AddToggle(Cfg.StationHearth, "StationHearth");
                    AddToggle(Cfg.StationStandingTorch, "StationStandingTorch");
                    AddToggle(Cfg.StationWallTorch, "StationWallTorch");
                    AddToggle(Cfg.StationBrazier, "StationBrazier");
                    AddToggle(Cfg.StationBonfire, "StationBonfire");
                    AddToggle(Cfg.StationOtherFireplace, "StationOtherFireplace");
                    EndBlock();
                    AddToggle(Cfg.LazyCooking, "LazyCooking");
                    AddToggle(Cfg.LazyHarvest, "LazyHarvest");
                    BeginBlock(Cfg.TimersEnabled, "TimersEnabled");
                    AddToggle(Cfg.TimerFermenters, "TimerFermenters");
                    AddToggle(Cfg.TimerCooking, "TimerCooking");
                    AddToggle(Cfg.TimerProcessing, "TimerProcessing");
                    AddToggle(Cfg.TimerBeehives, "TimerBeehives");
                    AddToggle(Cfg.TimerBurnTime, "TimerBurnTime");
                    AddToggle(Cfg.TimerQueueTime, "TimerQueueTime");
                    break;
                case Category.Portals:
                    AddHint("portals.hint");
                    BeginBlock(Cfg.PortalPicker, "PortalPicker");
                    AddToggle(Cfg.TravelRune, "TravelRune");
                    AddText(Cfg.TravelRuneCost, "TravelRuneCost");
                    EndBlock();
                    BeginBlock("block.portalmap");
                    AddToggle(Cfg.PortalsOnMap, "PortalsOnMap");
                    AddToggle(Cfg.PortalsOnMinimap, "PortalsOnMinimap");
                    AddToggle(Cfg.PortalNames, "PortalNames");
                    EndBlock();
                    AddToggle(Cfg.PortalsAllowAllItems, "PortalsAllowAllItems");
                    AddToggle(Cfg.TamesThroughPortals, "TamesThroughPortals");
                    AddToggle(Cfg.ProtectPortals, "ProtectPortals");
                    break;
                case Category.World:
                    AddHint("world.hint");
                    BeginBlock(Cfg.FloatingItems, "FloatingItems");
                    AddText(Cfg.FloatingExceptions, "FloatingExceptions");
                    EndBlock();
                    AddToggle(Cfg.InstantLoot, "InstantLoot");
                    BeginBlock("block.regrow");
                    AddToggle(Cfg.RegrowChests, "RegrowChests");
                    AddToggle(Cfg.RegrowCamps, "RegrowCamps");
                    AddNumber(null, Cfg.RegrowDays, "RegrowDays");
                    EndBlock();
                    break;
                case Category.Map:
                    AddHint("map.hint");
                    BeginBlock(Cfg.MarkersEnabled, "MarkersEnabled");
                    AddToggle(Cfg.MarkerSound, "MarkerSound");
                    AddToggle(Cfg.MarkerShare, "MarkerShare");
                    BeginBlock("block.minimap");
                    AddToggle(Cfg.MinimapLogo, "MinimapLogo");
                    AddToggle(Cfg.MinimapClock, "MinimapClock");
                    BeginBlock(Cfg.Compass, "Compass");
                    AddNumber(null, Cfg.CompassSize, "CompassSize");
                    AddToggle(Cfg.CompassMarkers, "CompassMarkers");
                    AddToggle(Cfg.CompassGrave, "CompassGrave");
                    AddToggle(Cfg.CompassBosses, "CompassBosses");
                    Compass.SeedPosition();
                    AddToggle(Cfg.CompassMoved, "CompassMoved", null, "btn.own", "btn.auto");
                    AddPosition(Compass.Position, true, "CompassX");
                    AddPosition(Compass.Position, false, "CompassY");
                    break;
                case Category.Hud:
                    AddHint("hud.hint");
                    // Both of these HUD blocks are gated by the CaltabexUi switch with a reason of
                    // their own.
                    BeginBlock("CornerHud", Cfg.CaltabexUi, WithCaltabexUi());
                    AddNumber(null, Cfg.CornerHudSize, "CornerHudSize");
                    CornerHud.SeedPosition();
                    AddToggle(Cfg.CornerHudMoved, "CornerHudMoved", null, "btn.own", "btn.auto");
                    AddPosition(CornerHud.Position, true, "CornerHudX");
                    AddPosition(CornerHud.Position, false, "CornerHudY");
                    BeginBlock("block.widgets", Cfg.CaltabexUi, WithCaltabexUi());
                    AddToggle(Cfg.WidgetArmour, "WidgetArmour");
                    AddToggle(Cfg.WidgetWeight, "WidgetWeight");
                    BeginBlock("block.slots");
                    ExtraInventory.SeedHudPosition();
                    AddToggle(Cfg.HudSlotsMoved, "HudSlotsMoved", null, "btn.own", "btn.auto");
                    AddPosition(ExtraInventory.HudPosition, true, "HudSlotsX");
                    AddPosition(ExtraInventory.HudPosition, false, "HudSlotsY");
                    BeginBlock(Cfg.StatusEffectList, "StatusEffectList");
                    AddNumber(null, Cfg.StatusEffectSize, "StatusEffectSize");
                    AddToggle(Cfg.StatusEffectBars, "StatusEffectBars");
                    BeginBlock(Cfg.SkillProgress, "SkillProgress");
                    BeginBlock("block.enemyhud");
                    AddToggle(Cfg.EnemyHealthNumber, "EnemyHealthNumber");
                    AddToggle(Cfg.EnemyStars, "EnemyStars");
                    AddNumber(null, Cfg.EnemyBarSize, "EnemyBarSize");
                    AddNumber(null, Cfg.EnemyBarDistance, "EnemyBarDistance");
                    break;
                case Category.Display:
                    AddHint("display.hint");
                    AddToggle(Cfg.ShowHelmet, "ShowHelmet");
                    AddNumber(null, Cfg.SailOpacity, "SailOpacity");
                    AddNumber(null, Cfg.MistOpacity, "MistOpacity");
                    break;
                case Category.Keys:
                    AddHint("keys.hint");
                    AddHotkey(Cfg.ToggleKey, "ToggleKey");
                    AddHotkey(Cfg.MarkerKey, "MarkerKey");
                    AddHotkey(Cfg.QuickStackKey, "QuickStackKey");
                    AddHotkey(Cfg.RestockKey, "RestockKey");
                    AddHotkey(Cfg.FetchMaterialsKey, "FetchMaterialsKey");
                    AddDrawerKeyChoice(Cfg.DrawerTakeOneKey, Cfg.DrawerStoreAllKey, "DrawerTakeOneKey");
                    AddDrawerKeyChoice(Cfg.DrawerStoreAllKey, Cfg.DrawerTakeOneKey, "DrawerStoreAllKey");
                    // Slot keys depend on the equipment page, which lives under Inventory, so the
                    // reason names that tab.
                    BeginBlock("section.slotkeys", Cfg.EquipmentPage, NeedsIn("EquipmentPage", Category.Inventory));
                    for (int i = 0; i < Cfg.QuickSlotKeys.Length; i++) AddHotkey(Cfg.QuickSlotKeys[i], "QuickSlotKey" + (i + 1).ToString());
                    for (int i = 0; i < Cfg.FoodSlotKeys.Length; i++) AddHotkey(Cfg.FoodSlotKeys[i], "FoodSlotKey" + (i + 1).ToString());
                    for (int i = 0; i < Cfg.AmmoSlotKeys.Length; i++) AddHotkey(Cfg.AmmoSlotKeys[i], "AmmoSlotKey" + (i + 1).ToString());
                    break;
                default:
                {
                    // Past Keys, a registered sibling tab adds its hint and its own config
                    // sections; an unregistered value builds nothing.
                    ModTab mod = TabOf(category);
                    if (mod != null)
                    {
                        AddHint(mod.HintKey);
                        AddSibling(mod);
                    }
                    break;
                }
            }
            // Closes whatever block the last case left open, such as the timers block, so its
            // master does not carry over into the next category built during a search.
            EndBlock();
            _withHint = true;
        }

        private static void HighlightCategory()
        {
            // The two lists are filled together in CreateSidebar; the loop stops at the shorter
            // one.
            for (int i = 0; i < CategoryButtons.Count && i < ButtonCategories.Count; i++)
            {
                bool on = ButtonCategories[i] == _category;
                CaltabexUi.Lit(CategoryButtons[i], on);
                TMP_Text label = CategoryButtons[i].GetComponentInChildren<TMP_Text>();
                if (label != null) label.color = on ? (CaltabexUi.On ? CaltabexUi.Text : CaltabexUi.Accent) : CaltabexUi.Idle;
            }
        }

        /// <summary>The category's explanation above its rows; skipped when the key has no text.</summary>
        private static void AddHint(string key)
        {
            // Hints are left out during search builds, and a key that Loc returns unchanged counts
            // as having no text.
            if (!_withHint) return;
            string text = Loc.T(key);
            if (text == key) return;

            GameObject row = new GameObject("Hint", typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(_content, false);
            LayoutElement element = row.GetComponent<LayoutElement>();
            element.preferredHeight = 44f;
            element.minHeight = 44f;
            element.flexibleWidth = 1f;

            TMP_Text label = Label(text, row.transform, HintSize, false, CaltabexUi.Hint, body: true);
            label.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            label.enableWordWrapping = true;
            // The 44-high row fits about 36 px of text; anything taller grows it, so text
            // measuring 60 adds 24 for a 68-high row.
            float extra = Mathf.Max(0f, Mathf.Ceil(TextHeight(label, text, RowWidth() - 28f) - 36f));
            element.preferredHeight += extra;
            element.minHeight = element.preferredHeight;
            StretchIn(label.gameObject, 14f, 14f, 4f, 40f + extra);
        }

        private static void AddVersion()
        {
            // Shown only at the end of General outside search; its text comes from
            // BuildInfo.Display and is shrunk to one line.
            if (!_withHint) return;
            GameObject row = new GameObject("Version", typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(_content, false);
            LayoutElement element = row.GetComponent<LayoutElement>();
            element.preferredHeight = 32f;
            element.minHeight = 32f;
            element.flexibleWidth = 1f;

            TMP_Text label = Label(BuildInfo.Display, row.transform, 14, false, CaltabexUi.Hint, body: true);
            label.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
            StretchIn(label.gameObject, 14f, 14f, 4f, 28f);
            FitText(label, RowWidth() - 28f);
        }

        /// <summary>Starts a block headed by its own master switch; the rows after it depend on it.</summary>
        private static void BeginBlock(ConfigEntry<bool> master, string key)
        {
            // The master row is added before _blockMaster is set, so it is not gated by itself,
            // and _headerNext makes it bold with the accent bar.
            EndBlock();
            _block = ++_blockCount;
            // The block name is kept for search, so typing a master's name shows its whole block.
            BlockNames[_block] = Loc.T(key);
            _rowIndex = 0;
            _headerNext = true;
            AddToggle(master, key);
            _headerNext = false;
            _blockMaster = master;
            // Rows below show this reason while the master is off.
            _blockMasterWhy = Needs(Loc.T(key));
            _indent = BlockIndent;
        }

        /// <summary>Starts a block under a plain title, optionally gated by another switch.</summary>
        private static void BeginBlock(string titleKey, ConfigEntry<bool> dependsOn = null, string dependsWhy = null)
        {
            // The title is registered in RowBlock and RowKeys so search and Simple view show or
            // hide it with its rows; it is not a Row and has no control.
            EndBlock();
            _block = ++_blockCount;
            BlockNames[_block] = Loc.T(titleKey);

            GameObject row = new GameObject("BlockTitle", typeof(RectTransform), typeof(LayoutElement));
            RowBlock[row] = _block;
            RowKeys[row] = titleKey;
            row.transform.SetParent(_content, false);
            LayoutElement element = row.GetComponent<LayoutElement>();
            element.preferredHeight = 40f;
            element.minHeight = 40f;
            element.flexibleWidth = 1f;
            AddAccent(row.transform);

            TMP_Text title = Label(Loc.T(titleKey), row.transform, TitleSize, true, CaltabexUi.Heading);
            title.alignment = CaltabexUi.Align(TextAnchor.LowerLeft);
            StretchIn(title.gameObject, 14f, 14f, 4f, 36f);
            FitText(title, RowWidth() - 28f);

            _rowIndex = 0;
            _indent = BlockIndent;
            // dependsOn may be null, giving a titled block that is never gated.
            _blockMaster = dependsOn;
            _blockMasterWhy = dependsWhy;
        }

        private static void EndBlock()
        {
            // -1 means no block: CreateRow then leaves the row out of RowBlock, and search matches
            // it on its own text.
            _block = -1;
            _blockMaster = null;
            _blockMasterWhy = null;
            _indent = 0f;
            _headerNext = false;
        }

        /// <summary>The thin accent bar at the left edge of a block's heading.</summary>
        private static void AddAccent(Transform row)
        {
            // A 4-wide bar along the left edge, inset 6 px top and bottom, that takes no clicks.
            GameObject accent = new GameObject("Accent", typeof(RectTransform), typeof(Image));
            accent.transform.SetParent(row, false);
            Image image = accent.GetComponent<Image>();
            image.color = CaltabexUi.Accent;
            image.raycastTarget = false;
            RectTransform rect = (RectTransform)accent.transform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.offsetMin = new Vector2(2f, 6f);
            rect.offsetMax = new Vector2(6f, -6f);
        }

        private static void AddRow(Row row)
        {
            // A master is not gated by itself: in a sibling section the master may already be
            // _blockMaster when its own row is added, and this check clears it.
            bool isMaster = (object)row.Entry == _blockMaster;
            row.Master = isMaster ? null : _blockMaster;
            row.MasterWhy = isMaster ? null : _blockMasterWhy;
            // Every Add* calls CreateRow just before AddRow, so _lastRow is this row's object and
            // its frame is where ShowText writes the reason.
            if (_lastRow != null) Frames.TryGetValue(_lastRow, out row.Frame);
            Rows.Add(row);
        }

        /// <summary>One striped row with its label and description; the control is added by the caller.</summary>
        private static GameObject CreateRow(string labelKey, string descriptionKey, bool adminOnly, bool numeric = false, float extraRight = 0f)
        {
            // Each row is registered by its object in RowBlock when inside a block, and in
            // RowKeys, RowTexts and Frames; later passes find rows only through these maps.
            GameObject row = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            row.transform.SetParent(_content, false);
            if (_block >= 0) RowBlock[row] = _block;
            RowKeys[row] = labelKey;

            Image background = row.GetComponent<Image>();
            // Stripes restart with each block because BeginBlock resets _rowIndex.
            background.color = CaltabexUi.Stripe(_rowIndex);
            background.raycastTarget = false;
            LayoutElement element = row.GetComponent<LayoutElement>();
            element.preferredHeight = numeric ? NumericHeight : RowHeight;
            element.minHeight = element.preferredHeight;
            element.flexibleWidth = 1f;
            _rowIndex++;

            float left = 14f + _indent;
            if (_headerNext) AddAccent(row.transform);

            string name = Loc.T(labelKey);
            // Admin-only rows are greyed for non-admins from the start and get a server tag; rows
            // that Simple view would hide get a detail tag.
            TMP_Text label = Label(name, row.transform, NameSize, _headerNext,
                adminOnly && !IsAdmin() ? new Color(0.62f, 0.6f, 0.56f) : CaltabexUi.Text);
            if (adminOnly) label.text = name + "  <size=13><color=#D9A441>" + Loc.T("tag.server") + "</color></size>";
            if (Detail(labelKey)) label.text = label.text + "  <size=12><color=#A89A84>" + Loc.T("tag.detail") + "</color></size>";
            label.alignment = CaltabexUi.Align(TextAnchor.LowerLeft);
            // Number and position rows put their controls under the label, so the label may reach
            // 16 from the right; other rows keep 202 clear, plus 92 more for a hotkey's reset
            // button.
            float right = numeric ? ControlMargin : 202f + extraRight;
            StretchIn(label.gameObject, left, right, 4f, 30f);
            FitText(label, RowWidth() - left - right);

            // The description key defaults to the label key plus ".d"; a lookup that returns the
            // key itself counts as no description.
            string key = descriptionKey ?? labelKey + ".d";
            string description = Loc.T(key);
            if (description == key) description = string.Empty;
            // Search matches label and description together.
            RowTexts[row] = description.Length > 0 ? name + "\n" + description : name;

            TMP_Text hint = Label(string.Empty, row.transform, TextSize, false, CaltabexUi.Muted, body: true);
            hint.alignment = CaltabexUi.Align(TextAnchor.UpperLeft);
            hint.enableWordWrapping = true;
            RowFrame frame = new RowFrame { Hint = hint, Description = description, Element = element, Left = left, Right = right, Numeric = numeric };
            Frames[row] = frame;
            _lastRow = row;
            // The first ShowText sizes the row for its plain description; ApplyPermissions later
            // adds a reason where one applies.
            ShowText(frame, null);
            return row;
        }

        /// <summary>Writes the row's description, led by the reason it is idle, and grows the row to fit.</summary>
        private static void ShowText(RowFrame frame, string reason)
        {
            // A reason comes first in orange, then the description on the next line.
            if (frame == null || frame.Hint == null) return;
            string text = string.IsNullOrEmpty(reason)
                ? frame.Description
                : "<color=#E8A050>" + reason + "</color>" + (frame.Description.Length > 0 ? "\n" + frame.Description : string.Empty);
            // Unchanged text skips the measuring that ApplyPermissions would otherwise repeat for
            // every row on each change.
            if (frame.Shown == text) return;
            frame.Shown = text;
            frame.Hint.text = text;

            float height = frame.Numeric ? NumericHeight : RowHeight;
            float room = frame.Numeric ? 40f : 22f;
            // The base height leaves 22 px for the description, 40 in numeric rows; taller text
            // grows the row by the difference, so a 50 px description in a plain row adds 28 for
            // an 86-high row, its text reaching 82.
            float extra = text.Length == 0 ? 0f
                : Mathf.Max(0f, Mathf.Ceil(TextHeight(frame.Hint, text, RowWidth() - frame.Left - frame.Right) - room));
            frame.Element.preferredHeight = height + extra;
            frame.Element.minHeight = frame.Element.preferredHeight;
            StretchIn(frame.Hint.gameObject, frame.Left, frame.Right, 31f, (frame.Numeric ? 72f : 54f) + extra);
        }

        /// <summary>Shrinks a single line until it fits the width, never below the floor; buttons may wrap to two lines.</summary>
        private static void FitText(TMP_Text text, float width, int floor = 10, bool twoLines = false)
        {
            // The full size is recorded the first time a text is fitted and reused after, so
            // fitting again after the text changes starts from the original size, not an already
            // shrunk one.
            if (text == null || width <= 1f) return;
            if (!FullSizes.TryGetValue(text, out float full))
            {
                full = text.fontSize;
                FullSizes[text] = full;
            }
            text.enableAutoSizing = false;
            text.enableWordWrapping = false;
            text.fontSize = full;
            float natural = CaltabexUi.Measure(text, text.text, float.PositiveInfinity).x;
            if (natural <= width) return;

            // Shrinks in proportion to the overflow, never below floor: full 20, natural 400 and
            // width 300 give floor(15) = 15.
            float size = Mathf.Max(floor, Mathf.Floor(full * width / natural));
            text.fontSize = size;
            // Only buttons allow two lines: when even the floor size is too wide, word wrap and
            // auto-size between 8 and the full size take over.
            if (twoLines && size <= floor && CaltabexUi.Measure(text, text.text, float.PositiveInfinity).x > width)
            {
                text.enableWordWrapping = true;
                text.fontSizeMin = 8f;
                text.fontSizeMax = full;
                text.enableAutoSizing = true;
            }
        }

        private static void FitButtonText(Button button)
        {
            if (button == null) return;
            // Leaves 6 px each side of the button's current width.
            FitText(button.GetComponentInChildren<TMP_Text>(), ((RectTransform)button.transform).rect.width - 12f, 10, true);
        }

        private static float RowWidth()
        {
            float width = _content != null ? ((RectTransform)_content).rect.width : 0f;
            // Before the first layout pass the content can still have no width, so 950 is used for
            // measuring text until it has one.
            return width > 1f ? width : 950f;
        }

        /// <summary>
        /// With no width there is nothing to wrap against, so the height is 0 and rows keep their
        /// base size.
        /// </summary>
        private static float TextHeight(TMP_Text text, string value, float width)
            => width <= 1f ? 0f : CaltabexUi.Measure(text, value, width).y;

        private static void AddToggle(ConfigEntry<bool> entry, string key, string descriptionKey = null, string onKey = "btn.on", string offKey = "btn.off")
        {
            // A missing entry adds no row at all.
            if (entry == null) return;
            bool adminOnly = IsAdminOnly(entry);
            GameObject row = CreateRow(key, descriptionKey, adminOnly);
            GameObject go = CaltabexUi.Button(string.Empty, row.transform, 124f, 38f, 17f).gameObject;
            AnchorRight(go, 124f, 38f);
            Button button = ConfigureButton(go);
            ToggleRow handler = new ToggleRow { Control = button, Typed = entry, Entry = entry, AdminOnly = adminOnly, OnKey = onKey, OffKey = offKey };
            handler.Pull();
            // Admin rights are read when the button is pressed, not when it was built; a non-admin
            // press on a server setting does nothing.
            button.onClick.AddListener(delegate
            {
                if (adminOnly && !IsAdmin()) return;
                entry.Value = !entry.Value;
                handler.Pull();
                OnChanged(adminOnly);
            });
            AddRow(handler);
        }

        /// <summary>A number field, with a slider under it when the entry advertises a range.</summary>
        private static void AddNumber(ConfigEntry<float> floatEntry, ConfigEntry<int> intEntry, string key)
        {
            // The float entry wins when both are given, and with neither no row is added.
            ConfigEntryBase entry = (ConfigEntryBase)floatEntry ?? intEntry;
            if (entry == null) return;
            bool adminOnly = IsAdminOnly(entry);
            GameObject row = CreateRow(key, null, adminOnly, true);
            // The placeholder shows the advertised range, with BepInEx's heading text cut off.
            GameObject field = CaltabexUi.Input(row.transform, TMP_InputField.ContentType.DecimalNumber, RangeHint(entry), ControlMargin, ControlWidth, 30f).gameObject;
            AnchorRight(field, 80f, 30f);
            RectTransform fieldRect = field.GetComponent<RectTransform>();
            // The field moves to the row's bottom-right corner, 24 px up, beside the slider.
            fieldRect.anchorMin = fieldRect.anchorMax = new Vector2(1f, 0f);
            fieldRect.anchoredPosition = new Vector2(-16f, 24f);

            NumberRow handler = new NumberRow { Control = field.GetComponent<TMP_InputField>(), Float = floatEntry, Int = intEntry, Entry = entry, AdminOnly = adminOnly };
            AcceptableValueBase values = entry.Description?.AcceptableValues;
            // Without an AcceptableValueRange there are no bounds for a slider, so the row has
            // only the field.
            if (!(values is AcceptableValueRange<float>) && !(values is AcceptableValueRange<int>))
            {
                handler.Pull();
                handler.Control.onEndEdit.AddListener(delegate
                {
                    if (adminOnly && !IsAdmin()) { handler.Pull(); return; }
                    handler.Commit();
                    OnChanged(adminOnly);
                });
                AddRow(handler);
                return;
            }

            Slider slider = CaltabexUi.Slider(row.transform);
            RectTransform sliderRect = slider.GetComponent<RectTransform>();
            sliderRect.anchorMin = new Vector2(0f, 0f);
            sliderRect.anchorMax = new Vector2(1f, 0f);
            // The slider runs along the bottom from the indent to 116 px short of the right edge,
            // where the field sits.
            sliderRect.offsetMin = new Vector2(20f + _indent, 12f);
            sliderRect.offsetMax = new Vector2(-116f, 38f);
            if (floatEntry != null && values is AcceptableValueRange<float> floatRange)
            {
                slider.minValue = floatRange.MinValue;
                slider.maxValue = floatRange.MaxValue;
            }
            else if (intEntry != null && values is AcceptableValueRange<int> intRange)
            {
                slider.minValue = intRange.MinValue;
                slider.maxValue = intRange.MaxValue;
            }
            // Whole-number entries get a stepped slider.
            slider.wholeNumbers = intEntry != null;
            handler.Slider = slider;
            handler.Pull();

            slider.onValueChanged.AddListener(delegate (float value)
            {
                if (adminOnly && !IsAdmin()) { handler.Pull(); return; }
                // Floats are stored to one decimal; ints snap to StepOf, so ItemWeight dragged to
                // 37 stores round(37 / 5) × 5 = 35.
                if (floatEntry != null) floatEntry.Value = (float)Math.Round(value, 1);
                else intEntry.Value = Mathf.RoundToInt(value / StepOf(intEntry)) * StepOf(intEntry);
                // Pull writes the stored value back to both controls without notify, so the
                // listener is not fired again.
                handler.Pull();
                OnChanged(adminOnly);
            });
            handler.Control.onEndEdit.AddListener(delegate
            {
                if (adminOnly && !IsAdmin()) { handler.Pull(); return; }
                handler.Commit();
                OnChanged(adminOnly);
            });
            AddRow(handler);
        }

        /// <summary>The slider step of a whole-number setting.</summary>
        private static int StepOf(ConfigEntry<int> entry) => entry == Cfg.ItemWeight ? 5 : 1;

        /// <summary>One axis of a movable HUD part, in pixels of the room it can move in.</summary>
        private static void AddPosition(OwnPosition position, bool xAxis, string key)
        {
            // The entry holds a fraction of the room, while the row shows and edits whole pixels;
            // position rows are never admin-only.
            if (position == null) return;
            ConfigEntry<float> share = xAxis ? position.X : position.Y;
            GameObject row = CreateRow(key, null, false, true);
            GameObject field = CaltabexUi.Input(row.transform, TMP_InputField.ContentType.IntegerNumber, "0", ControlMargin, ControlWidth, 30f).gameObject;
            AnchorRight(field, 80f, 30f);
            RectTransform fieldRect = field.GetComponent<RectTransform>();
            fieldRect.anchorMin = fieldRect.anchorMax = new Vector2(1f, 0f);
            fieldRect.anchoredPosition = new Vector2(-16f, 24f);

            PositionRow handler = new PositionRow { Control = field.GetComponent<TMP_InputField>(), Position = position, XAxis = xAxis, Entry = share, AdminOnly = false };
            Slider slider = CaltabexUi.Slider(row.transform);
            RectTransform sliderRect = slider.GetComponent<RectTransform>();
            sliderRect.anchorMin = new Vector2(0f, 0f);
            sliderRect.anchorMax = new Vector2(1f, 0f);
            sliderRect.offsetMin = new Vector2(20f + _indent, 12f);
            sliderRect.offsetMax = new Vector2(-116f, 38f);
            slider.minValue = 0f;
            // The slider runs from 0 to the room in pixels as measured now; Pull raises or lowers
            // the maximum if the room has changed since.
            slider.maxValue = handler.Max;
            slider.wholeNumbers = true;
            handler.Slider = slider;
            handler.Pull();

            slider.onValueChanged.AddListener(delegate (float value)
            {
                handler.Set(value);
                OnChanged(false);
            });
            handler.Control.onEndEdit.AddListener(delegate
            {
                handler.Commit();
                OnChanged(false);
            });
            AddRow(handler);
        }

        private static void AddText(ConfigEntry<string> entry, string key)
        {
            if (entry == null) return;
            bool adminOnly = IsAdminOnly(entry);
            GameObject field = CaltabexUi.Input(CreateRow(key, null, adminOnly).transform, TMP_InputField.ContentType.Standard, "Wood, Coal", 15f, ControlWidth, 30f).gameObject;
            AnchorRight(field, ControlWidth, 30f);
            TextRow handler = new TextRow { Control = field.GetComponent<TMP_InputField>(), Typed = entry, Entry = entry, AdminOnly = adminOnly };
            handler.Pull();
            handler.Control.onEndEdit.AddListener(delegate (string value)
            {
                if (adminOnly && !IsAdmin()) { handler.Pull(); return; }
                // The entry is written only when the text differs, so leaving the field unchanged
                // neither saves nor counts as a change.
                if (entry.Value != value)
                {
                    entry.Value = value;
                    OnChanged(adminOnly);
                }
            });
            AddRow(handler);
        }

        private static void AddColor(ConfigEntry<Color> entry, string key)
        {
            if (entry == null) return;
            bool adminOnly = IsAdminOnly(entry);
            GameObject row = CreateRow(key, null, adminOnly);
            TMP_InputField field = CaltabexUi.Input(row.transform, TMP_InputField.ContentType.Alphanumeric, "RRGGBBAA", 15f, 130f, 30f);
            AnchorRight(field.gameObject, 130f, 30f);
            // Eight hex digits: red, green, blue and alpha.
            field.characterLimit = 8;

            GameObject swatch = new GameObject("Swatch", typeof(RectTransform), typeof(Image));
            swatch.transform.SetParent(row.transform, false);
            RectTransform rect = (RectTransform)swatch.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(30f, 30f);
            // The swatch sits left of the field: 16 margin plus 130 field plus a 10 gap gives
            // -156.
            rect.anchoredPosition = new Vector2(-156f, 0f);
            Image image = swatch.GetComponent<Image>();
            image.raycastTarget = false;

            ColorRow handler = new ColorRow { Control = field, Swatch = image, Typed = entry, Entry = entry, AdminOnly = adminOnly };
            handler.Pull();
            field.onEndEdit.AddListener(delegate (string value)
            {
                if (adminOnly && !IsAdmin()) { handler.Pull(); return; }
                // A leading # is optional; text ColorUtility cannot parse, or the same colour,
                // stores nothing, and Pull rewrites the field as RRGGBBAA either way.
                if (ColorUtility.TryParseHtmlString("#" + value.Trim().TrimStart('#'), out Color color) && color != entry.Value)
                {
                    entry.Value = color;
                    OnChanged(adminOnly);
                }
                handler.Pull();
            });
            AddRow(handler);
        }

        /// <summary>A sibling mod's settings, one block per section, each entry drawn by its type.</summary>
        private static void AddSibling(ModTab mod)
        {
            // Each section becomes a titled block; each entry may name its own master, which is
            // set for that entry only and reset after it.
            try
            {
                foreach (ModTab.Section section in mod.Sections())
                {
                    BeginBlock(section.TitleKey);
                    foreach (ConfigEntryBase entry in section.Entries)
                    {
                        string key = mod.KeyOf(entry);
                        ConfigEntry<bool> master = mod.MasterOf(entry);
                        _blockMaster = master;
                        _blockMasterWhy = master != null ? Needs(Loc.T(mod.KeyOf(master))) : null;
                        // Rows whose master is in the same section sit one indent deeper (48) than
                        // the rest of the block (24).
                        _indent = master != null && section.Entries.Contains(master) ? 48f : BlockIndent;

                        // The entry's type picks the row; a type with no row is logged once per
                        // definition and left out.
                        if (entry is ConfigEntry<bool> toggle) AddToggle(toggle, key);
                        else if (entry is ConfigEntry<int> whole) AddNumber(null, whole, key);
                        else if (entry is ConfigEntry<float> number) AddNumber(number, null, key);
                        else if (entry is ConfigEntry<string> text) AddText(text, key);
                        else if (entry is ConfigEntry<KeyboardShortcut> shortcut) AddHotkey(shortcut, key);
                        else if (entry is ConfigEntry<Color> color) AddColor(color, key);
                        else if (UnknownKinds.Add(entry.Definition.ToString()))
                            Log.Info("F11 → " + mod.Name + ": \"" + entry.Definition + "\" is a " + entry.SettingType.Name
                                     + ", which the window has no row for; it is left out.");

                        _blockMaster = null;
                        _blockMasterWhy = null;
                        _indent = BlockIndent;
                    }
                    EndBlock();
                }
            }
            catch (Exception exception)
            {
                // A failure ends the open block and stops the tab there; rows already added
                // remain.
                EndBlock();
                Log.Warning("F11 → " + mod.Name + " could not be built: " + exception.Message);
            }
        }

        private static void AddLanguage()
        {
            // "Auto" comes first, then each language Loc offers; ids and names are parallel lists,
            // so a dropdown index is also an id index.
            TMP_Dropdown dropdown = CaltabexUi.Dropdown(CreateRow("Language", null, false).transform, 15f, ControlWidth, 30f);
            AnchorRight(dropdown.gameObject, ControlWidth, 30f);
            List<string> ids = new List<string> { "Auto" };
            List<string> names = new List<string> { Loc.T("lang.auto") };
            foreach (Loc.Language language in Loc.Languages)
            {
                ids.Add(language.Id);
                names.Add(language.Name);
            }
            dropdown.AddOptions(names);
            LanguageRow handler = new LanguageRow { Control = dropdown, Entry = Cfg.Language, AdminOnly = false, Ids = ids };
            handler.Pull();
            dropdown.onValueChanged.AddListener(delegate (int index)
            {
                if (index < 0 || index >= ids.Count) return;
                string id = ids[index];
                // Choosing the language already stored, in any letter case, does nothing.
                if (string.Equals(Cfg.Language.Value, id, StringComparison.OrdinalIgnoreCase)) return;
                Cfg.Language.Value = id;
                Loc.Refresh();
                // Every caption is read while building, so the whole window is rebuilt in the new
                // language.
                Rebuild();
            });
            AddRow(handler);
        }

        /// <summary>A choice among the drawer keys; picking the other setting's key swaps the two.</summary>
        private static void AddDrawerKeyChoice(ConfigEntry<KeyCode> entry, ConfigEntry<KeyCode> other, string key)
        {
            if (entry == null) return;
            TMP_Dropdown dropdown = CaltabexUi.Dropdown(CreateRow(key, null, false).transform, 15f, ControlWidth, 30f);
            AnchorRight(dropdown.gameObject, ControlWidth, 30f);
            List<string> names = new List<string>();
            foreach (KeyCode code in Cfg.DrawerKeys) names.Add(Loc.T("drawerkey." + code.ToString()));
            dropdown.AddOptions(names);
            DrawerKeyRow handler = new DrawerKeyRow { Control = dropdown, Typed = entry, Entry = entry, AdminOnly = false };
            handler.Pull();
            dropdown.onValueChanged.AddListener(delegate (int index)
            {
                // An out-of-range index or the key already stored does nothing.
                if (index < 0 || index >= Cfg.DrawerKeys.Length || entry.Value == Cfg.DrawerKeys[index]) return;
                KeyCode previous = entry.Value;
                entry.Value = Cfg.DrawerKeys[index];
                // The two drawer settings never keep the same key: the other takes this one's
                // previous key, so with take-one on A and store-all on B, setting take-one to B
                // moves store-all to A; a previous key outside the list sends the other to its
                // default.
                if (other != null && other.Value == entry.Value)
                {
                    other.Value = Array.IndexOf(Cfg.DrawerKeys, previous) >= 0 ? previous : (KeyCode)other.DefaultValue;
                    // The other setting's row, when built, shows its new key at once.
                    foreach (Row row in Rows)
                        if (row is DrawerKeyRow drawer && drawer.Typed == other) row.Pull();
                }
                OnChanged(false);
            });
            AddRow(handler);
        }

        private static void AddHotkey(ConfigEntry<KeyboardShortcut> entry, string key)
        {
            if (entry == null) return;
            bool adminOnly = IsAdminOnly(entry);
            // The extra 92 px on the right keeps the label clear of the reset button.
            GameObject row = CreateRow(key, null, adminOnly, false, 92f);
            GameObject go = CaltabexUi.Button(string.Empty, row.transform, ControlWidth, 34f, ControlMargin).gameObject;
            AnchorRight(go, ControlWidth, 34f);
            Button button = ConfigureButton(go);
            // Moved below to 194 from the right: 16 margin, 170 key button and an 8 gap.
            GameObject reset = CaltabexUi.Button(Loc.T("key.default"), row.transform, ResetWidth, 34f, 13f).gameObject;
            AnchorRight(reset, ResetWidth, 34f);
            ((RectTransform)reset.transform).anchoredPosition = new Vector2(-194f, 0f);
            FitButtonText(reset.GetComponent<Button>());

            HotkeyRow handler = new HotkeyRow { Control = button, Typed = entry, Entry = entry, AdminOnly = adminOnly, Reset = reset.GetComponent<Button>() };
            handler.Pull();
            button.onClick.AddListener(delegate
            {
                if (adminOnly && !IsAdmin()) return;
                // Pressing the capturing button again stops capture; pressing another row's button
                // moves capture there, and the row that lost it shows its key again.
                HotkeyRow previous = _capturing;
                _capturing = previous == handler ? null : handler;
                if (previous != null) previous.Pull();
                handler.Pull();
            });
            ConfigureButton(reset).onClick.AddListener(delegate
            {
                if (adminOnly && !IsAdmin()) return;
                // Reset ends this row's capture before storing the default, so the next key press
                // is not taken as a new binding.
                if (_capturing == handler) _capturing = null;
                entry.Value = (KeyboardShortcut)entry.DefaultValue;
                handler.Pull();
                OnChanged(adminOnly);
            });
            AddRow(handler);
        }

        private static string ShortcutText(KeyboardShortcut shortcut)
        {
            // No main key shows the "none" caption; otherwise modifiers come first, so Left
            // Control with K reads as their two captions joined by " + ".
            if (shortcut.MainKey == KeyCode.None) return Loc.T("key.none");
            List<string> parts = new List<string>();
            foreach (KeyCode modifier in shortcut.Modifiers) parts.Add(KeyText(modifier));
            parts.Add(KeyText(shortcut.MainKey));
            return string.Join(" + ", parts.ToArray());
        }

        private static string KeyText(KeyCode key)
        {
            // A key without its own caption falls back to its enum name.
            string text = Loc.T("key." + key.ToString());
            return text != "key." + key.ToString() ? text : key.ToString();
        }

        /// <summary>Every keyboard key that can be a main key: no mouse, no modifiers, not Escape.</summary>
        private static KeyCode[] KeyboardKeys()
        {
            // Built once. Keyboard codes lie below Mouse0 in Unity's KeyCode, so mouse and
            // joystick codes drop out; modifiers are excluded because Capture reads them
            // separately, and names sharing a value are kept once.
            if (_keyboardKeys != null) return _keyboardKeys;
            List<KeyCode> keys = new List<KeyCode>();
            foreach (KeyCode key in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || key == KeyCode.Escape) continue;
                if (key < KeyCode.Mouse0 && Array.IndexOf(Modifiers, key) < 0 && !keys.Contains(key)) keys.Add(key);
            }
            return _keyboardKeys = keys.ToArray();
        }

        /// <summary>Per-frame upkeep: rebuild on a look change, search escape, forum timeout and key capture.</summary>
        public static void Tick()
        {
            // A change of look rebuilds even a hidden window, since its parts were made for the
            // old look.
            if (_panel != null && _builtCaltabexUi != CaltabexUi.On) Rebuild();
            SearchEscape();
            // An armed forum press runs out here.
            if (_forumArmedUntil > 0f && Time.unscaledTime >= _forumArmedUntil) ForumCaption(false);

            HotkeyRow row = _capturing;
            if (row == null) return;
            // Hiding the window by any path ends capture.
            if (!IsVisible) { StopCapture(); return; }
            // Escape cancels capture and records the frame, so KeyTaken keeps that same press from
            // closing the window or reaching the game menu.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                StopCapture();
                _capturedFrame = Time.frameCount;
                return;
            }
            // The first key found pressed this frame becomes the main key.
            foreach (KeyCode key in KeyboardKeys())
            {
                if (Input.GetKeyDown(key)) { Capture(row, key); return; }
            }
            // Of the mouse buttons only the middle and the two side buttons can be bound; the left
            // and right buttons never can.
            for (KeyCode key = KeyCode.Mouse2; key <= KeyCode.Mouse4; key++)
            {
                if (Input.GetKeyDown(key)) { Capture(row, key); return; }
            }
        }

        private static void Capture(HotkeyRow row, KeyCode key)
        {
            // Modifiers held at the moment of the press join the binding, so holding Left Shift
            // while pressing F stores F with Left Shift.
            List<KeyCode> held = new List<KeyCode>();
            foreach (KeyCode modifier in Modifiers) if (Input.GetKey(modifier)) held.Add(modifier);
            _capturing = null;
            // Recording the frame keeps KeyTaken true for the rest of it, so the key just bound
            // does not also act that frame.
            _capturedFrame = Time.frameCount;
            row.Typed.Value = new KeyboardShortcut(key, held.ToArray());
            row.Pull();
            OnChanged(row.AdminOnly);
        }

        private static void StopCapture()
        {
            // Capture is cleared before Pull so the row shows its key, not the press prompt.
            HotkeyRow row = _capturing;
            _capturing = null;
            if (row != null) row.Pull();
        }

        private static string RangeHint(ConfigEntryBase entry)
        {
            AcceptableValueBase values = entry.Description?.AcceptableValues;
            // BepInEx describes a range as a comment line; its heading is cut so only the range
            // remains, and no advertised values gives no placeholder.
            return values == null ? null : values.ToDescriptionString().Replace("# Acceptable value range: ", "");
        }

        private static void OnChanged(bool adminOnly)
        {
            // An admin-only change is remembered for the push on close; every change then resets
            // Refill.Refiller and refreshes the status and each row's state, since one setting can
            // enable or block others.
            if (adminOnly) _sharedChanged = true;
            Refill.Refiller.Reset();
            UpdateStatus();
            ApplyPermissions();
        }

        /// <summary>Sends the server-wide settings once, when the window closes, if an admin changed any.</summary>
        private static void CommitSharedChanges()
        {
            // The flag is cleared even for a player who is no longer admin, so the pending push is
            // dropped rather than kept.
            if (!_sharedChanged) return;
            _sharedChanged = false;
            if (!IsAdmin()) return;
            PushToServer();
        }

        /// <summary>Why a row cannot be changed right now, or null when it can.</summary>
        private static string WhyIdle(Row row, bool isAdmin)
        {
            // Checks run in order and the first reason wins: admin rights, the block master, the
            // specific rules below, the registered WhyOffElsewhere checks, and last the key rules.
            if (row.AdminOnly && !isAdmin) return Loc.T("why.admin");
            if (row.Master != null && !row.Master.Value) return row.MasterWhy;

            ConfigEntryBase entry = row.Entry;
            bool pages = Cfg.ExtraInventory.Value || Cfg.EquipmentPage.Value;
            // The HUD slot rows are idle while CornerHud is wanted, and the two position rows also
            // need their own-position toggle; for these entries nothing later is checked.
            if (entry == Cfg.HudSlotsMoved || entry == Cfg.HudSlotsX || entry == Cfg.HudSlotsY)
            {
                if (CornerHud.Wanted) return Loc.T("why.betrui");
                if (entry != Cfg.HudSlotsMoved && !Cfg.HudSlotsMoved.Value) return Own("HudSlotsMoved");
                return null;
            }
            if ((entry == Cfg.CornerHudX || entry == Cfg.CornerHudY) && !Cfg.CornerHudMoved.Value) return Own("CornerHudMoved");
            if ((entry == Cfg.CompassX || entry == Cfg.CompassY) && !Cfg.CompassMoved.Value) return Own("CompassMoved");
            if (entry == Cfg.CraftRange && !Cfg.CraftFromContainers.Value && !Cfg.BuildFromContainers.Value)
                return Either("CraftFromContainers", "BuildFromContainers");
            if ((entry == Cfg.ExtraInventoryWeight || entry == Cfg.FoldButton || entry == Cfg.PagesMoved
                 || entry == Cfg.PagesX || entry == Cfg.PagesY) && !pages)
                return Either("ExtraInventory", "EquipmentPage");
            if ((entry == Cfg.PagesX || entry == Cfg.PagesY) && !Cfg.PagesMoved.Value) return Own("PagesMoved");
            // ReservedItems counts only when KeepInContainer is above 0.
            if (entry == Cfg.ReservedItems && Cfg.KeepInContainer.Value <= 0)
                return Loc.T("why.above0").Replace("{0}", Loc.T("KeepInContainer"));
            if (entry == Cfg.QuickStackRange && !Cfg.QuickStackEnabled.Value && !Cfg.RestockEnabled.Value)
                return Either("QuickStackEnabled", "RestockEnabled");
            if (entry == Cfg.PortalNames && !Cfg.PortalsOnMap.Value && !Cfg.PortalsOnMinimap.Value)
                return Either("PortalsOnMap", "PortalsOnMinimap");
            if (entry == Cfg.MarkerKey && !Cfg.MarkersEnabled.Value) return NeedsIn("MarkersEnabled", Category.Map);
            if (entry == Cfg.DeathRespawn && !Cfg.EquipmentPage.Value) return NeedsIn("EquipmentPage", Category.Inventory);
            // The backpack and the extra inventory exclude each other: with the extra inventory
            // on, the backpack settings are idle, and while the backpack is on, the extra
            // inventory cannot be switched on but can still be switched off.
            if ((entry == Cfg.Backpack || IsBackpackSetting(entry)) && Cfg.ExtraInventory.Value)
                return Loc.T("why.offin").Replace("{0}", Loc.T("ExtraInventory")).Replace("{1}", Loc.T(KeyFor(Category.Inventory)));
            if (entry == Cfg.ExtraInventory && !Cfg.ExtraInventory.Value && Cfg.Backpack.Value)
                return Loc.T("why.offin").Replace("{0}", Loc.T("Backpack")).Replace("{1}", Loc.T(KeyFor(Category.Backpack)));
            if (entry == Cfg.Backpack && !Cfg.EquipmentPage.Value) return NeedsIn("EquipmentPage", Category.Inventory);
            // Each backpack cost row asks Backpacks.BackpackItem about its tier, numbered from 1,
            // and any problem reported becomes its reason.
            for (int i = 0; Cfg.BackpackCosts != null && i < Cfg.BackpackCosts.Length; i++)
            {
                if (entry != Cfg.BackpackCosts[i]) continue;
                string problem = Backpacks.BackpackItem.CostProblems(i + 1);
                if (problem != null) return problem;
            }
            if (entry == Cfg.TravelRune && !Cfg.PortalPicker.Value) return NeedsIn("PortalPicker", Category.Portals);
            if (entry == Cfg.TravelRuneCost && !Cfg.TravelRune.Value) return Needs(Loc.T("TravelRune"));
            // With the rune enabled, any problem Portals.TravelRune reports with the cost becomes
            // the row's reason.
            if (entry == Cfg.TravelRuneCost)
            {
                string problem = Portals.TravelRune.CostProblems();
                if (problem != null) return problem;
            }
            // Checks registered from elsewhere in the mod run after the built-in ones; the first
            // non-null answer is used.
            for (int i = 0; entry != null && i < WhyOffElsewhere.Count; i++)
            {
                string why = WhyOffElsewhere[i](entry);
                if (why != null) return why;
            }
            if (entry == Cfg.QuickStackKey && !Cfg.QuickStackEnabled.Value) return NeedsIn("QuickStackEnabled", Category.Storage);
            if (entry == Cfg.RestockKey && !Cfg.RestockEnabled.Value) return NeedsIn("RestockEnabled", Category.Storage);
            return null;
        }

        private static bool IsBackpackSetting(ConfigEntryBase entry)
        {
            // True for the backpack's own settings and each tier's cost, columns and rows; the
            // Backpack switch itself is matched separately.
            if (entry == null) return false;
            if (entry == Cfg.BackpackContentWeight || entry == Cfg.BackpackPickupFirst
                || entry == Cfg.BackpackForCrafting || entry == Cfg.BackpackInBackpack) return true;
            for (int i = 0; i < Cfg.BackpackCosts.Length; i++)
            {
                if (entry == Cfg.BackpackCosts[i] || entry == Cfg.BackpackColumns[i] || entry == Cfg.BackpackRows[i]) return true;
            }
            return false;
        }

        private static string WithCaltabexUi() => Loc.T("why.betruiOnly");

        /// <summary>
        /// The reason helpers fill the {0} and {1} placeholders of a localised template by plain
        /// replacement.
        /// </summary>
        private static string Needs(string name) => Loc.T("why.needs").Replace("{0}", name);

        private static string NeedsIn(string key, Category category)
            => Loc.T("why.needsin").Replace("{0}", Loc.T(key)).Replace("{1}", Loc.T(KeyFor(category)));

        private static string Either(string first, string second)
            => Loc.T("why.either").Replace("{0}", Loc.T(first)).Replace("{1}", Loc.T(second));

        private static string Own(string key)
            => Loc.T("why.own").Replace("{0}", Loc.T(key)).Replace("{1}", Loc.T("btn.own"));

        /// <summary>Enables each row or tells why not, and sets the admin note and the footer hint.</summary>
        private static void ApplyPermissions()
        {
            // Admin status is read once for the whole pass.
            bool admin = IsAdmin();
            foreach (Row row in Rows)
            {
                string why = WhyIdle(row, admin);
                row.SetInteractable(why == null);
                ShowText(row.Frame, why);
            }
            if (_adminText != null)
            {
                bool anyShared = Rows.Exists(row => row.AdminOnly);
                bool anyPersonal = Rows.Exists(row => !row.AdminOnly);
                // With no server settings in view the note calls them personal; with some, a
                // non-admin is told they cannot change them, and an admin sees either the
                // mixed-list note or the all-server note.
                string key = !anyShared ? "settings.personal" : !admin ? "admin.no" : anyPersonal ? "settings.tagged" : "admin.yes";
                _adminText.text = Loc.T(key);
                FitText(_adminText, PanelWidth - 2f * SidebarLeft);
                // The colour depends on whether server settings face a non-admin.
                _adminText.color = CaltabexUi.Note(anyShared && !admin);
            }
            if (_hintText != null) _hintText.text = Loc.T("saved");
        }

        private static void UpdateStatus()
        {
            if (_statusText == null) return;
            // Any failed patch shows a red status line; otherwise the line is empty.
            if (Plugin.PatchFailures.Count > 0)
            {
                _statusText.color = new Color(1f, 0.45f, 0.4f);
                _statusText.text = Loc.T("status.patches");
                FitText(_statusText, PanelWidth - ContentLeft - SidebarLeft - 180f);
                return;
            }
            _statusText.color = Color.white;
            _statusText.text = string.Empty;
        }

        /// <summary>
        /// Without Jotunn's sync manager every player counts as admin.
        /// </summary>
        private static bool IsAdmin() => SynchronizationManager.Instance == null || SynchronizationManager.Instance.PlayerIsAdmin;

        private static bool IsAdminOnly(ConfigEntryBase entry)
        {
            // A setting is server-wide when any tag on its description is a
            // ConfigurationManagerAttributes with IsAdminOnly set.
            object[] tags = entry.Description?.Tags;
            if (tags == null) return false;
            foreach (object tag in tags)
            {
                if (tag is ConfigurationManagerAttributes attributes && attributes.IsAdminOnly) return true;
            }
            return false;
        }

        /// <summary>Asks Jotunn to send the changed server-wide settings now.</summary>
        private static void PushToServer()
        {
            // The sync method is found by name through Harmony's AccessTools and kept; if it
            // cannot be found the change stays local, and a failing call is logged, not thrown.
            if (SynchronizationManager.Instance == null) return;
            if (_pushToServer == null)
            {
                _pushToServer = AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig");
                if (_pushToServer == null)
                {
                    Log.Warning("Jotunn config push method not found; settings stay local until the next sync.");
                    return;
                }
            }
            try
            {
                _pushToServer.Invoke(SynchronizationManager.Instance, null);
            }
            catch (Exception exception)
            {
                Log.Error("Could not push the configuration to the server: " + exception.Message);
            }
        }

        private static TMP_Text Label(string text, Transform parent, int size, bool bold, Color color, bool body = false)
            => CaltabexUi.Label(text, parent, size, bold, color, body);

        /// <summary>Stretches across the parent's width, hanging from its top edge.</summary>
        private static void Place(GameObject go, float left, float right, float top, float bottom)
        {
            // Arguments are insets from the parent's edges, top and bottom measured down from its
            // top: Place(go, 18, 18, 46, 68) spans the width less 18 each side, from 46 to 68
            // below the top.
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(left, -bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Same as Place; used for parts inside a row.
        /// </summary>
        private static void StretchIn(GameObject go, float left, float right, float top, float bottom) => Place(go, left, right, top, bottom);

        private static void AnchorRight(GameObject go, float width, float height)
        {
            RectTransform rect = (RectTransform)go.transform;
            // Fixed size, centred vertically, its right edge 16 px inside the parent's right edge.
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(-16f, 0f);
        }

        /// <summary>No keyboard navigation and no select sound on the window's buttons.</summary>
        private static Button ConfigureButton(GameObject go)
        {
            Button button = go.GetComponent<Button>();
            // With navigation off, arrow keys and the pad do not move between buttons; clearing
            // ButtonSfx's select prefabs mutes the sound played on selection.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            ButtonSfx sfx = go.GetComponent<ButtonSfx>();
            if (sfx != null)
            {
                sfx.m_selectSfxPrefab = null;
                sfx.m_selectSfxPrefabVibrationOnly = null;
            }
            return button;
        }

        private static T Ensure<T>(GameObject go) where T : Component
        {
            T component = go.GetComponent<T>();
            // Returns the component already on the object, or adds one.
            return component != null ? component : go.AddComponent<T>();
        }

        private const string logoName = "EW_Logo";

        private static float PanelHeight = BaseHeight;   // recomputed by CreatePanel(); read by everything below

        /// <summary>
        /// Registered sibling tabs sorted by Order; a tab's position here fixes its enum value past
        /// Keys.
        /// </summary>
        private static readonly List<ModTab> ModTabs = new List<ModTab>(4);

        /// <summary>One check per setting whether another setting, off on purpose, is why it cannot change now.</summary>
        /// <remarks>
        ///   Each one answers a setting it recognises by the reference - the setting itself,
        ///   never the key - and returns null when there is nothing for the window to say.
        /// </remarks>
        internal static readonly List<Func<ConfigEntryBase, string>> WhyOffElsewhere = new List<Func<ConfigEntryBase, string>>(2);
        /// <summary>
        /// Handlers of the rows now built; emptied with the stage.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>(32);
        private static readonly List<Button> CategoryButtons = new List<Button>(6);
        private static readonly List<Category> ButtonCategories = new List<Category>(6);
        /// <summary>
        /// The tab last shown; kept across Destroy so a rebuilt window returns to it.
        /// </summary>
        private static Category _category = Category.General;
        /// <summary>
        /// Frame in which capture last ended by a key; -1 never equals a frame count.
        /// </summary>
        private static int _capturedFrame = -1;
        private static string _query = string.Empty;   // what the search box holds; empty is the normal view
        private static int _leftSearchFrame = -1;      // backing out of search is an escape too
        /// <summary>
        /// Label plus description of each row, the text search matches; block titles have none here
        /// and match through BlockNames.
        /// </summary>
        private static readonly Dictionary<GameObject, string> RowTexts = new Dictionary<GameObject, string>();
        /// <summary>Rows and block titles, by the block they belong to.</summary>
        private static readonly Dictionary<GameObject, int> RowBlock = new Dictionary<GameObject, int>();

        /// <summary>The key of every row, by the object it is drawn as.</summary>
        private static readonly Dictionary<GameObject, string> RowKeys = new Dictionary<GameObject, string>();

        /// <summary>The settings Simple view keeps, named once each.</summary>
        private static readonly HashSet<string> SimpleKeys = new HashSet<string>
        {
            nameof(Cfg.ModEnabled), nameof(Cfg.CaltabexSkills), nameof(Cfg.CombatTempo),
            nameof(Cfg.ArmorSetBonus), nameof(Cfg.DeathRespawn),
            nameof(Cfg.Language), nameof(Cfg.CaltabexUi), nameof(Cfg.LoadingScreen),
            nameof(Cfg.StackFactor), nameof(Cfg.ItemWeight),
            nameof(Cfg.ExtraInventory), nameof(Cfg.EquipmentPage), nameof(Cfg.TrashBin),
            nameof(Cfg.TooltipCompare), nameof(Cfg.AutoEquipArmor),
            nameof(Cfg.Backpack), nameof(Cfg.BackpackOnBack),
            nameof(Cfg.CraftFromContainers), nameof(Cfg.BuildFromContainers),
            nameof(Cfg.AutoRepairEnabled), nameof(Cfg.Salvage),
            nameof(Cfg.MultiCraftEnabled), nameof(Cfg.CraftingSearch),
            nameof(Cfg.UseContainers),
            nameof(Cfg.CollectEnabled), nameof(Cfg.QuickStackEnabled),
            nameof(Cfg.RestockEnabled), nameof(Cfg.ChestCategories), nameof(Cfg.ChestSortButton),
            nameof(Cfg.BuildDrawers), nameof(Cfg.BuildFeedingTrough), nameof(Cfg.BuildBeeBoxes),
            nameof(Cfg.ManualRefill), nameof(Cfg.RefillEnabled), nameof(Cfg.StationChoice),
            nameof(Cfg.LazyCooking), nameof(Cfg.LazyHarvest), nameof(Cfg.TimersEnabled),
            nameof(Cfg.PortalPicker), nameof(Cfg.TravelRune), nameof(Cfg.PortalsOnMap),
            nameof(Cfg.FloatingItems), nameof(Cfg.InstantLoot),
            nameof(Cfg.RegrowChests), nameof(Cfg.RegrowCamps),
            nameof(Cfg.MarkersEnabled), nameof(Cfg.MinimapLogo), nameof(Cfg.MinimapClock), nameof(Cfg.Compass),
            nameof(Cfg.CornerHudSize), nameof(Cfg.WidgetArmour), nameof(Cfg.WidgetWeight),
            nameof(Cfg.StatusEffectList), nameof(Cfg.SkillProgress),
            nameof(Cfg.EnemyHealthNumber), nameof(Cfg.EnemyStars),
            nameof(Cfg.ShowHelmet), nameof(Cfg.SailOpacity), nameof(Cfg.MistOpacity)
        };
        /// <summary>
        /// Localised name of each block by its number, so searching for a block's name shows the
        /// whole block.
        /// </summary>
        private static readonly Dictionary<int, string> BlockNames = new Dictionary<int, string>();
        /// <summary>
        /// False only during a search build, which leaves out hints and the version line.
        /// </summary>
        private static bool _withHint = true;
        /// <summary>
        /// Number of the open block, or -1 outside any block.
        /// </summary>
        private static int _block = -1;
        /// <summary>
        /// Frame of each row object, picked up by AddRow and rewritten by ShowText.
        /// </summary>
        private static readonly Dictionary<GameObject, RowFrame> Frames = new Dictionary<GameObject, RowFrame>();
        /// <summary>
        /// Each text's size before FitText first shrank it.
        /// </summary>
        private static readonly Dictionary<TMP_Text, float> FullSizes = new Dictionary<TMP_Text, float>();
        /// <summary>
        /// Definitions already logged as having no row type, so each notice appears once.
        /// </summary>
        private static readonly HashSet<string> UnknownKinds = new HashSet<string>();

        /// <summary>Which modifiers may sit on a key. None of them counts as main key.</summary>
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.AltGr
        };

        /// <summary>
        /// Base of the handlers that tie one control to one config entry: Pull copies the entry's
        /// value into the control and SetInteractable turns the control on or off.
        /// </summary>
        private abstract class Row
        {
            /// <summary>The setting the row shows.</summary>
            public ConfigEntryBase Entry;
            /// <summary>
            /// Taken from the entry's tags; such rows are idle for non-admins and changes to them
            /// are pushed when the window closes.
            /// </summary>
            public bool AdminOnly;

            /// <summary>The switch of the block this belongs to, or null for a row that stands on its own.</summary>
            public ConfigEntry<bool> Master;
            /// <summary>
            /// Reason shown while Master is off; null together with Master.
            /// </summary>
            public string MasterWhy;

            /// <summary>Its label, description and height - written wherever the row is laid out.</summary>
            public RowFrame Frame;

            public abstract void Pull();
            public abstract void SetInteractable(bool value);
        }

        /// <summary>A row's description label and height, rewritten when the reason it is idle changes.</summary>
        private sealed class RowFrame
        {
            public TMP_Text Hint;
            public string Description;
            public LayoutElement Element;
            /// <summary>
            /// The label's insets, reused for the description so it lines up under the label.
            /// </summary>
            public float Left, Right;
            public bool Numeric;
            /// <summary>
            /// The text last written, compared to skip unchanged updates.
            /// </summary>
            public string Shown;
        }

        private sealed class ToggleRow : Row
        {
            public Button Control;
            public ConfigEntry<bool> Typed;
            public string OnKey = "btn.on", OffKey = "btn.off";
            /// <summary>
            /// Caption, switch look and fit are redone on each call because the caption swaps
            /// between the on and off keys.
            /// </summary>
            public override void Pull() { Control.GetComponentInChildren<TMP_Text>().text = Loc.T(Typed.Value ? OnKey : OffKey); CaltabexUi.Switch(Control, Typed.Value); FitButtonText(Control); }
            public override void SetInteractable(bool value) => Control.interactable = value;
        }

        private sealed class NumberRow : Row
        {
            public TMP_InputField Control;
            public Slider Slider;                      // null when no bounds are configured
            public ConfigEntry<float> Float;
            public ConfigEntry<int> Int;

            public override void Pull()
            {
                // Without notify, so refreshing does not fire the slider's listener; floats show
                // up to two decimals with a dot, so 1.5 reads "1.5" and 2 reads "2".
                if (Slider != null) Slider.SetValueWithoutNotify(Float != null ? Float.Value : Int.Value);
                Control.text = Float != null ? Float.Value.ToString("0.##", CultureInfo.InvariantCulture)
                                             : Int.Value.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Read-only as well as non-interactable, so an idle field cannot be typed in.
            /// </summary>
            public override void SetInteractable(bool value) { Control.interactable = value; if (Slider != null) Slider.interactable = value; Control.readOnly = !value; }

            /// <summary>Reads the field and stores it, inside the bounds the Configuration Manager advertises.</summary>
            public void Commit()
            {
                // Parsed with the invariant culture, so "1,5" does not parse; an unparsable field
                // stores nothing and Pull writes the stored value back.
                if (Float != null)
                {
                    if (float.TryParse(Control.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) Float.Value = Clamp(Float, value);
                }
                else
                {
                    if (int.TryParse(Control.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) Int.Value = Clamp(Int, value);
                }
                Pull();
            }

            private static T Clamp<T>(ConfigEntry<T> entry, T value)
            {
                var range = entry.Description?.AcceptableValues;
                // Values outside the entry's advertised acceptable values are clamped by them;
                // without any the typed value is stored as is.
                return range == null ? value : (T)range.Clamp(value);
            }
        }

        private sealed class PositionRow : Row
        {
            public TMP_InputField Control;
            public Slider Slider;
            public OwnPosition Position;
            public bool XAxis;
            private ConfigEntry<float> Share => XAxis ? Position.X : Position.Y;

            public int Max
            {
                get
                {
                    float room = XAxis ? Position.Room.x : Position.Room.y;
                    // Nothing to measure against yet? Nothing to stop at - the whole screen it is.
                    if (room < 1f) room = XAxis ? Screen.width : Screen.height;
                    // At least 1, which keeps Set from dividing by zero.
                    return Math.Max(1, Mathf.RoundToInt(room));
                }
            }

            public override void Pull()
            {
                int max = Max;
                // The stored fraction is clamped to 0..1 and shown in pixels, so 0.5 of a 1920
                // room shows 960.
                int current = Mathf.RoundToInt(Mathf.Clamp01(Share.Value) * max);
                if (Slider != null)
                {
                    if (!Mathf.Approximately(Slider.maxValue, max)) Slider.maxValue = max;
                    Slider.SetValueWithoutNotify(current);
                }
                Control.text = current.ToString(CultureInfo.InvariantCulture);
            }

            public override void SetInteractable(bool value) { Control.interactable = value; if (Slider != null) Slider.interactable = value; Control.readOnly = !value; }

            public void Set(float pixels)
            {
                int max = Max;
                // Pixels become a fraction of the room clamped to 0..1: 1868 of 1920 is 0.97292,
                // stored as 0.9729, which Pull shows as 1868 again.
                float fraction = Mathf.Clamp01(Mathf.Round(pixels) / max);
                // Fine enough to land the HUD on any pixel, coarse enough that the file
                // holds 0.9731 rather than 0.9731428338623.
                Share.Value = Mathf.Round(fraction * 10000f) / 10000f;
                Pull();
            }

            public void Commit()
            {
                // Typed pixels may carry decimals; an unparsable field changes nothing and Pull
                // rewrites it.
                if (float.TryParse(Control.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float pixels)) Set(pixels);
                Pull();
            }
        }

        private sealed class ColorRow : Row
        {
            public TMP_InputField Control;
            public Image Swatch;
            public ConfigEntry<Color> Typed;

            public override void Pull()
            {
                // Always eight hex digits; the swatch, when present, shows the colour itself.
                Control.text = ColorUtility.ToHtmlStringRGBA(Typed.Value);
                if (Swatch != null) Swatch.color = Typed.Value;
            }

            public override void SetInteractable(bool value) { Control.interactable = value; Control.readOnly = !value; }
        }

        private sealed class TextRow : Row
        {
            public TMP_InputField Control;
            public ConfigEntry<string> Typed;
            /// <summary>
            /// A null string shows as an empty field.
            /// </summary>
            public override void Pull() => Control.text = Typed.Value ?? string.Empty;
            public override void SetInteractable(bool value) { Control.interactable = value; Control.readOnly = !value; }
        }

        private sealed class DrawerKeyRow : Row
        {
            public TMP_Dropdown Control;
            public ConfigEntry<KeyCode> Typed;

            /// <summary>
            /// A stored key not in DrawerKeys shows the first option.
            /// </summary>
            public override void Pull()
                => Control.SetValueWithoutNotify(Math.Max(0, Array.IndexOf(Cfg.DrawerKeys, Typed.Value)));

            public override void SetInteractable(bool value) => Control.interactable = value;
        }

        private sealed class HotkeyRow : Row
        {
            public Button Control;
            public ConfigEntry<KeyboardShortcut> Typed;
            public Button Reset;
            public override void Pull()
            {
                TMP_Text label = Control.GetComponentInChildren<TMP_Text>();
                // While this row captures, the button shows the press prompt with its switch look
                // on.
                bool capturing = _capturing == this;
                label.text = capturing ? Loc.T("key.press") : ShortcutText(Typed.Value);
                CaltabexUi.Switch(Control, capturing);
                FitButtonText(Control);
            }
            /// <summary>
            /// The reset button follows the key button.
            /// </summary>
            public override void SetInteractable(bool value) { Control.interactable = value; if (Reset != null) Reset.interactable = value; }
        }

        private sealed class LanguageRow : Row
        {
            public TMP_Dropdown Control;
            public List<string> Ids; // parallel to the dropdown's options; "Auto" first
            public override void Pull()
            {
                // Compared without letter case; an id not in the list shows "Auto".
                int index = Ids.FindIndex(id => string.Equals(id, Cfg.Language.Value, StringComparison.OrdinalIgnoreCase));
                Control.SetValueWithoutNotify(index < 0 ? 0 : index);
            }
            public override void SetInteractable(bool value) => Control.interactable = value;
        }

        /// <summary>Escape closes the window while the game's menu is not up, and the menu does not hear it.</summary>
        /// <remarks>
        ///   Backing out of a key capture or the search box takes the key without closing.
        /// </remarks>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class EscapeClosesPatch
        {
            private static bool Prefix()
            {
                // The game's Menu.Update runs as usual unless the window is shown, the menu is
                // not, and Escape or B was pressed.
                if (!IsVisible || Menu.IsVisible() || !EscapePressed()) return true;
                // Backing out of a key capture or the search box handles the key itself.
                if (!KeyTaken) SetVisible(false);
                // Returning false makes Harmony skip Menu.Update for this frame, so the press does
                // not open the game menu, whether it closed the window or ended a capture or
                // search.
                return false;
            }
        }
    }
}
