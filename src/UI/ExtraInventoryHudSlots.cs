/*
 * Builds and maintains a grid of equipment slot squares on the game HUD, cloned from the hotkey
 * bar's element prefab and placed beside the health panel. BuildHud creates a container and one
 * HudSlot per kind and number in HudRows, and records each slot's parts so ShowHudSlot can refresh
 * the icon, durability bar, stack count and equipped mark, writing to the UI only when a cached
 * value differs. PlaceHud scales the container to match the bottom food square, lines rows up with
 * the food squares, then applies a saved screen share when moving is enabled. Slots can instead be
 * reparented into hosts given by CornerHud, and Unhost returns them to the container. BuildHud and
 * DestroyHud each change the value HudVersion returns, marking that indexes from HudSlotIndex may
 * now refer to a different list.
 */
using System.Collections.Generic;
using TortaTra.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    /// <summary>
    /// Shows the equipment slots on the HUD, one square per slot beside the health panel,
    /// styled after the vanilla food squares.
    /// </summary>
    internal static partial class ExtraInventory
    {
        /// <summary>
        /// Dresses each slot's hotkey and amount text with the CaltabexUi skin, and sets the hotkey
        /// colour to the skin's text colour while the skin is on, otherwise back to the colour
        /// recorded on the first pass.
        /// </summary>
        internal static void HudKeysLook()
        {
            bool on = CaltabexUi.On;
            foreach (HudSlot slot in HudSlots)
            {
                if (slot.Binding != null)
                {
                    // The first colour is kept once, so turning CaltabexUi off restores the hotkey's
                    // own colour instead of the skinned one.
                    if (!slot.KeyColourKept)
                    {
                        slot.KeyColour = slot.Binding.color;
                        slot.KeyColourKept = true;
                    }
                    CaltabexUiSkin.Dress(slot.Binding.gameObject, null);
                    slot.Binding.color = on ? CaltabexUi.Text : slot.KeyColour;
                }
                if (slot.Amount != null)
                {
                    CaltabexUiSkin.Dress(slot.Amount.gameObject, null);
                }
            }
        }

        /// <summary>
        /// Fits a text into a strip across the top or bottom edge of a square of the given side:
        /// anchors and pivot sit at that edge's centre, the strip is side times CornerTextHeight
        /// high and pushed inward by side times CornerTextInset. The starting size is read before
        /// autosizing is turned on, so an already autosized text starts from its fontSizeMax; for
        /// example a fixed size of 20 gives an autosize range from 10 up to 20 times
        /// CornerTextGrow.
        /// </summary>
        private static void CornerText(TMP_Text text, float side, bool top)
        {
            float size = text.enableAutoSizing ? text.fontSizeMax : text.fontSize;
            RectTransform rect = text.rectTransform;
            Vector2 edge = new Vector2(0.5f, top ? 1f : 0f);
            rect.pivot = edge;
            rect.anchorMax = edge;
            rect.anchorMin = edge;
            rect.sizeDelta = new Vector2(side, side * CornerTextHeight);
            rect.anchoredPosition = new Vector2(0f, (top ? -1f : 1f) * side * CornerTextInset);
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = true;
            text.fontSizeMax = size * CornerTextGrow;
            text.fontSizeMin = size * 0.5f;
            text.outlineWidth = 0.25f;
            text.outlineColor = new Color32(0, 0, 0, 255);
        }

        /// <summary>
        /// Puts back the icon, hotkey and amount text and rect state held in the slot's saved
        /// records, and sets the equipped fade alpha back to 1. It returns at once unless Dressed
        /// is set, so a second call changes nothing.
        /// </summary>
        private static void UndressForCorner(HudSlot slot)
        {
            if (!slot.Dressed)
            {
                return;
            }
            slot.Dressed = false;
            if (slot.Icon != null)
            {
                slot.IconRect.Apply(slot.Icon.rectTransform);
            }
            if (slot.Binding != null)
            {
                slot.KeyText.Apply(slot.Binding);
                slot.KeyRect.Apply(slot.Binding.rectTransform);
            }
            if (slot.Amount != null)
            {
                slot.AmountText.Apply(slot.Amount);
                slot.AmountRect.Apply(slot.Amount.rectTransform);
            }
            if (slot.EquippedFade != null)
            {
                slot.EquippedFade.alpha = 1f;
            }
        }

        /// <summary>
        /// The counter is incremented by every BuildHud and DestroyHud, so an equal value means the
        /// slot list has not been rebuilt since it was read.
        /// </summary>
        internal static int HudVersion
        {
            get { return _hudVersion; }
        }

        /// <summary>
        /// Linear search over the slots for a kind and number; returns -1 when none matches, for
        /// example after DestroyHud has emptied the list.
        /// </summary>
        internal static int HudSlotIndex(EquipmentSlots.Kind kind, int number)
        {
            for (int i = 0; i < HudSlots.Count; i++)
            {
                if (HudSlots[i].Kind == kind && HudSlots[i].Number == number)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True only when the index is in range, the slot holds an item, its object is active and
        /// its equipped mark is active. The colour is the mark Image's colour, white when the mark
        /// has no Image, and clear whenever the result is false.
        /// </summary>
        internal static bool HudSlotEquipped(int index, out Color color)
        {
            color = Color.clear;
            if (index < 0 || index >= HudSlots.Count)
            {
                return false;
            }
            HudSlot slot = HudSlots[index];
            if (slot.Item == null || !slot.Go.activeSelf)
            {
                return false;
            }
            if (slot.Equipped == null || !slot.Equipped.activeSelf)
            {
                return false;
            }
            color = slot.EquippedMark != null ? slot.EquippedMark.color : Color.white;
            return true;
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Covered only hides an empty slot's silhouette in
        /// ShowHudSlot; an item's icon still shows.
        /// </summary>
        internal static void HudSlotCovered(int index, bool covered)
        {
            if (index >= 0 && index < HudSlots.Count)
            {
                HudSlots[index].Covered = covered;
            }
        }

        /// <summary>
        /// Null both for an index out of range and for an empty slot.
        /// </summary>
        internal static ItemDrop.ItemData HudSlotItem(int index)
        {
            if (index < 0 || index >= HudSlots.Count)
            {
                return null;
            }
            return HudSlots[index].Item;
        }

        /// <summary>
        /// Brings every slot that is parented elsewhere back to the container; slots whose object
        /// has been destroyed are skipped, and nothing happens without a container.
        /// </summary>
        internal static void UnhostAll()
        {
            if (_hud == null)
            {
                return;
            }
            foreach (HudSlot slot in HudSlots)
            {
                if (slot.Go == null)
                {
                    continue;
                }
                RectTransform rect = (RectTransform)slot.Go.transform;
                if (rect.parent != _hud)
                {
                    Unhost(slot, rect);
                }
            }
        }

        /// <summary>
        /// Checks the container's own activeSelf, not its place in the hierarchy, then the index
        /// range and the slot object's activeSelf.
        /// </summary>
        internal static bool HudSlotShown(int index)
        {
            if (_hud == null || !_hud.gameObject.activeSelf)
            {
                return false;
            }
            return index >= 0 && index < HudSlots.Count && HudSlots[index].Go.activeSelf;
        }

        /// <summary>
        /// For each slot, asks CornerHud for a host. Without one, the slot is uncovered and
        /// returned to the container if needed; with one, it is reparented, centred at its native
        /// Size, its dark square hidden and DressForCorner applied if not yet dressed, then scaled
        /// to the host's width. Returns whether at least one slot has a host.
        /// </summary>
        private static bool HostInCorner()
        {
            bool hosted = false;
            foreach (HudSlot slot in HudSlots)
            {
                RectTransform host = CornerHud.SlotHost(slot.Kind, slot.Number);
                RectTransform rect = (RectTransform)slot.Go.transform;
                if (host == null)
                {
                    slot.Covered = false;
                    if (rect.parent != _hud) { Unhost(slot, rect); }
                    continue;
                }

                hosted = true;
                if (rect.parent != host)
                {
                    rect.SetParent(host, false);
                    // The chained assignment sets pivot and anchorMax to the centre together.
                    rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.anchorMin = new Vector2(0.5f, 0.5f);
                    rect.anchoredPosition = Vector2.zero;
                    rect.sizeDelta = slot.Size;

                    if (!slot.Dressed)
                    {
                        if (slot.Square != null) { slot.Square.SetActive(false); }
                        DressForCorner(slot);
                    }
                }

                // Scaling leaves sizeDelta at the slot's native Size, so the cloned parts keep
                // their layout. For example Size.x 70 in a 35 wide host gives scale 0.5; a zero
                // Size.x keeps scale 1.
                float side = host.rect.width;
                float scale = slot.Size.x > 0f ? side / slot.Size.x : 1f;
                if (!Mathf.Approximately(rect.localScale.x, scale))
                {
                    rect.localScale = new Vector3(scale, scale, 1f);
                }
            }
            return hosted;
        }

        /// <summary>
        /// Reparents without keeping world position and restores the top-left anchors and pivot
        /// MakeHudSlot set, so PlaceHud's anchoredPosition values mean the same again. The scale is
        /// reset because HostInCorner may have shrunk the slot.
        /// </summary>
        private static void Unhost(HudSlot slot, RectTransform rect)
        {
            rect.SetParent(_hud, false);
            Vector2 topLeft = new Vector2(0f, 1f);
            rect.pivot = topLeft;
            rect.anchorMax = topLeft;
            rect.anchorMin = topLeft;
            rect.localScale = Vector3.one;
            rect.sizeDelta = slot.Size;
            if (slot.Square != null)
            {
                slot.Square.SetActive(true);
            }
            UndressForCorner(slot);
        }

        /// <summary>
        /// True when the player has an ammo item, or when the current weapon names an ammo type.
        /// </summary>
        private static bool Shooting(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            return player.GetAmmoItem() != null
                   || weapon != null && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType);
        }

        /// <summary>
        /// SlotKeyBindings runs before the check, so the comparison sees the SlotKeysVersion it
        /// leaves. Texts are rewritten only when the key version or language version changes or
        /// after _hudBindingsValid is cleared; a missing hotkey shows as an empty string.
        /// </summary>
        private static void RefreshHudBindings()
        {
            SlotKeyBindings();
            int language = Loc.Version;
            if (_hudBindingsValid && _hudBindingsKeys == SlotKeysVersion && _hudBindingsLanguage == language)
            {
                return;
            }
            _hudBindingsValid = true;
            _hudBindingsKeys = SlotKeysVersion;
            _hudBindingsLanguage = language;
            foreach (HudSlot slot in HudSlots)
            {
                if (slot.Binding == null)
                {
                    continue;
                }
                string key = Hotkey(slot.Pos) ?? string.Empty;
                if (slot.Binding.text != key)
                {
                    slot.Binding.text = key;
                }
            }
        }

        /// <summary>
        /// Refreshes one slot from the item it holds, comparing against the Last values and the
        /// live components so unchanged frames write nothing to the UI.
        /// </summary>
        private static void ShowHudSlot(HudSlot slot, ItemDrop.ItemData item, Player player)
        {
            if (item == null)
            {
                if (slot.EmptySprite == null)
                {
                    slot.EmptySprite = Silhouette(slot.Kind);
                }
                // Without a silhouette, or while covered, the empty slot shows no icon at all.
                bool shown = slot.EmptySprite != null && !slot.Covered;
                if (slot.Icon.gameObject.activeSelf != shown)
                {
                    slot.Icon.gameObject.SetActive(shown);
                }
                if (slot.Icon.sprite != slot.EmptySprite)
                {
                    slot.Icon.sprite = slot.EmptySprite;
                }
                if (slot.Icon.color != SilhouetteColor)
                {
                    slot.Icon.color = SilhouetteColor;
                }
                if (slot.Durability.gameObject.activeSelf)
                {
                    slot.Durability.gameObject.SetActive(false);
                }
                if (slot.Amount.gameObject.activeSelf)
                {
                    slot.Amount.gameObject.SetActive(false);
                }
                if (slot.Equipped.activeSelf)
                {
                    slot.Equipped.SetActive(false);
                }
                // The Last values are set to markers a real item's values differ from, so the next
                // item's first pass rewrites its sprite, bar and count.
                slot.LastSprite = slot.EmptySprite;
                slot.LastStack = int.MinValue;
                slot.LastMaxStack = int.MinValue;
                slot.LastDurability = -1f;
                slot.LastBroken = false;
                return;
            }

            if (!slot.Icon.gameObject.activeSelf)
            {
                slot.Icon.gameObject.SetActive(true);
            }
            Sprite icon = item.GetIcon();
            // Both are compared because the empty branch writes Icon.sprite directly, leaving
            // LastSprite alone as a check.
            if (slot.LastSprite != icon || slot.Icon.sprite != icon)
            {
                slot.Icon.sprite = icon;
                slot.LastSprite = icon;
            }
            if (slot.Icon.color != Color.white)
            {
                slot.Icon.color = Color.white;
            }

            // A bar appears only for items that use durability and are below their maximum; a
            // fully repaired item hides it.
            bool worn = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            if (slot.Durability.gameObject.activeSelf != worn)
            {
                slot.Durability.gameObject.SetActive(worn);
            }
            if (worn)
            {
                bool broken = item.m_durability <= 0f;
                if (broken)
                {
                    // The full bar is written once on breaking; LastBroken together with
                    // LastDurability of 1 shows it is already in place.
                    if (!slot.LastBroken || !Mathf.Approximately(slot.LastDurability, 1f))
                    {
                        slot.Durability.SetValue(1f);
                        slot.LastDurability = 1f;
                    }
                    // A broken item shows a full bar blinking red, about 1.6 times a second.
                    slot.Durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f));
                }
                else
                {
                    float percentage = item.GetDurabilityPercentage();
                    // The LastBroken test forces a SetValue when an item stops being broken, since
                    // the bar still holds the full value from the broken state.
                    if (slot.LastBroken || !Mathf.Approximately(slot.LastDurability, percentage))
                    {
                        slot.Durability.SetValue(percentage);
                        slot.LastDurability = percentage;
                    }
                    slot.Durability.ResetColor();
                }
                slot.LastBroken = broken;
            }
            else
            {
                slot.LastDurability = -1f;
                slot.LastBroken = false;
            }

            // Stackable items show the count as stack over maximum, for example 12/50;
            // non-stackable ones hide the text.
            int maxStack = item.m_shared.m_maxStackSize;
            bool stacks = maxStack > 1;
            if (slot.Amount.gameObject.activeSelf != stacks)
            {
                slot.Amount.gameObject.SetActive(stacks);
            }
            if (stacks)
            {
                if (slot.LastStack != item.m_stack || slot.LastMaxStack != maxStack)
                {
                    slot.LastStack = item.m_stack;
                    slot.LastMaxStack = maxStack;
                    slot.Amount.text = item.m_stack + "/" + maxStack;
                }
            }
            else
            {
                // LastStack is reset so that a later stackable item rewrites its text even if its
                // count matches an old one.
                slot.LastStack = int.MinValue;
                slot.LastMaxStack = maxStack;
            }

            // Equipped state is asked of the player on every call rather than cached.
            bool equipped = player.IsItemEquiped(item);
            if (slot.Equipped.activeSelf != equipped)
            {
                slot.Equipped.SetActive(equipped);
            }
        }

        /// <summary>
        /// The faint picture an empty slot of this kind shows: a bolt for the quick slots, drawn from its
        /// outline, otherwise the icon of the first item the kind takes. Null while there is none, and
        /// only a found picture is kept, so a kind asked before the items exist is asked again.
        /// </summary>
        private static Sprite Silhouette(EquipmentSlots.Kind kind)
        {
            // Found pictures are cached per kind; the quick-slot bolt is also kept in _bolt, so it
            // is rasterised once.
            if (Silhouettes.TryGetValue(kind, out Sprite known))
            {
                return known;
            }
            Sprite sprite = null;
            if (kind == EquipmentSlots.Kind.Quick)
            {
                if (_bolt == null)
                {
                    // The outline points are read in the same units as the pixel grid, each pixel
                    // tested at its centre.
                    const int size = 64;
                    Color[] pixels = new Color[size * size];
                    for (int y = 0; y < size; y++)
                    {
                        for (int x = 0; x < size; x++)
                        {
                            // Even-odd rule: a pixel centre is inside when a ray to its right
                            // crosses the outline an odd number of times.
                            bool inside = false;
                            // j trails i by one, so each pair is one edge of the outline, the
                            // first pass being the closing edge from the last point to the first.
                            for (int i = 0, j = Bolt.Length - 1; i < Bolt.Length; j = i++)
                            {
                                Vector2 a = Bolt[i], b = Bolt[j];
                                // An edge counts only when its ends lie on opposite sides of the
                                // row's centre line, which also keeps b.y minus a.y nonzero for
                                // the division.
                                if ((a.y > y + 0.5f) != (b.y > y + 0.5f)
                                    && x + 0.5f < a.x + (y + 0.5f - a.y) * (b.x - a.x) / (b.y - a.y))
                                {
                                    inside = !inside;
                                }
                            }
                            // SetPixels reads rows from the bottom of the texture, so y grows
                            // upward as in the outline.
                            pixels[y * size + x] = inside ? Color.white : Color.clear;
                        }
                    }
                    Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                    texture.SetPixels(pixels);
                    texture.Apply();
                    _bolt = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
                }
                sprite = _bolt;
            }
            else if (ObjectDB.instance != null)
            {
                // The first item prefab in ObjectDB order that fits the kind supplies the picture;
                // prefabs without an ItemDrop are passed over.
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && EquipmentSlots.Fits(kind, drop.m_itemData))
                    {
                        sprite = drop.m_itemData.GetIcon();
                        break;
                    }
                }
            }
            if (sprite != null)
            {
                Silhouettes[kind] = sprite;
            }
            return sprite;
        }

        /// <summary>
        /// Returns false, creating nothing, when the HUD has no hotkey bar or the bar has no
        /// element prefab. Otherwise it creates and attaches the container, clears the slot list,
        /// bumps the version and builds one slot per kind and number.
        /// </summary>
        private static bool BuildHud(Hud hud)
        {
            HotkeyBar bar = hud.GetComponentInChildren<HotkeyBar>(true);
            if (bar == null || bar.m_elementPrefab == null)
            {
                return false;
            }

            GameObject go = new GameObject("EW_EquipmentHud", typeof(RectTransform));
            _hud = (RectTransform)go.transform;

            AttachHud(hud);
            HudSlots.Clear();
            _hudVersion++;

            // The slot height comes from the prefab's rect; when layout has not given it a height,
            // the bar's element spacing is used instead. The step starts equal to it and PlaceHud
            // may widen it to the food squares' spacing.
            _hudSlot = ((RectTransform)bar.m_elementPrefab.transform).rect.height;
            if (_hudSlot <= 0f)
            {
                _hudSlot = bar.m_elementSpace;
            }
            Image foodSquare = FoodSquare(hud, 0);
            _hudStep = _hudSlot;

            for (int row = 0; row < HudRows.Length; row++)
            {
                EquipmentSlots.Kind kind = HudRows[row];
                // Numbers are 1-based up to the kind's count, and the row passed on is the kind's
                // position in HudRows.
                for (int number = 1; number <= EquipmentSlots.Count(kind); number++)
                {
                    HudSlots.Add(MakeHudSlot(bar, foodSquare, kind, number, row));
                }
            }

            // Clearing the flag makes RefreshHudBindings write texts into the new slots even when
            // neither version has changed.
            _hudBindingsValid = false;
            RefreshHudBindings();
            Log.Info("Equipment slots on the HUD: " + HudSlots.Count + " in " + HudGridRows + " rows, "
                     + (foodSquare != null
                         ? "styled after the food square '" + foodSquare.name + "'."
                         : "no food square found, plain dark squares."));
            return true;
        }

        /// <summary>
        /// Puts the container right after the health panel among its siblings, so it draws just
        /// above it. It falls back to the HUD root when there is no panel, when the panel's parent
        /// is not under the root, or when that parent has a LayoutGroup, which would take over the
        /// container's position.
        /// </summary>
        private static void AttachHud(Hud hud)
        {
            RectTransform healthPanel = hud.m_healthPanel;
            Transform level = healthPanel != null ? healthPanel.parent : null;
            if (level == null || !level.IsChildOf(hud.m_rootObject.transform)
                || level.GetComponent<LayoutGroup>() != null)
            {
                _hud.SetParent(hud.m_rootObject.transform, false);
                Log.Info("Equipment HUD attached to the HUD root '" + hud.m_rootObject.name
                         + "'.");
                return;
            }

            _hud.SetParent(level, false);
            _hud.SetSiblingIndex(healthPanel.GetSiblingIndex() + 1);
            Log.Info("Equipment HUD attached beside the health panel under '" + level.name + "', index " + _hud.GetSiblingIndex()
                     + " of " + level.childCount + ".");
        }

        /// <summary>
        /// Target is the slot's equipment grid position, kept as Pos for the hotkey lookup. The
        /// starting position places columns rightward and rows downward by one step; for example
        /// cell (1, 2) with a step of 70 gives (70, -140).
        /// </summary>
        private static HudSlot MakeHudSlot(HotkeyBar bar, Image square, EquipmentSlots.Kind kind,
            int number, int row)
        {
            Vector2i target = EquipmentSlots.Slot(kind, number);
            Vector2i cell = HudCell(kind, number);

            GameObject go = UnityEngine.Object.Instantiate(bar.m_elementPrefab, _hud);
            go.name = "EW_HudSlot_" + kind + number;

            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(cell.x * _hudStep, -cell.y * _hudStep);

            // Raycasts off and the button disabled keep the clones from taking clicks meant for
            // the game.
            foreach (Graphic graphic in go.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }

            Button button = go.GetComponent<Button>();
            if (button != null)
            {
                button.enabled = false;
            }

            if (!_loggedHudParts)
            {
                _loggedHudParts = true;
                Log.Info("Hotbar slot parts: "
                         + Parts(go.transform, go.transform));
            }
            // Only images inside a part named in HudParts stay enabled; the rest of the clone's
            // images are switched off.
            foreach (Image image in go.GetComponentsInChildren<Image>(true))
            {
                if (!WorkingPart(image.transform, go.transform))
                {
                    image.enabled = false;
                }
            }

            // A dark square behind the slot's parts, like the food squares.
            GameObject squareGo = new GameObject("EW_Square", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform squareRect = (RectTransform)squareGo.transform;
            squareRect.SetParent(go.transform, false);
            // As first sibling the square is drawn behind every other part of the slot.
            squareRect.SetAsFirstSibling();
            squareRect.anchorMin = Vector2.zero;
            squareRect.anchorMax = Vector2.one;
            squareRect.offsetMin = squareRect.offsetMax = Vector2.zero;
            Image cradle = squareGo.GetComponent<Image>();
            if (square != null)
            {
                cradle.sprite = square.sprite;
                cradle.type = square.type;
            }
            cradle.color = HudSquare;
            cradle.raycastTarget = false;

            go.transform.Find("queued")?.gameObject.SetActive(false);
            go.transform.Find("selected")?.gameObject.SetActive(false);

            TMP_Text binding = go.transform.Find("binding")?.GetComponent<TMP_Text>();
            if (binding != null)
            {
                binding.enabled = true;
                binding.enableAutoSizing = false;
                binding.fontSize *= HudKeyScale;
                binding.textWrappingMode = TextWrappingModes.NoWrap;
                binding.overflowMode = TextOverflowModes.Overflow;
                binding.alignment = TextAlignmentOptions.TopLeft;

                RectTransform keyRect = binding.rectTransform;
                keyRect.anchorMin = new Vector2(0f, 1f);
                keyRect.anchorMax = new Vector2(1f, 1f);
                keyRect.pivot = new Vector2(0f, 1f);
                // The key strip spans from 2 units under the top down to the font size plus 4,
                // with a 5 unit left margin; a font size of 16 gives a strip 18 high.
                keyRect.offsetMin = new Vector2(5f, -binding.fontSize - 4f);
                keyRect.offsetMax = new Vector2(-2f, -2f);
            }

            TMP_Text amount = go.transform.Find("amount").GetComponent<TMP_Text>();
            // The stack count is nudged 4 units up from where the prefab places it.
            amount.rectTransform.anchoredPosition += new Vector2(0f, 4f);

            return new HudSlot
            {
                Pos = target,
                Cell = cell,
                Kind = kind,
                Number = number,
                Row = row,
                Go = go,
                Icon = go.transform.Find("icon").GetComponent<Image>(),
                Durability = go.transform.Find("durability").GetComponent<GuiBar>(),
                Amount = amount,
                Equipped = go.transform.Find("equiped").gameObject,
                EquippedMark = go.transform.Find("equiped").GetComponent<Image>(),
                Binding = binding,
                Square = squareGo,
                Size = rect.sizeDelta
            };
        }

        /// <summary>
        /// Walks up from the part to the slot root, stopping before the root, and matches each name
        /// against HudParts. The root never counts, so an Image on the root itself is always
        /// disabled.
        /// </summary>
        private static bool WorkingPart(Transform part, Transform slot)
        {
            for (Transform node = part; node != null && node != slot; node = node.parent)
            {
                if (HudParts.Contains(node.name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a diagnostic list of every Image under the transform with its name or "(root)",
        /// colour and sprite name; MakeHudSlot logs it once per session.
        /// </summary>
        private static string Parts(Transform t, Transform slot)
        {
            List<string> parts = new List<string>();
            foreach (Image image in t.GetComponentsInChildren<Image>(true))
            {
                parts.Add((image.transform == slot ? "(root)" : image.name)
                          + "=" + image.color
                          + (image.sprite != null ? " " + image.sprite.name : ""));
            }
            return string.Join(", ", parts.ToArray());
        }

        // The framed square a food icon sits in, if it is about square.
        private static Image FoodSquare(Hud hud, int index)
        {
            // An index at or past the icon array's end, or a missing icon, gives null.
            if (hud.m_foodIcons == null || index >= hud.m_foodIcons.Length || hud.m_foodIcons[index] == null)
            {
                return null;
            }

            // Walks up from the icon's parent, stopping before the Hud's own transform. The first
            // enabled Image decides: it is returned when its width over height lies strictly
            // between PictureScale and 1.4, and otherwise null is returned without looking further
            // up.
            for (Transform parent = hud.m_foodIcons[index].transform.parent;
                 parent != null && parent != hud.transform;
                 parent = parent.parent)
            {
                Image square = parent.GetComponent<Image>();
                if (square == null || !square.enabled)
                {
                    continue;
                }
                Rect rect = square.rectTransform.rect;
                float aspect = rect.height > 0f ? rect.width / rect.height : 0f;
                return aspect > PictureScale && aspect < 1.4f ? square : null;
            }
            return null;
        }

        /// <summary>
        /// Destroys every slot object and the container, then clears the list, bumps the version
        /// and invalidates the bindings so the next BuildHud starts fresh. Unity's Destroy takes
        /// effect at the end of the frame, but the references are dropped at once.
        /// </summary>
        internal static void DestroyHud()
        {
            foreach (HudSlot slot in HudSlots)
            {
                if (slot.Go != null) { UnityEngine.Object.Destroy(slot.Go); }
            }
            if (_hud != null)
            {
                UnityEngine.Object.Destroy(_hud.gameObject);
            }
            _hud = null;
            HudSlots.Clear();
            _hudVersion++;
            _hudBindingsValid = false;
        }

        /// <summary>
        /// Does nothing without slots. It refreshes each cached food square first, since rows below
        /// are aligned to them.
        /// </summary>
        private static void PlaceHud(Hud hud)
        {
            if (HudSlots.Count == 0) { return; }

            for (int i = 0; i < HudFoodSquares.Length; i++)
            {
                HudFoodSquares[i] = FoodSquare(hud, i);
            }

            // Scaled so a slot matches the bottom food square; the step follows the squares' spacing.
            Image bottom = HudFoodSquares[0];
            RectTransform first = (RectTransform)HudSlots[0].Go.transform;
            if (bottom != null)
            {
                bottom.rectTransform.GetWorldCorners(Corners);
                float squareWidth = Corners[2].x - Corners[0].x;
                float squareHeight = Corners[1].y - Corners[0].y;
                float squareTop = Corners[1].y;
                first.GetWorldCorners(Corners);
                float slotWidth = Corners[2].x - Corners[0].x;
                float slotHeight = Corners[1].y - Corners[0].y;
                if (squareWidth > 0f && squareHeight > 0f && slotWidth > 0f && slotHeight > 0f)
                {
                    Vector3 scale = _hud.localScale;
                    // Each axis is scaled by the world size ratio; for example a square 60 wide
                    // and a slot 80 wide multiply the current x scale by 0.75. Tiny differences
                    // are not written.
                    Vector3 fitted = new Vector3(scale.x * squareWidth / slotWidth, scale.y * squareHeight / slotHeight, scale.z);
                    if ((scale - fitted).sqrMagnitude > 1e-07f)
                    {
                        _hud.localScale = fitted;
                    }
                }

                Image next = HudFoodSquares[1];
                if (next != null)
                {
                    next.rectTransform.GetWorldCorners(Corners);
                    // The gap is the distance between the tops of the first two food squares minus
                    // a square's height; for tops 66 apart and a height of 60, the gap is 6 and
                    // the step covers 66 world units, converted into the container's local units.
                    float apart = Mathf.Abs(Corners[1].y - squareTop);
                    float gap = Mathf.Max(0f, apart - squareHeight);
                    _hudStep = _hud.InverseTransformVector(new Vector3(squareWidth + gap, 0f, 0f)).x;
                }
            }

            // The right edge is the largest world x among the health panel and the gp root,
            // counting only ones active in the hierarchy; it stays at the marker when neither is.
            float right = float.MinValue;
            RectTransform beside = hud.m_healthPanel;
            if (beside != null && beside.gameObject.activeInHierarchy)
            {
                beside.GetWorldCorners(Corners);
                right = Mathf.Max(right, Corners[2].x);
            }
            beside = hud.m_gpRoot;
            if (beside != null && beside.gameObject.activeInHierarchy)
            {
                beside.GetWorldCorners(Corners);
                right = Mathf.Max(right, Corners[2].x);
            }

            Image top = HudFoodSquares[2];
            // The top edge comes from the third cached food square, or the health panel when there
            // is none; with neither, placement stops here.
            RectTransform topRect = top != null ? top.rectTransform : hud.m_healthPanel;
            if (topRect == null) { return; }
            topRect.GetWorldCorners(Corners);
            float topEdge = Corners[1].y;

            first.GetWorldCorners(Corners);
            // The gap to the health panel is a share of one slot's current world width.
            float spacing = (Corners[2].x - Corners[0].x) * HudGap;

            bool besideHealth = right != float.MinValue;
            RectTransform canvas = HudPlacement.RootCanvas(_hud, ref _hudCanvas);
            bool moved = Config.Cfg.HudSlotsMoved.Value && canvas != null;
            if (!moved && !besideHealth)
            {
                return;
            }

            if (besideHealth)
            {
                // Moves the container so the top-left corner of its rect lands one spacing right
                // of the edge and level with the top edge.
                Vector3 target = new Vector3(right + spacing, topEdge, 0f);
                Vector3 corner = _hud.TransformPoint(new Vector3(_hud.rect.xMin, _hud.rect.yMax, 0f));
                Vector3 offset = new Vector3(target.x - corner.x, target.y - corner.y, 0f);
                if (offset.sqrMagnitude > 0.0001f)
                {
                    _hud.position = _hud.position + offset;
                }
            }

            // Each row lines up with the food square beside it, where there is one.
            foreach (HudSlot slot in HudSlots)
            {
                Vector2i cell = slot.Cell;
                float y = -cell.y * _hudStep;
                // Cell row 0 is the top, and food squares are indexed from the bottom, so cell row
                // 0 pairs with food square 2. HudCell gives only rows 0 to 2; a row past the cached
                // three would make row negative and go to FoodSquare, which has no guard for a
                // negative index. Without a square the row keeps the even step.
                int row = 2 - cell.y;
                Image square = row >= 0 && row < HudFoodSquares.Length ? HudFoodSquares[row] : FoodSquare(hud, row);
                if (square != null)
                {
                    square.rectTransform.GetWorldCorners(Corners);
                    // The row's y is the food square's top measured from the top edge, in
                    // container units; with scale 1 a square whose top is 70 below gives y of -70.
                    y = _hud.InverseTransformVector(new Vector3(0f, Corners[1].y - topEdge, 0f)).y;
                }
                RectTransform rect = (RectTransform)slot.Go.transform;
                Vector2 position = new Vector2(cell.x * _hudStep, y);
                if ((rect.anchoredPosition - position).sqrMagnitude > 0.0001f)
                {
                    rect.anchoredPosition = position;
                }
            }

            Vector2 min, max;
            // Bounds fails only when there are no slots, so the saved position logic needs at
            // least one slot and a root canvas.
            if (canvas == null || !Bounds(out min, out max))
            {
                return;
            }
            Vector2 frameMin, frameSize;
            HudPlacement.Frame(canvas, out frameMin, out frameSize);
            Vector2 size = max - min;

            if (_hudPosition != null)
            {
                if (besideHealth)
                {
                    // Only while beside the health panel is the automatic place recorded as a
                    // share of the frame, giving the saved position a default.
                    _hudPosition.SetAuto(HudPlacement.ShareOf(frameMin, frameSize, min, size));
                }
                _hudPosition.Room = HudPlacement.RoomInPixels(frameSize, size);
                Vector2 old;
                // An older saved position is converted by shifting the bounds' minimum by the gap
                // between the container's current corner and the wanted point, then stored without
                // notifying.
                if (_hudPosition.TakeOld(out old))
                {
                    Vector2 corner = _hud.TransformPoint(new Vector3(_hud.rect.xMin, _hud.rect.yMax, 0f));
                    Vector2 wanted = HudPlacement.WorldAt(canvas, old);
                    _hudPosition.SetQuietly(HudPlacement.ShareOf(frameMin, frameSize, min - corner + wanted, size));
                }
            }

            if (!moved || _hudPosition == null)
            {
                return;
            }

            // The share gives where the bounds' lower-left corner should land in the frame, and
            // the whole container moves by the difference.
            Vector2 at = HudPlacement.MinAt(frameMin, frameSize, size, _hudPosition.Share);
            Vector3 move = new Vector3(at.x - min.x, at.y - min.y, 0f);
            if (move.sqrMagnitude > 0.0001f)
            {
                _hud.position = _hud.position + move;
            }
        }

        /// <summary>
        /// Takes the union of every slot's world corners; with no slots min stays above max and the
        /// result is false.
        /// </summary>
        private static bool Bounds(out Vector2 min, out Vector2 max)
        {
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            foreach (HudSlot slot in HudSlots)
            {
                ((RectTransform)slot.Go.transform).GetWorldCorners(Corners);
                min = Vector2.Min(min, Corners[0]);
                max = Vector2.Max(max, Corners[2]);
            }
            return min.x <= max.x;
        }

        /// <summary>
        /// Until this runs, _hudPosition is null and PlaceHud skips all saved-position handling.
        /// </summary>
        internal static void InitHudPosition()
        {
            _hudPosition = new OwnPosition(Config.Cfg.HudSlotsMoved, Config.Cfg.HudSlotsX, Config.Cfg.HudSlotsY,
                Config.Cfg.TakeOldHudSlotsPlace);
        }

        internal static void SeedHudPosition()
        {
            // Passes whether a container currently exists; does nothing before InitHudPosition.
            _hudPosition?.Seed(_hud != null);
        }
    }
}
