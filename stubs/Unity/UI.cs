// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events):
// controls keep their state and raise their events; nothing is drawn.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class PointerEventData { }
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { }
    public interface IPointerExitHandler : IEventSystemHandler { }
    public interface IDragHandler : IEventSystemHandler { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    public class Graphic : UIBehaviour { }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { public enum Type { Simple, Sliced, Tiled, Filled } }
    public class RawImage : MaskableGraphic { }
    public class Text : MaskableGraphic { }
    public class Selectable : UIBehaviour { public enum Transition { None, ColorTint, SpriteSwap, Animation } }
    public class Button : Selectable { }
    public class Toggle : Selectable { }
    public class Slider : Selectable { }
    public class Scrollbar : Selectable { }
    public class ScrollRect : UIBehaviour { }
    public class LayoutElement : UIBehaviour { }
    public struct ColorBlock { }
    public struct SpriteState { }
    public abstract class BaseMeshEffect : UIBehaviour { public abstract void ModifyMesh(VertexHelper vh); }
    public class VertexHelper { }
}

namespace UnityEngine
{
    public struct UIVertex { }
    public class RectTransform : Transform { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
}

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }
namespace UnityEngine.InputSystem.UI { public class InputSystemUIInputModule : UnityEngine.EventSystems.UIBehaviour { } }
namespace UnityEngine.TextCore.LowLevel { public enum GlyphRenderMode { SMOOTH = 4165, SDFAA = 4169 } }
