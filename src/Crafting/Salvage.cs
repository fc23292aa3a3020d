/*
 * Adds a salvage mode to the crafting panel through Harmony patches on InventoryGui. A cloned tab
 * opens it, the recipe list is replaced with one entry per eligible owned copy, the detail panel
 * shows the materials to be returned, and the craft action removes the copy and hands those
 * materials over. The static _open flag is the shared switch, and each patch that checks it defers
 * to the game while it is false. Collect fills the parallel Returns and ReturnAmounts lists, which
 * ShowReturns and TakeApart then read. Private game members are reached through reflection handles
 * resolved once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTra.Core;
using TortaTra.UI;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TortaTra.Crafting
{
    /// <summary>
    /// Adds a third tab to the crafting station that takes an owned item apart for a
    /// share of its recipe's materials. Each listed entry is one owned copy, so the
    /// player picks exactly which copy goes.
    ///
    /// Gated behind the Salvage setting.
    /// </summary>
    [HarmonyPatch]
    internal static class Salvage
    {
        // Set by the plugin; a copy it reports gets a warning in the description.
        public static Func<ItemDrop.ItemData, bool> IsEnchanted;

        /// <summary>
        /// The selection field holds a pair object of a game type, so its Recipe, ItemData and
        /// InterfaceElement properties are read through reflection rather than through a typed
        /// reference.
        /// </summary>
        private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo Selection = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly PropertyInfo PairRecipe = Selection.FieldType.GetProperty("Recipe");
        private static readonly PropertyInfo PairItem = Selection.FieldType.GetProperty("ItemData");
        private static readonly PropertyInfo PairElement = Selection.FieldType.GetProperty("InterfaceElement");
        /// <summary>
        /// These field references read and write private InventoryGui state directly. A Timer value
        /// at or above zero is treated as a craft in progress, and writing -1 cancels it, as Open,
        /// Close and OtherTab rely on.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, float> BaseSize =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_recipeListBaseSize");
        private static readonly AccessTools.FieldRef<InventoryGui, float> Timer =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Color> LevelColor =
            AccessTools.FieldRefAccess<InventoryGui, Color>("m_minStationLevelBasecolor");
        /// <summary>
        /// Bound once to private game methods. List passes, as the last argument of AddToList,
        /// whether Why found no obstacle, and RefreshPanel redraws the crafting panel.
        /// </summary>
        private static readonly Action<InventoryGui, Player, Recipe, ItemDrop.ItemData, bool> AddToList =
            AccessTools.MethodDelegate<Action<InventoryGui, Player, Recipe, ItemDrop.ItemData, bool>>(
                AccessTools.Method(typeof(InventoryGui), "AddRecipeToList"));
        private static readonly Action<InventoryGui, bool> RefreshPanel =
            AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));

        /// <summary>
        /// A reused buffer for inventory lookups. It is cleared before each recipe and again after
        /// the loop, so no item references linger.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Parallel lists: index i of ReturnAmounts holds the amount given back for requirement i
        /// of Returns.
        /// </summary>
        private static readonly List<Piece.Requirement> Returns = new List<Piece.Requirement>(8);
        private static readonly List<int> ReturnAmounts = new List<int>(8);

        /// <summary>
        /// The InventoryGui the tab was cloned for; a different instance triggers a fresh clone in
        /// BeforePanel.
        /// </summary>
        private static InventoryGui _builtFor;
        private static Button _tab;
        private static TMP_Text _tabLabel;
        /// <summary>
        /// A value of -1 means nothing has been rendered yet for any language.
        /// </summary>
        private static int _tabLanguage = -1;
        private static bool _open;

        /// <summary>
        /// Detail text cache: the description is rebuilt only when the selected copy, its
        /// durability or the language changes.
        /// </summary>
        private static ItemDrop.ItemData _shownItem;
        private static float _shownDurability;
        private static int _shownLanguage = -1;
        private static string _shownDescription;
        /// <summary>
        /// Caches tied to a language version are emptied when Loc.Version moves. The per-value
        /// caches stop growing at a fixed size rather than evicting entries.
        /// </summary>
        private static readonly Dictionary<long, string> Reasons = new Dictionary<long, string>();
        private static int _reasonsLanguage = -1;
        private static readonly Dictionary<int, string> Numbers = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> PlusNumbers = new Dictionary<int, string>();
        private static readonly Dictionary<string, string> MaterialNames = new Dictionary<string, string>();
        private static int _namesLanguage = -1;
        private static int _givesLanguage = -1;
        private static int _givesShare = -1;
        private static string _givesText;

        /// <summary>
        /// Requires the plugin to be active and the Salvage entry to exist and be on; a missing
        /// entry counts as off.
        /// </summary>
        private static bool Enabled => Plugin.Active && Config.Cfg.Salvage != null && Config.Cfg.Salvage.Value;

        /// <summary>Only stations that have a crafting tab and are not upgraders.</summary>
        private static bool Fits(CraftingStation station) =>
            station != null && station.m_hasCraftTab && !station.m_upgrader;

        // ------------------------------------------------------------------ the tab

        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        [HarmonyPrefix]
        private static void BeforePanel(InventoryGui __instance)
        {
            // Runs before every crafting panel update, so the tab appears, hides and relabels as
            // the player moves between stations or the setting changes.
            Player player = Player.m_localPlayer;
            bool show = Enabled && player != null && Fits(player.GetCurrentCraftingStation());
            // Builds only when the tab should show, and builds again if the game has created a new
            // InventoryGui.
            if (show && _builtFor != __instance)
            {
                Build(__instance);
            }

            // Build leaves _tab null when the native tabs are missing, so nothing below can run.
            if (_tab == null)
            {
                return;
            }

            // Leaves the mode when the player is no longer at a fitting station.
            if (!show && _open)
            {
                Close(__instance);
            }

            // Comparing first avoids calling SetActive on every panel update.
            if (_tab.gameObject.activeSelf != show)
            {
                _tab.gameObject.SetActive(show);
            }

            // The tab label follows the language instead of caching one string.
            if (show && _tabLabel != null && _tabLanguage != Loc.Version)
            {
                _tabLanguage = Loc.Version;
                Label(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
        [HarmonyPrefix]
        private static void CraftTab(InventoryGui __instance) => OtherTab(__instance);

        [HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
        [HarmonyPrefix]
        private static void UpgradeTab(InventoryGui __instance) => OtherTab(__instance);

        /// <summary>
        /// Switching to a native tab leaves salvage mode and cancels a running craft timer.
        /// </summary>
        private static void OtherTab(InventoryGui gui)
        {
            // Only a craft running in salvage mode is cancelled; a native craft timer keeps
            // running when the player just switches between native tabs.
            if (_open && Timer(gui) >= 0f)
            {
                Timer(gui) = -1f;
            }

            _open = false;
            if (_tab != null)
            {
                _tab.interactable = true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPostfix]
        private static void Hidden(InventoryGui __instance)
        {
            if (_open)
            {
                Close(__instance);
            }
        }

        /// <summary>Clones the upgrade tab and places the copy after it.</summary>
        private static void Build(InventoryGui gui)
        {
            // Recorded before the checks, so a failed build is not retried for the same gui.
            _builtFor = gui;
            _tab = null;
            Button upgrade = gui.m_tabUpgrade;
            if (upgrade == null || gui.m_tabCraft == null)
            {
                return;
            }

            // The clone shares the upgrade tab's parent, so it sits in the same tab bar.
            GameObject copy = Object.Instantiate(upgrade.gameObject, upgrade.transform.parent);
            copy.name = "BV_SalvageTab";
            CaltabexUiSkin.DressCopy(copy, upgrade.gameObject);

            // The copy must not carry the upgrade tab's gamepad hint.
            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null) pad.m_hint.SetActive(false);
                // DestroyImmediate removes the components at once, before the button and label
                // below are set up.
                Object.DestroyImmediate(pad);
            }

            // Localize components would overwrite the label.
            foreach (Localize l in copy.GetComponentsInChildren<Localize>(true))
            {
                Object.DestroyImmediate(l);
            }

            RectTransform tab = (RectTransform)copy.transform;
            RectTransform next = (RectTransform)upgrade.transform;
            RectTransform back = (RectTransform)gui.m_tabCraft.transform;

            // Same spacing as from the craft tab to the upgrade tab; the fallback covers
            // tabs that read back at the same position.
            Vector2 gap = next.anchoredPosition - back.anchoredPosition;
            // For example, a craft tab at x 0 and an upgrade tab at x 120 put the salvage tab at x
            // 240. A near-zero gap uses the upgrade tab's width plus 4 instead.
            if (gap.sqrMagnitude < 1f)
            {
                gap = new Vector2(next.rect.width + 4f, 0f);
            }

            tab.anchoredPosition = next.anchoredPosition + gap;
            // Placing it right after the upgrade tab in sibling order keeps it beside that tab in
            // draw order.
            copy.transform.SetSiblingIndex(upgrade.transform.GetSiblingIndex() + 1);

            _tab = copy.GetComponent<Button>();
            // A fresh click event drops the listeners copied from the upgrade tab, so pressing the
            // new tab only opens salvage mode.
            _tab.onClick = new Button.ButtonClickedEvent();
            _tab.onClick.AddListener(() => Open(gui));
            _tab.interactable = true;
            _tabLabel = copy.GetComponentInChildren<TMP_Text>(true);
            // Resetting this makes BeforePanel set the label on the next update.
            _tabLanguage = -1;
        }

        private static void Label(InventoryGui gui)
        {
            TMP_Text vanilla = gui.m_tabUpgrade.GetComponentInChildren<TMP_Text>(true);
            string text = Loc.T("salvage.tab");

            // Follow the native tab's upper-case style and font sizing.
            if (vanilla != null)
            {
                string source = vanilla.text ?? "";
                // A non-empty native label that equals its own upper-case form is taken as
                // upper-case styling.
                if (source.Length > 0 && source == source.ToUpperInvariant())
                {
                    text = text.ToUpperInvariant();
                }

                _tabLabel.enableAutoSizing = vanilla.enableAutoSizing;
                _tabLabel.fontSizeMin = vanilla.fontSizeMin;
                _tabLabel.fontSizeMax = vanilla.fontSizeMax;
                _tabLabel.fontSize = vanilla.fontSize;
            }

            _tabLabel.textWrappingMode = TextWrappingModes.NoWrap;
            _tabLabel.text = text;

            // Shrink the font when the label does not fit the tab.
            float width = _tabLabel.rectTransform.rect.width;
            if (width <= 0f)
            {
                return;
            }

            // For example, at font size 24 the label may shrink to anywhere between 24 and 12, and
            // the minimum never drops below 8.
            if (_tabLabel.GetPreferredValues(text).x > width)
            {
                float lineSize = _tabLabel.fontSize;
                _tabLabel.enableAutoSizing = true;
                _tabLabel.fontSizeMax = lineSize;
                _tabLabel.fontSizeMin = Mathf.Max(8f, lineSize * 0.5f);
            }
        }

        private static void Open(InventoryGui gui)
        {
            // Refused while a craft timer is running, so DoCrafting cannot finish that craft under
            // salvage mode.
            if (!Enabled || Timer(gui) >= 0f)
            {
                return;
            }

            _open = true;
            // Both native tabs become clickable and the salvage tab turns non-interactable, which
            // marks it as the selected one.
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
            _tab.interactable = false;
            // The refresh rebuilds the list, which List now replaces with owned copies.
            RefreshPanel(gui, true);
        }

        private static void Close(InventoryGui gui)
        {
            if (_open && Timer(gui) >= 0f)
            {
                Timer(gui) = -1f;
            }

            _open = false;
            if (_tab != null)
            {
                _tab.interactable = true;
            }

            // Hand the selection back to the craft tab.
            if (gui.m_tabCraft != null)
            {
                // A non-interactable tab marks the selected one, so the craft tab becomes current.
                gui.m_tabCraft.interactable = false;
            }

            if (gui.m_tabUpgrade != null)
            {
                gui.m_tabUpgrade.interactable = true;
            }
        }

        // ------------------------------------------------------------- the list

        /// <summary>While the mode is open, the recipe list is replaced by one entry per
        /// owned copy of an item made at this station.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool List(InventoryGui __instance, List<Recipe> recipes)
        {
            // Low priority lets other prefixes run first. Returning false below replaces the
            // game's own list building entirely while the mode is open.
            if (!_open)
            {
                return true;
            }

            // Destroys the UI elements of entries already listed, native ones included, before the
            // list is cleared and refilled.
            var available = (System.Collections.IList)Available.GetValue(__instance);
            foreach (object element in available)
            {
                var go = (GameObject)PairElement.GetValue(element, null);
                if (go != null)
                {
                    Object.Destroy(go);
                }
            }

            available.Clear();

            Player player = Player.m_localPlayer;
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            if (player != null && station != null)
            {
                Inventory inventory = player.GetInventory();
                foreach (Recipe recipe in recipes)
                {
                    if (!MadeAt(recipe, station))
                    {
                        continue;
                    }

                    Items.Clear();
                    // Fetches every copy that matches the recipe item's shared name; Listed then
                    // narrows these to copies this recipe makes.
                    inventory.GetAllItems(recipe.m_item.m_itemData.m_shared.m_name, Items);
                    foreach (ItemDrop.ItemData item in Items)
                    {
                        if (Listed(item, recipe))
                        {
                            // Each copy gets its own entry, passed together with whether Why found
                            // no obstacle.
                            AddToList(__instance, player, recipe, item, Why(player, station, recipe, item) == null);
                        }
                    }
                }

                Items.Clear();
            }

            // The list root is sized to its entries but never below the base size, so a short or
            // empty list keeps the native height.
            float height = Mathf.Max(BaseSize(__instance), available.Count * __instance.m_recipeListSpace);
            __instance.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            return false;
        }

        private static bool MadeAt(Recipe recipe, CraftingStation station)
        {
            // Stations are matched by name, and recipes flagged m_requireOnlyOneIngredient are
            // excluded.
            return recipe != null && recipe.m_item != null && recipe.m_craftingStation != null
                && recipe.m_craftingStation.m_name == station.m_name && !recipe.m_requireOnlyOneIngredient;
        }

        /// <summary>A copy that is not equipped, not in the top row, and made by this recipe.</summary>
        private static bool Listed(ItemDrop.ItemData item, Recipe recipe)
        {
            // Equipped copies and copies in grid row 0 never appear, so neither can be salvaged.
            if (item == null || item.m_equipped || item.m_gridPos.y == 0)
            {
                return false;
            }

            // Compares by reference with the recipe the game resolves for this item, which leaves
            // out any copy whose recipe is a different one.
            return ObjectDB.instance.GetRecipe(item) == recipe;
        }

        private static void Collect(Recipe recipe, int quality)
        {
            Returns.Clear();
            ReturnAmounts.Clear();
            // The share is a percentage from config, applied to each material separately.
            int share = Config.Cfg.SalvageReturn.Value;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                // Skips null entries, materials not marked recoverable, and materials flagged as
                // upgrader resources.
                if (req?.m_resItem == null || !req.m_recover || req.m_upgraderResource)
                {
                    continue;
                }

                int amount = 0;
                // Sums what the recipe costs at each quality from 1 up to the copy's quality,
                // covering the first craft and every upgrade.
                for (int q = 1; q <= quality; q++)
                {
                    amount += req.GetAmount(q);
                }

                if (amount > 0)
                {
                    Returns.Add(req);
                    // Rounds up. For example, 20 at 50 percent gives (1000 + 99) / 100 = 10, and 5
                    // at 50 percent gives 3, so any share above zero returns at least 1 of each
                    // summed material.
                    ReturnAmounts.Add((amount * share + 99) / 100);
                }
            }
        }

        /// <summary>The reason shown instead of crafting; null means the recipe can run.</summary>
        private static string Why(Player player, CraftingStation station, Recipe recipe, ItemDrop.ItemData item)
        {
            // The checks run in this order, and the first failing one decides the message: batch
            // size, contents, station level, then station usability.
            if (item.m_stack < recipe.m_amount)
            {
                // A recipe that yields several per craft needs a stack of at least that many,
                // because TakeApart removes the whole batch.
                return Reason("salvage.batch", recipe.m_amount);
            }

            // A copy that still holds contents is refused.
            if (ExtraInventory.HoldsSomething(item))
            {
                return Reason("salvage.full", 0);
            }

            int level = recipe.GetRequiredStationLevel(item.m_quality);
            if (station.GetLevel() < level)
            {
                return Reason("salvage.level", level);
            }

            if (!station.CheckUsable(player, false))
            {
                // A null key selects the game's missing-station message.
                return Reason(null, 0);
            }

            return null;
        }

        /// <summary>Reason strings are cached per key and value; the cache is cleared on a
        /// language change.</summary>
        private static string Reason(string key, int value)
        {
            if (_reasonsLanguage != Loc.Version)
            {
                _reasonsLanguage = Loc.Version;
                Reasons.Clear();
            }

            // The key's hash is shifted left 20 bits and XORed with the value, so one key with
            // different numbers gets different slots; the null key uses -1.
            long slot = key == null ? -1L : ((long)key.GetHashCode() << 20) ^ value;
            if (!Reasons.TryGetValue(slot, out string text))
            {
                text = key == null
                    ? Localization.instance.Localize("$msg_missingstation")
                    : Loc.T(key).Replace("{0}", value.ToString());
                // Once 256 entries are cached, new texts are still returned but no longer stored.
                if (Reasons.Count < 256)
                {
                    Reasons[slot] = text;
                }
            }

            return text;
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPostfix]
        private static void Panel(InventoryGui __instance, Player player)
        {
            if (!_open)
            {
                return;
            }

            // The setting can be switched off while the dialog is open.
            if (!Enabled)
            {
                // When the setting is turned off mid-dialog, this closes the mode, hides the tab
                // and redraws the panel the native way.
                Close(__instance);
                if (_tab != null)
                {
                    _tab.gameObject.SetActive(false);
                }

                RefreshPanel(__instance, false);
                return;
            }

            // Reads the recipe and the exact copy from the selected entry that List created.
            object selected = Selection.GetValue(__instance);
            var recipe = (Recipe)PairRecipe.GetValue(selected, null);
            var item = (ItemDrop.ItemData)PairItem.GetValue(selected, null);
            CraftingStation station = player.GetCurrentCraftingStation();
            TMP_Text buttonText = __instance.m_craftButton.GetComponentInChildren<TMP_Text>();
            UITooltip buttonTip = __instance.m_craftButton.GetComponent<UITooltip>();

            // With nothing selected, such as on an empty list, the panel shows a placeholder,
            // disables the button and drops the description cache.
            if (recipe == null || item == null || station == null)
            {
                __instance.m_recipeDecription.enabled = true;
                __instance.m_recipeDecription.text = Loc.T("salvage.empty");
                __instance.m_craftButton.interactable = false;
                if (buttonText != null)
                {
                    buttonText.text = Loc.T("salvage.button");
                }

                if (buttonTip != null)
                {
                    buttonTip.m_text = "";
                }
                _shownItem = null;
                return;
            }

            if (!ReferenceEquals(item, _shownItem) || item.m_durability != _shownDurability
                || _shownLanguage != Loc.Version)
            {
                _shownItem = item;
                _shownDurability = item.m_durability;
                _shownLanguage = Loc.Version;
                _shownDescription = Localization.instance.Localize(
                    ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel));

                // Warn before an enchanted copy is taken apart.
                if (IsEnchanted != null && IsEnchanted(item))
                {
                    // The warning is prepended inside the cache, so IsEnchanted is only asked when
                    // the description is rebuilt.
                    _shownDescription = "<color=#FF6B5B>" + Loc.T("salvage.enchanted") + "</color>\n\n"
                        + _shownDescription;
                }
            }

            __instance.m_recipeDecription.text = _shownDescription;
            __instance.m_itemCraftType.gameObject.SetActive(true);
            __instance.m_itemCraftType.text = GivesText();

            Collect(recipe, item.m_quality);
            ShowReturns(__instance);

            int minLevel = recipe.GetRequiredStationLevel(item.m_quality);
            __instance.m_minStationLevelIcon.gameObject.SetActive(true);
            __instance.m_minStationLevelText.text = Number(minLevel, "");
            // When the station is below the required level, the number flashes red, switching on
            // the sign of a fast sine of game time; otherwise it uses the native base color.
            __instance.m_minStationLevelText.color = station.GetLevel() < minLevel
                && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : LevelColor(__instance);

            string reason = Why(player, station, recipe, item);
            // Even with no obstacle, a recipe that gives nothing back cannot be confirmed.
            if (reason == null && Returns.Count == 0)
            {
                reason = Loc.T("salvage.nothing");
            }

            __instance.m_craftButton.interactable = reason == null;
            if (buttonText != null)
            {
                buttonText.text = Loc.T("salvage.button");
            }

            if (buttonTip != null)
            {
                // The blocking reason becomes the button tooltip, and null clears it.
                buttonTip.m_text = reason ?? "";
            }
        }

        /// <summary>Number strings, cached by value up to a cap.</summary>
        private static string Number(int value, string prefix)
        {
            // Plain and plus-prefixed strings use separate caches because both are keyed by the
            // value alone. Each cache stops storing at 512 entries.
            Dictionary<int, string> slot = prefix.Length == 0 ? Numbers : PlusNumbers;
            if (!slot.TryGetValue(value, out string text))
            {
                text = prefix + value;
                if (slot.Count < 512)
                {
                    slot[value] = text;
                }
            }

            return text;
        }

        /// <summary>Localized material names, cached per language.</summary>
        private static string MaterialName(string sharedName)
        {
            if (_namesLanguage != Loc.Version)
            {
                _namesLanguage = Loc.Version;
                MaterialNames.Clear();
            }

            if (!MaterialNames.TryGetValue(sharedName, out string name))
            {
                // Names are localized once per language, and this cache has no size cap.
                MaterialNames[sharedName] = name = Localization.instance.Localize(sharedName);
            }

            return name;
        }

        // ---------------------------------------------------- detail presentation
        // Each material shows in one requirement slot, icon and name over its amount.
        // With more materials than slots, the slots page through them every second.

        private static string GivesText()
        {
            int share = Config.Cfg.SalvageReturn.Value;
            // Rebuilt when the language or the configured share changes, so edits made while the
            // game runs show at once.
            if (_givesText == null || _givesLanguage != Loc.Version || _givesShare != share)
            {
                _givesLanguage = Loc.Version;
                _givesShare = share;
                _givesText = Loc.T("salvage.gives").Replace("{0}", share.ToString());
            }

            return _givesText;
        }

        private static void ShowReturns(InventoryGui gui)
        {
            GameObject[] slots = gui.m_recipeRequirementList;
            int offset = 0;
            if (Returns.Count > slots.Length)
            {
                // For example, 6 materials and 4 slots give 2 pages. The page is whole seconds of
                // fixed time modulo 2, times 4, so the offset alternates between 0 and 4, and the
                // second page hides its two unused slots.
                int pages = (Returns.Count + slots.Length - 1) / slots.Length;
                offset = (int)Time.fixedTime % pages * slots.Length;
            }

            for (int i = 0; i < slots.Length; i++)
            {
                Transform slot = slots[i].transform;
                int source = offset + i;
                if (source >= Returns.Count)
                {
                    InventoryGui.HideRequirement(slot);
                    continue;
                }

                Piece.Requirement req = Returns[source];
                int amount = ReturnAmounts[source];
                // Expects each native requirement slot to have res_icon, res_name and res_amount
                // children and a UITooltip component.
                Image icon = slot.Find("res_icon").GetComponent<Image>();
                TMP_Text name = slot.Find("res_name").GetComponent<TMP_Text>();
                TMP_Text count = slot.Find("res_amount").GetComponent<TMP_Text>();
                icon.gameObject.SetActive(true);
                name.gameObject.SetActive(true);
                count.gameObject.SetActive(true);
                icon.sprite = req.m_resItem.m_itemData.GetIcon();
                icon.color = Color.white;
                string title = MaterialName(req.m_resItem.m_itemData.m_shared.m_name);
                name.text = title;
                slot.GetComponent<UITooltip>().m_text = title;
                count.color = Color.white;
                count.text = Number(amount, "+");
            }
        }

        // ------------------------------------------------------------------ doing it

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static bool TakeApart(InventoryGui __instance, Player player)
        {
            // Priority 800 puts this ahead of lower-priority prefixes. Returning false keeps the
            // game's DoCrafting from running while salvage mode is open.
            if (!_open)
            {
                return true;
            }

            // Takes the recipe and item from the game's craft fields rather than from the panel
            // selection.
            Recipe recipe = CraftRecipe(__instance);
            ItemDrop.ItemData item = CraftItem(__instance);
            CraftingStation station = player.GetCurrentCraftingStation();
            Inventory inventory = player.GetInventory();
            // Every check is repeated because the inventory may have changed since the list was
            // built. Any failure aborts without a message.
            if (recipe == null || item == null || station == null
                || !inventory.ContainsItem(item) || !MadeAt(recipe, station) || !Listed(item, recipe))
            {
                return false;
            }

            // Checked again on the click, not only in the panel.
            string blocked = Why(player, station, recipe, item);
            if (blocked != null)
            {
                player.Message(MessageHud.MessageType.Center, blocked);
                return false;
            }

            // The give-back is read before the item is removed.
            Collect(recipe, item.m_quality);
            if (Returns.Count == 0)
            {
                return false; // Confirm is already greyed out in the panel.
            }

            // A batch recipe removes the whole batch count, matching the stack size Why demanded;
            // any other recipe removes one.
            if (recipe.m_amount > 1)
            {
                inventory.RemoveItem(item, recipe.m_amount);
            }
            else
            {
                inventory.RemoveItem(item, 1);
            }

            for (int i = 0; i < Returns.Count; i++)
            {
                Give(player, Returns[i].m_resItem, ReturnAmounts[i]);
            }

            Core.Log.Info($"Salvaged {recipe.m_item.name} (quality {item.m_quality}) at {station.m_name}.");
            PlaySound(player, station);

            // Redraws the panel so the removed copy drops off the list.
            RefreshPanel(__instance, false);
            return false;
        }

        /// <summary>The player's remove effects, else the station's repair effects;
        /// collected once per player and station.</summary>
        private static readonly List<GameObject> Sounds = new List<GameObject>(2);
        private static Player _soundsOf;
        private static CraftingStation _soundsAt;

        private static void PlaySound(Player player, CraftingStation station)
        {
            if (!ReferenceEquals(player, _soundsOf) || !ReferenceEquals(station, _soundsAt))
            {
                Sounds.Clear();
                LocalSound.Collect(player.m_removeEffects, Sounds);
                if (Sounds.Count == 0)
                {
                    LocalSound.Collect(station.m_repairItemDoneEffects, Sounds);
                }

                _soundsOf = player;
                _soundsAt = station;
            }

            LocalSound.Play(Sounds, player.transform.position);
        }

        /// <summary>Adds the material in stacks of at most its stack size; what does not
        /// fit is dropped in front of the player.</summary>
        private static void Give(Player player, ItemDrop material, int amount)
        {
            Inventory inventory = player.GetInventory();
            // Prefers the ObjectDB prefab registered under the material's name and falls back to
            // the requirement's own object.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(material.gameObject.name)
                ?? material.gameObject;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // The stack size is clamped to at least 1, so the loop always makes progress.
            int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int quality = drop.m_itemData.m_quality;
            while (amount > 0)
            {
                // For example, 25 with a max stack of 10 gives 10, 10 and 5, and each part is
                // added or, if refused, dropped on its own.
                int stack = Mathf.Min(amount, max);
                amount -= stack;
                if (!inventory.CanAddItem(prefab, stack)
                    || inventory.AddItem(prefab.name, stack, quality, 0, 0, "") == null)
                {
                    // A clone of the prefab's item data, with its drop prefab set, is dropped one
                    // unit ahead of the player and one unit up.
                    ItemDrop.ItemData spill = drop.m_itemData.Clone();
                    spill.m_dropPrefab = prefab;
                    Transform t = player.transform;
                    ItemDrop.DropItem(spill, stack, t.position + t.forward + Vector3.up, Quaternion.identity);
                }
            }
        }
    }
}
