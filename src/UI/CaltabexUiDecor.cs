using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    // Rounded window shapes, their edge lines and the frames built on them.
    // Each picture is made once and shared by every box of that radius.
    internal static class CaltabexUiDecor
    {
        public const int WindowRadius = 14;
        private static Sprite _window;
        private static Sprite _edge;

        private static Sprite _smallEdge;
        private static Sprite _frame;
        private static Sprite _smallFrame;

        private const int SmallRadius = 8;

        // A faint warm line round each window, drawn at the edge only.
        private static readonly Color EdgeLight = new Color(1f, 0.86f, 0.66f, 0.09f);

        // The edge object added to each decorated window and the image on it.
        private sealed class Parts
        {
            public GameObject Edge;
            public Image Line;
        }
        private static readonly Dictionary<Image, Parts> Decorated = new Dictionary<Image, Parts>();
        private static readonly List<Image> Gone = new List<Image>();

        // The ring marking a chosen button: the window radius for window-shaped
        // buttons, the small radius for the rest.
        public static Sprite FrameFor(Sprite shape)
        {
            // Reference comparison: only buttons using the shared window sprite get the larger
            // radius.
            if (shape == WindowSprite())
            {
                if (_frame == null)
                {
                    _frame = Box("CaltabexUI chosen frame", WindowRadius, 2f);
                }
                return _frame;
            }
            if (_smallFrame == null)
            {
                _smallFrame = Box("CaltabexUI chosen frame small", SmallRadius, 2f);
            }
            return _smallFrame;
        }

        // A small ring with a faintly filled middle, marking a worn item.
        private static Sprite _worn;
        public static Sprite WornMark()
        {
            if (_worn == null)
            {
                _worn = Box("CaltabexUI worn", SmallRadius, 2f, 0.28f);
            }
            return _worn;
        }

        private static Sprite EdgeFor(Sprite shape)
        {
            if (shape == WindowSprite())
            {
                return EdgeSprite();
            }
            if (_smallEdge == null)
            {
                _smallEdge = Box("CaltabexUI edge small", SmallRadius, 1f);
            }
            return _smallEdge;
        }

        // The filled window shape. The radius is fixed in pixels rather than a
        // fraction of the window, so every dialog gets the same curve.
        public static Sprite WindowSprite()
        {
            if (_window == null)
            {
                _window = Box("CaltabexUI window", WindowRadius, 0f);
            }
            return _window;
        }

        private static Sprite EdgeSprite()
        {
            if (_edge == null)
            {
                _edge = Box("CaltabexUI window edge", WindowRadius, 1f);
            }
            return _edge;
        }

        // A rounded square in white, nine-sliced so one picture serves every
        // size; the image colour tints it. A ring above zero keeps only a band
        // that wide inside the edge, and inner is the least alpha left inside it.
        public static Sprite Box(string name, int radius, float ring, float inner = 0f)
        {
            // Example: radius 14 gives pad 16 and size 36, leaving a 4-pixel middle band that the
            // nine-slice stretches.
            int pad = radius + 2;
            int size = pad * 2 + 4;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            float bottom = 0f;
            float top = size;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = x + 0.5f;
                    float fy = y + 0.5f;
                    // Distance past the inner square on each axis, measured at pixel centres;
                    // negative inside.
                    float dx = Mathf.Max(bottom + radius - fx, fx - (top - radius));
                    float dy = Mathf.Max(bottom + radius - fy, fy - (top - radius));
                    // Signed distance to the rounded square: positive outside, negative inside,
                    // zero on the curve.
                    float d = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f))
                              + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // About one pixel of antialiasing across the edge: d of -0.5 gives full alpha,
                    // 0.5 gives none.
                    float a = Mathf.Clamp01(0.5f - d);
                    if (ring > 0f)
                    {
                        // Example: ring 2 keeps full alpha down to about 1.5 pixels inside the
                        // edge, then falls to inner, which is zero by default.
                        a *= Mathf.Max(Mathf.Clamp01(d + ring + 0.5f), inner);
                    }
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // Marking the texture non-readable frees the CPU copy once it is uploaded.
            tex.Apply(false, true);

            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, new Vector4(pad, pad, pad, pad));
            sprite.name = name;
            return sprite;
        }

        // Turns the vertical shading on or off for a graphic, adding it the
        // first time it is turned on. Keyed on the Graphic so text can shade too.
        public static void Shade(Graphic graphic, bool on)
        {
            if (graphic == null)
            {
                return;
            }
            CaltabexUiShade shade = graphic.GetComponent<CaltabexUiShade>();
            if (shade == null)
            {
                // Turning off a graphic that was never shaded adds nothing.
                if (!on)
                {
                    return;
                }
                shade = graphic.gameObject.AddComponent<CaltabexUiShade>();
            }
            if (shade.enabled != on)
            {
                shade.enabled = on;
            }
        }

        // Shades a window and adds or toggles its edge line. 'edge' scales the
        // line's alpha.
        public static void Window(Image window, bool on, float edge = 1f)
        {
            if (window == null)
            {
                return;
            }
            Shade(window, on);

            Parts parts;
            // Windows are remembered so repeated calls toggle the same edge instead of adding
            // another.
            if (!Decorated.TryGetValue(window, out parts))
            {
                // As with Shade, turning off an undecorated window adds nothing.
                if (!on)
                {
                    return;
                }
                GameObject edgeObject = Edge(window.transform);
                parts = new Parts { Edge = edgeObject, Line = edgeObject.GetComponent<Image>() };
                Decorated[window] = parts;
            }
            if (parts.Edge != null && parts.Edge.activeSelf != on)
            {
                parts.Edge.SetActive(on);
            }
            Image line = parts.Line;
            // Example: edge 0.5 gives alpha 0.045 from the base 0.09.
            Color wanted = new Color(EdgeLight.r, EdgeLight.g, EdgeLight.b, EdgeLight.a * edge);
            // Colour is written only when it differs, so a graphic is not marked dirty each call.
            if (line != null && line.color != wanted)
            {
                line.color = wanted;
            }

            // Destroyed windows compare equal to null; drop them once the
            // table grows.
            if (Decorated.Count > 64)
            {
                Forget();
            }
        }

        private static void Forget()
        {
            Gone.Clear();
            foreach (KeyValuePair<Image, Parts> kv in Decorated)
            {
                if (kv.Key == null)
                {
                    // The keys are collected first because removing from the dictionary while
                    // enumerating it throws.
                    Gone.Add(kv.Key);
                }
            }
            foreach (Image window in Gone)
            {
                Decorated.Remove(window);
            }
        }

        // Puts a rounded, shaded pane in the given colour behind a window's
        // content, with an edge line on it.
        public static void OwnWindow(Transform window, Color colour)
        {
            GameObject go = new GameObject("Face", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.layer = 5;
            go.transform.SetParent(window, false);
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image img = go.GetComponent<Image>();
            img.sprite = WindowSprite();
            img.type = Image.Type.Sliced;
            img.color = colour;
            img.raycastTarget = false;
            // The pane is created shaded; nothing here keeps it to turn shading off later.
            Shade(img, true);
            // This edge is not entered in Decorated, so Window never toggles it.
            Edge(go.transform);
        }

        private static GameObject Edge(Transform window)
        {
            GameObject edge = new GameObject("CaltabexUI Edge", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            edge.layer = 5;
            edge.transform.SetParent(window, false);
            edge.GetComponent<LayoutElement>().ignoreLayout = true;
            RectTransform rt = (RectTransform)edge.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image img = edge.GetComponent<Image>();
            Image behind = window.GetComponent<Image>();
            // The edge radius follows the window's own sprite, so it stays on the window's curve.
            img.sprite = EdgeFor(behind != null ? behind.sprite : null);
            img.type = Image.Type.Sliced;
            img.color = EdgeLight;
            img.raycastTarget = false;
            return edge;
        }
    }
}
