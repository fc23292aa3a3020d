/*
 * Marks single item stacks as favourites through a key in each item's custom data. The player
 * toggles that mark with Alt and a select click on a carried inventory, and a tinted copy of the
 * slot's equipped icon is drawn over each marked cell. Everything is gated by On. Load runs once
 * per local player and turns an older per-character list of item names into marks on matching
 * stacks. MovePatch carries the mark along when AddItem merges or splits stacks, and MarkPatch
 * redraws the overlays after each grid update, caching one overlay image per slot in Marks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Storage
{
    internal static class Favourites
    {
        /// <summary>
        /// Warm tint at 60% opacity applied to every overlay image.
        /// </summary>
        private static readonly Color Marked = new Color(1f, 0.72f, 0.18f, 0.6f);
        /// <summary>
        /// One overlay per slot, created lazily by MarkOf; Forget prunes entries whose slot or
        /// image was destroyed.
        /// </summary>
        private static readonly Dictionary<InventoryElement, Image> Marks = new Dictionary<InventoryElement, Image>();
        /// <summary>
        /// Scratch list used by Forget so entries are removed after the dictionary walk, not during
        /// it.
        /// </summary>
        private static readonly List<InventoryElement> Gone = new List<InventoryElement>();

        private const string OldDataKey = "ew_favourites";

        private const char Separator = ',';

        internal const string Key = "ew_favourite";

        /// <summary>
        /// The player Load last checked; a different local player, including null, triggers a new
        /// check.
        /// </summary>
        private static Player _loadedFor;

        public static bool On { get { return Plugin.Active && Cfg.QuickStackEnabled != null && Cfg.QuickStackEnabled.Value; } }

        public static bool Is(ItemDrop.ItemData item)
        {
            // A null item or one without shared data is never a favourite; Load runs first so
            // converted marks exist before the check.
            if (!On || (item == null ? null : item.m_shared) == null) { return false; }
            Load();
            return HasMark(item);
        }

        internal static bool HasMark(ItemDrop.ItemData item) { return item != null && item.m_customData != null && item.m_customData.ContainsKey(Key); }

        internal static void Mark(ItemDrop.ItemData item, bool on)
        {
            if (item == null) { return; }
            if (on)
            {
                if (item.m_customData == null) { item.m_customData = new Dictionary<string, string>(); }
                // Only the presence of the key matters; its value is never read.
                item.m_customData[Key] = "1";
            }
            else
            {
                // Without custom data there is nothing to remove, so no dictionary is created just
                // to unmark.
                if (item.m_customData == null) { return; }
                item.m_customData.Remove(Key);
            }
        }

        private static void Toggle(Player player, ItemDrop.ItemData item)
        {
            // Load first so a stack that was just converted from the old list toggles off instead
            // of being marked again.
            Load();
            bool on = !HasMark(item);
            Mark(item, on);
            player.Message(MessageHud.MessageType.Center, Loc.T(on ? "fav.on" : "fav.off") + " " + Localization.instance.Localize(item.m_shared.m_name));
        }

        // Used to be a name book saved on the character, so marking a stone marked every stone. Take it over once onto the stacks.
        private static void Load()
        {
            Player player = Player.m_localPlayer;
            if (player == _loadedFor) { return; }
            _loadedFor = player;
            // The player is remembered even when the old key is absent, so later calls return at
            // once.
            if (player == null || !player.m_customData.TryGetValue(OldDataKey, out string raw)) { return; }
            HashSet<string> names = new HashSet<string>();
            if (!string.IsNullOrEmpty(raw))
            {
                // Empty parts, such as those from a doubled or trailing comma, are dropped.
                foreach (string part in raw.Split(Separator)) { if (part.Length != 0) { names.Add(part); } }
            }
            int marked = 0;
            // The player's own inventory and every extra carried inventory are scanned; null
            // inventories are skipped.
            List<Inventory> packs = new List<Inventory> { player.GetInventory() };
            packs.AddRange(ExtraInventory.Carried());
            foreach (Inventory pack in packs)
            {
                if (pack == null) { continue; }
                foreach (ItemDrop.ItemData item in pack.GetAllItems())
                {
                    if (item == null || item.m_shared == null || !names.Contains(item.m_shared.m_name)) { continue; }
                    Mark(item, true);
                    marked++;
                }
            }
            // The old key is removed even if nothing matched, so the conversion never repeats for
            // this character.
            player.m_customData.Remove(OldDataKey);
            Log.Info(string.Format("Favourites by kind taken over onto {0} stack(s); from now on each stack is marked on its own.", marked));
        }

        private static void Show(Image mark, bool on) { if (mark.gameObject.activeSelf != on) { mark.gameObject.SetActive(on); } }

        private static Image MarkOf(InventoryElement slot)
        {
            // A cached image that Unity destroyed compares equal to null, so a new one is built.
            if (Marks.TryGetValue(slot, out Image existing) && existing != null) { return existing; }
            // The equipped indicator supplies the sprite, image type and placement; a slot without
            // one gets no mark.
            Image icon = slot.m_equiped;
            if (icon == null) { return null; }
            // Once more than 512 slots are cached, dead entries are pruned before another is
            // added.
            if (Marks.Count > 512) { Forget(); }
            // If the indicator is on the slot itself, the overlay stretches over the whole slot
            // behind its children; otherwise it copies the indicator's rect and sits just above
            // it.
            bool whole = icon.transform == slot.transform;
            Transform parent = whole ? slot.transform : icon.transform.parent;
            GameObject go = new GameObject("EW_Favourite", typeof(RectTransform), typeof(Image));
            RectTransform markRect = (RectTransform)go.transform;
            markRect.SetParent(parent, false);
            if (whole)
            {
                markRect.anchorMin = Vector2.zero;
                markRect.anchorMax = Vector2.one;
                markRect.offsetMin = markRect.offsetMax = Vector2.zero;
                markRect.SetAsFirstSibling();
            }
            else
            {
                RectTransform iconRect = icon.rectTransform;
                markRect.anchorMin = iconRect.anchorMin;
                markRect.anchorMax = iconRect.anchorMax;
                markRect.pivot = iconRect.pivot;
                markRect.anchoredPosition = iconRect.anchoredPosition;
                markRect.sizeDelta = iconRect.sizeDelta;
                markRect.SetSiblingIndex(icon.transform.GetSiblingIndex() + 1);
            }
            Image mark = go.GetComponent<Image>();
            mark.sprite = icon.sprite;
            mark.type = icon.type;
            mark.color = Marked;
            // Clicks pass through the overlay to the slot underneath.
            mark.raycastTarget = false;
            // Created hidden; MarkPatch shows it when needed.
            go.SetActive(false);
            Marks[slot] = mark;
            return mark;
        }

        private static void Forget()
        {
            Gone.Clear();
            foreach (KeyValuePair<InventoryElement, Image> e in Marks) { if (e.Key == null || e.Value == null) { Gone.Add(e.Key); } }
            for (int i = 0; i < Gone.Count; i++) { Marks.Remove(Gone[i]); }
            Gone.Clear();
        }

        [HarmonyPatch]
        private static class MovePatch
        {
            /// <summary>
            /// Harmony binds x and y by parameter name to the second and third int of this AddItem
            /// overload.
            /// </summary>
            private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }); }

            private static void Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, out ItemDrop.ItemData __state)
            {
                // For a marked item, remember what already occupies the target cell so the postfix
                // can tell a merge from a placement.
                __state = HasMark(item) ? __instance.GetItemAt(x, y) : null;
            }

            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int x, int y, bool __result, ItemDrop.ItemData __state)
            {
                if (!__result || !HasMark(item)) { return; }
                ItemDrop.ItemData landed = __instance.GetItemAt(x, y);
                // Nothing to do when the cell is empty or holds the moved item itself.
                if (landed == null || ReferenceEquals(landed, item)) { return; }
                if (__state != null)
                {
                    // Merged into an existing stack: that stack takes the mark only if the moved
                    // item's stack was left at zero.
                    if (item.m_stack <= 0) { Mark(landed, true); }
                }
                else if (item.m_stack > 0)
                {
                    // A different item landed in a free cell while part of the marked stack
                    // remains, so the split-off stack is unmarked and only the original keeps the
                    // mark.
                    Mark(landed, false);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class AltClickPatch
        {
            /// <summary>
            /// Runs before other prefixes and backs off if an earlier one has already cancelled the
            /// original.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal)
            {
                if (!__runOriginal) { return false; }
                // Only a select click with Alt held, on a carried inventory while no extra
                // inventory is held, toggles the mark; every other case goes on to the game's own
                // handling.
                if (mod != InventoryGrid.Modifier.Select || item == null || item.m_shared == null || grid == null || !On) { return true; }
                if (!ZInput.GetKey(KeyCode.LeftAlt) && !ZInput.GetKey(KeyCode.RightAlt)) { return true; }
                if (ExtraInventory.Held() != null || !ExtraInventory.IsCarried(grid.GetInventory())) { return true; }
                Player player = Player.m_localPlayer;
                if (player == null || player.IsTeleporting()) { return true; }
                Toggle(player, item);
                // Returning false skips the original, so the click does not also act on the item.
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class MarkPatch
        {
            private static void Postfix(InventoryGrid __instance)
            {
                bool on = On;
                if (on) { Load(); }
                // When disabled, overlays that already exist are still hidden; the early return
                // applies only when none were ever created.
                if (Marks.Count == 0 && !on) { return; }
                List<InventoryElement> cells = ExtraInventory.SlotsOf(__instance);
                Inventory inv = __instance.GetInventory();
                if (cells == null || inv == null) { return; }
                bool carried = on && ExtraInventory.IsCarried(inv);
                int width = inv.GetWidth();
                for (int i = 0; i < cells.Count; i++)
                {
                    // All cached overlays in this grid are hidden first, then marked items show
                    // theirs again, so moved or unmarked items lose their overlay.
                    if (cells[i] != null && Marks.TryGetValue(cells[i], out Image mark) && mark != null) { Show(mark, false); }
                }
                if (!carried) { return; }
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (!HasMark(item)) { continue; }
                    // Row-major index: with width 8, an item at x 3, y 2 maps to cell 19.
                    int cell = item.m_gridPos.y * width + item.m_gridPos.x;
                    if (cell < 0 || cell >= cells.Count || cells[cell] == null) { continue; }
                    Image mark = MarkOf(cells[cell]);
                    if (mark != null) { Show(mark, true); }
                }
            }
        }
    }
}
