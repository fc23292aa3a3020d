using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MC = TortaTra.Config.Cfg;

namespace TortaTra.Crafting
{
    // A search field above the game's recipe list that filters the recipes by
    // their shown name.
    internal static class CraftingSearch
    {
        /// <summary>
        /// Only one panel is tracked; a different InventoryGui instance triggers a full rebuild in
        /// the patch below.
        /// </summary>
        private static InventoryGui _builtFor;
        private static TMP_InputField _field;
        private static RectTransform _viewport;
        /// <summary>
        /// True while the list frame has been moved down to make room; Apply reads it so the shrink
        /// is applied and undone exactly once.
        /// </summary>
        private static bool _shrunk;
        private const float FieldHeight = 30f;
        private const float Gap = 4f;
        /// <summary>
        /// Checked on every call rather than cached, so toggling the setting or the plugin takes
        /// effect on the next panel update.
        /// </summary>
        private static bool Wanted => MC.CraftingSearch.Value && Plugin.Active;
        /// <summary>
        /// Private game methods reached through reflection once; a rename in the game fails here,
        /// when the type loads.
        /// </summary>
        private static readonly Action<InventoryGui, bool> RefreshRecipes =
            AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
        private static readonly AccessTools.FieldRef<InventoryGui, float> BaseSize =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_recipeListBaseSize");

        internal static void Init()
        {
            // Before the panel has been seen _builtFor is null and Apply returns, so the field is
            // built the first time the panel updates.
            MC.CraftingSearch.SettingChanged += (_, _) => Apply(_builtFor);
        }

        /// <summary>
        /// Clears all state first, so a failed lookup leaves no field and no shrink recorded for
        /// the new panel.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            _builtFor = gui;
            _field = null;
            _viewport = null;
            _shrunk = false;
            if (GUIManager.Instance == null || GUIManager.IsHeadless() || gui.m_recipeListRoot == null)
                return;

            // The frame clips the list; its parent is the panel.
            var scroll = gui.m_recipeListRoot.GetComponentInParent<ScrollRect>();
            var viewport = scroll != null && scroll.viewport != null
                ? scroll.viewport
                : gui.m_recipeListRoot.parent as RectTransform;
            // The field is parented to the frame's parent, so a frame without one cannot host it.
            if (viewport == null || viewport.parent == null)
            {
                Core.Log.Warning("No recipe list frame found; the crafting search is not shown.");
                return;
            }
            _viewport = viewport;
            MakeField(gui);
            Apply(gui);
        }

        // Rebuilt when the theme changes: the field's look is copied and does not
        // follow the theme on its own.
        private static int _look = -1;
        private static string _filter = "";

        private static void MakeField(InventoryGui gui)
        {
            var viewport = _viewport;
            bool active = true;
            // A theme rebuild keeps the old field's shown or hidden state instead of resetting it
            // to shown.
            if (_field != null)
            {
                active = _field.gameObject.activeSelf;
                UnityEngine.Object.Destroy(_field.gameObject);
            }
            // Stamped so the panel patch can tell when the theme version has moved on.
            _look = UI.CaltabexUi.Version;

            // Fixed height; the list below shrinks instead (see Apply).
            _field = UI.CaltabexUi.Input(viewport.parent, TMP_InputField.ContentType.Standard,
                Core.Loc.T("crafting.search"), 16f, 200f, FieldHeight);
            var rect = (RectTransform)_field.gameObject.transform;
            _field.gameObject.name = "BV_CraftingSearch";
            _field.gameObject.SetActive(active);
            _field.gameObject.transform.localScale = Vector3.one;

            // Directly above the list, same width.
            float top = viewport.offsetMax.y + (_shrunk ? 38f : 0f);
            rect.anchorMin = new Vector2(viewport.anchorMin.x, viewport.anchorMax.y);
            rect.anchorMax = viewport.anchorMax;
            rect.pivot = new Vector2(0.5f, 1f);
            // Example: with the original top at 0 the field spans -34 to -4, which is 30 high with
            // a 4 gap, inside the 38 taken from the list.
            rect.offsetMin = new Vector2(viewport.offsetMin.x + Gap, top - FieldHeight - Gap);
            rect.offsetMax = new Vector2(viewport.offsetMax.x - Gap, top - Gap);
            // Placed right after the frame, so it is drawn over the list.
            rect.SetSiblingIndex(viewport.GetSiblingIndex() + 1);

            // The built-in UI navigation must not steal keys or arrows while typing.
            _field.navigation = new UnityEngine.UI.Navigation
                { mode = UnityEngine.UI.Navigation.Mode.None };
            // Restores the current filter without firing OnTyped, so rebuilding triggers no extra
            // refresh.
            _field.SetTextWithoutNotify(_filter);
            _field.onValueChanged.AddListener(OnTyped);
        }

        // The list keeps its bottom edge and its top moves down, so the field
        // does not cover it.
        private static void Apply(InventoryGui gui)
        {
            // Null before any panel has been built, for example when the setting changes at the
            // title screen.
            if (gui == null)
                return;
            if (_field == null)
            {
                if (Wanted)
                    Build(gui);   // turned on after the panel was first built
                return;
            }
            bool show = Wanted;
            if (_field.gameObject.activeSelf != show)
                _field.gameObject.SetActive(show);

            // Runs only when the wanted state differs from the shrink state, so repeated calls
            // never shift the frame twice.
            if (show != _shrunk && _viewport != null)
            {
                // 38 is the field height plus its two 4-unit gaps.
                float height = 38f * (show ? 1f : -1f);
                _viewport.offsetMax = new Vector2(_viewport.offsetMax.x,
                    _viewport.offsetMax.y - height);
                // The game's base size for the list follows the shrink.
                ref var baseSize = ref BaseSize(gui);
                // Kept in step with the frame, or the game would size the list for the old height.
                baseSize -= height;
                _shrunk = show;
            }

            // Off again: the filter goes too, or recipes would stay hidden behind
            // an invisible box.
            if (!show && _filter.Length > 0)
            {
                _field.SetTextWithoutNotify("");
                // Called directly because SetTextWithoutNotify fires no listener, and OnTyped is
                // what clears _filter and refreshes the list.
                OnTyped("");
            }
        }

        private static void OnTyped(string text)
        {
            string filter = (text ?? "").Trim();
            // Unchanged trimmed text, such as an added trailing space, causes no refresh.
            if (filter == _filter)
                return;
            _filter = filter;
            // The list is rebuilt only while it is visible; a hidden panel picks up the filter
            // when it next updates.
            if (_builtFor != null && InventoryGui.IsVisible())
                RefreshRecipes(_builtFor, false);
        }

        // Builds the field with the panel, and rebuilds it when the theme changed.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))]
        private static class PanelPatch
        {
            private static void Prefix(InventoryGui __instance)
            {
                if (_builtFor != __instance && Wanted)
                    Build(__instance);  // the crafting page opens with the inventory
                else if (_field != null && _look != UI.CaltabexUi.Version)
                    MakeField(__instance);
            }
        }

        // The list is filtered as it is built.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
        private static class ListPatch
        {
            private static void Prefix(List<Recipe> recipes)
            {
                // An empty filter leaves the list untouched.
                if (recipes == null || _filter.Length == 0 || !Wanted)
                    return;
                var localization = Localization.instance;
                recipes.RemoveAll(recipe =>
                {
                    string name = recipe?.m_item?.m_itemData?.m_shared?.m_name;
                    // Recipes with no item name can never match, so they are hidden while
                    // filtering.
                    if (string.IsNullOrEmpty(name))
                        return true;
                    string shown = localization != null ? localization.Localize(name) : name;
                    // Matches a substring of the localized name, ignoring case under the current
                    // culture.
                    return shown.IndexOf(_filter, StringComparison.CurrentCultureIgnoreCase) < 0;
                });
            }
        }

        // The inventory closing clears the search.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class HidePatch
        {
            private static void Postfix()
            {
                // Clears the filter without refreshing; the next opening rebuilds the list
                // unfiltered.
                if (_field == null)
                    return;
                if (_field.isFocused)
                    _field.DeactivateInputField();
                _field.SetTextWithoutNotify("");
                _filter = "";
            }
        }

        // Escape while typing closes only the field. _leftFieldFrame outlasts it
        // so the keystroke reaches no other handling on that frame.
        private static int _leftFieldFrame = -1;

        // Every suppression below answers "is the player typing?", not "is the
        // field focused?": focus flips on the same frame as the deactivation.
        public static bool Typing => (_field != null && _field.isFocused) ||
                                     Time.frameCount == _leftFieldFrame;

        /// <summary>
        /// Runs while the field has focus, before the inventory's own Update reads Use, Inventory
        /// or Escape.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static class EscapePatch
        {
            private static bool Prefix()
            {
                if (_field == null || !_field.isFocused || ZInput.instance == null)
                    return true;

                // Cleared so typing e or tab does not use an item or close the inventory.
                ZInput.ResetButtonStatus("Use");
                ZInput.ResetButtonStatus("Inventory");

                var keyboard = UnityEngine.InputSystem.Keyboard.current;
                if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame)
                    return true;

                _field.DeactivateInputField();
                if (EventSystem.current != null)
                    EventSystem.current.SetSelectedGameObject(null);
                _leftFieldFrame = Time.frameCount;
                // Skips the game's Update on this frame so Escape does not also close the
                // inventory.
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        private static class TypingButtonPatch
        {
            private static void Postfix(string name, ref bool __result)
            {
                if (!__result || !Typing)
                    return;
                // Keyboard and mouse reads stand down while typing; only gamepad
                // buttons stay live.
                var control = ZInput.instance?.GetButtonDef(name)?.ButtonAction?.activeControl;
                // A button whose active control is unknown is also blocked.
                if (!(control?.device is UnityEngine.InputSystem.Gamepad))
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        private static class StandStillPatch
        {
            // The player must not walk about while typing.
            private static void Postfix(ref bool __result)
            {
                if (__result && Typing)
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown))]
        private static class TypingKeyPatch
        {
            // Keyboard keys keep firing actions behind the field without this;
            // mouse and joystick buttons stay live.
            private static void Postfix(KeyCode key, ref bool __result)
            {
                // KeyCode values below Mouse0 are the keyboard keys; mouse and joystick codes come
                // after.
                if (__result && key < KeyCode.Mouse0 && Typing)
                    __result = false;
            }
        }
    }
}
