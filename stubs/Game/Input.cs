// Stand-in for the game's input layer (ZInput): named buttons mapped to keys, read from StandIn.Keys.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public class ButtonDef
    {
        public string m_name;
        public InputAction ButtonAction;
    }

    public enum InputLayout { Default, Alternative1, Alternative2 }

    public static ZInput instance;
    public static InputLayout m_inputLayout;
    public readonly Dictionary<string, ButtonDef> m_buttons = new();
    /// <summary>Buttons reset by ResetButtonStatus: read as idle until the frame ends.</summary>
    public static readonly HashSet<string> m_reset = new();
    static bool s_hooked;

    public static void Initialize()
    {
        instance = new ZInput();
        if (!s_hooked) { s_hooked = true; StandIn.Engine.FrameEnded += m_reset.Clear; }
    }

    public ZInput()
    {
        var keys = new (string, KeyCode)[]
        {
            ("Use", KeyCode.E), ("Inventory", KeyCode.Tab), ("Jump", KeyCode.Space), ("Crouch", KeyCode.LeftControl),
            ("Run", KeyCode.LeftShift), ("AutoRun", KeyCode.Q), ("Hide", KeyCode.R), ("Sit", KeyCode.X),
            ("Map", KeyCode.M), ("Forward", KeyCode.W), ("Backward", KeyCode.S), ("Left", KeyCode.A),
            ("Right", KeyCode.D), ("GP", KeyCode.F), ("ToggleWalk", KeyCode.C), ("Chat", KeyCode.Return),
            ("Attack", KeyCode.Mouse0), ("Block", KeyCode.Mouse1), ("SecondaryAttack", KeyCode.Mouse2),
            ("Remove", KeyCode.Mouse1), ("AltPlace", KeyCode.LeftShift), ("Menu", KeyCode.Escape),
        };
        foreach (var (name, key) in keys)
            Add(name, key >= KeyCode.Mouse0 ? MouseButton(key) : Keyboard.current[KeyMap.ToKey(key)]);
        for (int i = 1; i <= 8; i++) Add("Hotbar" + i, Keyboard.current[KeyMap.ToKey(KeyCode.Alpha0 + i)]);
        var pad = new (string, GamepadButton)[]
        {
            ("JoyButtonA", GamepadButton.South), ("JoyButtonB", GamepadButton.East), ("JoyButtonX", GamepadButton.West),
            ("JoyButtonY", GamepadButton.North), ("JoyTabLeft", GamepadButton.LeftShoulder),
            ("JoyTabRight", GamepadButton.RightShoulder), ("JoyDPadUp", GamepadButton.DpadUp),
            ("JoyDPadDown", GamepadButton.DpadDown), ("JoyDPadLeft", GamepadButton.DpadLeft),
            ("JoyDPadRight", GamepadButton.DpadRight), ("JoyStart", GamepadButton.Start), ("JoyBack", GamepadButton.Select),
            ("JoyLTrigger", GamepadButton.LeftTrigger), ("JoyRTrigger", GamepadButton.RightTrigger),
        };
        foreach (var (name, button) in pad) Add(name, Gamepad.pad[button]);
        // The left stick has no buttons here: its directions are never pressed.
        foreach (var dir in new[] { "Up", "Down", "Left", "Right" }) Add("JoyLStick" + dir);
    }

    static InputControl MouseButton(KeyCode key) => key switch
    {
        KeyCode.Mouse0 => Mouse.current.leftButton,
        KeyCode.Mouse1 => Mouse.current.rightButton,
        KeyCode.Mouse2 => Mouse.current.middleButton,
        KeyCode.Mouse3 => Mouse.current.backButton,
        _ => Mouse.current.forwardButton,
    };

    public void Add(string name, params InputControl[] controls)
        => m_buttons[name] = new ButtonDef { m_name = name, ButtonAction = new InputAction(name, controls) };

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out var def) ? def : null;

    static InputAction Action(string name)
        => m_reset.Contains(name) ? null : instance?.GetButtonDef(name)?.ButtonAction;

    public static bool GetButton(string name) => Action(name)?.IsPressed() ?? false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Action(name)?.WasPressedThisFrame() ?? false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Action(name)?.WasReleasedThisFrame() ?? false;
    public static void ResetButtonStatus(string name) => m_reset.Add(name);

    public static bool GetKey(KeyCode key, bool logWarning = true) => StandIn.Keys.IsHeld(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => StandIn.Keys.IsDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => StandIn.Keys.IsUp(key);
    public static bool GetMouseButton(int button) => StandIn.Keys.IsHeld(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => StandIn.Keys.IsDown(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonUp(int button) => StandIn.Keys.IsUp(KeyCode.Mouse0 + button);
    public static float GetMouseScrollWheel() => StandIn.Keys.ScrollDelta.y;
    public static Vector3 pointerPosition => StandIn.Keys.MousePosition;
    public static bool IsGamepadActive() => StandIn.Keys.GamepadActive;
    public static bool IsMouseActive() => !StandIn.Keys.GamepadActive;
    public static bool IsNonClassicFunctionality() => m_inputLayout != InputLayout.Default;

    /// <summary>Keyboard keys that map to an Input System key, and the mouse buttons.</summary>
    public static bool IsKeyCodeValid(KeyCode keyCode)
        => KeyMap.Has(keyCode) || (keyCode >= KeyCode.Mouse0 && keyCode <= KeyCode.Mouse6);

    public static Key KeyCodeToKey(KeyCode keyCode, bool logWarning = true)
    {
        var key = KeyMap.ToKey(keyCode);
        if (key == Key.None && logWarning) Debug.LogWarning("No key for key code " + keyCode);
        return key;
    }
}
