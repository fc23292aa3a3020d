// Stand-in for Unity's key codes and the Input System (UnityEngine.InputSystem): keys and buttons
// are pressed through this stand-in and read by ZInput, Input and Keyboard.current.
namespace UnityEngine
{
    public enum KeyCode { None = 0 }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0 }
    public class Keyboard { }
    public class Mouse { }
    public class InputAction { }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl { }
    public class KeyControl : ButtonControl { }
}
