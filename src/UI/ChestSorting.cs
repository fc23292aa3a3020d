using System;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Storage;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI;

/// <summary>
/// One-click sorting of the open chest, from the vanilla inventory screen.
///
/// A button rides the chest panel, beside Stack All. Nothing moves until the
/// button is pressed. The order is ChestSortOrder's.
///
/// Only containers the chest rules window accepts offer it, only for the owner,
/// and the player's reach and access decide whether the press goes through.
///
/// The sorted inventory is marked changed with Changed(false, false).
/// </summary>
internal static class ChestSorting
{
    internal const string ButtonName = "BV_ChestSort";

    // Vanilla members of InventoryGui, Container and Inventory reached through
    // Harmony bindings.
    private static readonly AccessTools.FieldRef<InventoryGui, Container> Open =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    private static readonly Func<Container, long, bool> Access =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess"));
    private static readonly Action<Inventory, bool, bool> Changed =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "Changed"));

    // The button belongs to the gui that made it; a rebuilt inventory screen
    // throws it away and the next UpdateContainer makes a fresh one.
    private static InventoryGui _gui;
    private static Button _button;
    // The ruleability verdict for the open container, held until the open
    // container changes, so UpdateContainer does not ask it every frame.
    private static Container _chest;
    private static bool _eligible;

    // The effective state: the setting must exist and be on, and the plugin active.
    private static bool On
    {
        get
        {
            return Cfg.ChestSortButton is not null && Cfg.ChestSortButton.Value && Plugin.Active;
        }
    }

    private static void EnsureButton(InventoryGui gui)
    {
        // A gui other than the one that owns the button means the screen was rebuilt, so the old
        // copy is destroyed before a new one is made.
        if (_gui == gui && _button != null) return;
        if (_button != null)
            UnityEngine.Object.Destroy(_button.gameObject);
        _gui = gui;
        var src = gui.m_stackAllButton;
        // Without a Stack All button there is nothing to copy or place beside, and _button stays
        // null until a later call finds one.
        if (src == null) return;
        _button = UnityEngine.Object.Instantiate(src, src.transform.parent);
        _button.name = ButtonName;
        CaltabexUiSkin.DressCopy(_button.gameObject, src.gameObject);
        // A fresh event drops the listeners copied from Stack All, so the press sorts without also
        // stacking.
        _button.onClick = new Button.ButtonClickedEvent();
        _button.onClick.AddListener(Sort);
        var label = _button.GetComponentInChildren<TMPro.TMP_Text>(true);
        if (label != null)
            label.text = Loc.T("tidy.sort.short");
    }

    /// <summary>
    /// Next to the Stack All template; each property is written only when it differs.
    /// </summary>
    private static void Place(Button template)
    {
        if (template == null) return;
        var tr = (RectTransform)template.transform;
        var b = (RectTransform)_button.transform;
        if (b.anchorMin != tr.anchorMin) b.anchorMin = tr.anchorMin;
        if (b.anchorMax != tr.anchorMax) b.anchorMax = tr.anchorMax;
        if (b.pivot != tr.pivot) b.pivot = tr.pivot;
        // Fixed width of 56; the height follows the template so both buttons line up.
        var sd = new Vector2(56f, tr.rect.height);
        if (b.sizeDelta != sd) b.sizeDelta = sd;
        // The button's right edge sits 8 units left of the template's left edge, whatever the
        // template's pivot. Example: template width 100, pivot x 0.5 gives an offset of 50 + 8 +
        // 28 = 86 to the left.
        var pos = tr.anchoredPosition - new Vector2(tr.rect.width * tr.pivot.x + 8f + sd.x * (1f - tr.pivot.x), 0f);
        if (b.anchoredPosition != pos) b.anchoredPosition = pos;
    }

    // The button's action: what the chest patch rules out each frame, checked again
    // at the press — the player could have opened something else or run off since.
    private static void Sort()
    {
        var p = Player.m_localPlayer;
        if (!On || _gui == null || p == null || p.IsDead() || p.IsTeleporting()) return;
        // Hold the press out while a pack is held.
        if (!_gui.m_container.gameObject.activeInHierarchy || ExtraInventory.Held() != null) return;
        var c = Open(_gui);
        // The press counts only for the container whose eligibility the patch last settled; a
        // different open container waits for the next UpdateContainer before it can be sorted.
        if (c == null || c != _chest || !ChestRulesWindow.Ruleable(c) || !c.IsOwner()) return;
        // The same distance at which the inventory screen closes on its own.
        if (Vector3.Distance(c.transform.position, p.transform.position) > _gui.m_autoCloseDistance) return;
        if (!Access(c, p.GetPlayerID())) return;
        // Ward checks apply only to containers flagged for them.
        if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, true, false))
            return;
        var inv = c.GetInventory();
        // An unchanged inventory is not marked changed.
        if (!ChestSortOrder.Sort(inv, Name)) return;
        Changed(inv, false, false);
    }

    // The localized name ChestSortOrder files an item by: Localize of m_name.
    private static string Name(ItemDrop.ItemData item)
    {
        // A null item name is treated as empty, so sorting still gets a string.
        var name = item.m_shared.m_name ?? string.Empty;
        return Localization.instance == null ? name : Localization.instance.Localize(name);
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static class UpdatePatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // When the feature is off the button is hidden, not destroyed, and it returns once the
            // feature is on.
            if (!On)
            {
                if (_button != null && _button.gameObject.activeSelf)
                    _button.gameObject.SetActive(false);
                return;
            }
            var c = Open(__instance);
            // Re-ask ruleable only when the open container changes.
            if (_chest != c)
            {
                _chest = c;
                // A null container is recorded as well, so reopening the same chest after closing
                // one asks again.
                _eligible = ChestRulesWindow.Ruleable(c);
            }
            if (!_eligible || c == null || !c.IsOwner() || !__instance.m_container.gameObject.activeInHierarchy)
            {
                if (_button != null && _button.gameObject.activeSelf)
                    _button.gameObject.SetActive(false);
                return;
            }
            EnsureButton(__instance);
            // EnsureButton leaves _button null when the screen has no Stack All button.
            if (_button == null) return;
            if (!_button.gameObject.activeSelf) _button.gameObject.SetActive(true);
            // A held pack makes the button unusable.
            _button.interactable = ExtraInventory.Held() == null;
            Place(__instance.m_stackAllButton);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    private static class HidePatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // Only the gui owning the button hides it; any other gui's Hide leaves it alone.
            if (_gui == __instance && _button != null)
                _button.gameObject.SetActive(false);
        }
    }
}
