// Stand-in for Unity's UI auto layout (UnityEngine.UI): layout elements, vertical/horizontal groups,
// content size fitters and the rebuilder, which really size and place the children.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Only LayoutElement and the layout groups implement this here; Unity's Image and Text also
    /// do, so here they add no size of their own to a layout.
    /// </summary>
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout;
        public float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f;
        public float m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;
        public int m_LayoutPriority = 1;
        public float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }
    }

    /// <summary>Layout groups and fitters that are enabled; rebuilt when a frame ends.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutController : UIBehaviour
    {
        public static readonly List<LayoutController> s_enabled = new();
        static bool s_hooked;

        protected virtual void OnEnable()
        {
            s_enabled.Add(this);
            if (!s_hooked) { s_hooked = true; StandIn.Engine.FrameEnded += LayoutRebuilder.RebuildAll; }
        }

        protected virtual void OnDisable() => s_enabled.Remove(this);
        public RectTransform rectTransform => transform as RectTransform;
        public abstract void SetLayout(int axis);
    }

    public abstract class LayoutGroup : LayoutController, ILayoutElement
    {
        public RectOffset m_Padding = new RectOffset();
        public TextAnchor childAlignment;
        public float[] m_Min = new float[2], m_Preferred = new float[2], m_Flexible = new float[2];
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        /// <summary>
        /// Computed afresh on each read; in Unity the rebuilder computes these first, children
        /// before parents, and the getters return the stored results.
        /// </summary>
        public float minWidth => Calc(0, 0);
        public float preferredWidth => Calc(0, 1);
        public float flexibleWidth => Calc(0, 2);
        public float minHeight => Calc(1, 0);
        public float preferredHeight => Calc(1, 1);
        public float flexibleHeight => Calc(1, 2);
        public int layoutPriority => 0;

        float Calc(int axis, int kind)
        {
            CalculateLayout(axis);
            return kind == 0 ? m_Min[axis] : kind == 1 ? m_Preferred[axis] : m_Flexible[axis];
        }

        protected abstract void CalculateLayout(int axis);

        /// <summary>Active children that take part in layout.</summary>
        protected List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (Transform t in transform)
            {
                if (!(t is RectTransform r) || !t.gameObject.activeInHierarchy) continue;
                var ignore = t.GetComponent<LayoutElement>();
                if (ignore == null || !ignore.enabled || !ignore.ignoreLayout) list.Add(r);
            }
            return list;
        }

        protected float Pad(int axis) => axis == 0 ? m_Padding.horizontal : m_Padding.vertical;
        protected float Alignment(int axis) => axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;

        protected float StartOffset(int axis, float required)
        {
            float surplus = rectTransform.rect.size[axis] - required - Pad(axis);
            return (axis == 0 ? m_Padding.left : m_Padding.top) + surplus * Alignment(axis);
        }

        /// <summary>Anchors the child to the top-left and places it along the axis.</summary>
        protected static void Place(RectTransform child, int axis, float pos, float size)
        {
            child.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;
        protected abstract bool Vertical { get; }

        void Sizes(RectTransform child, int axis, out float min, out float pref, out float flex)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            if (!control) { min = pref = child.sizeDelta[axis]; flex = 0f; }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                pref = LayoutUtility.GetPreferredSize(child, axis);
                flex = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight) flex = Mathf.Max(flex, 1f);
        }

        protected override void CalculateLayout(int axis)
        {
            float min = Pad(axis), pref = Pad(axis), flex = 0f;
            bool across = Vertical ^ (axis == 1);
            var children = Children();
            foreach (var child in children)
            {
                Sizes(child, axis, out var cMin, out var cPref, out var cFlex);
                if (across) { min = Mathf.Max(cMin + Pad(axis), min); pref = Mathf.Max(cPref + Pad(axis), pref); flex = Mathf.Max(cFlex, flex); }
                else { min += cMin + spacing; pref += cPref + spacing; flex += cFlex; }
            }
            if (!across && children.Count > 0) { min -= spacing; pref -= spacing; }
            m_Min[axis] = min; m_Preferred[axis] = Mathf.Max(min, pref); m_Flexible[axis] = flex;
        }

        public override void SetLayout(int axis)
        {
            CalculateLayout(axis);
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool across = Vertical ^ (axis == 1);
            var children = Children();
            if (across)
            {
                float inner = size - Pad(axis);
                foreach (var child in children)
                {
                    Sizes(child, axis, out var min, out var pref, out var flex);
                    float space = Mathf.Clamp(inner, min, flex > 0f ? size : pref);
                    float start = StartOffset(axis, space);
                    if (control) Place(child, axis, start, space);
                    else Place(child, axis, start + (space - child.sizeDelta[axis]) * Alignment(axis), child.sizeDelta[axis]);
                }
                return;
            }
            float pos = axis == 0 ? m_Padding.left : m_Padding.top, perFlex = 0f;
            float surplus = size - m_Preferred[axis];
            if (surplus > 0f)
            {
                if (m_Flexible[axis] == 0f) pos = StartOffset(axis, m_Preferred[axis] - Pad(axis));
                else perFlex = surplus / m_Flexible[axis];
            }
            float lerp = m_Min[axis] == m_Preferred[axis] ? 0f : Mathf.Clamp01((size - m_Min[axis]) / (m_Preferred[axis] - m_Min[axis]));
            foreach (var child in children)
            {
                Sizes(child, axis, out var min, out var pref, out var flex);
                float childSize = Mathf.Lerp(min, pref, lerp) + flex * perFlex;
                if (control) Place(child, axis, pos, childSize);
                else Place(child, axis, pos + (childSize - child.sizeDelta[axis]) * Alignment(axis), child.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool Vertical => true; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool Vertical => false; }

    public class ContentSizeFitter : LayoutController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;

        public override void SetLayout(int axis)
        {
            var fit = axis == 0 ? horizontalFit : verticalFit;
            if (fit == FitMode.Unconstrained) return;
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rectTransform, axis) : LayoutUtility.GetPreferredSize(rectTransform, axis);
            rectTransform.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public static class LayoutUtility
    {
        /// <summary>kind 0 = min, 1 = preferred, 2 = flexible; the highest priority element wins,
        /// the largest value among equals; unset values (below 0) are skipped.</summary>
        static float Get(RectTransform rect, int axis, int kind)
        {
            if (rect == null) return 0f;
            float value = 0f;
            int priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                if (e is LayoutElement le && le.ignoreLayout) continue;
                float v = kind == 0 ? (axis == 0 ? e.minWidth : e.minHeight)
                    : kind == 1 ? (axis == 0 ? e.preferredWidth : e.preferredHeight)
                    : (axis == 0 ? e.flexibleWidth : e.flexibleHeight);
                if (v < 0f) continue;
                if (e.layoutPriority > priority) { priority = e.layoutPriority; value = v; }
                else if (e.layoutPriority == priority) value = Mathf.Max(value, v);
            }
            return value;
        }

        public static float GetMinSize(RectTransform rect, int axis) => Get(rect, axis, 0);
        public static float GetPreferredSize(RectTransform rect, int axis) => Mathf.Max(Get(rect, axis, 0), Get(rect, axis, 1));
        public static float GetFlexibleSize(RectTransform rect, int axis) => Get(rect, axis, 2);
        public static float GetPreferredWidth(RectTransform rect) => GetPreferredSize(rect, 0);
    }

    public static class LayoutRebuilder
    {
        static readonly HashSet<RectTransform> s_marked = new();

        /// <summary>Sizes and places the subtree: widths first, then heights, parents before children.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            for (int axis = 0; axis < 2; axis++) Walk(layoutRoot, axis);
        }

        static void Walk(Transform t, int axis)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (var fitter in t.GetComponents<ContentSizeFitter>()) if (fitter.isActiveAndEnabled) fitter.SetLayout(axis);
            foreach (var group in t.GetComponents<LayoutGroup>()) if (group.isActiveAndEnabled) group.SetLayout(axis);
            foreach (Transform child in t) Walk(child, axis);
        }

        /// <summary>
        /// Marks the rect itself; Unity walks up to the topmost enclosing layout group, marks that,
        /// and rebuilds only marked roots before rendering.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { if (rect != null) s_marked.Add(rect); }

        /// <summary>End of frame: rebuilds the marked rects and every topmost enabled layout controller.</summary>
        public static void RebuildAll()
        {
            var roots = new List<RectTransform>(s_marked);
            s_marked.Clear();
            // Every topmost enabled controller is rebuilt each frame, whether marked or not; Unity
            // rebuilds only what was marked.
            foreach (var c in LayoutController.s_enabled.ToArray())
            {
                if (c == null || c.rectTransform == null) continue;
                bool top = true;
                for (var p = c.transform.parent; p != null && top; p = p.parent)
                    foreach (var other in p.GetComponents<LayoutController>()) if (other.isActiveAndEnabled) top = false;
                if (top) roots.Add(c.rectTransform);
            }
            foreach (var r in roots) if (r != null) ForceRebuildLayoutImmediate(r);
        }
    }
}
