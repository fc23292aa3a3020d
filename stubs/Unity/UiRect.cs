// Stand-in for Unity's UI geometry and canvases (UnityEngine): RectTransform, RectTransformUtility,
// Canvas, CanvasGroup, CanvasRenderer, UIVertex. Rects are computed from the parent's rect.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Lays out UI rects from the parent's rect, or from the screen divided by the scale factor for
    /// a root canvas that is not world space. It keeps the anchored position and the local position
    /// in step both ways, reading back a local position that other transform code has moved.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }
        public Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 m_Pivot = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100f, 100f), m_AnchoredPosition;
        /// <summary>The local position last written from the anchored position: when the transform's
        /// own code has moved it since (localPosition, position, SetParent keeping world position),
        /// the anchored position is taken from it.</summary>
        public Vector3 m_SyncedLocal;

        void Adopt()
        {
            if (m_localPosition == m_SyncedLocal) return;
            m_AnchoredPosition = (Vector2)m_localPosition - AnchorReference();
            m_SyncedLocal = m_localPosition;
        }

        void SyncSelf()
        {
            Adopt();
            Vector2 p = AnchorReference() + m_AnchoredPosition;
            m_localPosition = m_SyncedLocal = new Vector3(p.x, p.y, m_localPosition.z);
        }

        /// <summary>Places this rect and its child rects in their parents, as Unity keeps them.</summary>
        internal void Sync()
        {
            SyncSelf();
            foreach (var child in m_children) if (child is RectTransform r) r.Sync();
        }

        /// <summary>Places the rects from the root down to this one before positions are read.</summary>
        void SyncUp()
        {
            if (m_parent is RectTransform p) p.SyncUp();
            SyncSelf();
        }

        Vector2 Change(ref Vector2 field, Vector2 value)
        {
            Adopt();
            field = value;
            Sync();
            return value;
        }

        public Vector2 anchorMin { get => m_AnchorMin; set => Change(ref m_AnchorMin, value); }
        public Vector2 anchorMax { get => m_AnchorMax; set => Change(ref m_AnchorMax, value); }
        public Vector2 pivot { get => m_Pivot; set => Change(ref m_Pivot, value); }
        public Vector2 sizeDelta { get => m_SizeDelta; set => Change(ref m_SizeDelta, value); }
        public Vector2 anchoredPosition { get { Adopt(); return m_AnchoredPosition; } set => Change(ref m_AnchoredPosition, value); }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                anchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        /// <summary>A root screen-space canvas covers the screen (divided by its scale factor).</summary>
        bool ScreenCanvas(out Vector2 size)
        {
            var canvas = m_parent is RectTransform ? null : GetComponent<Canvas>();
            float s = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            size = new Vector2(Screen.width / s, Screen.height / s);
            return canvas != null && canvas.renderMode != RenderMode.WorldSpace;
        }

        Rect ParentRect() => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                if (!ScreenCanvas(out var size)) size = Vector2.Scale(ParentRect().size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        /// <summary>Where the pivot sits in the parent for a zero anchored position.</summary>
        Vector2 AnchorReference()
        {
            if (!(m_parent is RectTransform)) return ScreenCanvas(out var size) ? Vector2.Scale(size, m_Pivot) : Vector2.zero;
            Rect r = ParentRect();
            Vector2 anchor = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return r.min + Vector2.Scale(r.size, anchor);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 d = m_SizeDelta;
            d[i] = size - ParentRect().size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = d;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            Vector2 min = m_AnchorMin, max = m_AnchorMax, pos = anchoredPosition, delta = m_SizeDelta;
            min[axis] = max[axis] = end ? 1f : 0f;
            delta[axis] = size;
            pos[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchorMin = min; m_AnchorMax = max; m_AnchoredPosition = pos; m_SizeDelta = delta;
            Sync();
        }

        /// <summary>
        /// Private in this stub, while Unity's RectTransform exposes GetLocalCorners publicly.
        /// </summary>
        void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            SyncUp();
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }

    public static class RectTransformUtility
    {
        static Vector2 Project(Camera cam, Vector3 world) => cam == null ? (Vector2)world : (Vector2)cam.WorldToScreenPoint(world);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => Project(cam, worldPoint);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);

        /// <summary>Maps a screen point into the rect's local space through its projected corners.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 a = Project(cam, corners[0]), b = Project(cam, corners[2]);
            Rect r = rect.rect;
            if (Mathf.Approximately(a.x, b.x) || Mathf.Approximately(a.y, b.y))
            {
                localPoint = r.min;
                return r.width == 0f || r.height == 0f ? false : true;
            }
            localPoint = new Vector2(Mathf.LerpUnclamped(r.xMin, r.xMax, (screenPoint.x - a.x) / (b.x - a.x)),
                                     Mathf.LerpUnclamped(r.yMin, r.yMax, (screenPoint.y - a.y) / (b.y - a.y)));
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public float scaleFactor = 1f;
        public Camera worldCamera;

        /// <summary>A screen-space root canvas is centred on the screen.</summary>
        void OnEnable() => (transform as RectTransform)?.Sync();

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float m_Alpha = 1f;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable = true, blocksRaycasts = true;
    }

    public class CanvasRenderer : Component
    {
        public Color m_Color = Color.white;
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;
    }

    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }
}
