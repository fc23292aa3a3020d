using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using BepInEx.Configuration;

namespace TortaTra.Core;

/// <summary>
/// Lets the mod's own shortcuts win over vanilla reads of the same key.
///
/// A registered chord fires on the frame its key (or extra mouse button)
/// goes down, provided all its modifiers are held and its gate allows it.
/// When several chords share a key, the one with the most modifiers wins.
/// The key or button then stays claimed until it is released. While it is
/// claimed, vanilla button, key and hotbar reads see it as not pressed.
/// </summary>
internal static class OwnKeys
{
    /// <summary>
    /// Bumped whenever a shortcut changes, so the keys can be listed again.
    /// </summary>
    internal static int Version { get; private set; }

    /// <summary>
    /// Frames a mouse button keeps being claimed after it was released, see
    /// <see cref="ButtonsUp"/>.
    /// </summary>
    private const int ReleaseFrames = 3;

    /// <summary>
    /// Every registered chord, in registration order; ByEntry maps each config entry to the same
    /// binding so a second Register of that entry is ignored.
    /// </summary>
    private static readonly List<Binding> All = new(16);
    private static readonly Dictionary<ConfigEntry<KeyboardShortcut>, Binding> ByEntry = new();

    /// <summary>
    /// Bindings that fired this frame, at most one per key or mouse button.
    /// </summary>
    private static readonly List<Binding> Down = new(4);
    /// <summary>
    /// Keyboard keys claimed by a fired chord; a key leaves the list on the first frame it is no
    /// longer pressed.
    /// </summary>
    private static readonly List<Key> HeldKeys = new(4);
    /// <summary>
    /// The mouse buttons claimed by pressed bindings, until they are released.
    /// </summary>
    private static readonly List<KeyCode> HeldButtons = new(2);
    /// <summary>
    /// Frame each held button was released (-1 while pressed).
    /// </summary>
    private static readonly List<int> ButtonsUp = new(2);

    /// <summary>
    /// Frame that Down was last worked out for, so Decide runs at most once per frame however many
    /// reads ask.
    /// </summary>
    private static int _frame = -1;
    /// <summary>
    /// Set while the chords themselves read input, so the patched vanilla reads below do not
    /// suppress the mod's own checks or recurse into Decide.
    /// </summary>
    private static bool _asking;

    private static readonly Func<KeyCode, bool, Key> KeyOf =
        AccessTools.MethodDelegate<Func<KeyCode, bool, Key>>(
            AccessTools.Method(typeof(ZInput), "KeyCodeToKey"));

    /// <summary>
    /// Registers a chord. It only fires while <paramref name="allowed"/> is
    /// null or answers true.
    /// </summary>
    internal static void Register(ConfigEntry<KeyboardShortcut> entry, Func<bool> allowed)
    {
        // A null entry or one already registered is ignored, so the SettingChanged handler is
        // attached only once per entry.
        if (entry == null || ByEntry.ContainsKey(entry))
            return;

        var binding = new Binding { Entry = entry, Allowed = allowed };
        Read(binding);
        // Version is bumped after the binding is re-read, so anyone listing keys on the new
        // version sees the new chord.
        entry.SettingChanged += (_, _) => { Read(binding); Version++; };
        All.Add(binding);
        ByEntry[entry] = binding;
    }

    /// <summary>
    /// Whether the chord was pressed this frame.
    /// </summary>
    internal static bool IsDown(ConfigEntry<KeyboardShortcut> entry)
    {
        if (entry == null || !ByEntry.TryGetValue(entry, out var binding))
            return false;
        Decide();
        return Down.Contains(binding);
    }

    private static void Read(Binding binding)
    {
        var value = binding.Entry.Value;
        var main = value.MainKey;
        // Only key codes below 323 are keyboard keys that can be mapped to an Input System key;
        // mouse codes and anything invalid leave Main as None.
        binding.Main = main != KeyCode.None && (int)main < 323 && ZInput.IsKeyCodeValid(main)
            ? KeyOf(main, false)
            : Key.None;
        // Only the middle, back and forward mouse buttons can be chord keys; the left and right
        // buttons never are.
        binding.Mouse = main is >= KeyCode.Mouse2 and <= KeyCode.Mouse4
            ? main
            : KeyCode.None;
        binding.Held = value.Modifiers.ToArray();
    }

    private sealed class Binding
    {
        public ConfigEntry<KeyboardShortcut> Entry;
        public Func<bool> Allowed;
        public Key Main;
        public KeyCode Mouse;
        public KeyCode[] Held;
    }

    private static void Decide()
    {
        int frame = Time.frameCount;
        if (_frame == frame)
            return;
        _frame = frame;
        // Down is rebuilt from scratch each frame, so a chord counts as down for one frame only.
        Down.Clear();

        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        if (keyboard == null)
            HeldKeys.Clear();
        else
            for (int i = HeldKeys.Count - 1; i >= 0; i--)
                if (!keyboard[HeldKeys[i]].isPressed)
                    HeldKeys.RemoveAt(i);
        // Held keys and buttons are released before new presses are added, so a key pressed again
        // this frame is claimed again at once.
        ReleaseButtons(mouse, frame);

        // With neither device present nothing can be pressed, and Down stays empty.
        if (keyboard == null && mouse == null)
            return;

        _asking = true;
        try
        {
            foreach (var binding in All)
            {
                bool pressed = binding.Main != Key.None
                    ? keyboard != null && keyboard[binding.Main].wasPressedThisFrame
                    : binding.Mouse != KeyCode.None && Button(mouse, binding.Mouse)?.wasPressedThisFrame == true;
                if (!pressed || !AllHeld(binding.Held))
                    continue;

                // An added modifier outranks one of the same chord, so that
                // Ctrl+O beats plain O wherever both are held.
                int existing = Down.FindIndex(other => other.Main == binding.Main && other.Mouse == binding.Mouse);
                // On a tie in modifier count the chord registered first keeps the key.
                if (existing >= 0 && Down[existing].Held.Length >= binding.Held.Length)
                    continue;
                // The gate is asked only after a chord could win, so a gate is never called for a
                // chord that would lose anyway; a chord whose gate refuses does not take the key
                // from the current winner.
                if (binding.Allowed != null && !binding.Allowed())
                    continue;
                if (existing >= 0)
                    Down[existing] = binding;
                else
                    Down.Add(binding);
            }
        }
        finally { _asking = false; }

        // Pressed chords keep their key or button claimed until it is released.
        foreach (var binding in Down)
        {
            if (binding.Main != Key.None)
            {
                if (!HeldKeys.Contains(binding.Main))
                    HeldKeys.Add(binding.Main);
                continue;
            }

            // A button pressed again while still counting down after release is held again by
            // resetting its release frame to -1.
            int held = HeldButtons.IndexOf(binding.Mouse);
            if (held >= 0)
                ButtonsUp[held] = -1;
            else
            {
                HeldButtons.Add(binding.Mouse);
                ButtonsUp.Add(-1);
            }
        }
    }

    /// <summary>
    /// Lets go of a held button <see cref="ReleaseFrames"/> frames after it
    /// was released, or at once when the mouse is gone.
    /// </summary>
    private static void ReleaseButtons(Mouse mouse, int frame)
    {
        for (int i = HeldButtons.Count - 1; i >= 0; i--)
        {
            var control = Button(mouse, HeldButtons[i]);
            if (control != null && control.isPressed)
            {
                ButtonsUp[i] = -1;
                continue;
            }
            // The release frame is noted once, on the first frame the button is seen up. With
            // ReleaseFrames at 3, a button released on frame 100 is let go on frame 103.
            if (ButtonsUp[i] < 0)
                ButtonsUp[i] = frame;
            // A vanished mouse releases its buttons at once, since they can no longer be read.
            if (control == null || frame - ButtonsUp[i] >= ReleaseFrames)
            {
                HeldButtons.RemoveAt(i);
                ButtonsUp.RemoveAt(i);
            }
        }
    }

    private static ButtonControl Button(Mouse mouse, KeyCode code) => code switch
    {
        KeyCode.Mouse2 => mouse?.middleButton,
        KeyCode.Mouse3 => mouse?.backButton,
        KeyCode.Mouse4 => mouse?.forwardButton,
        _ => null,
    };

    private static bool AllHeld(KeyCode[] held)
    {
        for (int i = 0; i < held.Length; i++)
            if (!ZInput.GetKey(held[i], false))
                return false;
        return true;
    }

    /// <summary>
    /// Reports whether a keyboard key is claimed; always false while the chords themselves are
    /// being read.
    /// </summary>
    private static bool Claimed(Key key)
    {
        if (_asking || key == Key.None)
            return false;
        Decide();
        return HeldKeys.Contains(key);
    }

    /// <summary>
    /// True when the action is driven by a button of the current mouse that a fired chord still
    /// claims.
    /// </summary>
    private static bool ClaimedButton(InputAction action)
    {
        if (_asking || action == null)
            return false;
        Decide();
        if (HeldButtons.Count == 0)
            return false;

        var mouse = Mouse.current;
        if (mouse == null)
            return false;

        // An action bound to a claimed mouse button reads as not pressed.
        var controls = action.controls;
        for (int i = 0; i < controls.Count; i++)
            if (controls[i] is ButtonControl button && button.device == mouse)
                for (int held = 0; held < HeldButtons.Count; held++)
                    if (Button(mouse, HeldButtons[held]) == button)
                        return true;
        return false;
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
    private static class ButtonPatch
    {
        private static void Postfix(string name, ref bool __result)
        {
            // Only true results can be suppressed; a false read is left alone.
            if (!__result || _asking)
                return;

            var action = ZInput.instance?.GetButtonDef(name)?.ButtonAction;
            if (ClaimedButton(action))
            {
                __result = false;
                return;
            }

            // Only keys of the current keyboard are claimed.
            if (action?.activeControl is KeyControl key && key.device == Keyboard.current && Claimed(key.keyCode))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
    private static class ButtonUpPatch
    {
        private static void Postfix(string name, ref bool __result)
        {
            // The release of a claimed mouse button is hidden too, so a vanilla action never sees
            // an up without its down.
            if (!__result || _asking || HeldButtons.Count == 0)
                return;
            if (ClaimedButton(ZInput.instance?.GetButtonDef(name)?.ButtonAction))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown))]
    private static class RawKeyPatch
    {
        private static void Postfix(KeyCode key, ref bool __result)
        {
            // Raw key codes from 323 on are not keyboard keys and are never claimed.
            if (!__result || _asking || key == KeyCode.None || (int)key >= 323)
                return;
            if (Claimed(KeyOf(key, false)))
                __result = false;
        }
    }

    // Hotbar slots 1 to 8 are skipped while their digit key is claimed.
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    private static class HotbarGuardPatch
    {
        private static bool Prefix(Player __instance, int index)
            => __instance != Player.m_localPlayer || index is < 1 or > 8 || !Claimed(Key.Digit1 + (index - 1));
    }
}
