// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events):
// controls keep their state and raise their events; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> m_calls = new();
        public void RemoveAllListeners() => m_calls.Clear();
        protected Delegate[] Calls() => m_calls.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void Invoke() { foreach (UnityAction call in Calls()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Calls()) call(arg0); }
    }

}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// Holds the event system itself; Unity's BaseEventData.currentInputModule gives the
        /// system's BaseInputModule.
        /// </summary>
        public EventSystem currentInputModule;
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position, delta, scrollDelta;
        public InputButton button;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public abstract class BaseInputModule : UIBehaviour { }
    public abstract class BaseRaycaster : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject m_selected;
        public GameObject currentSelectedGameObject => m_selected;
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        protected virtual void OnEnable() { current = this; }
        /// <summary>
        /// Disabling the current system leaves current null even if another is enabled; Unity falls
        /// back to another enabled one.
        /// </summary>
        protected virtual void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_selected == selected) return;
            var data = new BaseEventData(this);
            if (m_selected != null) foreach (var h in m_selected.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
            m_selected = selected;
            if (selected != null) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(data);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public class Graphic : UIBehaviour
    {
        static readonly List<Graphic> s_enabled = new();
        public Color m_Color = Color.white;
        public Material m_Material;
        public bool raycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        /// <summary>
        /// Gives null when unset; Unity's Graphic falls back to a default material.
        /// </summary>
        public virtual Material material { get => m_Material; set => m_Material = value; }
        /// <summary>
        /// Null here; Unity's Graphic gives a white texture.
        /// </summary>
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                var r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        protected virtual void OnEnable() { s_enabled.Add(this); }
        protected virtual void OnDisable() { s_enabled.Remove(this); }

        /// <summary>Fades happen at once: nothing is drawn, the renderer keeps the end colour.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            var r = canvasRenderer;
            r.SetColor(useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, r.GetAlpha()));
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);

        /// <summary>The last enabled raycast-target graphic whose rect holds the screen point.</summary>
        public static Graphic At(Vector2 screenPoint)
        {
            for (int i = s_enabled.Count - 1; i >= 0; i--)
            {
                var g = s_enabled[i];
                if (g != null && g.raycastTarget && g.isActiveAndEnabled && g.rectTransform != null
                    && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screenPoint)) return g;
            }
            return null;
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }
        public Sprite sprite, m_OverrideSprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true, fillCenter = true, preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
        float m_FillAmount = 1f;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : sprite; set => m_OverrideSprite = value; }
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14, resizeTextMinSize = 10, resizeTextMaxSize = 40;
        public TextAnchor alignment;
        public bool resizeTextForBestFit;
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f), selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct SpriteState
    {
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool m_Interactable = true;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Transition transition = Transition.ColorTint;
        public SpriteState spriteState;
        public Navigation navigation = Navigation.defaultNavigation;
        public Graphic targetGraphic;
        public bool m_hovered, m_selected;

        /// <summary>
        /// Turning this off keeps the selection; Unity's setter also deselects the object if the
        /// event system has it selected.
        /// </summary>
        public bool interactable { get => m_Interactable; set { m_Interactable = value; Tint(); } }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>False when switched off or when a parent canvas group is not interactable.</summary>
        public bool IsInteractable()
        {
            // Climbs past every group; Unity stops at a canvas group that ignores parent groups.
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.interactable) return false;
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>Tints the target graphic for the current state (the fade is instant).</summary>
        protected void Tint()
        {
            if (transition != Transition.ColorTint || targetGraphic == null) return;
            // No pressed state: pointer down and up are not handled, so pressedColor is never
            // used.
            var c = !IsInteractable() ? colors.disabledColor : m_selected ? colors.selectedColor
                : m_hovered ? colors.highlightedColor : colors.normalColor;
            targetGraphic.CrossFadeColor(c * colors.colorMultiplier, 0f, true, true);
        }

        /// <summary>
        /// With no OnDisable, the hover and selection flags survive disabling; Unity's Selectable
        /// clears its state then.
        /// </summary>
        protected virtual void OnEnable() => Tint();
        public virtual void OnPointerEnter(PointerEventData eventData) { m_hovered = true; Tint(); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_hovered = false; Tint(); }
        public virtual void OnSelect(BaseEventData eventData) { m_selected = true; Tint(); }
        public virtual void OnDeselect(BaseEventData eventData) { m_selected = false; Tint(); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }

        /// <summary>
        /// A null event counts as a left click here; Unity reads the button without checking for
        /// null.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData == null || eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class ToggleGroup : UIBehaviour
    {
        public bool allowSwitchOff;
        public readonly List<Toggle> m_Toggles = new();

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // Any toggle is accepted; Unity throws when the toggle is not registered with the
            // group.
            foreach (var t in m_Toggles.ToArray())
                if (t != toggle && t != null) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;
        public bool m_IsOn;
        public ToggleGroup m_Group;

        public bool isOn { get => m_IsOn; set => Set(value, true); }

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                if (m_Group != null) m_Group.m_Toggles.Remove(this);
                m_Group = value;
                // Joins and notifies even while inactive; Unity's toggle does both only while
                // active.
                if (value != null) { value.m_Toggles.Add(this); if (m_IsOn) value.NotifyToggleOn(this); }
            }
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool send)
        {
            if (m_IsOn == value) return;
            // The group applies even when it or this toggle is inactive; Unity's toggle then
            // ignores the group.
            if (!value && m_Group != null && !m_Group.allowSwitchOff && m_Group.m_Toggles.Contains(this)
                && !m_Group.m_Toggles.Exists(t => t != this && t != null && t.m_IsOn)) return;
            m_IsOn = value;
            if (graphic != null) graphic.CrossFadeAlpha(value ? 1f : 0f, 0f, true);
            if (value && m_Group != null) m_Group.NotifyToggleOn(this, send);
            if (send) onValueChanged.Invoke(value);
        }

        /// <summary>
        /// Any mouse button toggles; Unity's toggle reacts only to the left one.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnSubmit(BaseEventData eventData) => OnPointerClick(null);
    }

    /// <summary>
    /// No direction and no pointer or drag handling: the value changes only from code, and the fill
    /// and handle always run left to right.
    /// </summary>
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform fillRect, handleRect;
        public float m_MinValue, m_MaxValue = 1f, m_Value;
        public bool m_WholeNumbers;

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public float value { get => m_Value; set => Set(value, true); }

        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool send)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            float n = normalizedValue;
            if (fillRect != null) fillRect.anchorMax = new Vector2(n, fillRect.anchorMax.y);
            if (handleRect != null)
            {
                handleRect.anchorMin = new Vector2(n, handleRect.anchorMin.y);
                handleRect.anchorMax = new Vector2(n, handleRect.anchorMax.y);
            }
            if (send) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        public ScrollEvent onValueChanged = new ScrollEvent();
        public RectTransform handleRect;
        public Direction direction;
        public float m_Value, m_Size = 0.2f;

        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); Place(); } }
        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool send)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            Place();
            if (send) onValueChanged.Invoke(v);
        }

        /// <summary>Moves the handle's anchors along the bar.</summary>
        void Place()
        {
            if (handleRect == null) return;
            int axis = direction >= Direction.BottomToTop ? 1 : 0;
            float v = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - m_Value : m_Value;
            float start = v * (1f - m_Size);
            Vector2 min = handleRect.anchorMin, max = handleRect.anchorMax;
            min[axis] = start; max[axis] = start + m_Size;
            handleRect.anchorMin = min; handleRect.anchorMax = max;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        /// <summary>
        /// Written to only: moving a scrollbar does not scroll the content, and bar sizes are never
        /// set from the content, unlike Unity's ScrollRect.
        /// </summary>
        public Scrollbar horizontalScrollbar, verticalScrollbar;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();

        RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>Content's min and size on an axis, in the view's local space.</summary>
        void Span(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            var view = viewRect;
            float a = view.InverseTransformPoint(corners[0])[axis], b = view.InverseTransformPoint(corners[2])[axis];
            contentMin = Mathf.Min(a, b); contentSize = Mathf.Abs(b - a);
            var r = view.rect;
            viewMin = axis == 0 ? r.xMin : r.yMin; viewSize = axis == 0 ? r.width : r.height;
        }

        float GetNormalized(int axis)
        {
            if (content == null) return 0f;
            Span(axis, out var cMin, out var cSize, out var vMin, out var vSize);
            if (cSize <= vSize) return vMin > cMin ? 1f : 0f;
            return (vMin - cMin) / (cSize - vSize);
        }

        void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Span(axis, out var cMin, out var cSize, out var vMin, out var vSize);
            float delta = vMin - value * (cSize - vSize) - cMin;
            if (Mathf.Abs(delta) < 0.001f) return;
            var p = content.anchoredPosition;
            p[axis] += delta;
            content.anchoredPosition = p;
            Changed();
        }

        void Changed()
        {
            if (horizontalScrollbar != null) horizontalScrollbar.SetValueWithoutNotify(GetNormalized(0));
            if (verticalScrollbar != null) verticalScrollbar.SetValueWithoutNotify(GetNormalized(1));
            onValueChanged.Invoke(new Vector2(GetNormalized(0), GetNormalized(1)));
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        /// <summary>The wheel moves the content; Clamped keeps it inside the view.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (content == null || !IsActive()) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            content.anchoredPosition += delta * scrollSensitivity;
            // Elastic and Unrestricted both leave the content where the wheel put it; Unity eases
            // elastic content back over later frames.
            if (movementType == MovementType.Clamped)
                for (int axis = 0; axis < 2; axis++)
                {
                    Span(axis, out var cMin, out var cSize, out var vMin, out var vSize);
                    if (cSize > vSize) SetNormalized(Mathf.Clamp01(GetNormalized(axis)), axis);
                }
            Changed();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding;
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);

        /// <summary>Adds a copy of every vertex moved by the distance, in the effect colour, under the original.</summary>
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            var all = new List<UIVertex>();
            foreach (var v in verts)
            {
                var s = v;
                // The effect colour is copied as it is; Unity's shadow by default also scales its
                // alpha by each vertex's alpha.
                s.position += (Vector3)effectDistance;
                s.color = effectColor;
                all.Add(s);
            }
            all.AddRange(verts);
            vh.Clear();
            vh.AddUIVertexTriangleStream(all);
        }
    }

    /// <summary>
    /// One shadow copy only; Unity's Outline draws four, one toward each diagonal.
    /// </summary>
    public class Outline : Shadow { }

    /// <summary>A graphic's mesh as vertices and triangle indices.</summary>
    public class VertexHelper
    {
        readonly List<UIVertex> m_verts = new();
        readonly List<int> m_indices = new();
        public int currentVertCount => m_verts.Count;
        public void Clear() { m_verts.Clear(); m_indices.Clear(); }

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (var i in m_indices) stream.Add(m_verts[i]);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            int start = m_verts.Count;
            m_verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) m_indices.Add(start + i);
        }
    }

    public class GraphicRaycaster : BaseRaycaster { }

    public class InputField : Selectable
    {
        /// <summary>
        /// A plain field with no typing, validation, character limit or change event, unlike
        /// Unity's InputField.text.
        /// </summary>
        public string text = "";
        public bool isFocused => m_selected && IsActive();
    }
}
