/*
 * Shows an in-game panel where the local player edits one chest's sorting rules: category links,
 * per-item include and exclude marks, a priority and a name. An alt-use on a chest is caught by
 * InteractPatch, which calls Open; Open copies the chest's rules into _rules, Build creates the UI
 * once per CaltabexUi.Version, and Fill sets texts and icons before Layout sizes the panel and
 * Refresh recolours it. Every edit goes through Changed, which saves the working copy at once and
 * redraws. Tick keeps an open panel in step with the world, closing it by distance, death or
 * Escape and hiding it while the text box is up. The Menu and InventoryGui patches read IsVisible,
 * _hiddenForText and _closedFrame so the same key press does not also reach those screens.
 */
using System;
using System.Collections.Generic;
using TortaTra.Markers;
using TortaTra.UI;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TortaTra.Storage;

internal static class ChestRulesWindow
{
    /// <summary>
    /// Panel width in UI units; PerRow and the bottom button layout are both derived from it.
    /// </summary>
    private const float Width = 760f;
    /// <summary>
    /// Side margin, also reused as the size of each row's category icon and the height of the items
    /// label.
    /// </summary>
    private const float Left = 24f;
    private const float RowHeight = 34f;
    private const float GroupWidth = 250f;
    private const float IconSize = 36f;
    private const float IconGap = 4f;
    /// <summary>
    /// Cap on item icon rows, so at most PerRow() * 3 items are shown.
    /// </summary>
    private const int IconRows = 3;
    /// <summary>
    /// Distance in world units from player to chest beyond which Tick closes the window.
    /// </summary>
    private const float CloseDistance = 8f;

    /// <summary>
    /// Row text colours for state 2 (linked), 1 (partly linked or inherited) and 0 (not linked),
    /// picked by StateColor.
    /// </summary>
    private static readonly Color On = new(0.55f, 0.85f, 0.45f);
    private static readonly Color Part = new(0.95f, 0.8f, 0.35f);
    private static readonly Color Off = new(0.75f, 0.72f, 0.65f);
    /// <summary>
    /// Icon frame tints for an included prefab, an excluded prefab, and one with no mark.
    /// </summary>
    private static readonly Color InColor = new(0.35f, 0.8f, 0.3f, 0.9f);
    private static readonly Color OutColor = new(0.85f, 0.25f, 0.2f, 0.9f);
    private static readonly Color Neither = new(0f, 0f, 0f, 0.35f);

    /// <summary>
    /// One row per ChestCategories.Groups entry, in the same order, so a row index is a group
    /// index.
    /// </summary>
    private static readonly List<Row> GroupRows = new();
    /// <summary>
    /// Sized to the largest part count of any group and reused for whichever group is selected;
    /// Refresh hides the rows the current group does not use.
    /// </summary>
    private static readonly List<Row> PartRows = new();
    /// <summary>
    /// Rebuilt from scratch on every Fill.
    /// </summary>
    private static readonly List<IconCell> Icons = new();

    /// <summary>
    /// Reads Container's private m_nview; Ruleable rejects chests where it is null.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, ZNetView> GameView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    /// <summary>
    /// Calls Container's private CheckAccess for a player id; InteractPatch checks the delegate for
    /// null before use.
    /// </summary>
    private static readonly Func<Container, long, bool> MayOpen = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));

    private static GameObject _panel;
    private static TMP_Text _title;
    private static TMP_Text _note;
    private static TMP_Text _itemsLabel;
    private static TMP_Text _priorityValue;
    private static TMP_Text _priorityLabel;
    private static Button _nameButton;
    private static Button _minus;
    private static Button _plus;
    private static Button _detect;
    private static Button _reset;
    private static Button _close;
    private static Row _all;
    private static Row _whole;
    private static RectTransform _groups;
    private static RectTransform _parts;
    private static RectTransform _icons;
    private static Container _chest;
    /// <summary>
    /// Working copy of the open chest's rules; every change is written back through Changed.
    /// </summary>
    private static ChestRules.Rules _rules;
    /// <summary>
    /// Index into ChestCategories.Groups of the group whose parts the right column shows.
    /// </summary>
    private static int _group;
    /// <summary>
    /// Mirrors the last value sent to GUIManager.BlockInput so SetBlocked only sends changes.
    /// </summary>
    private static bool _blocked;
    /// <summary>
    /// True while the panel is hidden for the name text box; Tick still treats the window as open
    /// in that state.
    /// </summary>
    private static bool _hiddenForText;
    private static float _height;
    private static string _itemsText;
    private static string _hint;
    private static bool _hintGamepad;
    private static int _hintLanguage = -1;
    /// <summary>
    /// Frame in which an open panel was closed, read by the patches to swallow that frame's key
    /// press.
    /// </summary>
    private static int _closedFrame = -1;
    /// <summary>
    /// CaltabexUi.Version the current panel was built with; a different version makes Build rebuild
    /// it.
    /// </summary>
    private static int _look = -1;
    /// <summary>
    /// Chest renamed through NameInput and the time until which Tick watches for that name to
    /// arrive.
    /// </summary>
    private static Container _pendingName;
    private static float _pendingUntil;

    public static bool IsVisible => _panel != null && _panel.activeSelf;

    /// <summary>
    /// Rules apply only to chests with a network view that are not on a wagon or ship, and are not
    /// tombstones, bee boxes or feeding troughs.
    /// </summary>
    public static bool Ruleable(Container chest) =>
        chest != null && GameView(chest) != null && chest.m_wagon == null &&
        chest.GetComponentInParent<Ship>() == null && chest.GetComponent<TombStone>() == null &&
        chest.GetComponent<Bees.BeeBox>() == null && chest.GetComponent<Feeding.FeedingTrough>() == null;

    /// <summary>
    /// Returns the localized key hint, cached and rebuilt only when the Core.Loc version or gamepad
    /// mode changes; the $KEY tokens are resolved by Localization.Localize.
    /// </summary>
    internal static string Hint()
    {
        bool gamepad = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive();
        if (_hint != null && _hintLanguage == Core.Loc.Version && _hintGamepad == gamepad) return _hint;
        _hintLanguage = Core.Loc.Version;
        _hintGamepad = gamepad;
        string combo = gamepad ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
        _hint = Localization.instance.Localize($"\n[<color=yellow><b>{combo}</b></color>] " + Core.Loc.T("chestrules.button"));
        return _hint;
    }

    /// <summary>
    /// Requires the feature on and a ruleable chest; edits go to a copy of the stored rules, the
    /// group selection restarts at the first group, and SetAsLastSibling draws the panel above its
    /// siblings.
    /// </summary>
    private static void Open(Container chest)
    {
        if (chest == null || !ChestRules.On || !Ruleable(chest)) return;
        if (!Build()) return;

        _chest = chest;
        _rules = ChestRules.Of(chest).Copy();
        _group = 0;
        _hiddenForText = false;
        Fill();
        _panel.SetActive(true);
        _panel.transform.SetAsLastSibling();
        SetBlocked(true);
    }

    /// <summary>
    /// Falls back to the chest's localized m_name when it has no saved name. FillIcons must run
    /// before Layout, which sizes the icon area from Icons.Count, and Refresh runs last to colour
    /// the new rows and icons.
    /// </summary>
    private static void Fill()
    {
        string name = ChestRules.NameOf(_chest);
        _title.text = name.Length != 0 ? name : Localization.instance.Localize(_chest.m_name);
        _nameButton.GetComponentInChildren<TMP_Text>().text = Core.Loc.T("chestrules.name") + ": " + (name.Length != 0 ? name : Core.Loc.T("chestrules.noname"));
        _priorityLabel.text = Core.Loc.T("chestrules.priority");
        _detect.GetComponentInChildren<TMP_Text>().text = Core.Loc.T("chestrules.detect");
        _reset.GetComponentInChildren<TMP_Text>().text = Core.Loc.T("chestrules.reset");
        _close.GetComponentInChildren<TMP_Text>().text = Core.Loc.T("btn.close");
        _itemsText = Core.Loc.T("chestrules.items");
        _itemsLabel.text = _itemsText;
        FillIcons();
        Layout();
        Refresh();
    }

    /// <summary>
    /// Items in the chest come first, one per prefab; then prefabs saved in Include or Exclude but
    /// not in the chest are looked up in ObjectDB so marked items stay visible. Items with an empty
    /// prefab and unknown prefabs are skipped.
    /// </summary>
    private static void FillIcons()
    {
        foreach (IconCell cell in Icons) UnityEngine.Object.Destroy(cell.Frame.gameObject);
        Icons.Clear();

        HashSet<string> seen = new();
        List<ItemDrop.ItemData> items = new();
        Inventory inventory = _chest.GetInventory();
        if (inventory != null)
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string prefab = ChestCategories.PrefabOf(item);
                if (prefab.Length == 0 || !seen.Add(prefab)) continue;
                items.Add(item);
            }

        // The seen set also drops a prefab that appears in both Include and Exclude, so it gets
        // one icon.
        foreach (string saved in Union(_rules.Include, _rules.Exclude))
        {
            if (!seen.Add(saved)) continue;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(saved) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) items.Add(drop.m_itemData);
        }

        int perRow = PerRow();
        // With the constants above, 17 per row times 3 rows gives a cap of 51 icons; later items
        // are not shown.
        int limit = perRow * IconRows;
        for (int i = 0; i < items.Count && i < limit; i++) Icons.Add(NewIcon(items[i], i, perRow));
    }

    /// <summary>
    /// One gap is added back because the last icon has none after it: floor((760 - 48 + 4) / 40) =
    /// floor(716 / 40) = 17.
    /// </summary>
    private static int PerRow() => Mathf.Max(1, Mathf.FloorToInt((Width - Left * 2f + IconGap) / (IconSize + IconGap)));

    /// <summary>
    /// Yields every value of a then of b without removing duplicates; FillIcons filters them with
    /// its seen set.
    /// </summary>
    private static IEnumerable<string> Union(HashSet<string> a, HashSet<string> b)
    {
        foreach (string value in a) yield return value;
        foreach (string value in b) yield return value;
    }

    /// <summary>
    /// Places the icon in a grid from the top-left; for index 20 with 17 per row that is column 3,
    /// row 1, at (120, -40).
    /// </summary>
    private static IconCell NewIcon(ItemDrop.ItemData item, int index, int perRow)
    {
        GameObject frame = new GameObject("Item" + index, typeof(RectTransform), typeof(Image), typeof(Button));
        frame.transform.SetParent(_icons, false);
        RectTransform rect = (RectTransform)frame.transform;
        rect.pivot = new Vector2(0f, 1f);
        rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(IconSize, IconSize);
        rect.anchoredPosition = new Vector2(index % perRow * (IconSize + IconGap), -(index / perRow) * (IconSize + IconGap));

        Image image = frame.GetComponent<Image>();
        image.color = Neither;

        GameObject pictureObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        pictureObject.transform.SetParent(frame.transform, false);
        Image picture = pictureObject.GetComponent<Image>();
        picture.sprite = item.GetIcon();
        picture.preserveAspect = true;
        picture.raycastTarget = false;
        // Picture is inset 3 units inside the frame so the frame tint shows as a border.
        Stretch((RectTransform)pictureObject.transform, 3f);

        string prefab = ChestCategories.PrefabOf(item);
        IconCell cell = new IconCell { Prefab = prefab, Frame = image };

        Button button = frame.GetComponent<Button>();
        // Kept out of UI navigation; a click cycles the item's include and exclude mark.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(() => CycleItem(cell));

        string category = ChestCategories.Of(item, prefab);
        string group = ChestCategories.GroupOf(category);
        // Shows only the category name when it is itself a group, otherwise "Group / Category".
        string place = group == category ? ChestCategories.NameOf(category) : ChestCategories.NameOf(group) + " / " + ChestCategories.NameOf(category);
        frame.AddComponent<Pointer>().Text = Localization.instance.Localize(item.m_shared.m_name) + "  -  " + place;

        return cell;
    }

    /// <summary>
    /// Null or empty text restores the default items label.
    /// </summary>
    private static void ShowItem(string text)
    {
        if (_itemsLabel == null) return;
        _itemsLabel.text = string.IsNullOrEmpty(text) ? _itemsText : text;
    }

    /// <summary>
    /// Icon rows are the ceiling of count over per-row, from 1 to 3: 20 icons gives 19 / 17 + 1 =
    /// 2. The category columns are at least 7 rows tall. With 7 rows and 2 icon rows: itemsTop 358,
    /// iconsTop 384, noteTop 472, height 568.
    /// </summary>
    private static void Layout()
    {
        int rows = Icons.Count == 0 ? 1 : Mathf.Min(IconRows, (Icons.Count - 1) / PerRow() + 1);
        float columnHeight = Mathf.Max(ChestCategories.Groups.Length, 7) * RowHeight;
        float top = 108f;
        float itemsTop = top + columnHeight + 12f;
        float iconsTop = itemsTop + 26f;
        float noteTop = iconsTop + rows * (IconSize + IconGap) + 8f;
        _height = noteTop + 40f + 56f;

        // Groups take the left column, ending 486 from the right edge; parts start at 290 from the
        // left.
        MarkerUi.Place(_groups.gameObject, Left, 486f, top, top + columnHeight);
        MarkerUi.Place(_parts.gameObject, 290f, Left, top, top + columnHeight);
        MarkerUi.Place(_itemsLabel.gameObject, Left, Left, itemsTop, itemsTop + Left);
        MarkerUi.Place(_icons.gameObject, Left, Left, iconsTop, iconsTop + rows * (IconSize + IconGap));
        MarkerUi.Place(_note.gameObject, Left, Left, noteTop, noteTop + IconSize);

        // Three buttons 232 wide: Detect on the left, Reset in the middle with an 8-unit gap,
        // Close on the right.
        float half = 232f;
        float bottom = _height - 50f;
        MarkerUi.Place(_detect.gameObject, Left, Width - Left - half, bottom, bottom + 34f);
        MarkerUi.Place(_reset.gameObject, Left + half + 8f, Left + half + 8f, bottom, bottom + 34f);
        MarkerUi.Place(_close.gameObject, Width - Left - half, Left, bottom, bottom + 34f);

        _panel.GetComponent<RectTransform>().sizeDelta = new Vector2(Width, _height);
        // Sets the computed height, then lets ScreenFit adjust the panel to the screen.
        ScreenFit.Apply(_panel, Width, _height);
    }

    /// <summary>
    /// Row states are 2 linked, 1 partial or inherited, 0 off; "*" in Links marks the
    /// all-categories row.
    /// </summary>
    private static void Refresh()
    {
        _priorityValue.text = _rules.Priority.ToString();
        SetRow(_all, Core.Loc.T("chestrules.all"), _rules.Links.Contains("*") ? 2 : 0, null);

        for (int i = 0; i < ChestCategories.Groups.Length; i++)
        {
            ChestCategories.Group group = ChestCategories.Groups[i];
            SetRow(GroupRows[i], ChestCategories.NameOf(group.Id), GroupState(group), group.Id);
            // The selected group's row is drawn in full white, the others dimmed.
            GroupRows[i].Main.GetComponent<Image>().color = i == _group ? Color.white : new Color(0.75f, 0.75f, 0.75f, 0.85f);
        }

        ChestCategories.Group current = ChestCategories.Groups[_group];
        SetRow(_whole, Core.Loc.T("chestrules.whole").Replace("{0}", ChestCategories.NameOf(current.Id)), _rules.Links.Contains(current.Id) ? 2 : 0, current.Id);

        for (int i = 0; i < PartRows.Count; i++)
        {
            bool used = i < current.Parts.Length;
            PartRows[i].Main.gameObject.SetActive(used);
            if (!used) continue;
            string part = current.Parts[i];
            // A part shows 2 when linked itself and 1 when only its whole group is linked.
            int state = _rules.Links.Contains(part) ? 2 : _rules.Links.Contains(current.Id) ? 1 : 0;
            SetRow(PartRows[i], ChestCategories.NameOf(part), state, part);
        }

        foreach (IconCell cell in Icons)
            cell.Frame.color = _rules.Include.Contains(cell.Prefab) ? InColor
                : _rules.Exclude.Contains(cell.Prefab) ? OutColor : Neither;

        // Shows the "no rules" text when the rules are empty, otherwise the note with the priority
        // put in {0}.
        _note.text = (_rules.Empty ? Core.Loc.T("chestrules.none") : Core.Loc.T("chestrules.note").Replace("{0}", _rules.Priority.ToString())) + "\n" + Core.Loc.T("chestrules.legend");
    }

    /// <summary>
    /// 2 when the whole group is linked, 1 when any single part is linked, else 0.
    /// </summary>
    private static int GroupState(ChestCategories.Group group)
    {
        if (_rules.Links.Contains(group.Id)) return 2;
        foreach (string part in group.Parts) if (_rules.Links.Contains(part)) return 1;
        return 0;
    }

    private static Color StateColor(int state) => state == 2 ? On : state == 1 ? Part : Off;

    /// <summary>
    /// State 2 shows a large filled square in the box, state 1 a thin bar across the middle, state
    /// 0 no fill. A null id (the all row) gets no icon or count, and a count of 0 shows as blank.
    /// </summary>
    private static void SetRow(Row row, string name, int state, string id)
    {
        row.Name.text = name;
        row.Name.color = StateColor(state);
        row.Fill.gameObject.SetActive(state != 0);
        RectTransform fill = row.Fill.rectTransform;
        fill.anchorMin = new Vector2(0.2f, state == 1 ? 0.4f : 0.2f);
        fill.anchorMax = new Vector2(0.8f, state == 1 ? 0.6f : 0.8f);
        row.Fill.color = state == 2 ? On : Part;

        Sprite sprite = null;
        int count = id != null ? ChestCategories.CountOf(id, out sprite) : 0;
        row.Icon.sprite = sprite;
        row.Icon.enabled = sprite != null;
        row.Count.text = count > 0 ? count.ToString() : "";
    }

    /// <summary>
    /// Each edit is saved at once; there is no separate apply or cancel step.
    /// </summary>
    private static void Changed()
    {
        ChestRules.Save(_chest, _rules);
        Refresh();
    }

    private static void Flip(string id)
    {
        // Remove's result decides the toggle: an existing id is removed, a missing one added.
        if (!_rules.Links.Remove(id)) _rules.Links.Add(id);
        Changed();
    }

    /// <summary>
    /// Unlinks a linked group. Linking it also removes its single parts, so the group is stored
    /// once as a whole.
    /// </summary>
    private static void FlipGroup(int index)
    {
        ChestCategories.Group group = ChestCategories.Groups[index];
        if (_rules.Links.Remove(group.Id)) { Changed(); return; }
        _rules.Links.Add(group.Id);
        foreach (string part in group.Parts) _rules.Links.Remove(part);
        Changed();
    }

    /// <summary>
    /// Part indexes past the current group's part count are ignored.
    /// </summary>
    private static void FlipPart(int index)
    {
        ChestCategories.Group group = ChestCategories.Groups[_group];
        if (index >= group.Parts.Length) return;
        string part = group.Parts[index];
        // The whole-row flag must be dropped first, or the part would never light up.
        if (_rules.Links.Remove(group.Id))
        {
            // With parts A, B and C linked as a whole, clicking B leaves A and C linked one by
            // one.
            foreach (string other in group.Parts) if (other != part) _rules.Links.Add(other);
            Changed();
            return;
        }
        Flip(part);
    }

    /// <summary>
    /// Cycles an item through no mark, include, exclude and back to no mark.
    /// </summary>
    private static void CycleItem(IconCell cell)
    {
        if (string.IsNullOrEmpty(cell.Prefab)) return;
        if (_rules.Include.Remove(cell.Prefab)) _rules.Exclude.Add(cell.Prefab);
        else if (!_rules.Exclude.Remove(cell.Prefab)) _rules.Include.Add(cell.Prefab);
        Changed();
    }

    private static void Priority(int step)
    {
        // Stays inside ChestRules.MinPriority and MaxPriority; a press at a limit changes nothing.
        int next = Mathf.Clamp(_rules.Priority + step, ChestRules.MinPriority, ChestRules.MaxPriority);
        if (next == _rules.Priority) return;
        _rules.Priority = next;
        // With empty rules the new priority is kept only in the copy and shown, not saved; it is
        // stored with the next saving edit.
        if (_rules.Empty) { Refresh(); return; }
        Changed();
    }

    /// <summary>
    /// Links the category of each item in the chest unless its whole group is already linked;
    /// categories already present stay once in the set. Saves even when nothing was added.
    /// </summary>
    private static void Detect()
    {
        Inventory inventory = _chest.GetInventory();
        if (inventory == null) return;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            string category = ChestCategories.Of(item, ChestCategories.PrefabOf(item));
            if (_rules.Links.Contains(ChestCategories.GroupOf(category))) continue;
            _rules.Links.Add(category);
        }
        Changed();
    }

    /// <summary>
    /// Replaces every rule with a fresh Rules instance and saves it.
    /// </summary>
    private static void Reset()
    {
        _rules = new ChestRules.Rules();
        Changed();
    }

    /// <summary>
    /// NameInput holds this chest, so the typed name goes to it even if the window has closed by
    /// then.
    /// </summary>
    private static void AskName()
    {
        if (_chest == null || TextInput.instance == null) return;
        TextInput.instance.RequestText(new NameInput(_chest), Core.Loc.T("chestrules.name"), ChestRules.NameLength);
    }

    /// <summary>
    /// Does nothing unless the panel is visible or hidden for the text box.
    /// </summary>
    public static void Tick()
    {
        if (_panel == null || (!_panel.activeSelf && !_hiddenForText)) return;

        Player player = Player.m_localPlayer;
        // The window closes when the chest is gone, the feature is off, the player is missing or
        // dead, or more than 8 units away.
        if (_chest == null || !ChestRules.On || player == null || player.IsDead() ||
            Vector3.Distance(player.transform.position, _chest.transform.position) > CloseDistance)
        {
            Close();
            return;
        }

        // While the name box is open the panel hides and input blocking is released; otherwise the
        // blocked input would not reach the box.
        if (Typing())
        {
            if (!_hiddenForText)
            {
                _hiddenForText = true;
                _panel.SetActive(false);
                SetBlocked(false);
            }
            return;
        }

        // On return from the text box, Fill runs again so a new name shows in the title and the
        // name button.
        if (_hiddenForText)
        {
            _hiddenForText = false;
            _panel.SetActive(true);
            SetBlocked(true);
            Fill();
        }

        // The name typed into the keyboard arrives a moment after the box closes, so the button
        // would keep showing the old name until the chest was reopened.
        if (_pendingName == _chest && Time.time < _pendingUntil)
        {
            string name = ChestRules.NameOf(_chest);
            // Refills only when a non-empty stored name differs from the title, within the 2
            // seconds set by NameInput.
            if (_title.text != name && name.Length != 0) Fill();
        }

        // Escape or the gamepad B button closes the window.
        if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) Close();
    }

    /// <summary>
    /// True while the game's text input panel is active in the hierarchy.
    /// </summary>
    private static bool Typing()
    {
        TextInput box = TextInput.instance;
        return box != null && box.m_panel != null && box.m_panel.activeInHierarchy;
    }

    private static void Close()
    {
        // Records the frame only if the panel was visible, so the patches skip input only for a
        // real close.
        if (_panel != null && _panel.activeSelf) _closedFrame = Time.frameCount;
        if (_panel != null) _panel.SetActive(false);
        _chest = null;
        _hiddenForText = false;
        SetBlocked(false);
    }

    /// <summary>
    /// Ignores repeated values so GUIManager.BlockInput gets one call per change.
    /// </summary>
    private static void SetBlocked(bool blocked)
    {
        if (_blocked == blocked) return;
        _blocked = blocked;
        GUIManager.BlockInput(blocked);
    }

    /// <summary>
    /// Reuses the panel while the look is unchanged; returns false when there is no GUI, such as on
    /// a headless server.
    /// </summary>
    private static bool Build()
    {
        if (_panel != null && _look == CaltabexUi.Version) return true;
        // A theme change must rebuild the panel, not leave the previous look on screen.
        if (_panel != null) { UnityEngine.Object.Destroy(_panel); _panel = null; GroupRows.Clear(); PartRows.Clear(); }
        _look = CaltabexUi.Version;

        if (GUIManager.Instance == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return false;
        try
        {
            // The height of 600 is replaced by Layout once the content is known.
            _panel = CaltabexUi.Window(GUIManager.CustomGUIFront.transform, Width, 600f, false);
            _panel.name = "TortaTra_ChestRules";
            _panel.SetActive(false);

            _title = MarkerUi.Label(string.Empty, _panel.transform, 22, true, CaltabexUi.Accent, false);
            CaltabexUi.TitleLook(_title);
            _title.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
            _title.enableAutoSizing = true;
            _title.fontSizeMin = 12f;
            _title.fontSizeMax = 22f;
            MarkerUi.Place(_title.gameObject, Left, Left, 14f, 50f);

            _nameButton = MarkerUi.Button(string.Empty, _panel.transform, 16);
            _nameButton.onClick.AddListener(AskName);
            MarkerUi.Place(_nameButton.gameObject, Left, 456f, 60f, 96f);

            // Both the box and the row flip the "*" link.
            _all = MakeRow(_panel.transform, () => Flip("*"), () => Flip("*"));
            MarkerUi.Place(_all.Main.gameObject, 312f, 266f, 60f, 96f);

            _priorityLabel = MarkerUi.Label(string.Empty, _panel.transform, 16, false, new Color(0.9f, 0.85f, 0.7f), false);
            _priorityLabel.alignment = CaltabexUi.Align(TextAnchor.MiddleRight);
            _priorityLabel.enableAutoSizing = true;
            _priorityLabel.fontSizeMin = 10f;
            _priorityLabel.fontSizeMax = 16f;
            MarkerUi.Place(_priorityLabel.gameObject, 500f, 136f, 60f, 96f);

            _minus = MarkerUi.Button("-", _panel.transform, 18);
            _minus.onClick.AddListener(() => Priority(-1));
            MarkerUi.Place(_minus.gameObject, 632f, 94f, 60f, 96f);

            _priorityValue = MarkerUi.Label(string.Empty, _panel.transform, 18, true, Color.white, false);
            _priorityValue.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
            MarkerUi.Place(_priorityValue.gameObject, 666f, 60f, 60f, 96f);

            _plus = MarkerUi.Button("+", _panel.transform, 18);
            _plus.onClick.AddListener(() => Priority(1));
            MarkerUi.Place(_plus.gameObject, 702f, Left, 60f, 96f);

            _groups = Area("Groups");
            _parts = Area("Parts");
            _icons = Area("Items");

            for (int i = 0; i < ChestCategories.Groups.Length; i++)
            {
                int index = i;
                // The box toggles the group link; a click elsewhere on the row only selects the
                // group for the part column.
                Row row = MakeRow(_groups, () => FlipGroup(index), () => { _group = index; Refresh(); });
                MarkerUi.Place(row.Main.gameObject, 0f, 0f, i * RowHeight, (i + 1) * RowHeight - 3f);
                GroupRows.Add(row);
            }

            // Row 0 of the part column toggles the selected group as a whole.
            _whole = MakeRow(_parts, () => FlipGroup(_group), () => FlipGroup(_group));
            MarkerUi.Place(_whole.Main.gameObject, 0f, 0f, 0f, RowHeight - 3f);
            int maxParts = 0;
            foreach (ChestCategories.Group group in ChestCategories.Groups) maxParts = Math.Max(maxParts, group.Parts.Length);
            // Divides the part column, with a 4-unit gap between the left and right rows.
            const float split = GroupWidth - 27f;
            for (int i = 0; i < maxParts; i++)
            {
                int index = i;
                Row row = MakeRow(_parts, () => FlipPart(index), () => FlipPart(index));
                float line = 1 + i / 2;
                if (i % 2 == 0) MarkerUi.Place(row.Main.gameObject, 0f, split + 4f, line * RowHeight, (line + 1f) * RowHeight - 3f);
                else MarkerUi.Place(row.Main.gameObject, split + 4f, 0f, line * RowHeight, (line + 1f) * RowHeight - 3f);
                PartRows.Add(row);
            }

            _itemsLabel = MarkerUi.Label(string.Empty, _panel.transform, 15, false, CaltabexUi.Hint, true);
            _itemsLabel.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            _itemsLabel.enableAutoSizing = true;
            _itemsLabel.fontSizeMin = 10f;
            _itemsLabel.fontSizeMax = 15f;

            _note = MarkerUi.Label(string.Empty, _panel.transform, 14, false, CaltabexUi.Hint, true);
            _note.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
            _note.enableWordWrapping = true;
            _note.enableAutoSizing = true;
            _note.fontSizeMin = 10f;
            _note.fontSizeMax = 14f;

            _detect = MarkerUi.Button(string.Empty, _panel.transform, 17);
            _detect.onClick.AddListener(Detect);
            _reset = MarkerUi.Button(string.Empty, _panel.transform, 17);
            _reset.onClick.AddListener(Reset);
            _close = MarkerUi.Button(string.Empty, _panel.transform, 17);
            _close.onClick.AddListener(Close);
            return true;
        }
        catch (Exception e)
        {
            Core.Log.Error("Could not build the chest categories window: " + e);
            // A half-built panel is destroyed and the row lists emptied, so the next Open tries a
            // fresh build.
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null;
            GroupRows.Clear();
            PartRows.Clear();
            return false;
        }
    }

    /// <summary>
    /// Builds a row with a name, a check box, a fill for the box state, a category icon and a count
    /// on the right; SetRow sets the contents.
    /// </summary>
    private static Row MakeRow(Transform parent, Action onBox, Action onRow)
    {
        Button button = MarkerUi.Button(string.Empty, parent, 15);
        button.onClick.AddListener(() => onRow());
        Row row = new Row { Main = button, Name = button.GetComponentInChildren<TMP_Text>() };

        // A separate button for the box, because a click anywhere on the row would also switch group.
        GameObject boxObject = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(Button));
        boxObject.transform.SetParent(button.transform, false);
        RectTransform box = (RectTransform)boxObject.transform;
        box.pivot = new Vector2(0f, 0.5f);
        box.anchorMax = box.anchorMin = new Vector2(0f, 0.5f);
        box.sizeDelta = new Vector2(20f, 20f);
        box.anchoredPosition = new Vector2(8f, 0f);
        boxObject.GetComponent<Image>().color = new Color(0.85f, 0.8f, 0.65f, 0.9f);
        row.Box = boxObject.GetComponent<Button>();
        row.Box.navigation = new Navigation { mode = Navigation.Mode.None };
        row.Box.onClick.AddListener(() => onBox());

        GameObject insideObject = new GameObject("Inside", typeof(RectTransform), typeof(Image));
        insideObject.transform.SetParent(boxObject.transform, false);
        insideObject.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 1f);
        insideObject.GetComponent<Image>().raycastTarget = false;
        // Dark square inset 2 units inside the box, holding the fill.
        Stretch((RectTransform)insideObject.transform, 2f);

        GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        fillObject.transform.SetParent(insideObject.transform, false);
        row.Fill = fillObject.GetComponent<Image>();
        row.Fill.raycastTarget = false;
        RectTransform fill = (RectTransform)fillObject.transform;
        // Offsets are zero so the anchors that SetRow sets alone decide the fill's size.
        fill.offsetMin = fill.offsetMax = Vector2.zero;

        GameObject pictureObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        pictureObject.transform.SetParent(button.transform, false);
        row.Icon = pictureObject.GetComponent<Image>();
        row.Icon.preserveAspect = true;
        row.Icon.raycastTarget = false;
        RectTransform picture = (RectTransform)pictureObject.transform;
        picture.pivot = new Vector2(0f, 0.5f);
        picture.anchorMax = picture.anchorMin = new Vector2(0f, 0.5f);
        picture.sizeDelta = new Vector2(Left, Left);
        // Icon is 24 square, 34 from the left, just past the box.
        picture.anchoredPosition = new Vector2(RowHeight, 0f);

        row.Name.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
        RectTransform nameRect = row.Name.rectTransform;
        // The name starts at 34 + 24 + 6 = 64 and stops 36 from the right, leaving room for the
        // 32-wide count label.
        nameRect.offsetMin = new Vector2(RowHeight + Left + 6f, nameRect.offsetMin.y);
        nameRect.offsetMax = new Vector2(-36f, nameRect.offsetMax.y);

        row.Count = MarkerUi.Label(string.Empty, button.transform, 12, false, new Color(0.72f, 0.68f, 0.6f), false);
        row.Count.alignment = CaltabexUi.Align(TextAnchor.MiddleRight);
        RectTransform count = row.Count.rectTransform;
        count.anchorMin = new Vector2(1f, 0f);
        count.anchorMax = new Vector2(1f, 1f);
        count.pivot = new Vector2(1f, 0.5f);
        count.sizeDelta = new Vector2(32f, 0f);
        count.anchoredPosition = new Vector2(-6f, 0f);
        return row;
    }

    /// <summary>
    /// Anchors the rect to its parent's edges with the same inset on every side.
    /// </summary>
    private static void Stretch(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    /// <summary>
    /// Empty container parented to the panel; Layout sets its position and size.
    /// </summary>
    private static RectTransform Area(string name)
    {
        GameObject area = new GameObject(name, typeof(RectTransform));
        area.transform.SetParent(_panel.transform, false);
        return (RectTransform)area.transform;
    }

    /// <summary>
    /// UI parts of one category row, filled by MakeRow and updated by SetRow.
    /// </summary>
    private sealed class Row
    {
        public Button Main;
        public Button Box;
        public Image Fill;
        public Image Icon;
        public TMP_Text Name;
        public TMP_Text Count;
    }

    /// <summary>
    /// Prefab is the key checked against Include and Exclude; Frame is the image tinted for its
    /// state.
    /// </summary>
    private sealed class IconCell
    {
        public string Prefab;
        public Image Frame;
    }

    /// <summary>
    /// Hovering an icon shows its name and category in the items label; leaving restores the label.
    /// </summary>
    private sealed class Pointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Text;

        public void OnPointerEnter(PointerEventData data) => ShowItem(Text);
        public void OnPointerExit(PointerEventData data) => ShowItem(null);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class InteractPatch
    {
        /// <summary>
        /// Only an alt-use without hold by the local player on a ruleable chest, with the feature
        /// on, is taken over; anything else runs the game's Interact. __result reports the use as
        /// handled.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!alt || hold || !ChestRules.On || character == null || character != Player.m_localPlayer ||
                !ChestRulesWindow.Ruleable(__instance)) return true;

            __result = true;
            // Inside a guard stone area the player may not access, the use is swallowed without
            // opening the window.
            if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position))
                return false;

            // Another player's chest must still say so.
            long id = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            if (MayOpen != null && !MayOpen(__instance, id))
            {
                character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                return false;
            }

            ChestRulesWindow.Open(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    private static class EscapePatch
    {
        /// <summary>
        /// Skips Menu.Update only in a frame where Escape is pressed and the window is visible or
        /// was just closed, so that press does not also open the pause menu.
        /// </summary>
        private static bool Prefix() => (!IsVisible && _closedFrame != Time.frameCount) || !Input.GetKeyDown(KeyCode.Escape);
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class KeepChestPatch
    {
        /// <summary>
        /// Skips InventoryGui.Update while the window is visible, hidden for the text box, or
        /// closed in this frame.
        /// </summary>
        private static bool Prefix() => !IsVisible && !_hiddenForText && _closedFrame != Time.frameCount;
    }

    /// <summary>
    /// Text receiver for the name box: GetText fills it with the current name, and SetText saves
    /// the new name and starts the 2-second window Tick watches.
    /// </summary>
    private sealed class NameInput : TextReceiver
    {
        private readonly Container _for;
        public NameInput(Container chest) { _for = chest; }

        public string GetText() => ChestRules.NameOf(_for);

        public void SetText(string text)
        {
            if (_for == null) return;
            ChestRules.SaveName(_for, text);
            _pendingName = _for;
            _pendingUntil = Time.time + 2f;
        }
    }
}
