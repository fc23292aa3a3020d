/*
 * Lets a key pull the selected build piece's required materials out of the sources
 * ItemSources.TakeShared draws on near the player, and shows that key among the game's build key
 * hints. When the configured key is down, Tick runs Fetch, which takes each requirement with carts
 * turned off, hands the captured items to the player in stack-sized clones and reports taken and
 * missing amounts. A Harmony postfix on KeyHints.UpdateHints clones a built-in hint once per
 * KeyHints instance (Build), fills its label and key boxes (ShowKeys) and positions it above the
 * laid-out hints without overlapping other panels (Place). Static fields carry the clone, its
 * parts and the language, key and screen values it was last set up for; a change in any of them
 * clears _placed so the next postfix positions the hint again.
 */
using BepInEx.Configuration;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Markers;
using TortaTra.Storage;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Crafting {
    /// <summary>Piece materials fetch with the configured key.</summary>
    internal static class FetchMaterials {
        /// <summary>
        /// Receives the items captured during one TakeShared call; it is cleared before and after
        /// each requirement, so it only holds items between the take and the hand-out.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Taken = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Summary of taken amounts for the current Fetch, reset at its start; being static, it is
        /// shared by all Fetch calls.
        /// </summary>
        private static readonly StringBuilder Text = new StringBuilder(128);
        /// <summary>
        /// Key box texts of the cloned hint in child order: the last is the main key, and the first
        /// takes the modifiers when there are two or more.
        /// </summary>
        private static readonly List<TMP_Text> Keys = new List<TMP_Text>(2);
        /// <summary>
        /// Loc.Version and OwnKeys.Version the hint was last filled for; Build sets both to -1 so a
        /// fresh clone is always filled.
        /// </summary>
        private static int _hintLanguage = -1;
        private static int _hintKeys = -1;
        /// <summary>
        /// KeyHints instance the hint was cloned under; the postfix rebuilds when it sees another
        /// instance.
        /// </summary>
        private static KeyHints _builtFor;
        private static GameObject _hint;
        private static TMP_Text _hintKey;
        private static TMP_Text _hintText;
        private static GameObject _hintPlus;
        private static TMP_Text _sourceText;
        private static LayoutElement _hintLayout;
        /// <summary>
        /// Screen size at the last placement; a change clears _placed.
        /// </summary>
        private static int _hintWidth;
        private static int _hintHeight;
        private static bool _placed;
        /// <summary>
        /// Reused buffer for GetWorldCorners in Bounds.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Visible row children that take part in the row's layout, in child order.
        /// </summary>
        private static readonly List<RectTransform> Laid = new List<RectTransform>(12);
        /// <summary>
        /// Rects of other panels in the row's local space that a placed hint must not overlap.
        /// </summary>
        private static readonly List<Rect> Obstacles = new List<Rect>(32);

        /// <summary>True when the active piece can fetch its missing materials.</summary>
        internal static bool Allowed() {
            // True only with the plugin active, the player placing a selected piece, the inventory
            // and piece selection closed, and QuickStack.KeysAllowed.
            Player player = Player.m_localPlayer;
            return Plugin.Active && player != null && player.InPlaceMode() && player.GetSelectedPiece() != null
                && !InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible() && QuickStack.KeysAllowed();
        }

        internal static void Tick() {
            // Does nothing unless the configured fetch key is down; Tick itself does not check
            // Allowed.
            if (!OwnKeys.IsDown(Cfg.FetchMaterialsKey)) return;

            Player player = Player.m_localPlayer;
            Piece piece = player != null ? player.GetSelectedPiece() : null;
            if (piece != null) Fetch(player, piece);
        }

        private static void Fetch(Player player, Piece piece) {
            Vector3 origin = player.transform.position;
            Inventory inventory = player.GetInventory();
            var missing = new StringBuilder();
            Text.Length = 0;
            bool any = false;

            foreach (Piece.Requirement resource in piece.m_resources) {
                // Null requirements, requirements without an item and non-positive amounts are
                // skipped and reported in neither list.
                if (resource?.m_resItem == null || resource.m_amount <= 0) continue;

                ItemDrop.ItemData prototype = resource.m_resItem.m_itemData;
                string name = Localization.instance.Localize(prototype.m_shared.m_name);
                Taken.Clear();
                // Carts are left out of this take; the finally resets the flag even if TakeShared
                // throws.
                ItemSources.NoCarts = true;
                int took;
                // Items taken from storage arrive through capture into Taken and are handed out
                // only after the call returns. The count returned is what the summary reports.
                try { took = ItemSources.TakeShared(origin, prototype.m_shared.m_name, resource.m_amount, -1, matchWorldLevel: false, capture: Taken.Add); }
                finally { ItemSources.NoCarts = false; }

                foreach (ItemDrop.ItemData item in Taken)
                    Give(player, inventory, item);
                Taken.Clear();

                // Example: a requirement of 10 with took 6 adds "name 6" to Text and "name 4" to
                // missing; took 10 adds nothing to missing.
                if (took > 0) {
                    any = true;
                    if (Text.Length > 0) Text.Append(", ");
                    Text.Append(name).Append(' ').Append(took);
                }
                if (took < resource.m_amount) {
                    if (missing.Length > 0) missing.Append(", ");
                    missing.Append(name).Append(' ').Append(resource.m_amount - took);
                }
            }

            string pieceName = Localization.instance.Localize(piece.m_name);
            if (any) {
                // The center message shows taken and missing together, while the top-left log gets
                // them as two separate messages.
                string taken = Loc.T("fetch.taken").Replace("{0}", pieceName) + ": " + Text;
                string left = missing.Length > 0 ? Loc.T("fetch.missing") + ": " + missing : null;
                player.Message(MessageHud.MessageType.Center, left == null ? taken : taken + "\n" + left);
                player.Message(MessageHud.MessageType.TopLeft, taken);
                if (left != null) player.Message(MessageHud.MessageType.TopLeft, left);
                MarkerKeys.PlayWritingSound(player.transform.position);
            } else {
                // When nothing at all was taken, only this center message shows and no sound
                // plays.
                player.Message(MessageHud.MessageType.Center, Loc.T("fetch.none").Replace("{0}", pieceName));
            }
        }

        private static void Give(Player player, Inventory inventory, ItemDrop.ItemData item) {
            // Splits the captured stack into clones of at most the max stack size, e.g. 120 with a
            // max of 50 gives 50, 50 and 20. Max(1, ...) keeps the loop ending when the max stack
            // size is zero.
            int remaining = item.m_stack;
            int stack = Mathf.Max(1, item.m_shared.m_maxStackSize);
            while (remaining > 0) {
                ItemDrop.ItemData clone = item.Clone();
                clone.m_stack = Mathf.Min(remaining, stack);
                remaining -= clone.m_stack;
                // A clone the inventory does not accept is dropped one unit ahead of and one unit
                // above the player.
                if (!inventory.AddItem(clone)) {
                    Transform t = player.transform;
                    ItemDrop.DropItem(clone, clone.m_stack, t.position + t.forward + Vector3.up, Quaternion.identity);
                }
            }
        }

        /// <summary>Finds a built-in hint with two key boxes joined by a plus sign.</summary>
        private static Transform CopyHint(Transform row) {
            for (int i = 0; i < row.childCount; i++) {
                Transform hint = row.GetChild(i);
                // Children without a direct "Text" child are not hints. Every other TMP_Text
                // counts as a key box unless its text is "+".
                if (hint.Find("Text") == null) continue;
                var keys = 0;
                var plus = false;
                foreach (TMP_Text text in hint.GetComponentsInChildren<TMP_Text>(true)) {
                    if (text.transform.parent != hint || text.name != "Text") {
                        if (text.text != null && text.text.Trim() == "+") plus = true;
                        else keys++;
                    }
                }
                // Returns the first child with a plus sign and exactly two key boxes, or null.
                if (plus && keys == 2) return hint;
            }
            return null;
        }

        private static void Build(KeyHints hints) {
            _builtFor = hints;
            _hint = null;
            Transform mouse = hints.m_buildHints.GetComponent<UIInputHint>()?.m_mouseKeyboardHint?.transform;
            Transform source = mouse != null ? CopyHint(mouse) : null;
            // Without a two-key hint, the "Place" hint with a single key box is used instead.
            if (source == null && mouse != null) {
                Transform place = mouse.Find("Place");
                if (place != null && place.Find("Text") != null && place.Find("key_bkg/Key") != null) source = place;
                if (source != null) Log.Info("The game's Copy key hint was not found; the fetch materials hint uses one key box.");
            }
            if (source == null) {
                Log.Warning("The game's build key hints were not found; the fetch materials key is not shown there.");
                return;
            }

            // The clone is parented to the mouse and keyboard row so it shares that row's canvas
            // and coordinate space.
            _hint = UnityEngine.Object.Instantiate(source.gameObject, mouse, false);
            _hint.name = "BV_FetchMaterials";
            // Removing the Localize components leaves the clone's text under this class's control;
            // DestroyImmediate removes them within this frame.
            foreach (Localize localize in _hint.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.DestroyImmediate(localize);
            _hintText = _hint.transform.Find("Text").GetComponent<TMP_Text>();
            _sourceText = source.Find("Text").GetComponent<TMP_Text>();
            Keys.Clear();
            _hintPlus = null;
            // Sorts the clone's texts other than the label into the plus sign and the key boxes.
            foreach (TMP_Text text in _hint.GetComponentsInChildren<TMP_Text>(true)) {
                if (text == _hintText) continue;
                if (text.text != null && text.text.Trim() == "+") _hintPlus = text.gameObject;
                else Keys.Add(text);
            }
            _hintKey = Keys[Keys.Count - 1];
            // Reuses the clone's LayoutElement or adds one, so Place can take the hint out of the
            // row layout.
            _hintLayout = _hint.GetComponent<LayoutElement>() ?? _hint.AddComponent<LayoutElement>();
            _hintLayout.ignoreLayout = false;

            // Forces the postfix to fill the text and keys on its next pass.
            _hintLanguage = -1;
            _hintKeys = -1;
        }

        private static void Place() {
            _placed = true;
            var hint = (RectTransform)_hint.transform;
            var row = (RectTransform)hint.parent;
            // With ignoreLayout set, the row's layout group leaves the hint alone and its position
            // is set here by hand.
            _hintLayout.ignoreLayout = true;
            FitText();
            LayoutRebuilder.ForceRebuildLayoutImmediate(hint);
            LayoutRebuilder.ForceRebuildLayoutImmediate(row);

            Laid.Clear();
            for (int i = 0; i < row.childCount; i++) {
                var child = row.GetChild(i) as RectTransform;
                if (child == null || child == hint || !child.gameObject.activeSelf) continue;
                LayoutElement element = child.GetComponent<LayoutElement>();
                if (element == null || !element.ignoreLayout) Laid.Add(child);
            }
            // With no laid-out siblings there is nothing to align to, so the hint stays where it
            // is and _placed stays true.
            if (Laid.Count == 0) return;

            float width = LayoutUtility.GetPreferredWidth(hint);
            // A preferred width of 1 or less is treated as not yet measured, and an estimate from
            // the label, the key and 32 units of padding is used.
            if (width <= 1f) width = _hintText.preferredWidth + _hintKey.preferredWidth + 32f;
            float height = Laid[Laid.Count - 1].rect.height;

            hint.anchorMin = hint.anchorMax = hint.pivot = new Vector2(0.5f, 0.5f);
            hint.sizeDelta = new Vector2(width, height);

            Obstacles.Clear();
            Transform content = row.parent != null ? row.parent : row;
            foreach (RectTransform rect in content.GetComponentsInChildren<RectTransform>(false)) {
                if (rect == content || rect == row || rect.IsChildOf(hint)) continue;
                if (rect.rect.width < 1f) continue; // a panel that has not been laid out yet
                Obstacles.Add(Bounds(row, rect));
            }
            // The whole screen expressed in the row's local space, used to keep the hint's edges
            // on screen.
            Rect region = Bounds(row, null);

            for (int i = Laid.Count - 1; i >= 0; i--) {
                RectTransform other = Laid[i];
                // Right-aligns the hint with this hint's right edge, capped 2 units inside the
                // screen, 4 units above its top. Example: a right edge at 300 with the screen edge
                // at 280 gives x = 278, so the spot spans 278 - width to 278.
                float x = Mathf.Min(other.localPosition.x + other.rect.xMax, region.xMax - 2f);
                float top = other.localPosition.y + other.rect.yMax + 4f;
                Rect spot = new Rect(x - width, top, width, height);
                // Candidates are tried from the last laid-out hint back to the first; the first
                // spot that fits on the left and overlaps no obstacle wins.
                if (spot.xMin < region.xMin || Hits(spot)) continue;
                hint.localPosition = new Vector3(spot.center.x, spot.center.y, 0f);
                return;
            }

            // No free spot: place it above the last built-in hint anyway.
            RectTransform anchor = Laid[Laid.Count - 1];
            float edge = Mathf.Min(anchor.localPosition.x + anchor.rect.xMax, region.xMax - 2f);
            hint.localPosition = new Vector3(edge - width / 2f, anchor.localPosition.y + anchor.rect.yMax + 4f + height / 2f, 0f);
        }

        /// <summary>Keeps the hint text on one line at the source hint's font size.</summary>
        private static void FitText() {
            _hintText.enableAutoSizing = false;
            if (_sourceText != null) _hintText.fontSize = _sourceText.fontSize;
            _hintText.textWrappingMode = TextWrappingModes.NoWrap;
            _hintText.overflowMode = TextOverflowModes.Overflow;
            // Measures the current text unwrapped and rounds it up, then pins the minimum and
            // preferred width to it so layout cannot squeeze the label onto two lines.
            float width = Mathf.Ceil(_hintText.GetPreferredValues(_hintText.text).x);

            LayoutElement layout = _hintText.GetComponent<LayoutElement>() ?? _hintText.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = width;
            layout.preferredWidth = width;
            layout.flexibleWidth = 0f;

            _hintText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        private static bool Hits(Rect spot) {
            // True when the spot overlaps any collected obstacle.
            foreach (Rect other in Obstacles)
                if (other.Overlaps(spot)) return true;
            return false;
        }

        private static Rect Bounds(RectTransform space, RectTransform rect) {
            Vector3 min, max;
            // With no rect, converts the screen corners into the space's local coordinates. The
            // camera stays null for an overlay canvas, as RectTransformUtility expects.
            if (rect == null) {
                Canvas canvas = space.GetComponentInParent<Canvas>();
                Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(space, Vector2.zero, camera, out Vector2 lowerLeft);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(space, new Vector2(Screen.width, Screen.height), camera, out Vector2 upperRight);
                min = lowerLeft;
                max = upperRight;
            } else {
                // Corners 0 and 2 are the bottom-left and top-right world corners of the rect.
                rect.GetWorldCorners(Corners);
                min = space.InverseTransformPoint(Corners[0]);
                max = space.InverseTransformPoint(Corners[2]);
            }
            // Min and max are sorted per axis, so a flipped or rotated space still yields a valid
            // rect.
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        private static void ShowKeys(KeyboardShortcut shortcut) {
            var modifiers = new StringBuilder();
            foreach (KeyCode modifier in shortcut.Modifiers) {
                if (modifiers.Length > 0) modifiers.Append(" + ");
                modifiers.Append(Short(modifier));
            }
            // The split layout needs modifiers and a second key box. Example: LeftControl + G
            // shows Short(LeftControl) in the first box, the plus sign and Short(G) in the last
            // box.
            bool split = modifiers.Length > 0 && Keys.Count > 1;

            if (Keys.Count > 1) {
                Box(Keys[0]).SetActive(split);
                if (split) Keys[0].text = modifiers.ToString();
            }
            if (_hintPlus != null) _hintPlus.SetActive(split);
            // Without a split, the last box holds the whole shortcut joined by " + ", or just the
            // main key when there are no modifiers.
            _hintKey.text = split || modifiers.Length == 0 ? Short(shortcut.MainKey) : KeyText(shortcut);
        }

        private static GameObject Box(TMP_Text key) {
            // The box to hide is the text's parent, unless that parent is the hint itself, in
            // which case the text object is hidden.
            return key.transform.parent != null && key.transform.parent != _hint.transform ? key.transform.parent.gameObject : key.gameObject;
        }

        private static string KeyText(KeyboardShortcut shortcut) {
            var text = new StringBuilder();
            foreach (KeyCode modifier in shortcut.Modifiers)
                text.Append(Short(modifier)).Append(" + ");
            return text.Append(Short(shortcut.MainKey)).ToString();
        }

        private static string Short(KeyCode key) {
            // A lookup that comes back as its own key counts as missing. The short name is tried
            // first, then the full key name, and finally the KeyCode name.
            string text = Loc.T("keyshort." + key);
            if (text != "keyshort." + key) return text;
            text = Loc.T("key." + key);
            return text != "key." + key ? text : key.ToString();
        }

        [HarmonyLib.HarmonyPatch(typeof(KeyHints), "UpdateHints")]
        private static class HintPatch {
            /// <summary>
            /// Runs after every KeyHints.UpdateHints, so visibility and placement follow the hints
            /// each time they refresh.
            /// </summary>
            private static void Postfix(KeyHints __instance) {
                // A main key of None hides the hint, as does leaving place mode or the build hints
                // being inactive.
                bool allowed = Plugin.Active && __instance.m_buildHints != null && __instance.m_buildHints.activeInHierarchy
                    && Cfg.FetchMaterialsKey.Value.MainKey != KeyCode.None && Player.m_localPlayer != null
                    && Player.m_localPlayer.InPlaceMode();
                // Build runs only while the hint is allowed; if it finds no source hint, _hint
                // stays null and the postfix returns below.
                if (allowed && _builtFor != __instance) Build(__instance);
                if (_hint == null) return;
                if (_hint.activeSelf != allowed) _hint.SetActive(allowed);
                if (!allowed) return;

                // The label and keys are refilled only when the language or key bindings have
                // changed since the last fill, and a refill forces placement again.
                if (_hintLanguage != Loc.Version || _hintKeys != OwnKeys.Version) {
                    _hintLanguage = Loc.Version;
                    _hintKeys = OwnKeys.Version;
                    _hintText.text = Loc.T("fetch.hint");
                    ShowKeys(Cfg.FetchMaterialsKey.Value);
                    _placed = false;
                }
                if (_hintWidth != Screen.width || _hintHeight != Screen.height) {
                    _hintWidth = Screen.width;
                    _hintHeight = Screen.height;
                    _placed = false;
                }
                if (!_placed) Place();
            }
        }
    }
}
