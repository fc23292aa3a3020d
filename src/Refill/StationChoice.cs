/*
 * Lets a player choose, per smelter, cooking station or fermenter, which input materials automatic
 * refill should leave out, and set a pause switch and a stop count, all stored on the station's
 * ZDO. Harmony postfixes on each station's Awake register two RPCs, and only the ZDO owner acts on
 * them; the window sends every change through them instead of writing the ZDO itself. Prefixes on
 * a station's or its add switch's alt interact open one shared static window, hover postfixes
 * append the hint and current limits, and a Menu.Update prefix keeps Escape from reaching the game
 * menu. Tick must run every frame for the window to close on distance, death or config change and
 * to read the gamepad. Skips, Paused and Until expose the stored values to other classes in the
 * assembly.
 */
using System;
using System.Collections.Generic;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.UI;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Refill
{
    // Tell a station which materials it may be refilled with, and when to stop.
    //
    // Every material to put in gets its own ON/OFF toggle, so OFF means that material
    // is not refilled at all.  Icons are clearer than telling one material from another
    // by name.
    //
    // The choice lives on the station's ZDO so the world keeps it.  Only the station's
    // owner writes it, so every change is sent to the owner as an RPC.
    internal static class StationChoice
    {
        /// <summary>
        /// RPC names must be identical on every peer, since Listen registers handlers under them
        /// and Send and SendLimits invoke them by name.
        /// </summary>
        private const string Rpc = "TortaTra_RefillSkip";
        private const string LimitsRpc = "TortaTra_RefillLimits";
        /// <summary>
        /// Skipped prefab names are joined with this into one ZDO string and split on it again when
        /// read.
        /// </summary>
        private const char Separator = ',';
        /// <summary>
        /// Layout in UI units; Top and Bottom are the space kept above and below the rows when Open
        /// sums the window height.
        /// </summary>
        private const float Width = 420f, RowHeight = 40f, Top = 64f, Bottom = 120f;

        // They stand beside the station to change this.  Closes the window when they walk off.
        private const float CloseDistance = 6f;

        /// <summary>
        /// One material toggle in the window: the material it switches, its button, the ON/OFF
        /// label inside that button, and the background that shows the gamepad highlight.
        /// </summary>
        private sealed class Row
        {
            public ItemDrop Material;
            public Button Toggle;
            public TMP_Text State;
            public Image Back;
        }

        /// <summary>
        /// The panel is built once by Build and reused; Open only rebuilds what sits under _rows.
        /// </summary>
        private static GameObject _panel;
        private static TMP_Text _title, _note;
        private static Button _allButton, _closeButton;
        private static RectTransform _rows;
        /// <summary>
        /// Holds only the material rows; the pause and stop rows are reached through their own
        /// fields, at cursor indexes Rows.Count and Rows.Count + 1.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// Working copy of the open station's skipped prefab names, filled from the ZDO in Open and
        /// sent whole on every change, so the owner receives the full set rather than a difference.
        /// </summary>
        private static readonly HashSet<string> Skip = new HashSet<string>();
        private static Component _station;  // a Smelter, CookingStation, or Fermenter
        /// <summary>
        /// Mirrors the state last passed to GUIManager.BlockInput, so SetBlocked calls it only on a
        /// real change.
        /// </summary>
        private static bool _blocked;
        /// <summary>
        /// Gamepad selection index: material rows first, then PauseRow, then UntilRow.
        /// </summary>
        private static int _cursor;
        private static readonly Color Chosen = new Color(1f, 1f, 1f, 0.12f);
        /// <summary>
        /// CaltabexUi.Version the panel was built with; -1 forces the first Build.
        /// </summary>
        private static int _look = -1;
        /// <summary>
        /// Frame on which a visible window was closed, read by EscapePatch.
        /// </summary>
        private static int _closedFrame = -1;

        // Fixed per ZDO so the world keeps it.
        private static readonly int SkipKey = "TortaTra_refill_skip".GetStableHashCode();
        /// <summary>
        /// Pause flag and stop count have their own keys and are written together by the LimitsRpc
        /// handler.
        /// </summary>
        private static readonly int PauseKey = "TortaTra_refill_pause".GetStableHashCode();
        private static readonly int UntilKey = "TortaTra_refill_until".GetStableHashCode();

        /// <summary>
        /// False when the config entry is missing or off, and then Skips, Paused and Until return
        /// their defaults.
        /// </summary>
        private static bool On => Cfg.StationChoice != null && Cfg.StationChoice.Value;

        // Offering a choice the mod then ignores (refill off, nothing to refill from) would
        // read as the choice doing something. Only for what can actually be refilled.
        private static bool Usable(Component station)
        {
            // Needs the choice, refill itself, and at least one of material or fuel refill; with
            // material off and fuel on the window still opens, and Open shows the choice.off note.
            if (!(On && Cfg.RefillEnabled.Value && (Cfg.RefillMaterial.Value || Cfg.RefillFuel.Value)))
                return false;
            // A null station or a station kind with refill switched off gets no window and no
            // hover hint.
            return station != null && StationKinds.IsEnabled(KindOf(station));
        }

        // Refill is switched on and off per kind of station.
        private static StationKind KindOf(Component station)
        {
            // Any component that is neither a smelter nor a cooking station counts as a fermenter;
            // every caller here passes one of those three types.
            if (station is Smelter smelter) return StationKinds.Of(smelter);
            if (station is CookingStation cooker) return StationKinds.Of(cooker);
            return StationKind.Fermenter;
        }

        private static string NameOf(Component station)
        {
            if (station is Smelter smelter) return smelter.m_name;
            if (station is CookingStation cooker) return cooker.m_name;
            if (station is Fermenter fermenter) return fermenter.m_name;
            return "";
        }

        // A switch is either a smelter's ADD ORE or an oven's ADD FOOD, and only that.
        // Every station's other switches sit under the same object and run different
        // code, so they are passed over.
        private static Component SwitchStation(Switch handle)
        {
            // GetComponentInParent also searches the switch's own object, so a switch on the
            // station object itself is found too.
            Smelter smelter = handle.GetComponentInParent<Smelter>();
            if (smelter != null)
                return smelter.m_addOreSwitch == handle ? (Component)smelter : null;

            CookingStation cooker = handle.GetComponentInParent<CookingStation>();
            return cooker != null && cooker.m_addFoodSwitch == handle ? (Component)cooker : null;
        }

        internal static bool Skips(ZDO zdo, string prefabName)
        {
            // The default is not skipped: with the choice off, no ZDO or no name, every material
            // stays refillable.
            if (!On || zdo == null || prefabName == null) return false;
            string raw = zdo.GetString(SkipKey, "");
            if (raw.Length == 0) return false;
            // Goes through the shared parse cache, so repeated checks on the same stored string
            // cost one dictionary lookup.
            return SetOf(raw).Contains(prefabName);
        }

        // Both are read per station, so only the one paused stops.
        internal static bool Paused(ZDO zdo) => On && zdo?.GetBool(PauseKey, false) == true;

        /// <summary>
        /// 0 means no stop count; the owner's handler never stores a value below 0.
        /// </summary>
        internal static int Until(ZDO zdo) =>
            On && zdo != null ? zdo.GetInt(UntilKey, 0) : 0;

        // Parsed once per distinct string and kept, so it is not split again on every read.
        private static readonly Dictionary<string, HashSet<string>> Parsed =
            new Dictionary<string, HashSet<string>>();

        private static HashSet<string> SetOf(string raw)
        {
            // Cached sets are shared between callers, so they must be read, not changed; Open
            // copies into Skip for that reason.
            if (Parsed.TryGetValue(raw, out HashSet<string> set)) return set;

            set = new HashSet<string>();
            foreach (string name in raw.Split(Separator))
                if (name.Length > 0) set.Add(name);
            // Past 257 distinct strings the whole cache is dropped rather than evicting single
            // entries, which keeps memory bounded.
            if (Parsed.Count > 256) Parsed.Clear();  // there is one key per distinct choice made
            Parsed[raw] = set;
            return set;
        }

        // Every material a station can take, from its conversion table: a smelter's ores,
        // a cooking station's food, a fermenter's ingredients.
        private static List<ItemDrop> Materials(Component station)
        {
            List<ItemDrop> list = new List<ItemDrop>();

            // Drops null inputs and duplicates, so two conversions from the same input give one
            // row.
            void add(ItemDrop from)
            {
                if (from != null && !list.Contains(from)) list.Add(from);
            }

            // Each station type keeps its own conversion list type, hence three branches doing the
            // same walk.
            if (station is Smelter smelter)
            {
                if (smelter.m_conversion != null)
                    foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                        add(conversion?.m_from);
            }
            else if (station is CookingStation cooker)
            {
                if (cooker.m_conversion != null)
                    foreach (CookingStation.ItemConversion conversion in cooker.m_conversion)
                        add(conversion?.m_from);
            }
            else if (station is Fermenter fermenter && fermenter.m_conversion != null)
            {
                foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                    add(conversion?.m_from);
            }

            // Order follows the conversion table, which fixes the row order in the window.
            return list;
        }

        // A station is offered the choice or not on what it takes, and what it takes never
        // changes at runtime, so it is worked out once per station instead of on every hover
        // and every interact.
        private static readonly Dictionary<int, bool> ChoosableCache = new Dictionary<int, bool>();

        private static bool Choosable(Component station)
        {
            if (station == null) return false;
            // Keyed by Unity instance ID; a recreated station gets a new ID, and past 513 entries
            // the whole cache is cleared instead of tracking removals.
            int key = station.GetInstanceID();
            if (ChoosableCache.TryGetValue(key, out bool cached)) return cached;

            // A station with no usable inputs is never choosable, so Listen registers no RPCs on
            // it and neither hover nor alt interact change for it.
            bool choosable = Materials(station).Count > 0;
            if (ChoosableCache.Count > 512) ChoosableCache.Clear();
            ChoosableCache[key] = choosable;
            return choosable;
        }

        private static ZNetView ViewOf(Component station)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            // The ZNetView may sit on the station's object or on one of its parents.
            return view != null ? view : station.GetComponentInParent<ZNetView>();
        }

        // Registered on every station, so its owner writes what a player chose.
        private static void Listen(Component station)
        {
            // Stations without a ZDO at Awake get no handlers and so cannot receive changes.
            if (!Choosable(station)) return;
            ZNetView view = ViewOf(station);
            if (view == null || view.GetZDO() == null) return;

            // Non-owners ignore the call; only the owner's handler writes, and a null payload is
            // stored as an empty string, meaning nothing skipped.
            view.Register<string>(Rpc, (_, skip) =>
            {
                if (view.IsValid() && view.IsOwner())
                    view.GetZDO().Set(SkipKey, skip ?? "");
            });

            view.Register<bool, int>(LimitsRpc, (_, pause, until) =>
            {
                if (!view.IsValid() || !view.IsOwner()) return;
                view.GetZDO().Set(PauseKey, pause);
                // Negative counts are stored as 0, which Until and HoverText treat as no stop
                // count.
                view.GetZDO().Set(UntilKey, Mathf.Max(0, until));
            });
        }

        private static void Send(Component station, HashSet<string> skip)
        {
            ZNetView view = station != null ? ViewOf(station) : null;
            if (view == null || !view.IsValid()) return;
            // The whole set goes as one joined string in the set's enumeration order, e.g. {a, b}
            // becomes "a,b"; an empty set sends an empty string and clears every skip.
            view.InvokeRPC(Rpc, string.Join(Separator.ToString(), skip));
        }

        private static void SendLimits(Component station, bool pause, int until)
        {
            ZNetView view = station != null ? ViewOf(station) : null;
            if (view == null || !view.IsValid()) return;
            // Pause and stop count always travel together because the handler overwrites both
            // keys.
            view.InvokeRPC(LimitsRpc, pause, until);
        }

        private static bool TryOpen(Component station, ref bool result)
        {
            // Returning false leaves result untouched so the game's own alt interact runs.
            if (!Choosable(station) || !Usable(station)) return false;

            // Handled either way, so the station's own alt interact does not run too.
            result = true;

            // When PrivateArea.CheckAccess fails nothing opens, but true is still returned so the
            // station's own alt action stays suppressed.
            if (!PrivateArea.CheckAccess(station.transform.position))
                return true;

            Open(station);
            return true;
        }

        // Adds the alt-use hint and, when set, what the station is limited to.
        private static void Hover(Component station, ref string result)
        {
            // An empty base text means nothing is shown for this target, so nothing is appended
            // either.
            if (!On || !Plugin.Active || string.IsNullOrEmpty(result)) return;
            if (!Choosable(station) || !Usable(station)) return;

            ZNetView view = ViewOf(station);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string raw = zdo != null ? zdo.GetString(SkipKey, "") : "";
            bool paused = Paused(zdo);
            int until = Until(zdo);
            // Gamepad prompts are used only when both checks hold; otherwise the keyboard prompt
            // is shown.
            bool gamepad = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive();

            result += HoverText(station, raw, paused, until, gamepad);
        }

        /// <summary>
        /// Inputs and output of the last built hover text; HoverText reuses the output while
        /// station, saved string, language, input mode, pause and stop count all match.
        /// </summary>
        private static string _hoverRaw, _hoverText;
        private static Component _hoverFor;
        private static int _hoverUntil;
        private static int _hoverLanguage = -1;
        private static bool _hoverGamepad, _hoverPaused;

        private static string HoverText(Component station, string raw, bool paused, int until, bool gamepad)
        {
            // Any one field differing, e.g. the same station after another player changes its
            // skips, forces a rebuild.
            if (_hoverText != null && _hoverFor == station && _hoverRaw == raw
                && _hoverLanguage == Loc.Version && _hoverGamepad == gamepad
                && _hoverPaused == paused && _hoverUntil == until)
                return _hoverText;

            _hoverFor = station; _hoverRaw = raw;
            _hoverLanguage = Loc.Version; _hoverGamepad = gamepad;
            _hoverPaused = paused; _hoverUntil = until;

            // The $ tokens are resolved by the Localize call at the end, together with the
            // material names.
            string keys = gamepad ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
            string lines = "\n[<color=yellow><b>" + keys + "</b></color>] " + Loc.T("choice.hover");

            // Pause wins over the stop count: a paused station with a count of 50 shows only the
            // paused line.
            if (paused)
                lines += "\n" + Loc.T("choice.paused");
            else if (until > 0)
                lines += "\n" + string.Format(Loc.T("choice.stopsat"), until);

            // The allowed list appears only when something is skipped and the station is not
            // paused; if every material is skipped the nothing text replaces it.
            if (!paused && raw.Length > 0)
            {
                HashSet<string> skip = SetOf(raw);
                List<string> only = new List<string>();
                foreach (ItemDrop material in Materials(station))
                    if (!skip.Contains(Prefab.NameOf(material)))
                        only.Add(material.m_itemData.m_shared.m_name);

                string names = only.Count == 0 ? Loc.T("choice.nothing") : string.Join(", ", only);
                lines += "\n" + Loc.T("choice.only") + " " + names;
            }

            // Localizes once here so the cached string is ready to append as is.
            _hoverText = Localization.instance.Localize(lines);
            return _hoverText;
        }

        // The materials shown: those already switched off, and those there is some of nearby.
        private static List<ItemDrop> Nearby(Component station)
        {
            List<ItemDrop> list = new List<ItemDrop>();
            Player player = Player.m_localPlayer;
            // Without a local player the count is taken around the station itself.
            Vector3 ppos = player != null ? player.transform.position : station.transform.position;

            foreach (ItemDrop material in Materials(station))
            {
                string name = Prefab.NameOf(material);
                // Skipped materials stay listed even with none nearby so they can be switched back
                // on; others need at least one found by ItemSources.CountStationPrefab.
                if (Skip.Contains(name) || ItemSources.CountStationPrefab(ppos, station.transform.position, name) > 0)
                    list.Add(material);
            }
            return list;
        }

        public static bool IsVisible => _panel != null && _panel.activeSelf;

        // The pause toggle and the stop count sit under the material toggles.
        private static int PauseRow => Rows.Count;
        private static int UntilRow => Rows.Count + 1;
        private static bool _pause;
        private static int _until;
        private static TMP_Text _pauseState, _untilValue;
        private static Image _pauseBack, _untilBack;

        // Fills the window from the station's saved choice and shows it.
        private static void Open(Component station)
        {
            // Build fails when there is no front GUI canvas or construction throws, and then
            // nothing opens.
            if (!Build()) return;

            _station = station;
            // Skip is reloaded from the ZDO on each open, so changes other players made since the
            // last open show up.
            Skip.Clear();
            ZNetView view = ViewOf(station);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null)
                foreach (string name in SetOf(zdo.GetString(SkipKey, "")))
                    Skip.Add(name);
            _pause = Paused(zdo);
            _until = Until(zdo);

            // Rows of the previously opened station, including its pause and stop rows, are torn
            // down and built again for this one.
            foreach (Transform child in _rows)
                UnityEngine.Object.Destroy(child.gameObject);
            Rows.Clear();

            // With a single material there is nothing to choose; only the limits are shown.
            bool choice = Materials(station).Count > 1;
            // With one material shown is empty, so the limit rows start at index 0.
            List<ItemDrop> shown = choice ? Nearby(station) : new List<ItemDrop>();
            for (int i = 0; i < shown.Count; i++)
                Rows.Add(NewRow(shown[i], i));
            // Limit rows go straight after the material rows, matching PauseRow = Rows.Count.
            LimitRows(shown.Count);

            // The 2 counts the pause and stop rows; with two materials nearby the window is 64 + 4
            // * 40 + 120 = 344 high.
            float height = Top + (shown.Count + 2) * RowHeight + Bottom;
            _title.text = Localization.instance.Localize(NameOf(station));
            // Order of notes: single material, then material refill off, then nothing nearby, then
            // the normal note.
            _note.text = !choice ? Loc.T("choice.limits")
                : !Cfg.RefillMaterial.Value ? Loc.T("choice.off")
                : shown.Count == 0 ? Loc.T("choice.empty")
                : Loc.T("choice.note");
            _allButton.GetComponentInChildren<TMP_Text>().text = Loc.T("choice.all");
            _closeButton.GetComponentInChildren<TMP_Text>().text = Loc.T("btn.close");
            _allButton.gameObject.SetActive(choice);
            // Note and buttons are placed from the final height, so they stay below the rows for
            // any row count.
            Markers.MarkerUi.Place(_note.gameObject, 24f, 24f, height - Bottom + 8f, height - 60f);
            Markers.MarkerUi.Place(_allButton.gameObject, 24f, 216f, height - 52f, height - 18f);
            // The close button takes the full width when the all button is hidden.
            Markers.MarkerUi.Place(_closeButton.gameObject, choice ? 216f : 24f, 24f, height - 52f, height - 18f);

            // The cursor restarts on the first row for every station opened.
            _cursor = 0;
            Refresh();
            ((RectTransform)_panel.transform).sizeDelta = new Vector2(Width, height);
            ScreenFit.Apply(_panel, Width, height);
            _panel.SetActive(true);
            _panel.transform.SetAsLastSibling();
            // Game input is blocked while the window is up and released in Close.
            SetBlocked(true);
        }

        private static Row NewRow(ItemDrop material, int index)
        {
            GameObject rowObject = new GameObject("Row" + index, typeof(RectTransform), typeof(Image));
            rowObject.transform.SetParent(_rows, false);
            // Rows are 40 high with a 4 unit gap, stacked by index: row i spans i * 40 to i * 40 +
            // 36.
            Markers.MarkerUi.Place(rowObject, 0f, 0f, index * RowHeight, (index + 1) * RowHeight - 4f);

            Image back = rowObject.GetComponent<Image>();
            back.color = Color.clear;
            // The background only carries the gamepad highlight, so it takes no pointer hits.
            back.raycastTarget = false;

            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(rowObject.transform, false);
            Image icon = iconObject.GetComponent<Image>();
            icon.sprite = material.m_itemData.GetIcon();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            RectTransform iconRect = (RectTransform)iconObject.transform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.sizeDelta = new Vector2(32f, 32f);
            iconRect.anchoredPosition = new Vector2(4f, 0f);

            TMP_Text text = Markers.MarkerUi.Label(Localization.instance.Localize(material.m_itemData.m_shared.m_name),
                rowObject.transform, 17, false, new Color(0.9f, 0.85f, 0.7f), false);
            text.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = 17f;
            Markers.MarkerUi.Span(text.gameObject, 44f, 112f);
            RectTransform textRect = text.rectTransform;
            // Stretched to the row's full height so middle alignment centres the name vertically.
            textRect.anchorMin = new Vector2(textRect.anchorMin.x, 0f);
            textRect.anchorMax = new Vector2(textRect.anchorMax.x, 1f);
            textRect.offsetMin = new Vector2(textRect.offsetMin.x, 0f);
            textRect.offsetMax = new Vector2(textRect.offsetMax.x, 0f);

            Button toggle = Markers.MarkerUi.Button("", rowObject.transform, 15);
            Markers.MarkerUi.FromRight(toggle.gameObject, 4f, 96f);
            Fill(toggle);

            Row row = new Row
            {
                Material = material,
                Toggle = toggle,
                State = toggle.GetComponentInChildren<TMP_Text>(),
                Back = back
            };
            // The closure captures this row, so a click always flips this row's material.
            toggle.onClick.AddListener(() => Flip(row));
            return row;
        }

        /// <summary>
        /// The pause row takes index and the stop row index + 1, directly under the material rows.
        /// </summary>
        private static void LimitRows(int index)
        {
            GameObject pauseRow = LimitRow("Pause", index, Loc.T("choice.pause"), out _pauseBack);
            Button button = Markers.MarkerUi.Button("", pauseRow.transform, 15);
            Markers.MarkerUi.FromRight(button.gameObject, 4f, 96f);
            Fill(button);
            _pauseState = button.GetComponentInChildren<TMP_Text>();
            // Same toggle as pressing A on the pause row.
            button.onClick.AddListener(FlipPause);

            GameObject untilRow = LimitRow("Until", index + 1, Loc.T("choice.until"), out _untilBack);
            Button plus = Markers.MarkerUi.Button("+", untilRow.transform, 17);
            Markers.MarkerUi.FromRight(plus.gameObject, 4f, 30f);
            Fill(plus);
            plus.onClick.AddListener(() => Step(1));

            _untilValue = Markers.MarkerUi.Label("", untilRow.transform, 16, true, CaltabexUi.Text, false);
            _untilValue.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
            _untilValue.enableAutoSizing = true;
            _untilValue.fontSizeMin = 10f;
            _untilValue.fontSizeMax = 16f;
            Markers.MarkerUi.FromRight(_untilValue.gameObject, 36f, 60f);
            Fill(_untilValue.rectTransform);

            Button minus = Markers.MarkerUi.Button("-", untilRow.transform, 17);
            // From the right: + at 4, the value 36 to 96, - at 98 to 128, so they read minus,
            // value, plus from left to right.
            Markers.MarkerUi.FromRight(minus.gameObject, 98f, 30f);
            Fill(minus);
            minus.onClick.AddListener(() => Step(-1));
        }

        private static GameObject LimitRow(string name, int index, string label, out Image back)
        {
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(Image));
            row.transform.SetParent(_rows, false);
            Markers.MarkerUi.Place(row, 0f, 0f, index * RowHeight, (index + 1) * RowHeight - 4f);

            back = row.GetComponent<Image>();
            back.color = Color.clear;
            back.raycastTarget = false;

            TMP_Text text = Markers.MarkerUi.Label(label, row.transform, 17, false, new Color(0.9f, 0.85f, 0.7f), false);
            text.alignment = CaltabexUi.Align(TextAnchor.MiddleLeft);
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = 17f;
            // The label keeps clear of the right end where the buttons sit.
            Markers.MarkerUi.Span(text.gameObject, 4f, 134f);
            Fill(text.rectTransform);
            return row;
        }

        // Stretched over the row's full height so it is easy to hit and centred on it.
        private static void Fill(Component part)
        {
            RectTransform rect = (RectTransform)part.transform;
            rect.anchorMin = new Vector2(rect.anchorMin.x, 0f);
            rect.anchorMax = new Vector2(rect.anchorMax.x, 1f);
            // A 2 unit inset top and bottom keeps neighbouring controls from touching.
            rect.offsetMin = new Vector2(rect.offsetMin.x, 2f);
            rect.offsetMax = new Vector2(rect.offsetMax.x, -2f);
        }

        private static void FlipPause()
        {
            // Applied locally first so the window updates without waiting for the owner.
            _pause = !_pause;
            SendLimits(_station, _pause, _until);
            Refresh();
        }

        // The stop counts the +/- buttons and the D-pad step through.
        private static readonly int[] UntilSteps = { 0, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000 };

        private static void Step(int by)
        {
            // A count not on the list, e.g. 30, is placed at the highest step below it, 20 at
            // index 2, so + gives 50 and - gives 10; a count above 5000 sits at the last index, so
            // + gives 5000 and - gives 2000.
            int at = System.Array.IndexOf(UntilSteps, _until);
            if (at < 0)
            {
                at = 0;
                while (at + 1 < UntilSteps.Length && UntilSteps[at + 1] < _until) at++;
            }

            int next = UntilSteps[Mathf.Clamp(at + by, 0, UntilSteps.Length - 1)];
            // At either end the clamp returns the current value, and nothing is sent.
            if (next == _until) return;

            _until = next;
            SendLimits(_station, _pause, _until);
            Refresh();
        }

        private static void Flip(Row row)
        {
            string name = Prefab.NameOf(row.Material);
            // Remove returns false when the name was not skipped, so this one line flips
            // membership both ways.
            if (!Skip.Remove(name)) Skip.Add(name);
            Changed();
        }

        private static void All()
        {
            // Turns every material back on, including skipped names that have no row.
            Skip.Clear();
            Changed();
        }

        private static void Changed()
        {
            // Every material change sends the whole set and then redraws.
            Send(_station, Skip);
            Refresh();
        }

        private static void Refresh()
        {
            // The cursor highlight is drawn only while a gamepad is active.
            bool gamepad = ZInput.IsGamepadActive();
            for (int i = 0; i < Rows.Count; i++)
            {
                Row row = Rows[i];
                bool on = !Skip.Contains(Prefab.NameOf(row.Material));
                if (row.State != null) row.State.text = Loc.T(on ? "btn.on" : "btn.off");
                row.Back.color = (i == _cursor && gamepad) ? Chosen : Color.clear;
            }

            if (_pauseState != null) _pauseState.text = Loc.T(_pause ? "btn.on" : "btn.off");
            // A count of 0 shows as OFF.
            if (_untilValue != null) _untilValue.text = _until > 0 ? _until.ToString() : Loc.T("btn.off");
            if (_pauseBack != null) _pauseBack.color = (_cursor == PauseRow && gamepad) ? Chosen : Color.clear;
            if (_untilBack != null) _untilBack.color = (_cursor == UntilRow && gamepad) ? Chosen : Color.clear;
        }

        // Closes when the player walks off, dies or the station goes, and reads the
        // gamepad while open.
        public static void Tick()
        {
            if (!IsVisible) return;

            // A destroyed station compares equal to null in Unity, so this also closes when it is
            // removed, and the Usable check closes it if the config changes under it.
            if (_station == null || !Usable(_station))
            {
                Close();
                return;
            }

            Player player = Player.m_localPlayer;
            // Walking more than CloseDistance (6) from the station closes the window.
            if (_station == null || player == null || player.IsDead()
                || Vector3.Distance(player.transform.position, _station.transform.position) > CloseDistance)
            {
                Close();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
            {
                Close();
                return;
            }

            // Kept to tell whether a plain cursor move happened this frame.
            int before = _cursor;
            if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
                _cursor = Mathf.Max(0, _cursor - 1);
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
                _cursor = Mathf.Min(UntilRow, _cursor + 1);

            // Left and right step the count only on the stop row, and return so A and Y are not
            // also handled this frame.
            if (_cursor == UntilRow && (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")))
            {
                Step(-1);
                return;
            }
            if (_cursor == UntilRow && (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")))
            {
                Step(1);
                return;
            }

            if (ZInput.GetButtonDown("JoyButtonA"))
            {
                if (_cursor < Rows.Count) Flip(Rows[_cursor]);
                else if (_cursor == PauseRow) FlipPause();
                else Step(1);
                return;
            }

            // Y turns all materials on only when there are material rows, matching the all button
            // being hidden otherwise.
            if (ZInput.GetButtonDown("JoyButtonY") && Rows.Count > 0)
            {
                All();
                return;
            }

            // Flip, FlipPause, Step and All refresh on their own; a plain cursor move needs this
            // one.
            if (before != _cursor) Refresh();
        }

        private static void Close()
        {
            // The frame is kept so the Escape that closed the window does not also open the menu.
            if (IsVisible) _closedFrame = Time.frameCount;
            if (_panel != null) _panel.SetActive(false);
            _station = null;
            // Limit row references are dropped so Refresh skips them until the next Open builds
            // new ones.
            _untilValue = null;
            _pauseState = null;
            _untilBack = null;
            _pauseBack = null;
            SetBlocked(false);
        }

        private static void SetBlocked(bool blocked)
        {
            if (_blocked == blocked) return;
            _blocked = blocked;
            // Only ever passes the state it changed to, so block and unblock calls stay paired.
            GUIManager.BlockInput(blocked);
        }

        // Built once on Jotunn's front GUI, and again when the UI look changes.
        private static bool Build()
        {
            // Reuses the panel unless the UI look changed since it was built.
            if (_panel != null && _look == CaltabexUi.Version) return true;

            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                // Row objects are destroyed with the panel, so the list is emptied too.
                Rows.Clear();
            }
            _look = CaltabexUi.Version;

            // No GUIManager, a headless run or no front canvas means no window.
            if (GUIManager.Instance == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
                return false;

            try
            {
                _panel = CaltabexUi.Window(GUIManager.CustomGUIFront.transform, Width, 300f, false);
                _panel.name = "TortaTra_StationChoice";
                _panel.SetActive(false);

                _title = Markers.MarkerUi.Label(string.Empty, _panel.transform, 22, true, CaltabexUi.Accent, false);
                CaltabexUi.TitleLook(_title);
                _title.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
                _title.enableAutoSizing = true;
                _title.fontSizeMin = 12f;
                _title.fontSizeMax = 22f;
                Markers.MarkerUi.Place(_title.gameObject, 20f, 20f, 14f, 50f);

                GameObject rows = new GameObject("Rows", typeof(RectTransform));
                rows.transform.SetParent(_panel.transform, false);
                _rows = (RectTransform)rows.transform;
                _rows.anchorMin = new Vector2(0f, 0f);
                _rows.anchorMax = new Vector2(1f, 1f);
                // The rows area is inset 24 on each side, 64 from the top and Bottom from the
                // bottom, matching Top and Bottom in Open's height sum.
                _rows.offsetMin = new Vector2(24f, Bottom);
                _rows.offsetMax = new Vector2(-24f, -64f);

                _note = Markers.MarkerUi.Label(string.Empty, _panel.transform, 14, false, CaltabexUi.Hint, true);
                _note.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
                _note.enableWordWrapping = true;
                _note.enableAutoSizing = true;
                _note.fontSizeMin = 10f;
                _note.fontSizeMax = 14f;

                _allButton = Markers.MarkerUi.Button(string.Empty, _panel.transform, 17);
                _allButton.onClick.AddListener(All);
                _closeButton = Markers.MarkerUi.Button(string.Empty, _panel.transform, 17);
                _closeButton.onClick.AddListener(Close);
                return true;
            }
            catch (Exception e)
            {
                // On failure the half-built panel is destroyed so the next Build starts over.
                Log.Error("Could not build the window to choose a station's materials: " + e);
                if (_panel != null) UnityEngine.Object.Destroy(_panel);
                _panel = null;
                return false;
            }
        }

        /// <summary>
        /// Each station type registers the handlers right after its own Awake, so each choosable
        /// station can receive changes.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(Smelter __instance) => Listen(__instance);
        }

        [HarmonyPatch(typeof(CookingStation), "Awake")]
        private static class CookerAwakePatch
        {
            private static void Postfix(CookingStation __instance) => Listen(__instance);
        }

        [HarmonyPatch(typeof(Fermenter), "Awake")]
        private static class FermenterAwakePatch
        {
            private static void Postfix(Fermenter __instance) => Listen(__instance);
        }

        [HarmonyPatch(typeof(Switch), "Interact")]
        private static class InteractPatch
        {
            /// <summary>
            /// Only a local player's alt press, not a hold, on a recognised add switch can open the
            /// window; returning false skips the original Interact.
            /// </summary>
            private static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                if (!alt || hold || !On || character == null || character != Player.m_localPlayer || !Plugin.Active)
                    return true;
                Component station = SwitchStation(__instance);
                return station == null || !TryOpen(station, ref __result);
            }
        }

        [HarmonyPatch(typeof(CookingStation), "Interact")]
        private static class CookerInteractPatch
        {
            private static bool Prefix(CookingStation __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                // A cooking station that has an add-food switch is handled through the Switch
                // patch, so only stations without one open here.
                if (!alt || hold || !On || user == null || user != Player.m_localPlayer || !Plugin.Active
                    || __instance.m_addFoodSwitch != null)
                    return true;
                return !TryOpen(__instance, ref __result);
            }
        }

        [HarmonyPatch(typeof(Fermenter), "Interact")]
        private static class FermenterInteractPatch
        {
            private static bool Prefix(Fermenter __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                if (!alt || hold || !On || user == null || user != Player.m_localPlayer || !Plugin.Active)
                    return true;
                // Returning false when the window opened keeps the fermenter's own alt interact
                // from running.
                return !TryOpen(__instance, ref __result);
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        private static class HoverPatch
        {
            /// <summary>
            /// High priority makes this postfix run before postfixes of normal priority on the same
            /// method.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Postfix(Smelter __instance, ref string __result) => Hover(__instance, ref __result);
        }

        [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
        private static class CookerHoverPatch
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(CookingStation __instance, ref string __result)
            {
                // Stations with an add-food switch get the hint on that switch instead, so it is
                // not shown twice.
                if (__instance.m_addFoodSwitch == null)
                    Hover(__instance, ref __result);
            }
        }

        [HarmonyPatch(typeof(Switch), "GetHoverText")]
        private static class SwitchHoverPatch
        {
            private static void Postfix(Switch __instance, ref string __result)
            {
                // Switches with an m_onHover delegate are passed over; only a cooking station's
                // add-food switch gets the hint here.
                if (__instance.m_onHover != null || !On || !Plugin.Active) return;
                CookingStation cooker = __instance.GetComponentInParent<CookingStation>();
                if (cooker != null && cooker.m_addFoodSwitch == __instance)
                    Hover(cooker, ref __result);
            }
        }

        [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
        private static class FermenterHoverPatch
        {
            /// <summary>
            /// Fermenters have no add switch, so the hint goes on their own hover text.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Postfix(Fermenter __instance, ref string __result) => Hover(__instance, ref __result);
        }

        // Escape closes this window instead of opening the game menu behind it.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class EscapePatch
        {
            /// <summary>
            /// While the window is visible, or on the frame Tick closed it, the game menu's Update
            /// is skipped when Escape is pressed.
            /// </summary>
            private static bool Prefix() => (!IsVisible && _closedFrame != Time.frameCount) || !Input.GetKeyDown(KeyCode.Escape);
        }
    }
}
