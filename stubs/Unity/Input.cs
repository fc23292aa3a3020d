// Stand-in for Unity's key codes, legacy Input, Cursor and the Input System (UnityEngine.InputSystem):
// keys and buttons are pressed through StandIn.Keys and read by ZInput, Input and Keyboard.current.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandIn
{
    /// <summary>The pressed keys, mouse buttons (KeyCode.Mouse0..6), gamepad buttons, typed text,
    /// pointer and wheel. "Down/up this frame" and typed text are cleared when a frame ends.</summary>
    public static class Keys
    {
        static readonly HashSet<KeyCode> s_held = new(), s_down = new(), s_up = new(), s_tapped = new();
        static readonly HashSet<GamepadButton> s_padHeld = new(), s_padDown = new(), s_padUp = new(), s_padTapped = new();
        static readonly StringBuilder s_typed = new();
        static bool s_hooked;
        public static Vector3 MousePosition;
        public static Vector2 ScrollDelta;
        /// <summary>True after the last input came from a gamepad, false after a key or mouse button.</summary>
        public static bool GamepadActive;
        public static string Typed => s_typed.ToString();

        static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            Engine.FrameEnded += EndFrame;
        }

        public static void Press(KeyCode key)
        {
            Hook();
            GamepadActive = false;
            if (s_held.Add(key)) s_down.Add(key);
        }

        public static void Release(KeyCode key)
        {
            Hook();
            if (s_held.Remove(key)) s_up.Add(key);
        }

        /// <summary>Pressed now and released when the frame ends (so up shows on the next frame).</summary>
        public static void Tap(KeyCode key) { Press(key); s_tapped.Add(key); }

        public static void Press(GamepadButton button)
        {
            Hook();
            GamepadActive = true;
            if (s_padHeld.Add(button)) s_padDown.Add(button);
        }

        public static void Release(GamepadButton button)
        {
            Hook();
            if (s_padHeld.Remove(button)) s_padUp.Add(button);
        }

        public static void Tap(GamepadButton button) { Press(button); s_padTapped.Add(button); }

        /// <summary>Types text this frame (Input.inputString, the focused input field).</summary>
        public static void Type(string text) { Hook(); GamepadActive = false; s_typed.Append(text); }

        public static void Scroll(float y) { Hook(); ScrollDelta = new Vector2(0f, y); }

        public static bool IsHeld(KeyCode key) => s_held.Contains(key);
        public static bool IsDown(KeyCode key) => s_down.Contains(key);
        public static bool IsUp(KeyCode key) => s_up.Contains(key);
        public static bool IsHeld(GamepadButton b) => s_padHeld.Contains(b);
        public static bool IsDown(GamepadButton b) => s_padDown.Contains(b);
        public static bool IsUp(GamepadButton b) => s_padUp.Contains(b);

        public static void EndFrame()
        {
            s_down.Clear(); s_up.Clear(); s_padDown.Clear(); s_padUp.Clear(); s_typed.Clear();
            ScrollDelta = Vector2.zero;
            foreach (var k in s_tapped) Release(k);
            foreach (var b in s_padTapped) Release(b);
            s_tapped.Clear(); s_padTapped.Clear();
        }

        public static void Reset()
        {
            EndFrame();
            s_held.Clear(); s_up.Clear(); s_padHeld.Clear(); s_padUp.Clear();
            MousePosition = Vector3.zero; GamepadActive = false;
        }
    }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand, LeftWindows, RightWindows, AltGr, Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11,
        JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17,
        JoystickButton18, JoystickButton19,
    }

    public enum CursorMode { Auto, ForceSoftware }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => StandIn.Keys.IsHeld(key);
        public static bool GetKeyDown(KeyCode key) => StandIn.Keys.IsDown(key);
        public static bool GetKeyUp(KeyCode key) => StandIn.Keys.IsUp(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static string inputString => StandIn.Keys.Typed;
    }

    public static class Cursor
    {
        public static Texture2D texture;
        public static Vector2 hotspot;

        /// <summary>
        /// This only stores the texture and hotspot, and cursorMode is ignored. Unity changes the
        /// cursor shown on screen.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        AltGr = RightAlt,
    }

    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
    }

    /// <summary>Maps key codes to Input System keys both ways.</summary>
    public static class KeyMap
    {
        static readonly Dictionary<KeyCode, Key> s_toKey = new();
        static readonly Dictionary<Key, KeyCode> s_toCode = new();

        static KeyMap()
        {
            for (int i = 0; i < 26; i++) Add(KeyCode.A + i, Key.A + i);
            for (int i = 1; i < 10; i++) Add(KeyCode.Alpha0 + i, Key.Digit1 + (i - 1));
            Add(KeyCode.Alpha0, Key.Digit0);
            for (int i = 0; i < 10; i++) Add(KeyCode.Keypad0 + i, Key.Numpad0 + i);
            for (int i = 0; i < 12; i++) Add(KeyCode.F1 + i, Key.F1 + i);
            var pairs = new (KeyCode, Key)[]
            {
                (KeyCode.Space, Key.Space), (KeyCode.Return, Key.Enter), (KeyCode.Tab, Key.Tab),
                (KeyCode.BackQuote, Key.Backquote), (KeyCode.Quote, Key.Quote), (KeyCode.Semicolon, Key.Semicolon),
                (KeyCode.Comma, Key.Comma), (KeyCode.Period, Key.Period), (KeyCode.Slash, Key.Slash),
                (KeyCode.Backslash, Key.Backslash), (KeyCode.LeftBracket, Key.LeftBracket),
                (KeyCode.RightBracket, Key.RightBracket), (KeyCode.Minus, Key.Minus), (KeyCode.Equals, Key.Equals),
                (KeyCode.LeftShift, Key.LeftShift), (KeyCode.RightShift, Key.RightShift),
                (KeyCode.LeftAlt, Key.LeftAlt), (KeyCode.RightAlt, Key.RightAlt), (KeyCode.LeftControl, Key.LeftCtrl),
                (KeyCode.RightControl, Key.RightCtrl), (KeyCode.LeftCommand, Key.LeftMeta),
                (KeyCode.RightCommand, Key.RightMeta), (KeyCode.Menu, Key.ContextMenu), (KeyCode.Escape, Key.Escape),
                (KeyCode.LeftArrow, Key.LeftArrow), (KeyCode.RightArrow, Key.RightArrow),
                (KeyCode.UpArrow, Key.UpArrow), (KeyCode.DownArrow, Key.DownArrow), (KeyCode.Backspace, Key.Backspace),
                (KeyCode.PageDown, Key.PageDown), (KeyCode.PageUp, Key.PageUp), (KeyCode.Home, Key.Home),
                (KeyCode.End, Key.End), (KeyCode.Insert, Key.Insert), (KeyCode.Delete, Key.Delete),
                (KeyCode.CapsLock, Key.CapsLock), (KeyCode.Numlock, Key.NumLock), (KeyCode.Print, Key.PrintScreen),
                (KeyCode.ScrollLock, Key.ScrollLock), (KeyCode.Pause, Key.Pause), (KeyCode.KeypadEnter, Key.NumpadEnter),
                (KeyCode.KeypadDivide, Key.NumpadDivide), (KeyCode.KeypadMultiply, Key.NumpadMultiply),
                (KeyCode.KeypadPlus, Key.NumpadPlus), (KeyCode.KeypadMinus, Key.NumpadMinus),
                (KeyCode.KeypadPeriod, Key.NumpadPeriod), (KeyCode.KeypadEquals, Key.NumpadEquals),
            };
            foreach (var (code, key) in pairs) Add(code, key);
            s_toKey[KeyCode.AltGr] = Key.RightAlt;
        }

        static void Add(KeyCode code, Key key) { s_toKey[code] = key; s_toCode[key] = code; }
        public static Key ToKey(KeyCode code) => s_toKey.TryGetValue(code, out var k) ? k : Key.None;
        public static KeyCode ToKeyCode(Key key) => s_toCode.TryGetValue(key, out var c) ? c : KeyCode.None;
        public static bool Has(KeyCode code) => s_toKey.ContainsKey(code);
    }

    public class InputControl
    {
        public string name;
        public InputDevice device;
    }

    public class InputDevice : InputControl
    {
        public InputDevice() { device = this; }
    }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard s_current = new Keyboard { name = "Keyboard" };
        readonly Dictionary<Key, KeyControl> m_keys = new();
        /// <summary>
        /// This is always the same instance and never null, even if no keyboard is attached.
        /// Unity's Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current => s_current;

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_keys.TryGetValue(key, out var control))
                    m_keys[key] = control = new KeyControl { keyCode = key, name = key.ToString(), device = this, m_code = KeyMap.ToKeyCode(key) };
                return control;
            }
        }

        public KeyControl escapeKey => this[Key.Escape];
    }

    public class Mouse : InputDevice
    {
        static readonly Mouse s_current = new Mouse { name = "Mouse" };
        public static Mouse current => s_current;
        public readonly ButtonControl leftButton, rightButton, middleButton, backButton, forwardButton;

        public Mouse()
        {
            leftButton = Button(KeyCode.Mouse0, "leftButton");
            rightButton = Button(KeyCode.Mouse1, "rightButton");
            middleButton = Button(KeyCode.Mouse2, "middleButton");
            backButton = Button(KeyCode.Mouse3, "backButton");
            forwardButton = Button(KeyCode.Mouse4, "forwardButton");
        }

        ButtonControl Button(KeyCode code, string name) => new ButtonControl { m_code = code, name = name, device = this };
        /// <summary>
        /// This is a plain Vector2 taken from StandIn.Keys.MousePosition. Unity exposes a
        /// Vector2Control that is read with ReadValue().
        /// </summary>
        public Vector2 position => StandIn.Keys.MousePosition;
    }

    public class Gamepad : InputDevice
    {
        static readonly Gamepad s_pad = new Gamepad { name = "Gamepad" };
        readonly Dictionary<GamepadButton, ButtonControl> m_buttons = new();
        /// <summary>The gamepad while it is the active device, else null.</summary>
        public static Gamepad current => StandIn.Keys.GamepadActive ? s_pad : null;
        public static Gamepad pad => s_pad;

        public ButtonControl this[GamepadButton button]
        {
            get
            {
                if (!m_buttons.TryGetValue(button, out var control))
                    m_buttons[button] = control = new ButtonControl { m_pad = (int)button, name = button.ToString(), device = this };
                return control;
            }
        }
    }

    public class InputAction
    {
        public string name;
        readonly List<InputControl> m_controls = new();
        public IReadOnlyList<InputControl> controls => m_controls;

        public InputAction(string name = null, params InputControl[] controls) { this.name = name; m_controls.AddRange(controls); }

        /// <summary>The first bound control that is pressed now, else null.</summary>
        public InputControl activeControl
        {
            get
            {
                foreach (var c in m_controls)
                    if (c is ButtonControl b && (b.isPressed || b.wasReleasedThisFrame)) return c;
                return null;
            }
        }

        /// <summary>
        /// These read the bound controls directly, with no Enable() needed. A Unity InputAction
        /// reports nothing until it is enabled.
        /// </summary>
        public bool IsPressed() => m_controls.Exists(c => c is ButtonControl b && b.isPressed);
        public bool WasPressedThisFrame() => m_controls.Exists(c => c is ButtonControl b && b.wasPressedThisFrame);
        public bool WasReleasedThisFrame() => m_controls.Exists(c => c is ButtonControl b && b.wasReleasedThisFrame);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        public KeyCode m_code;
        public int m_pad = -1;
        public bool isPressed => m_pad >= 0 ? StandIn.Keys.IsHeld((GamepadButton)m_pad) : StandIn.Keys.IsHeld(m_code);
        public bool wasPressedThisFrame => m_pad >= 0 ? StandIn.Keys.IsDown((GamepadButton)m_pad) : StandIn.Keys.IsDown(m_code);
        public bool wasReleasedThisFrame => m_pad >= 0 ? StandIn.Keys.IsUp((GamepadButton)m_pad) : StandIn.Keys.IsUp(m_code);
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
        public float scrollDeltaPerTick = 6f;
    }
}
