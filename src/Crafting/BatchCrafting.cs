/*
 * Runs a chosen number of crafts of the selected recipe, one vanilla craft at a time, and draws a
 * small amount panel beside the crafting tab. Pressing craft queues the recipe and remaining
 * count, and the patches force the game's own multi-craft amount to 1 for each step. After each
 * DoCrafting, the finalizer decrements the count when an item was actually added. It sets `_next`,
 * and the next UpdateRecipe presses craft again once the craft timer is idle. Materials for each
 * step come from BatchMaterials: Begin before the game pays, End afterwards. Any change of recipe,
 * station, variant or player state, or a cancel or hide, clears the queue.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Log = TortaTra.Core.Log;
using Loc = TortaTra.Core.Loc;

namespace TortaTra.Crafting;

[HarmonyPatch]
internal static class BatchCrafting
{
    /// <summary>
    /// Reflection handles onto the game's private selection, timer and multi-craft state. They are
    /// resolved once when the class initialises, so a missing member fails here rather than during
    /// a craft.
    /// </summary>
    private static readonly FieldInfo Selection = AccessTools.Field(
        typeof(InventoryGui), "m_selectedRecipe");
    private static readonly PropertyInfo SelectedRecipe = Selection.FieldType.GetProperty("Recipe");
    private static readonly PropertyInfo SelectedItem = Selection.FieldType.GetProperty("ItemData");
    private static readonly AccessTools.FieldRef<InventoryGui, int> Variant =
        AccessTools.FieldRefAccess<InventoryGui, int>("m_selectedVariant");
    private static readonly AccessTools.FieldRef<InventoryGui, float> Timer =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> Multi =
        AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
    private static readonly Action<InventoryGui> Press = AccessTools.MethodDelegate<Action<InventoryGui>>(
        AccessTools.Method(typeof(InventoryGui), "OnCraftPressed"));
    private static readonly Action<InventoryGui, bool> RefreshRecipes =
        AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.Method(
            typeof(InventoryGui), "UpdateCraftingPanel"));

    private static GameObject _panel;
    private static TMP_InputField _amount;
    private static TMP_Text _status;
    private static TMP_Text _title;
    private static TMP_Text _craftLabel;
    private static Button _minus;
    private static Button _plus;
    private static Button _max;
    private static InventoryGui _gui;
    private static Recipe _selected;
    /// <summary>
    /// Non-null while a batch is running; `_station` and `_variant` hold the context captured when
    /// it started, which SameContext compares against.
    /// </summary>
    private static Recipe _queued;
    private static CraftingStation _station;
    /// <summary>
    /// Amount the player picked in the panel, kept between 1 and BatchMath.Limit by Choose.
    /// </summary>
    private static int _chosen = 1;
    /// <summary>
    /// Crafts still to do in the running batch; reaching 0 ends it.
    /// </summary>
    private static int _remaining;
    private static int _maximum;
    private static int _variant;
    /// <summary>
    /// UI look version the panel was built with; -1 forces the first build.
    /// </summary>
    private static int _look = -1;
    private static float _nextRefresh;
    /// <summary>
    /// Set after a successful step so the next UpdateRecipe presses craft again instead of doing it
    /// inside DoCrafting.
    /// </summary>
    private static bool _next;
    /// <summary>
    /// True only inside a batch DoCrafting, between CraftBefore and CraftAfter, so Produced and
    /// RequirementAmount know a step is being paid for.
    /// </summary>
    private static bool _executing;
    private static bool _produced;
    /// <summary>
    /// int.MinValue cannot be a real amount or count, so the cached text is always built on the
    /// first refresh.
    /// </summary>
    private static int _textChosen = int.MinValue;
    private static int _textStatus = int.MinValue;
    private static string _chosenText;
    private static string _craftText;
    private static string _craftLanguage;
    private static string _statusPrefix;
    private static string _statusText;

    /// <summary>
    /// Batch crafting stands aside entirely when the plugin with this ID is loaded, leaving the
    /// game's multi-crafting to it.
    /// </summary>
    public static bool Enabled => Plugin.Active
                                  && Cfg.MultiCraftEnabled.Value
                                  && !Chainloader.PluginInfos.ContainsKey(
                                      "maximods.valheim.multicraft");

    /// <summary>
    /// True for the recipe shown in the panel or the one being batched, which is how the
    /// GetFirstRequiredItem patch decides to take over.
    /// </summary>
    public static bool HasRecipe(Recipe recipe)
    {
        return Enabled
               && recipe != null
               && (ReferenceEquals(recipe, _selected) || ReferenceEquals(recipe, _queued));
    }

    /// <summary>
    /// Returns a recipe only for a fresh craft in the craft tab; an entry that carries ItemData,
    /// such as an upgrade of an existing item, yields null and is left to vanilla.
    /// </summary>
    private static Recipe GetRecipe(InventoryGui gui)
    {
        var selected = Selection.GetValue(gui);
        return gui.InCraftTab() && SelectedItem.GetValue(selected, null) == null
            ? (Recipe)SelectedRecipe.GetValue(selected, null)
            : null;
    }

    /// <summary>
    /// Ends any batch and forgets the selection, so the next refresh treats the recipe as newly
    /// selected.
    /// </summary>
    public static void Reset()
    {
        Stop();
        _selected = null;
        _chosen = 1;
        if (_panel != null)
        {
            _panel.SetActive(false);
        }
    }

    private static void Stop()
    {
        _queued = null;
        _remaining = 0;
        _next = false;
    }

    /// <summary>
    /// A running batch may continue only while the same recipe, station and variant are selected
    /// and the local player is alive.
    /// </summary>
    private static bool SameContext(InventoryGui gui)
    {
        return Enabled
               && Player.m_localPlayer != null
               && !Player.m_localPlayer.IsDead()
               && ReferenceEquals(GetRecipe(gui), _queued)
               && ReferenceEquals(Player.m_localPlayer.GetCurrentCraftingStation(), _station)
               && Variant(gui) == _variant;
    }

    /// <summary>
    /// Checks whether one more craft can start now: the inventory is visible and the recipe is
    /// still selected. The station must be usable when the recipe needs one, unless the no-cost
    /// cheat is on.
    /// </summary>
    private static bool CanContinue(InventoryGui gui, Player player, Recipe recipe)
    {
        if (!Enabled
            || player == null
            || player.IsDead()
            || !InventoryGui.IsVisible()
            || recipe == null
            || !ReferenceEquals(GetRecipe(gui), recipe))
        {
            return false;
        }

        var station = player.GetCurrentCraftingStation();
        if (!player.NoCostCheat())
        {
            if (recipe.GetRequiredStation(1) != null)
            {
                if (station == null || !station.CheckUsable(player))
                {
                    return false;
                }
            }
        }

        // Requirements are checked for a single craft; the batch count only affects how many times
        // this check passes.
        if (!BatchMaterials.NoCost(player) && !player.HaveRequirements(recipe, false, 1))
        {
            return false;
        }

        // For recipes that accept any one ingredient, at least one ingredient must be available at
        // quality 1.
        if (recipe.m_requireOnlyOneIngredient
            && BatchMaterials.FirstIngredient(player, recipe, 1, out _, out _) == null)
        {
            return false;
        }

        return true;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    [HarmonyPrefix]
    private static void RecipeBefore(InventoryGui __instance, out int __state)
    {
        __state = __instance.m_multiCraftAmount;
        // A batch whose context changed is cancelled here and the running craft timer is reset to
        // -1, so the progress bar does not finish.
        if (_queued != null && !SameContext(__instance))
        {
            Timer(__instance) = -1f;
            Stop();
        }

        // Vanilla computes its displayed costs and craft amount from m_multiCraftAmount, so it is
        // forced to 1 for recipes this class handles. RecipeAfter restores the saved value.
        if (Enabled && GetRecipe(__instance) != null)
        {
            __instance.m_multiCraftAmount = 1;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    [HarmonyFinalizer]
    private static void RecipeAfter(InventoryGui __instance, int __state, Exception __exception)
    {
        // Restored first so that an exception thrown by UpdateRecipe still leaves the game's own
        // setting intact.
        __instance.m_multiCraftAmount = __state;
        if (__exception != null)
        {
            Stop();
            return;
        }

        Refresh(__instance);
        if (_queued == null)
        {
            return;
        }

        // Timer below 0 means no craft is in progress, so the queued next step starts only after
        // the previous one has fully finished.
        if (_next && Timer(__instance) < 0)
        {
            _next = false;
            Press(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    [HarmonyPrefix]
    private static bool PressBefore(InventoryGui __instance, out int __state)
    {
        __state = __instance.m_multiCraftAmount;
        var recipe = GetRecipe(__instance);
        if (!Enabled || recipe == null)
        {
            return true;
        }

        // A craft is already timing, so a second press is swallowed rather than restarting it.
        if (Timer(__instance) >= 0)
        {
            return false;
        }

        // Container counts are refreshed before the check so a press never works from stale stock.
        ItemSources.InvalidateCounts();
        if (!CanContinue(__instance, Player.m_localPlayer, recipe))
        {
            Stop();
            return false;
        }

        // Only the first press of a batch captures the context; later presses from RecipeAfter
        // reuse it.
        if (_queued == null)
        {
            _queued = recipe;
            _remaining = _chosen;
            _station = Player.m_localPlayer.GetCurrentCraftingStation();
            _variant = Variant(__instance);
        }

        // Vanilla crafts exactly one item per press while a batch runs.
        __instance.m_multiCraftAmount = 1;
        return true;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    [HarmonyFinalizer]
    private static void PressAfter(InventoryGui __instance, int __state, Exception __exception)
    {
        __instance.m_multiCraftAmount = __state;
        if (_queued == null)
        {
            return;
        }

        // Keeps vanilla's own multi-crafting off while a batch is queued, so it does not repeat
        // crafts alongside this class.
        Multi(__instance) = false;
        // If the press threw or the timer did not start, the craft never began and the batch is
        // dropped.
        if (__exception != null || Timer(__instance) < 0)
        {
            Stop();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    [HarmonyPrefix]
    private static bool CraftBefore(InventoryGui __instance, Player player, out bool __state)
    {
        // The flag goes to CraftAfter, so cleanup runs only for crafts this prefix took part in.
        __state = _queued != null;
        if (!__state)
        {
            return true;
        }

        _executing = true;
        _produced = false;
        CraftingScope.Enter();
        // Returning false skips vanilla crafting. The finalizer still runs, returns anything Begin
        // pulled from containers, and ends the batch because nothing was produced.
        if (!SameContext(__instance)
            || !CanContinue(__instance, player, _queued)
            || !BatchMaterials.Begin(player, _queued))
        {
            return false;
        }

        return true;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    [HarmonyFinalizer]
    private static void CraftAfter(
        InventoryGui __instance,
        Player player,
        bool __state,
        Exception __exception)
    {
        if (!__state)
        {
            return;
        }

        try
        {
            // End runs first, returning held materials, and the finally still leaves the scope and
            // updates the count if it throws.
            BatchMaterials.End(player);
        }
        finally
        {
            CraftingScope.Leave();
            _executing = false;
            // Example: a batch of 3 sets remaining to 3. After two successful steps it is 1, and
            // the third step decrements it to 0 and stops. A step that threw or produced nothing
            // stops at once.
            if (__exception != null || !_produced || --_remaining <= 0)
            {
                Stop();
            }
            else
            {
                _next = true;
            }

            // Zero forces RefreshPanel to recount the available maximum on its next call.
            _nextRefresh = 0f;
        }

        if (__exception == null && InventoryGui.IsVisible())
        {
            RefreshRecipes(__instance, false);
        }
    }

    /// <summary>
    /// Postfix on the AddItem overload that creates an item by prefab name. A step counts as
    /// produced only when the queued recipe's prefab lands in the local player's inventory during
    /// DoCrafting.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string),
        typeof(int), typeof(int), typeof(int), typeof(long), typeof(string),
        typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
    [HarmonyPostfix]
    private static void Produced(
        Inventory __instance,
        string name,
        ItemDrop.ItemData __result)
    {
        if (_executing
            && _queued != null
            && CraftingScope.IsLocalPlayerInventory(__instance)
            && name == _queued.m_item.gameObject.name
            && __result != null)
        {
            _produced = true;
        }
    }

    /// <summary>
    /// For batched recipes at quality 1, the game's choice of one-of ingredient is replaced by
    /// BatchMaterials.FirstIngredient, which also counts materials outside the inventory.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
    [HarmonyPrefix]
    private static bool FirstIngredient(
        Player __instance,
        Recipe recipe,
        int qualityLevel,
        ref int amount,
        ref int extraAmount,
        int craftMultiplier,
        ref ItemDrop.ItemData __result)
    {
        // Other players, upgrades and unrelated recipes run the original method.
        if (!ReferenceEquals(__instance, Player.m_localPlayer)
            || qualityLevel != 1
            || !HasRecipe(recipe))
        {
            return true;
        }

        __result = BatchMaterials.FirstIngredient(
            __instance, recipe, craftMultiplier, out amount, out extraAmount);
        return false;
    }

    /// <summary>
    /// Scales the requirement rows in the crafting panel so they show the total for the batch. Rows
    /// built while a step is paid keep the single-craft amount.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    [HarmonyPrefix]
    private static void RequirementAmount(
        Transform elementRoot,
        bool craft,
        ref int craftMultiplier)
    {
        if (!_executing
            && Enabled && craft && _gui != null && _selected != null
            && elementRoot.IsChildOf(_gui.m_crafting))
        {
            // During a batch the rows show what is still left, at least 1; otherwise they show the
            // chosen amount. Example: 4 wood per craft with 3 remaining shows 12.
            craftMultiplier = _queued != null ? Math.Max(1, _remaining) : _chosen;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
    [HarmonyPrefix]
    private static void Cancel() => Reset();

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyPrefix]
    private static void Hide() => Reset();

    /// <summary>
    /// Wraps the panel update in the plugin's performance measurement.
    /// </summary>
    private static void Refresh(InventoryGui gui)
    {
        using (Perf.Measure())
        {
            Perf.NoteUi();
            RefreshPanel(gui);
        }
    }

    private static void RefreshPanel(InventoryGui gui)
    {
        var recipe = GetRecipe(gui);
        if (!Enabled || recipe == null)
        {
            if (_panel != null)
            {
                _panel.SetActive(false);
            }

            return;
        }

        // The panel is rebuilt when the inventory GUI instance changes, the panel was destroyed,
        // or the UI look version changed.
        if (!ReferenceEquals(_gui, gui) || _panel == null || _look != UI.CaltabexUi.Version)
        {
            Build(gui);
        }

        // Build leaves no panel on a headless server or before the GUI manager exists.
        if (_panel == null)
        {
            return;
        }

        _panel.SetActive(true);
        // Selecting another recipe resets the amount to 1 and forces a recount.
        if (!ReferenceEquals(recipe, _selected))
        {
            _selected = recipe;
            _chosen = 1;
            _nextRefresh = 0f;
        }

        // The maximum is recounted at most every 0.25 seconds of unscaled time, because it walks
        // inventory and container stock.
        if (Time.unscaledTime >= _nextRefresh)
        {
            _maximum = BatchMaterials.Maximum(Player.m_localPlayer, recipe);
            _nextRefresh = Time.unscaledTime + 0.25f;
        }

        // Controls are editable only while no batch is queued and no craft is timing.
        var interactable = _queued == null && Timer(gui) < 0;
        _minus.interactable = interactable && _chosen > 1;
        _plus.interactable = interactable && _chosen < BatchMath.Limit;
        _max.interactable = interactable && _maximum > 0;
        _amount.interactable = interactable;
        var amountChanged = _textChosen != _chosen;
        if (amountChanged)
        {
            _textChosen = _chosen;
            _chosenText = _chosen.ToString();
        }

        // The text is not overwritten while the player is typing in the field.
        if (!_amount.isFocused && _amount.text != _chosenText)
        {
            _amount.SetTextWithoutNotify(_chosenText);
        }

        _title.text = Loc.T("batch.title");
        // The craft button reads "<localized craft> x N" and is rebuilt only when the amount or
        // selected language changes.
        if (interactable && _craftLabel != null)
        {
            var language = Localization.instance.GetSelectedLanguage();
            if (amountChanged || _craftText == null || language != _craftLanguage)
            {
                _craftLanguage = language;
                _craftText = Localization.instance.Localize("$inventory_craftbutton") + " x " + _chosenText;
            }

            _craftLabel.text = _craftText;
        }
        else if (amountChanged)
        {
            _craftText = null;
        }

        // While a batch runs the status shows crafts remaining; otherwise it shows how many could
        // be made.
        var prefix = Loc.T(_queued != null ? "batch.remaining" : "batch.available");
        var shown = _queued != null ? _remaining : _maximum;
        if (prefix != _statusPrefix || shown != _textStatus)
        {
            _statusPrefix = prefix;
            _textStatus = shown;
            _statusText = prefix + " " + shown;
        }

        _status.text = _statusText;
    }

    /// <summary>
    /// Builds the amount panel onto the crafting background, replacing any earlier one.
    /// </summary>
    private static void Build(InventoryGui gui)
    {
        if (GUIManager.Instance == null || GUIManager.IsHeadless())
        {
            return;
        }

        if (_panel != null)
        {
            UnityEngine.Object.Destroy(_panel);
        }

        _gui = gui;
        _look = UI.CaltabexUi.Version;
        _craftLabel = gui.m_craftButton.GetComponentInChildren<TMP_Text>();
        _panel = UI.CaltabexUi.Window(
            gui.m_crafting.Find("Bkg") ?? gui.m_crafting,
            300f,
            112f,
            draggable: false, anchor: Vector2.zero,
            position: new Vector2(-12f, 0f));
        var panelRect = _panel.GetComponent<RectTransform>();
        // With its pivot at the bottom-right corner and a negative x offset, the panel's right
        // edge sits a few units left of its anchor.
        panelRect.pivot = new Vector2(1f, 0f);
        panelRect.anchoredPosition = new Vector2(UI.CaltabexUi.On ? -6f : -12f, 0f);
        _title = Label(12f, 6f, 276f, 24f, 18, false);
        _minus = Button(12f, 38f, 40f, "-", () => Choose(_chosen - 1));
        _amount = UI.CaltabexUi.Input(
            _panel.transform,
            TMP_InputField.ContentType.IntegerNumber,
            "1",
            17f,
            width: 74f,
            height: 32f);
        Position(_amount.gameObject, 60f, 38f, 74f, 32f);
        // Text that does not parse as a whole number, including an empty field, becomes 1.
        _amount.onEndEdit.AddListener(value => Choose(int.TryParse(value, out var typed) ? typed : 1));
        _plus = Button(142f, 38f, 40f, "+", () => Choose(_chosen + 1));
        // Max recounts stock first so it never picks from a stale maximum.
        _max = Button(190f, 38f, 98f, "Max", () =>
        {
            ItemSources.InvalidateCounts();
            Choose(BatchMaterials.Maximum(Player.m_localPlayer, _selected));
        });
        _status = Label(12f, 78f, 276f, 24f, 14, true);
    }

    /// <summary>
    /// Ignored while a batch runs. Example: with Limit above 5, a value of 0 becomes 1, 5 stays 5,
    /// and anything above Limit becomes Limit.
    /// </summary>
    private static void Choose(int value)
    {
        if (_queued != null)
        {
            return;
        }

        _chosen = Mathf.Clamp(value, 1, BatchMath.Limit);
        _amount.SetTextWithoutNotify(_chosen.ToString());
    }

    private static TMP_Text Label(float x, float y, float width, float height, int size, bool body)
    {
        var text = UI.CaltabexUi.Label(string.Empty, _panel.transform, size, false,
            body ? UI.CaltabexUi.Muted : UI.CaltabexUi.ControlText, body);
        Position(text.gameObject, x, y, width, height);
        // Labels ignore raycasts so they never block clicks on the buttons beneath them.
        text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.Left;
        return text;
    }

    private static Button Button(float x, float y, float width, string label, Action action)
    {
        var button = UI.CaltabexUi.Button(label, _panel.transform, width, 32f, 16f);
        var go = button.gameObject;
        Position(go, x, y, width, 32f);
        // Keyboard or gamepad navigation and the select sound are removed from the panel's
        // buttons.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        var sound = go.GetComponent<ButtonSfx>();
        if (sound != null)
        {
            sound.m_selectSfxPrefab = null;
        }

        // Clicks are ignored while a batch is queued, even if the button still looks enabled.
        button.onClick.AddListener(() =>
        {
            if (_queued == null)
            {
                action();
            }
        });
        return button;
    }

    /// <summary>
    /// Places an element by its top-left corner, measuring y downwards from the panel's top.
    /// Example: (12, 38) puts it 12 units right of and 38 units below the panel's top-left corner.
    /// </summary>
    private static void Position(GameObject go, float x, float y, float width, float height)
    {
        go.layer = LayerMask.NameToLayer("UI");
        var rect = go.GetComponent<RectTransform>();
        rect.pivot = new Vector2(0f, 1f);
        rect.anchorMin = rect.anchorMax = rect.pivot;
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }
}
