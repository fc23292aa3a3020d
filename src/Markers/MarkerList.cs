using System;
using System.Collections.Generic;
using TortaTra.Core;
using TortaTra.Portals;
using TortaTra.UI;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TortaTra.Markers
{
    /// <summary>
    /// The large map's side panel: every marker, grouped by name. Open a group to find any of its
    /// markers on the map; switch it off to hide its pins.
    /// </summary>
    internal static class MarkerList
    {
        /// <summary>
        /// Every size below is in panel pixels. Top and Bottom are anchor fractions of the map's
        /// height, not pixels.
        /// </summary>
        private const float Width = 340;
        private const float HeaderHeight = 56;
        private const float Top = 0.9f;
        private const float Bottom = 0.1f;
        private const float ListTop = 78;
        private const float ListBottom = 16;
        private const float RowHeight = 30;
        private const float ConfirmSeconds = 3f;
        private enum SortMode { Name, Distance, Count }

        private static Minimap _map;
        private static Minimap _failedFor;
        private static GameObject _panel;
        private static GameObject _body;
        private static TMPro.TMP_Text _title;
        private static TMPro.TMP_Text _collapseLabel;
        private static TMPro.TMP_Text _allLabel;
        /// <summary>
        /// The show-all button starts here, just right of the title. The title is placed 18 in from
        /// the left and 204 in from the right, so the two do not overlap.
        /// </summary>
        private const float HeaderToggleLeft = 142;
        private static TMPro.TMP_InputField _search;
        private static TMPro.TMP_Text _sortLabel;
        private static Transform _content;
        private static ScrollRect _scroll;
        private static SortMode _sort = SortMode.Name;
        private static bool _collapsed;
        /// <summary>
        /// Names are matched without regard to case, the same way Groups() keys its dictionary.
        /// Otherwise "Cave" and "cave" would open and fold separately.
        /// </summary>
        private static readonly HashSet<string> Open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A group with up to FirstShown + 1 markers lists them all. Folding away a single marker
        /// would only swap it for a "more" row of the same height.
        /// </summary>
        private const int FirstShown = 10;
        private static bool _dirty = true;
        /// <summary>
        /// Starts at -1 so the first Tick after a build sees a change and fills the list.
        /// </summary>
        private static int _revision = -1;
        private static bool _wasShown;
        /// <summary>
        /// Holds the frame in which Escape left the search box. Typing stays true for that whole
        /// frame.
        /// </summary>
        private static int _leftFieldFrame = -1;
        private static string _confirmGroup;
        private static float _confirmUntil;
        /// <summary>
        /// -1 never equals CaltabexUi.Version once a build has stored it. A panel built before the look
        /// changed is therefore always rebuilt.
        /// </summary>
        private static int _look = -1;
        private static readonly Color RowEven = new Color(1f, 1f, 1f, 0.035f);
        private static readonly Color RowOdd = new Color(0f, 0f, 0f, 0.12f);
        private static readonly Color DoneColour = new Color(0.55f, 0.53f, 0.50f);

        // Icon buttons are fixed squares; buttons with a word get a wider fixed slot.
        private const float ToolSide = 28;
        private const float ToolText = 76;

        /// <summary>Whether anything will appear on the map at all.</summary>
        private static bool AnyShown()
        {
            if (!MarkerStore.Ensure())
            {
                return false;
            }
            foreach (Marker marker in MarkerStore.All)
            {
                if (!MarkerStore.IsHidden(marker.Name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The search box has the keyboard, so Minimap's own shortcuts must not fire.</summary>
        public static bool Typing
        {
            get
            {
                // The Escape that leaves a field must not also reach Minimap, which would close the map.
                return (_search != null && _search.isFocused) || Time.frameCount == _leftFieldFrame;
            }
        }

        /// <summary>
        /// Whether the pointer is over the panel. Minimap clicks by polling the mouse button rather
        /// than through Unity events, so clicking a Button also pins a marker underneath it; this is
        /// what stops that.
        /// </summary>
        public static bool PointerOver
        {
            get
            {
                return _panel != null && _panel.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(
                        (RectTransform)_panel.transform, ZInput.pointerPosition);
            }
        }

        /// <summary>Called each frame by the markers feature.</summary>
        public static void Tick()
        {
            Minimap map = Minimap.instance;
            // Minimap.instance changes when a new world or scene brings its own map. The old panel
            // belonged to the old map's root, so it is dropped.
            if (!ReferenceEquals(map, _map))
            {
                Destroy();
            }
            if (map == null || map.m_largeRoot == null)
            {
                return;
            }

            if (map.m_mode != Minimap.MapMode.Large || !MarkerKeys.Enabled || !Plugin.Active
                // The travel picker draws above this panel.
                || PortalNetwork.PickerOpen)
            {
                if (_panel != null && _panel.activeSelf)
                {
                    _panel.SetActive(false);
                }
                _wasShown = false;
                return;
            }

            // Rebuild when the shared UI look has changed.
            if (_panel != null && _look != CaltabexUi.Version)
            {
                Destroy();
            }

            // A failed build is not retried for the same map, so an error is logged once and not
            // every frame.
            if (_panel == null && (ReferenceEquals(map, _failedFor) || !Build(map)))
            {
                return;
            }
            if (!_panel.activeSelf)
            {
                _panel.SetActive(true);
            }
            // Coming back to the large map refreshes the distances, which were measured when the
            // rows were last built.
            if (!_wasShown)
            {
                _dirty = true;
            }
            _wasShown = true;

            // Leaving the search box with Escape drops the keyboard but not the open panel.
            if (_search != null && _search.isFocused && Input.GetKeyDown(KeyCode.Escape))
            {
                // The field must also lose selection. If it kept it, the next key would focus it
                // again.
                _search.DeactivateInputField(false);
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
                _leftFieldFrame = Time.frameCount;
            }
            // unscaledTime is used so the confirmation still runs out while the game is paused.
            if (_confirmGroup != null && Time.unscaledTime > _confirmUntil)
            {
                _confirmGroup = null;
                _dirty = true;
            }
            // Any change in MarkerStore, including ones made from the rows' own buttons, shows up
            // here as a new revision. That is why those handlers do not set _dirty themselves.
            if (_revision != MarkerStore.Revision)
            {
                _dirty = true;
            }
            if (_dirty)
            {
                Fill();
            }
        }

        private static void Destroy()
        {
            // Unity's Destroy removes the object at the end of the frame. The fields are cleared
            // now, so nothing below uses the panel in the meantime.
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
            }
            _panel = null;
            _body = null;
            _allLabel = null;
            _content = null;
            _scroll = null;
            _search = null;
            // Clearing _map means the next Tick, once it rebuilds, binds to whatever
            // Minimap.instance is then.
            _map = null;
            _dirty = true;
            _wasShown = false;
        }

        private static bool Build(Minimap map)
        {
            if (GUIManager.Instance == null || GUIManager.IsHeadless())
            {
                return false;
            }
            // The look is recorded before building, so a build that throws is not retried just
            // because the version differs.
            _look = CaltabexUi.Version;
            try
            {
                _map = map;
                _panel = CaltabexUi.Window(map.m_largeRoot.transform, Width, 400, false,
                    new Vector2(0, 0.5f), Vector2.zero);
                _panel.name = "TortaTra_MarkerList";
                // Anchored to the screen's left edge and to the lower and upper anchors,
                // not to pixel heights.
                Layout();

                // The title takes the shared title look, accent-coloured. See CaltabexUi.TitleLook.
                _title = MarkerUi.Label(Loc.T("markers.title"), _panel.transform, 20, true, CaltabexUi.Accent, false);
                CaltabexUi.TitleLook(_title);
                _title.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
                _title.enableAutoSizing = true;
                _title.fontSizeMin = 12;
                _title.fontSizeMax = 20;
                MarkerUi.Place(_title.gameObject, 18, 204, 12, HeaderHeight - 12);

                Button spread = MarkerUi.Button(string.Empty, _panel.transform, 14);
                MarkerUi.Place(spread.gameObject, HeaderToggleLeft, 62, 12, HeaderHeight - 12);
                _allLabel = spread.GetComponentInChildren<TMPro.TMP_Text>();
                // AnyShown is read when the click happens. If any pin is visible, this hides all
                // of them; otherwise it shows all.
                spread.onClick.AddListener(() => MarkerStore.SetAllHidden(AnyShown()));

                Button toggle = MarkerUi.Button(string.Empty, _panel.transform, 18);
                MarkerUi.Place(toggle.gameObject, Width - 54, ListBottom, 12, HeaderHeight - 12);
                _collapseLabel = toggle.GetComponentInChildren<TMPro.TMP_Text>();
                toggle.onClick.AddListener(() =>
                {
                    _collapsed = !_collapsed;
                    Layout();
                });

                _body = new GameObject("Body", typeof(RectTransform));
                _body.transform.SetParent(_panel.transform, false);
                Stretch(_body, 0, 0, HeaderHeight, 0);

                _search = MarkerUi.Field(_body.transform, Loc.T("markers.search"));
                MarkerUi.Place(_search.gameObject, ListBottom, ListBottom, 0, 32);
                _search.onValueChanged.AddListener(_ => _dirty = true);

                Button sort = MarkerUi.Button(string.Empty, _body.transform, 14);
                MarkerUi.Place(sort.gameObject, ListBottom, ListBottom, 38, 70);
                _sortLabel = sort.GetComponentInChildren<TMPro.TMP_Text>();
                sort.onClick.AddListener(() =>
                {
                    // Moves through Name, Distance and Count, then back to Name. The 3 must match
                    // the number of SortMode values.
                    _sort = (SortMode)(((int)_sort + 1) % 3);
                    _dirty = true;
                });

                GameObject scrollGo = DefaultControls.CreateScrollView(GUIManager.Instance.ValheimControlResources);
                scrollGo.transform.SetParent(_body.transform, false);
                // Layer 5 is Unity's built-in UI layer.
                scrollGo.layer = 5;
                Stretch(scrollGo, ListBottom, ListBottom, ListTop, ListBottom);
                _scroll = scrollGo.GetComponent<ScrollRect>();
                // The content rect is required further down for the layout group. Throwing sends a
                // broken build to the catch, which cleans it up.
                if (_scroll == null || _scroll.content == null)
                {
                    throw new InvalidOperationException("The scroll view has no content rect.");
                }
                CaltabexUi.ScrollLook(_scroll);
                ScrollSpeed.Apply(_scroll);
                _scroll.horizontal = false;
                _scroll.vertical = true;
                _scroll.movementType = ScrollRect.MovementType.Clamped;
                RectTransform content = _scroll.content;
                content.anchorMin = new Vector2(0, 1);
                content.anchorMax = new Vector2(1, 1);
                content.pivot = new Vector2(0.5f, 1);
                content.anchoredPosition = Vector2.zero;
                content.sizeDelta = Vector2.zero;
                _content = content;
                VerticalLayoutGroup layout = Ensure<VerticalLayoutGroup>(_content.gameObject);
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
                layout.childAlignment = TextAnchor.UpperLeft;
                layout.spacing = 2;
                layout.padding = new RectOffset(2, 12, 2, 6);
                ContentSizeFitter fitter = Ensure<ContentSizeFitter>(_content.gameObject);
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                Layout();
                _dirty = true;
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Could not build the marker list: " + e);
                Destroy();
                // Recorded after Destroy, which does not touch _failedFor, so the mark survives
                // the cleanup.
                _failedFor = map;
                return false;
            }
        }

        /// <summary>Positions the panel on the left edge. Collapsed, it shrinks to a slim tab.</summary>
        private static void Layout()
        {
            if (_panel == null)
            {
                return;
            }
            RectTransform rect = (RectTransform)_panel.transform;
            // Collapsed, both anchors sit at Top and the bottom offset of -HeaderHeight leaves a
            // 56-pixel tab. Open, the panel spans from 0.1 to 0.9 of the height.
            rect.anchorMin = new Vector2(0, _collapsed ? Top : Bottom);
            rect.anchorMax = new Vector2(0, Top);
            rect.pivot = new Vector2(0, 1);
            rect.offsetMin = new Vector2(24, _collapsed ? -HeaderHeight : 0);
            rect.offsetMax = new Vector2(24 + Width, 0);

            if (_body != null)
            {
                _body.SetActive(!_collapsed);
            }
            if (_collapseLabel != null)
            {
                _collapseLabel.text = _collapsed ? "+" : "-";
            }
        }

        private static void Stretch(GameObject go, float left, float right, float top, float bottom)
        {
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(left, bottom);
            // Right and top are negated because offsetMax is measured from the upper-right corner,
            // inward being negative.
            rect.offsetMax = new Vector2(-right, -top);
        }

        private static T Ensure<T>(GameObject go) where T : Component
        {
            T component = go.GetComponent<T>();
            return component != null ? component : go.AddComponent<T>();
        }

        #region Contents

        /// <summary>One marker name with every marker that carries it. A group's checkbox hides
        /// all of its markers at once.</summary>
        private sealed class Group
        {
            public string Name;
            /// <summary>
            /// The number of markers not yet done. Only these count toward Nearest.
            /// </summary>
            public int Left;
            public readonly List<Marker> Markers = new List<Marker>();
            /// <summary>
            /// Stays float.MaxValue when every marker is done. Distance sort then puts finished
            /// groups last, and GroupRow shows no distance for them.
            /// </summary>
            public float Nearest = float.MaxValue;
        }

        private static void Fill()
        {
            _dirty = false;
            _revision = MarkerStore.Revision;
            if (_content == null)
            {
                return;
            }
            // Children are taken from the end down so the loop's indices stay valid. Destroy is
            // deferred, so the old rows still count until the end of the frame.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
            }

            _sortLabel.text = Loc.T("markers.sort." + _sort.ToString().ToLowerInvariant());
            if (_allLabel != null)
            {
                _allLabel.text = Loc.T(AnyShown() ? "markers.hideall" : "markers.showall");
            }
            List<Group> groups = Groups();
            _title.text = Loc.T("markers.title") + " (" + (MarkerStore.Ensure() ? MarkerStore.All.Count : 0) + ")";

            int index = 0;
            if (groups.Count == 0)
            {
                TMPro.TMP_Text empty = MarkerUi.Label(Loc.T(
                    MarkerStore.All.Count == 0 ? "markers.none" : "markers.nomatch"), Row(ref index).transform,
                    14, false, CaltabexUi.Hint, true);
                empty.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
                MarkerUi.Span(empty.gameObject, 6, 6);
                return;
            }

            foreach (Group group in groups)
            {
                GroupRow(group, ref index);
                if (!Open.Contains(group.Name))
                {
                    continue;
                }
                // For example, 11 markers are all listed; 12 markers show 10 plus a row saying 2
                // more.
                bool all = Expanded.Contains(group.Name) || group.Markers.Count <= FirstShown + 1;
                int count = all ? group.Markers.Count : FirstShown;
                for (int i = 0; i < count; i++)
                {
                    MarkerRow(group.Markers[i], ref index);
                }
                if (!all)
                {
                    MoreRow(group, group.Markers.Count - count, ref index);
                }
            }
        }

        /// <summary>Filtered by the search box, grouped by name and sorted by the chosen order.</summary>
        private static List<Group> Groups()
        {
            List<Group> groups = new List<Group>();
            if (!MarkerStore.Ensure())
            {
                return groups;
            }
            // An empty term after trimming means no filter. A search of only spaces shows
            // everything.
            string term = _search != null ? _search.text.Trim() : string.Empty;
            Vector3 here = Here;
            Dictionary<string, Group> byName = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            foreach (Marker marker in MarkerStore.All)
            {
                if (term.Length > 0 && marker.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                Group group;
                // The group takes its name from the first marker seen with it. Later markers that
                // differ only in case join that group.
                if (!byName.TryGetValue(marker.Name, out group))
                {
                    group = new Group { Name = marker.Name };
                    byName[marker.Name] = group;
                    groups.Add(group);
                }
                group.Markers.Add(marker);
                if (!marker.Done)
                {
                    group.Left++;
                    group.Nearest = Mathf.Min(group.Nearest, Utils.DistanceXZ(here, marker.Position));
                }
            }

            foreach (Group group in groups)
            {
                // Unfinished first, nearest first.
                group.Markers.Sort((a, b) => a.Done == b.Done
                    ? Utils.DistanceXZ(here, a.Position).CompareTo(Utils.DistanceXZ(here, b.Position))
                    : a.Done.CompareTo(b.Done));
            }
            switch (_sort)
            {
                case SortMode.Distance:
                    groups.Sort((a, b) => a.Nearest.CompareTo(b.Nearest));
                    break;
                case SortMode.Count:
                    // Largest groups first, and groups of equal size by name.
                    groups.Sort((a, b) => b.Markers.Count == a.Markers.Count
                        ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase)
                        : b.Markers.Count.CompareTo(a.Markers.Count));
                    break;
                default:
                    groups.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
                    break;
            }
            return groups;
        }

        private static Vector3 Here
        {
            // With no local player, distances are measured from the world origin.
            get { return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero; }
        }

        #endregion

        #region Rows

        private static GameObject Row(ref int index, bool hover = false)
        {
            GameObject row = new GameObject("Row",
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            row.transform.SetParent(_content, false);
            Image background = row.GetComponent<Image>();
            background.color = index % 2 == 0 ? RowEven : RowOdd;
            // Only hover rows take raycasts, so the empty-list message row lets the pointer pass
            // through.
            background.raycastTarget = hover;
            LayoutElement element = row.GetComponent<LayoutElement>();
            element.preferredHeight = RowHeight;
            element.minHeight = RowHeight;
            element.flexibleWidth = 1;
            index++;
            return row;
        }

        /// <summary>
        /// Lines the row's buttons up against its right edge, one after another with a small
        /// fixed gap, and returns how wide the strip of tools ends up. A button with an icon
        /// takes a square, one with a word a wider slot.
        /// </summary>
        private static float ToolsFromRight(params Button[] buttons)
        {
            // Starts 2 in from the edge. Each button adds its width plus a 2-pixel gap: icons plus
            // word gives 2+30+30+78 = 140.
            float right = 2;
            foreach (Button button in buttons)
            {
                // Buttons from MarkerIcons carry a child named "Icon"; MarkerUi buttons with a
                // word do not.
                float side = button.transform.Find("Icon") != null ? ToolSide : ToolText;
                MarkerUi.FromRight(button.gameObject, right, side);
                right += side + 2;
            }
            return right;
        }

        /// <summary>
        /// Wires a row's hover: while the pointer is on it the label makes room for the buttons
        /// that were tucked away at the right, and comes back afterwards.
        /// </summary>
        private static MarkerRowHover Hover(GameObject row, GameObject[] idle, Button[] tools,
            RectTransform room, float roomRest, float roomTools)
        {
            MarkerRowHover hover = row.AddComponent<MarkerRowHover>();
            hover.Background = row.GetComponent<Image>();
            // The resting colour is the row's own, taken before any hover tint.
            hover.Rest = hover.Background.color;

            hover.Idle = idle;
            hover.Tools = new GameObject[tools.Length];
            for (int i = 0; i < tools.Length; i++)
            {
                hover.Tools[i] = tools[i].gameObject;
            }
            hover.Room = room;
            hover.RoomRest = roomRest;
            hover.RoomTools = roomTools;

            // With a gamepad the tools show from the start.
            hover.Show(ZInput.IsGamepadActive());
            return hover;
        }

        private static void GroupRow(Group group, ref int index)
        {
            GameObject row = Row(ref index, true);
            string name = group.Name;

            Toggle show = CaltabexUi.Toggle(row.transform, 24);
            RectTransform box = (RectTransform)show.gameObject.transform;
            box.anchorMin = box.anchorMax = new Vector2(0, 0.5f);
            box.pivot = new Vector2(0, 0.5f);
            box.sizeDelta = new Vector2(24, 24);
            box.anchoredPosition = new Vector2(3, 0);
            show.navigation = new Navigation { mode = Navigation.Mode.None };
            // Set without notifying, so building the row does not write the hidden state straight
            // back to the store.
            show.SetIsOnWithoutNotify(!MarkerStore.IsHidden(name));
            show.onValueChanged.AddListener(on => MarkerStore.SetHidden(name, !on));

            bool open = Open.Contains(name);
            // Shows "left/total" while some markers are unfinished, for example "3/5". Otherwise
            // it shows just the total.
            string count = group.Left < group.Markers.Count
                ? group.Left + "/" + group.Markers.Count
                : group.Markers.Count.ToString();
            Button openButton = MarkerUi.Button((open ? "- " : "+ ") + name + "  (" + count + ")", row.transform, 14);
            // The checkbox owns the left edge; the group name gets the remaining width.
            MarkerUi.Span(openButton.gameObject, 32, 80);
            TMPro.TMP_Text buttonText = openButton.GetComponentInChildren<TMPro.TMP_Text>();
            buttonText.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            RectTransform buttonTextRect = buttonText.rectTransform;
            // Moves the button's text 4 pixels further right.
            buttonTextRect.offsetMin = new Vector2(buttonTextRect.offsetMin.x + 10 - MarkerUi.LabelInset, buttonTextRect.offsetMin.y);
            // Hidden groups and finished ones are dimmed.
            if (MarkerStore.IsHidden(name))
            {
                buttonText.color = new Color(0.6f, 0.58f, 0.54f);
            }
            else if (group.Left == 0)
            {
                buttonText.color = DoneColour;
            }
            openButton.onClick.AddListener(() =>
            {
                // Closing a group also folds its long list back.
                if (!Open.Remove(name))
                {
                    Open.Add(name);
                }
                else
                {
                    Expanded.Remove(name);
                }
                _dirty = true;
            });

            // The nearest distance sits in a fixed column at the right.
            TMPro.TMP_Text distance = MarkerUi.Label(
                group.Left > 0 ? Distance(group.Nearest) : string.Empty, row.transform, 13, false, CaltabexUi.Hint, true);
            distance.alignment = CaltabexUi.Align(TextAnchor.MiddleRight);
            MarkerUi.FromRight(distance.gameObject, 4, 72);

            Button only = MarkerUi.Button(Loc.T("markers.only"), row.transform, 13);
            only.onClick.AddListener(() =>
            {
                MarkerStore.SetAllHidden(true);
                MarkerStore.SetHidden(name, false);
            });
            Button rename = MarkerIcons.Button(row.transform, MarkerIcons.Pencil);
            rename.onClick.AddListener(() =>
            {
                MarkerPrompt.Show(Loc.T("markers.renamegroup"), name, to =>
                {
                    MarkerStore.RenameGroup(name, to);
                    // Only state that existed under the old name moves to the new one. The new
                    // name is cleaned the way the store stores it, so the sets still match the
                    // group.
                    if (Open.Remove(name))
                    {
                        Open.Add(MarkerStore.Clean(to));
                    }
                    // Keeps the group expanded under its new name.
                    if (Expanded.Remove(name))
                    {
                        Expanded.Add(MarkerStore.Clean(to));
                    }
                });
            });
            // Matched with the store's own name rule, so the armed state follows the group while
            // its case stays the same.
            bool armed = MarkerStore.SameName(_confirmGroup, name);
            Button remove = armed
                ? MarkerUi.Button(Loc.T("markers.sure"), row.transform, 13)
                : MarkerIcons.Button(row.transform, MarkerIcons.Cross);
            if (armed)
            {
                remove.GetComponentInChildren<TMPro.TMP_Text>().color = new Color(1, 0.45f, 0.40f);
            }
            remove.onClick.AddListener(() =>
            {
                // _confirmGroup is checked again at click time, because it may have timed out
                // after the row was built.
                if (MarkerStore.SameName(_confirmGroup, name))
                {
                    _confirmGroup = null;
                    Open.Remove(name);
                    Expanded.Remove(name);
                    // The open and expanded state is cleared first, so a later group with this
                    // name starts closed.
                    MarkerStore.RemoveGroup(name);
                }
                else
                {
                    _confirmGroup = name;
                    _confirmUntil = Time.unscaledTime + ConfirmSeconds;
                    _dirty = true;
                }
            });

            // Matches the 80 pixels the name button leaves on the right for the distance column.
            float roomRest = 80;
            float roomTools = ToolsFromRight(remove, rename, only);

            MarkerRowHover hover = Hover(row, new GameObject[] { distance.gameObject },
                new Button[] { only, rename, remove }, (RectTransform)openButton.transform, roomRest, roomTools);
            // A pending confirmation must not sit hidden behind a closed hover pane.
            if (armed)
            {
                hover.Show(true);
            }
        }

        private static void MarkerRow(Marker marker, ref int index)
        {
            GameObject row = Row(ref index, true);
            // With no local player, the distance reads zero and the arrow is hidden.
            Vector3 here = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position : marker.Position;
            Color tint = marker.Done ? DoneColour : CaltabexUi.Text;

            // The whole row is the button that shows the marker on the map.
            Button showOnMap = RowButton(row);
            showOnMap.onClick.AddListener(() =>
            {
                if (Minimap.instance != null)
                {
                    Minimap.instance.ShowPointOnMap(marker.Position);
                }
            });

            // An arrow pointing from here toward the marker.
            Vector3 delta = marker.Position - here;
            GameObject way = new GameObject("Way", typeof(RectTransform), typeof(Image));
            way.layer = row.layer;
            way.transform.SetParent(row.transform, false);
            RectTransform wayRect = (RectTransform)way.transform;
            wayRect.anchorMin = wayRect.anchorMax = new Vector2(0, 0.5f);
            wayRect.sizeDelta = new Vector2(14, 14);
            wayRect.anchoredPosition = new Vector2(44, 0);
            // Atan2(x, z) gives the bearing from north (+z) toward east (+x). The 180 minus that
            // turns the arrow sprite to face it on the UI's counter-clockwise z rotation.
            wayRect.localRotation = Quaternion.Euler(0, 0, 180f - Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg);
            Image waySprite = way.GetComponent<Image>();
            waySprite.sprite = CaltabexUi.Arrow();
            waySprite.preserveAspect = true;
            waySprite.color = marker.Done ? DoneColour : CaltabexUi.Hint;
            waySprite.raycastTarget = false;
            // Hidden when standing on the marker, where it would point nowhere.
            way.SetActive(delta.x * delta.x + delta.z * delta.z > 1);

            // The distance from here, measured when the rows are built.
            TMPro.TMP_Text label = MarkerUi.Label(Distance(Utils.DistanceXZ(here, marker.Position)), row.transform,
                13, false, tint, true);
            label.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            if (marker.Done)
            {
                label.fontStyle |= TMPro.FontStyles.Strikethrough;
            }
            label.raycastTarget = false;
            MarkerUi.Span(label.gameObject, 58, 8);

            Button finished = MarkerIcons.Button(row.transform, MarkerIcons.Tick);
            if (marker.Done)
            {
                finished.transform.Find("Icon").GetComponent<Image>().color = CaltabexUi.Accent;
            }
            // The current Done is read at click time, so each click switches it from its present
            // value.
            finished.onClick.AddListener(() => MarkerStore.SetDone(marker, !marker.Done));

            Button rename = MarkerIcons.Button(row.transform, MarkerIcons.Pencil);
            rename.onClick.AddListener(() =>
                MarkerPrompt.Show(Loc.T("markers.renameone"), marker.Name, to => MarkerStore.Rename(marker, to)));

            Button remove = MarkerIcons.Button(row.transform, MarkerIcons.Cross);
            remove.onClick.AddListener(() => MarkerStore.Remove(marker));
            float toolsAt = ToolsFromRight(remove, rename, finished);

            Hover(row, null, new Button[] { finished, rename, remove }, label.rectTransform, 8, toolsAt);
        }

        /// <summary>Makes the whole row a button, with no tint of its own and the game's click
        /// sound.</summary>
        private static Button RowButton(GameObject row)
        {
            Button button = row.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // The sound is the game's own button one, taken from the prefab cache.
            if (_clickSound == null)
            {
                _clickSound = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_button");
            }
            if (_clickSound != null)
            {
                row.AddComponent<ButtonSfx>().m_sfxPrefab = _clickSound;
            }
            return button;
        }
        /// <summary>
        /// Cached after the first lookup. If the lookup finds nothing, it is tried again for the
        /// next row.
        /// </summary>
        private static GameObject _clickSound;

        private static void MoreRow(Group group, int more, ref int index)
        {
            GameObject row = Row(ref index, true);
            string name = group.Name;
            Button show = RowButton(row);
            show.onClick.AddListener(() =>
            {
                Expanded.Add(name);
                _dirty = true;
            });
            TMPro.TMP_Text label = MarkerUi.Label(string.Format(Loc.T("markers.more"), more),
                row.transform, 13, false, CaltabexUi.Hint, true);
            label.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            // The row is the button, not the wording, so the wording must not catch the click.
            label.raycastTarget = false;
            MarkerUi.Span(label.gameObject, 40, 8);
            // A more row has no tools and no label to move. It gets the hover only for its tint.
            Hover(row, null, new Button[0], null, 0, 0);
        }

        /// <summary>In metres up close, kilometres from ten kilometres on, so the numbers stay short.</summary>
        private static string Distance(float meters)
        {
            // For example, 9999.6 shows as "10000 m", while 12345 shows as "12.3 km". The format
            // uses the current culture's decimal separator.
            return meters < 10000 ? Mathf.RoundToInt(meters) + " m" : (meters / 1000).ToString("0.0") + " km";
        }

        #endregion

        /// <summary>While the list has the keyboard, let it through: Minimap reads letters with Input
        /// and would otherwise move the camera and close the map on them.</summary>
        [HarmonyPatch(typeof(Minimap), "InTextInput")]
        private static class TypingPatch
        {
            private static void Postfix(ref bool __result)
            {
                // It only ever turns the result on. A field the game itself reports as active is
                // never overridden.
                if (!__result && (Typing || MarkerPrompt.TakesKeys))
                {
                    __result = true;
                }
            }
        }

        /// <summary>While the player is on this panel, the map must not take the input as well: Minimap
        /// pins a marker under the cursor for every click it sees, through its own input handling
        /// rather than through Unity's UI.</summary>
        [HarmonyPatch(typeof(Minimap), "UpdateMap")]
        private static class PointerPatch
        {
            private static void Prefix(ref bool takeInput)
            {
                // Clearing takeInput stops the map's own click handling for this frame while the
                // panel or the rename prompt has the pointer.
                if (takeInput && (PointerOver || MarkerPrompt.IsVisible))
                {
                    takeInput = false;
                }
            }
        }
    }
}
