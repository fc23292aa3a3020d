// Stand-in for TextMesh Pro (TMPro): text components keep their text and settings; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic { }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : Selectable { public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom } }
    public class TMP_Dropdown : Selectable { }
    public class TMP_FontAsset : ScriptableObject { }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public static class TMP_DefaultControls { public struct Resources { } }
}
