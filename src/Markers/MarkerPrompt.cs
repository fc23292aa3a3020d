using System;
using System.Collections.Generic;
using TortaTra.Core;
using TortaTra.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Markers;

/// <summary>
/// The window in which a new marker is named. The group names already in use are offered as buttons beneath the field.
/// It takes the keys while it is open, closes on escape before the game's menu sees that key, and blocks the game's input behind it.
/// </summary>
internal static class MarkerPrompt
{
    private const float Width = 460f;
    private const float Height = 300f;

    /// <summary>
    /// The most group names offered at once, laid out as three rows of two buttons beneath the field.
    /// </summary>
    private const int Suggestions = 6;

    private static GameObject _panel;
    private static TMP_Text _title;
    private static TMP_InputField _field;
    private static Action<string> _done;
    private static bool _blocked;

    /// <summary>The suggestion buttons, made once and shown as far as there are names to offer.</summary>
    private static readonly List<Button> SuggestionButtons = new(Suggestions);

    /// <summary>The names the buttons offer right now, in button order.</summary>
    private static readonly List<string> SuggestionNames = new(Suggestions);

    /// <summary>
    /// The frame the window was last shown, and the frame it was last closed.
    /// The key that opened the window must not confirm it in the same frame, and the key that closed it must not reach anything else in that frame.
    /// </summary>
    private static int _shownFrame = -1;

    private static int _closedFrame = -1;

    /// <summary>The name the window opened on, to tell whether the player has typed anything yet.</summary>
    private static string _offered = string.Empty;

    /// <summary>The look version the window was built with, so that a change of the interface rebuilds it.</summary>
    private static int _look = -1;

    /// <summary>Whether the name window is on the screen.</summary>
    public static bool IsVisible => _panel != null && _panel.activeSelf;

    /// <summary>
    /// Whether the window holds the keys: while it is open, and in the frame it was closed, so that the key that closed it reaches nothing else.
    /// </summary>
    public static bool TakesKeys => IsVisible || Time.frameCount == _closedFrame;

    /// <summary>
    /// Escape closes the name window before the game's menu gets to handle it.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    private static class EscapePatch
    {
        private static bool Prefix()
        {
            // Returning false keeps the game's menu from opening on the same escape that closes
            // this window.
            if (!TakesKeys || !Input.GetKeyDown(KeyCode.Escape)) return true;
            Cancel();
            return false;
        }
    }

    /// <summary>Opens the window with a title and a starting name, handing the confirmed name to <paramref name="done"/>.</summary>
    public static void Show(string title, string text, Action<string> done)
    {
        // Nothing is set up when there is no window to show, so the caller's callback is never run
        // and never kept.
        if (!Build()) return;
        _done = done;
        _title.text = title;
        _offered = text ?? string.Empty;
        _field.text = _offered;
        ScreenFit.Apply(_panel, Width, Height);
        _panel.SetActive(true);
        _panel.transform.SetAsLastSibling();
        // Tick skips this frame, so the enter that opened the window cannot also confirm it.
        _shownFrame = Time.frameCount;

        // Blocked before the field takes focus, so the keys typed into it do not also reach the
        // game behind.
        SetBlocked(true);
        // Filled after the field holds the starting name, so the latest groups are offered rather
        // than matches.
        FillSuggestions();
        _field.Select();
        _field.ActivateInputField();
    }

    /// <summary>Closes the window without naming anything.</summary>
    public static void Cancel() => Close(null);

    /// <summary>Confirms the cleaned name and closes, an empty name confirming nothing.</summary>
    private static void Confirm(string text)
    {
        string name = MarkerStore.Clean(text);
        // An empty name leaves the window open rather than closing it unnamed.
        if (name.Length == 0) return;
        Close(name);
    }

    /// <summary>Closes the window and hands the name over when naming was confirmed.</summary>
    private static void Close(string name)
    {
        // The callback is taken and cleared before it runs, so a callback that opens the window
        // again keeps its new one and a second close cannot hand the name over twice.
        Action<string> done = _done;
        _done = null;
        // Only a close of a shown window marks the frame, so a cancel on an already closed window
        // does not swallow keys.
        if (IsVisible) _closedFrame = Time.frameCount;
        if (_panel != null) _panel.SetActive(false);
        SetBlocked(false);
        // Run last, after input is released, so the callback sees the window closed; a cancel
        // passes null and hands over nothing.
        if (name != null) done?.Invoke(name);
    }

    /// <summary>Blocks or releases the game's input under the open window.</summary>
    private static void SetBlocked(bool blocked)
    {
        // BlockInput is only called on a real change, so each block is released exactly once.
        if (_blocked == blocked) return;
        _blocked = blocked;
        Jotunn.Managers.GUIManager.BlockInput(blocked);
    }

    /// <summary>Reads enter and escape while the window is open, and closes it when there is no player any more.</summary>
    public static void Tick()
    {
        if (!IsVisible) return;
        // With no player left there is no store to add to, so the window is cancelled rather than
        // left open.
        if (Player.m_localPlayer == null)
        {
            Cancel();
            return;
        }
        // A frame untouched, so that the key that opened the window cannot confirm it at once.
        if (Time.frameCount == _shownFrame) return;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            Confirm(_field.text);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape)) Cancel();
    }

    /// <summary>Every group, the one named last first.</summary>
    private static List<string> LatestFirst()
    {
        List<string> names = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<Marker> all = MarkerStore.All;
        // Walked from the end, so the group put down last comes first; the set keeps only the
        // first spelling met of names that differ only in case.
        for (int i = all.Count - 1; i >= 0; i--)
            if (all[i] != null && seen.Add(all[i].Name)) names.Add(all[i].Name);
        return names;
    }

    /// <summary>
    /// Fills the buttons from what the field holds: while it still holds the name the window opened on, the latest groups are offered;
    /// once the player types, the groups starting with the text come first, then those that contain it.
    /// </summary>
    private static void FillSuggestions()
    {
        SuggestionNames.Clear();
        string text = _field != null ? _field.text : string.Empty;
        // Compared with the opening name rather than tested for emptiness, so the latest groups
        // stay on offer until the player types.
        bool fresh = text == _offered;
        // While fresh the text is empty, and every name starts with and contains the empty text,
        // so all names pass both filters.
        string typed = fresh ? string.Empty : MarkerStore.Clean(text);
        // With no readable list no names are offered and every button is hidden.
        List<string> names = MarkerStore.Ensure() ? fresh ? LatestFirst() : MarkerStore.GroupNames() : new List<string>();
        foreach (string name in names)
            if (SuggestionNames.Count < Suggestions && name.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) SuggestionNames.Add(name);
        // The second pass adds names that contain the text elsewhere, skipping those the first
        // pass already took, up to six in all.
        foreach (string name in names)
            if (SuggestionNames.Count < Suggestions && !SuggestionNames.Contains(name) && name.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0) SuggestionNames.Add(name);
        for (int i = 0; i < SuggestionButtons.Count; i++)
        {
            Button button = SuggestionButtons[i];
            bool shown = i < SuggestionNames.Count;
            button.gameObject.SetActive(shown);
            // Buttons past the names on offer are hidden, not emptied, so a click on one can never
            // confirm a stale name.
            if (shown) button.GetComponentInChildren<TMP_Text>().text = SuggestionNames[i];
        }
    }

    /// <summary>Makes the window the first time it is opened and after each change of the look, and says whether there is a window to show.</summary>
    private static bool Build()
    {
        // The window is rebuilt only when the look version moved on since it was built.
        if (_panel != null && _look == CaltabexUi.Version) return true;
        if (_panel != null)
        {
            GameObject.Destroy(_panel);
            _panel = null;
            // The old buttons belong to the destroyed panel and must not be reused.
            SuggestionButtons.Clear();
        }
        // Set before the checks below, so a failed build is not retried each time until the look
        // changes again.
        _look = CaltabexUi.Version;
        if (Jotunn.Managers.GUIManager.Instance == null || Jotunn.Managers.GUIManager.IsHeadless() || Jotunn.Managers.GUIManager.CustomGUIFront == null) return false;
        try
        {
            _panel = CaltabexUi.Window(Jotunn.Managers.GUIManager.CustomGUIFront.transform, Width, Height, false);
            _panel.name = "TortaTra_MarkerPrompt";
            _panel.SetActive(false);

            _title = MarkerUi.Label(string.Empty, _panel.transform, 20, true, CaltabexUi.Accent);
            CaltabexUi.TitleLook(_title);
            _title.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
            MarkerUi.Place(_title.gameObject, 20, 20, 16, 46);

            _field = MarkerUi.Field(_panel.transform, Core.Loc.T("marker.name"));
            // Typing is held to the stored length, so the cleaned name is never cut short.
            _field.characterLimit = MarkerStore.MaxNameLength;
            MarkerUi.Place(_field.gameObject, 30, 30, 56, 92);
            _field.onValueChanged.AddListener(_ => FillSuggestions());

            TMP_Text groupsLabel = MarkerUi.Label(Core.Loc.T("marker.groups"), _panel.transform, 13, false, CaltabexUi.Hint, true);
            groupsLabel.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            MarkerUi.Place(groupsLabel.gameObject, 30, 30, 98, 118);

            SuggestionButtons.Clear();
            for (int i = 0; i < Suggestions; i++)
            {
                // Copied per pass, so each click handler keeps its own button index rather than
                // the loop's last value.
                int index = i;
                // Two columns 205 apart and three rows 36 apart; button 3 sits at left 235, top
                // 158.
                float left = 30 + i % 2 * 205;
                float top = 122 + i / 2 * 36;
                Button button = MarkerUi.Button(string.Empty, _panel.transform, 14);
                // Each button is 195 wide: the right inset is the width less left less 195, e.g.
                // 460 - 30 - 195 = 235.
                MarkerUi.Place(button.gameObject, left, Width - left - 195, top, top + 32);
                button.onClick.AddListener(() =>
                {
                    // Checked again on click, in case the list shrank since the button was shown.
                    if (index < SuggestionNames.Count) Confirm(SuggestionNames[index]);
                });
                SuggestionButtons.Add(button);
            }

            Button ok = MarkerUi.Button(Core.Loc.T("btn.ok"), _panel.transform, 16);
            MarkerUi.Place(ok.gameObject, 30, 235, 242, 280);
            ok.onClick.AddListener(() => Confirm(_field.text));
            Button cancel = MarkerUi.Button(Core.Loc.T("btn.cancel"), _panel.transform, 16);
            MarkerUi.Place(cancel.gameObject, 235, 30, 242, 280);
            cancel.onClick.AddListener(Cancel);
            return true;
        }
        catch (Exception e)
        {
            Core.Log.Error("Could not build the marker name window: " + e);
            // A half built panel is destroyed so the window is never shown incomplete.
            if (_panel != null) GameObject.Destroy(_panel);
            _panel = null;
            return false;
        }
    }
}
