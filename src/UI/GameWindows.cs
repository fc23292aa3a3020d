/*
 * Restyles the inventory screen, the build menu, the main menu and the text input window through
 * Harmony postfixes. Each window pairs an Awake or Start patch, which dresses it once and stores
 * its CaltabexUiSkin, with a show patch that calls Show on that skin. Rows the game creates later
 * (grid elements, recipe rows, build buttons) are put in skip lists during the first dress, and
 * are dressed one by one as their lists refill; a CaltabexUiSkin component on a row marks it as
 * done. Equipped marks, header buttons and titles keep their first-seen values, so turning
 * CaltabexUi.On off restores them. A change of CaltabexUi.Version is noticed by comparing it with
 * cached look counters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI;

// The inventory screen, the build menu, the menu and the text input window.
internal static class GameWindows
{
    /// <summary>
    /// Snapshot of an equipped mark's sprite, image type and colour as the game had them; Show uses
    /// it to restore the mark when the look is off.
    /// </summary>
    private struct Mark
    {
        public Image     Image;
        public Sprite    Sprite;
        public Image.Type Type;
        public Color     Colour;
    }

    /// <summary>
    /// First-seen font sizes and auto-sizing flag of a label, so header scaling always starts from
    /// the authored values.
    /// </summary>
    private struct TextSize
    {
        public float Size, Max, Min;
        public bool  Auto;
    }

    /// <summary>
    /// Skin of the inventory screen, used by ShowPatch; while it is null ShowPatch does nothing.
    /// </summary>
    private static CaltabexUiSkin _screen;

    /// <summary>
    /// Reads the grid's private m_elements list through a field ref rather than looking the field
    /// up on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

    // What was on each equipped mark before it was restyled, so it can be put back when the look is turned off.
    private static readonly List<Mark>                  Marks    = new List<Mark>();
    /// <summary>
    /// Images already recorded in Marks, so KeepMark records each mark once and never replaces its
    /// original sprite with the restyled one.
    /// </summary>
    private static readonly HashSet<Image>              Marked   = new HashSet<Image>();
    /// <summary>
    /// Version the marks were last shown for; -1 until ShowMarks first runs, and any later
    /// difference makes the next grid update refresh every mark.
    /// </summary>
    private static          int                         _marksLook = -1;

    // The first element each grid had when it was last dressed.
    private static readonly Dictionary<InventoryGrid, InventoryElement> DressedGrids =
        new Dictionary<InventoryGrid, InventoryElement>();

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    private static class AwakePatch
    {
        /// <summary>
        /// Runs ahead of other postfixes on the same Awake.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(InventoryGui __instance)
        {
            // A failure is logged as a warning instead of escaping from InventoryGui.Awake, and
            // the window keeps the game's look.
            try
            {
                DressedGrids.Clear();   // the new panel is not in the old one
                // Grids, the recipe list and prefab patterns are left out of this dress because
                // their contents are dressed separately as they are filled.
                _screen = CaltabexUiSkin.Dress(__instance.gameObject, Skip(__instance), false, true);
                _screen.Pictures(Skip(__instance));
            }
            catch (Exception ex)
            {
                Log.Warning("CaltabexUI could not take the inventory screen: " + ex.Message);
            }
        }
    }

    // Shows the screen, then dresses the recipe rows.
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    private static class ShowPatch
    {
        /// <summary>
        /// Runs after other Show postfixes, so the skin is shown over the screen as the game and
        /// other patches left it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance)
        {
            if (_screen == null)
            {
                return;
            }
            _screen.Show();
            // Recipe rows are dressed only while the look is on; with it off, rows not dressed yet
            // stay as the game made them.
            if (CaltabexUi.On)
            {
                DressRecipes(__instance);
            }
        }
    }

    // New rows appear as the recipe list refills.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    private static class RecipesPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (CaltabexUi.On)
            {
                DressRecipes(__instance);
            }
        }
    }

    // Every grid dresses its own elements; an element already dressed is skipped.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
    private static class GridPatch
    {
        private static void Postfix(InventoryGrid __instance)
        {
            // Marks are refreshed before the On check, so turning the look off still restores
            // every recorded mark on the next grid update.
            if (_marksLook != CaltabexUi.Version)
            {
                ShowMarks();
            }
            if (!CaltabexUi.On)
            {
                return;
            }
            // No elements means nothing to dress and no marks to record.
            List<InventoryElement> elements = Elements(__instance);
            if (elements == null || elements.Count == 0)
            {
                return;
            }
            // Nothing to do while the grid still holds the elements it had when it was last dressed.
            InventoryElement dressedFirst;
            // The first element stands for the whole set: when the game rebuilds the list, the new
            // first element differs and every element is gone over again; a refresh of the same
            // elements returns here.
            if (DressedGrids.TryGetValue(__instance, out dressedFirst) && dressedFirst == elements[0])
            {
                return;
            }
            DressedGrids[__instance] = elements[0];
            foreach (InventoryElement element in elements)
            {
                if (element == null)
                {
                    continue;
                }
                // The equipped mark is recorded before the dressed check, and KeepMark ignores
                // repeats, so each element's mark is recorded once.
                KeepMark(element.m_equiped);
                if (element.GetComponent<CaltabexUiSkin>() == null)
                {
                    CaltabexUiSkin.Dress(element.gameObject).Pictures(null).Show();
                }
            }
        }
    }

    // The container header: the take-all and stack-all buttons sit on the title's line, and the titles are scaled.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static class HeaderPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            TMP_Text textPages = ExtraInventory.PagesTitle;
            // Buttons are realigned only once the header look for the current Version is in place;
            // on the update that applies a new look, alignment waits for the next UpdateContainer.
            if (CaltabexUi.On && _headerLook == CaltabexUi.Version)
            {
                OnTitleLine(__instance.m_takeAllButton, __instance.m_containerName);
                OnTitleLine(__instance.m_stackAllButton, __instance.m_containerName);
            }

            // The look is reapplied when Version changes or when the pages title is a different
            // object from the one seen last time.
            if (_headerLook == CaltabexUi.Version && _headerPagesTitle == textPages)
            {
                return;
            }
            _headerLook = CaltabexUi.Version;
            _headerPagesTitle = textPages;

            bool on = CaltabexUi.On;
            HeaderButtonLook(__instance.m_takeAllButton, on);
            HeaderButtonLook(__instance.m_stackAllButton, on);
            // The pages title is scaled like the container name; TitleLook does nothing when it is
            // null.
            TitleLook(__instance.m_containerName, on);
            TitleLook(textPages, on);
        }
    }

    // The build menu: the button containers are skipped by the screen's dress and get their rows dressed instead.
    [HarmonyPatch(typeof(BuildUi), "Awake")]
    private static class BuildAwakePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(BuildUi __instance)
        {
            try
            {
                // The three button containers are filled by the game at runtime, so they are kept
                // out of the menu's dress and their rows are dressed by DressBuildRows.
                List<Transform> skip = new List<Transform>{PieceButtons(__instance), SpecialButtons(__instance), TagButtons(__instance)};
                // Prefab fields lying under the build menu are added to the same skip list.
                AddPatterns(__instance, __instance.transform, skip);
                _build = CaltabexUiSkin.Dress(__instance.gameObject, skip, false, true);
                _build.Pictures(skip);
            }
            catch (Exception ex)
            {
                Log.Warning("CaltabexUI could not take the build menu: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
    private static class BuildOpenPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(BuildUi __instance)
        {
            if (_build == null)
            {
                return;
            }
            // The skin is shown before the rows are dressed, every time the build menu opens.
            _build.Show();
            if (CaltabexUi.On)
            {
                DressBuildRows(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
    private static class BuildPiecesPatch
    {
        private static void Postfix(BuildUi __instance)
        {
            if (CaltabexUi.On)
            {
                DressBuildRows(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(BuildUi), "UpdateTagButtons")]
    private static class BuildTagsPatch
    {
        private static void Postfix(BuildUi __instance)
        {
            if (CaltabexUi.On)
            {
                DressBuildRows(__instance);
            }
        }
    }

    // The main menu.
    [HarmonyPatch(typeof(Menu), "Start")]
    private static class MenuStartPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Menu __instance)
        {
            try
            {
                List<Transform> skip = new List<Transform>();
                // The menu has no runtime lists here, so only its prefab patterns are skipped.
                AddPatterns(__instance, __instance.transform, skip);
                _menu = CaltabexUiSkin.Dress(__instance.gameObject, skip, false, true);
                _menu.Pictures(skip);
            }
            catch (Exception ex)
            {
                Log.Warning("CaltabexUI could not take the menu: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    private static class MenuShowPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            if (_menu != null)
            {
                _menu.Show();
            }
        }
    }

    // The sign, rename and portal-tag input.
    [HarmonyPatch(typeof(TextInput), "Awake")]
    private static class TextInputAwakePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(TextInput __instance)
        {
            try
            {
                // The whole text window is dressed, with nothing skipped.
                _textInput = CaltabexUiSkin.Dress(__instance.gameObject, null, false, true);
                _textInput.Pictures(null);
            }
            catch (Exception ex)
            {
                Log.Warning("CaltabexUI could not take the text window: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(TextInput), "RequestText")]
    private static class TextInputShowPatch
    {
        /// <summary>
        /// RequestText opens the window, so the skin is shown there.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            if (_textInput != null)
            {
                _textInput.Show();
            }
        }
    }

    /// <summary>
    /// Records the mark's own look the first time it is seen and applies the current look at once,
    /// so a mark found while the look is on is restyled without waiting for a Version change.
    /// </summary>
    private static void KeepMark(Image mark)
    {
        if (mark == null || !Marked.Add(mark))
        {
            return;
        }
        Mark remembered = new Mark{Image = mark, Sprite = mark.sprite, Type = mark.type, Colour = mark.color};
        Marks.Add(remembered);
        Show(remembered, CaltabexUi.On);
    }

    private static void ShowMarks()
    {
        // The Version is stored first, so GridPatch calls this once per change.
        _marksLook = CaltabexUi.Version;
        bool on = CaltabexUi.On;
        // Walks backwards so RemoveAt leaves the indices still to visit unchanged; a destroyed
        // image is dropped from both Marks and Marked.
        for (int i = Marks.Count - 1; i >= 0; i--)
        {
            if (Marks[i].Image == null)
            {
                Marked.Remove(Marks[i].Image);
                Marks.RemoveAt(i);
                continue;
            }
            Show(Marks[i], on);
        }
    }

    private static void Show(Mark mark, bool on)
    {
        Image image   = mark.Image;
        // The sliced type lets the worn-mark sprite stretch over the mark's rect with its borders
        // kept.
        image.sprite  = on ? CaltabexUiDecor.WornMark() : mark.Sprite;
        image.type    = on ? Image.Type.Sliced : mark.Type;
        image.color   = on ? CaltabexUi.Accent : mark.Colour;
    }

    private static void DressRecipes(InventoryGui gui)
    {
        DressRows(gui.m_recipeListRoot);
    }

    // Dresses every child row not dressed yet.
    private static void DressRows(Transform list)
    {
        if (list == null)
        {
            return;
        }
        // Rows already dressed carry a CaltabexUiSkin and are skipped, so repeated refills dress only
        // new rows.
        foreach (Transform child in list)
        {
            if (child.GetComponent<CaltabexUiSkin>() != null)
            {
                continue;
            }
            // A row is dressed with no skips, gets its pictures and is shown at once.
            CaltabexUiSkin.Dress(child.gameObject, null, false, false).Pictures(null).Show();
        }
    }

    /// <summary>
    /// Size forced on the take-all and stack-all buttons while the look is on.
    /// </summary>
    private static readonly Vector2                              HeaderButton  = new Vector2(133f, 30f);
    /// <summary>
    /// Authored size and anchored position of each header button, recorded on first sight and used
    /// when the look is turned off.
    /// </summary>
    private static readonly Dictionary<RectTransform, Vector2>  ButtonSizes   =
        new Dictionary<RectTransform, Vector2>();
    private static readonly Dictionary<RectTransform, Vector2>  ButtonPlaces  =
        new Dictionary<RectTransform, Vector2>();
    /// <summary>
    /// Four-corner buffer shared by the GetWorldCorners calls, reused instead of allocating on
    /// every update.
    /// </summary>
    private static readonly Vector3[]                           HeaderCorners = new Vector3[4];

    // Moves the button vertically until its middle lines up with the title's middle.
    private static void OnTitleLine(Button button, TMP_Text title)
    {
        if (button == null || title == null)
        {
            return;
        }
        // Corner 0 is bottom-left and corner 1 top-left, so their mean y is the vertical middle;
        // with a title middle at 500 and a button middle at 488, the gap is 12 and the button
        // moves up 12 world units.
        title.rectTransform.GetWorldCorners(HeaderCorners);
        float titleMiddle = (HeaderCorners[0].y + HeaderCorners[1].y) * 0.5f;
        RectTransform rect = (RectTransform)button.transform;
        rect.GetWorldCorners(HeaderCorners);
        float buttonMiddle = (HeaderCorners[0].y + HeaderCorners[1].y) * 0.5f;
        float gap = titleMiddle - buttonMiddle;
        // Gaps up to 0.01 are ignored, so a button already in line is not moved on every update.
        if (Mathf.Abs(gap) > 0.01f)
        {
            rect.position += new Vector3(0f, gap, 0f);
        }
    }

    private static readonly Dictionary<TMP_Text, TextSize>     TextSizes    =
        new Dictionary<TMP_Text, TextSize>();
    /// <summary>
    /// Version the header look was last applied for, -1 until the first application.
    /// </summary>
    private static int                                          _headerLook  = -1;
    private static TMP_Text                                     _headerPagesTitle;

    /// <summary>
    /// Label font size of the header buttons while the look is on; auto-sizing then runs between 10
    /// and this value.
    /// </summary>
    private const float HeaderWords = 15f;
    /// <summary>
    /// Titles shrink to this fraction; an authored 40 becomes 28.8.
    /// </summary>
    private const float HeaderTitle = 0.72f;      // of whatever size was authored

    private static CaltabexUiSkin                                   _build;
    private static CaltabexUiSkin                                   _menu;
    private static CaltabexUiSkin                                   _textInput;

    /// <summary>
    /// Private BuildUi containers read through field refs; their children are the rows
    /// DressBuildRows dresses.
    /// </summary>
    private static readonly AccessTools.FieldRef<BuildUi, RectTransform> PieceButtons   =
        AccessTools.FieldRefAccess<BuildUi, RectTransform>("m_pieceButtonsContainer");

    private static readonly AccessTools.FieldRef<BuildUi, RectTransform> SpecialButtons =
        AccessTools.FieldRefAccess<BuildUi, RectTransform>("m_specialButtonsContainer");

    private static readonly AccessTools.FieldRef<BuildUi, RectTransform> TagButtons     =
        AccessTools.FieldRefAccess<BuildUi, RectTransform>("m_tagListScrollContent");

    private static void HeaderButtonLook(Button button, bool on)
    {
        if (button == null)
        {
            return;
        }
        RectTransform rect = (RectTransform)button.transform;
        Vector2 baseSize;
        if (!ButtonSizes.TryGetValue(rect, out baseSize))
        {
            // The first-seen size is kept, so turning the look off returns the authored size
            // however often it was toggled.
            ButtonSizes[rect] = baseSize = rect.sizeDelta;
        }
        // The original position is only put back when the look is turned off.
        Vector2 basePos;
        if (!ButtonPlaces.TryGetValue(rect, out basePos))
        {
            ButtonPlaces[rect] = basePos = rect.anchoredPosition;
        }
        // While on, only the size is forced; the position is left to OnTitleLine, which moves the
        // button on each container update.
        rect.sizeDelta = on ? HeaderButton : baseSize;
        if (!on)
        {
            rect.anchoredPosition = basePos;
        }
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label == null)
        {
            return;
        }
        TextSize was = Remember(label);
        label.enableAutoSizing = on ? true : was.Auto;
        label.fontSizeMax = on ? HeaderWords : was.Max;
        // Mathf.Min keeps the minimum at or below HeaderWords; with 15 it is 10.
        label.fontSizeMin = on ? Mathf.Min(10f, HeaderWords) : was.Min;
        label.fontSize    = on ? HeaderWords : was.Size;
    }

    private static void TitleLook(TMP_Text title, bool on)
    {
        if (title == null)
        {
            return;
        }
        TextSize was = Remember(title);
        // Scaling starts from the remembered size, not the current one, so repeated calls give
        // 0.72 of the authored size instead of compounding.
        title.fontSize    = on ? was.Size * HeaderTitle : was.Size;
        title.fontSizeMax = on ? was.Max  * HeaderTitle : was.Max;
        // The minimum drops to the scaled size when needed; Min 30 with Size 40 becomes 28.8, so
        // auto-sizing can reach the new size.
        title.fontSizeMin = on ? Mathf.Min(was.Min, was.Size * HeaderTitle) : was.Min;
    }

    /// <summary>
    /// Returns the sizes stored the first time this label was seen; later calls never update them.
    /// </summary>
    private static TextSize Remember(TMP_Text text)
    {
        TextSize was;
        if (!TextSizes.TryGetValue(text, out was))
        {
            TextSizes[text] = was = new TextSize{Size = text.fontSize, Max = text.fontSizeMax,
                                                 Min = text.fontSizeMin, Auto = text.enableAutoSizing};
        }
        return was;
    }

    private static void DressBuildRows(BuildUi ui)
    {
        // Each container is null-checked in DressRows, so a missing one is skipped.
        DressRows(PieceButtons(ui));
        DressRows(SpecialButtons(ui));
        DressRows(TagButtons(ui));
    }

    /// <summary>
    /// Collects what the screen's dress leaves out: each InventoryGrid, inactive ones included, the
    /// recipe list root, and prefab patterns of the screen and of its skills and texts dialogs that
    /// lie under the screen.
    /// </summary>
    private static List<Transform> Skip(InventoryGui gui)
    {
        List<Transform> skip = new List<Transform>();
        foreach (InventoryGrid grid in gui.GetComponentsInChildren<InventoryGrid>(true))
        {
            skip.Add(grid.transform);
        }
        if (gui.m_recipeListRoot != null)
        {
            skip.Add(gui.m_recipeListRoot);
        }
        AddPatterns(gui, gui.transform, skip);
        foreach (SkillsDialog dialog in gui.GetComponentsInChildren<SkillsDialog>(true))
        {
            AddPatterns(dialog, gui.transform, skip);
        }
        foreach (TextsDialog dialog in gui.GetComponentsInChildren<TextsDialog>(true))
        {
            AddPatterns(dialog, gui.transform, skip);
        }
        return skip;
    }

    // Adds every GameObject field of the owner whose name ends in "Prefab" and which lies under root.
    private static void AddPatterns(object owner, Transform root, List<Transform> skip)
    {
        // Only instance fields of the owner's runtime type, public or not, are searched.
        foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (field.FieldType != typeof(GameObject) || !field.Name.EndsWith("Prefab"))
            {
                continue;
            }
            GameObject prefab = field.GetValue(owner) as GameObject;
            // IsChildOf also holds for deeper descendants of root.
            if (prefab != null && prefab.transform.IsChildOf(root))
            {
                skip.Add(prefab.transform);
            }
        }
    }
}
