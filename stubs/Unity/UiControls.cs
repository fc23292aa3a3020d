// Stand-in for Unity's DefaultControls (UnityEngine.UI): builds scroll views, scrollbars and sliders as
// plain GameObjects with the parts, anchors and links that Unity's own builder gives them.
using System;

namespace UnityEngine.UI
{
    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard, background, inputField, knob, checkmark, dropdown, mask;
        }

        /// <summary>A UI object (RectTransform first) with the given components, under the parent.</summary>
        internal static GameObject Part(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            foreach (var type in components) go.AddComponent(type);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        internal static RectTransform Stretch(GameObject go)
        {
            var r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.sizeDelta = Vector2.zero;
            r.anchoredPosition = Vector2.zero;
            return r;
        }

        internal static Image Sliced(GameObject go, Sprite sprite)
        {
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            return image;
        }

        public static GameObject CreateScrollbar(Resources resources)
        {
            var root = Part("Scrollbar", null, typeof(Image), typeof(Scrollbar));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);
            Sliced(root, resources.background);
            var area = Part("Sliding Area", root.transform);
            Stretch(area).sizeDelta = new Vector2(-20f, -20f);
            var handle = Part("Handle", area.transform, typeof(Image));
            var handleRect = Stretch(handle);
            handleRect.sizeDelta = new Vector2(20f, 20f);
            var bar = root.GetComponent<Scrollbar>();
            bar.handleRect = handleRect;
            bar.targetGraphic = Sliced(handle, resources.knob);
            bar.size = 0.2f;
            return root;
        }

        // A bottom-to-top scrollbar along the parent's right edge, as the scroll view and the
        // dropdown's list have.
        internal static Scrollbar VerticalScrollbar(string name, Transform parent, Resources resources)
        {
            var vertical = CreateScrollbar(resources);
            vertical.name = name;
            vertical.transform.SetParent(parent, false);
            var bar = vertical.GetComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            var rect = (RectTransform)vertical.transform;
            rect.anchorMin = Vector2.right;
            rect.anchorMax = Vector2.one;
            rect.pivot = Vector2.one;
            rect.sizeDelta = new Vector2(20f, 0f);
            return bar;
        }

        public static GameObject CreateScrollView(Resources resources)
        {
            var root = Part("Scroll View", null, typeof(Image), typeof(ScrollRect));
            ((RectTransform)root.transform).sizeDelta = new Vector2(200f, 200f);
            Sliced(root, resources.background).color = new Color(1f, 1f, 1f, 0.392f);
            var viewport = Part("Viewport", root.transform, typeof(Image), typeof(Mask));
            var viewRect = Stretch(viewport);
            viewRect.pivot = new Vector2(0f, 1f);
            Sliced(viewport, resources.mask);
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            var content = Part("Content", viewport.transform);
            var contentRect = (RectTransform)content.transform;
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = Vector2.one;
            contentRect.pivot = new Vector2(0f, 1f);
            contentRect.sizeDelta = new Vector2(0f, 300f);
            contentRect.anchoredPosition = Vector2.zero;

            var horizontal = CreateScrollbar(resources);
            horizontal.name = "Scrollbar Horizontal";
            horizontal.transform.SetParent(root.transform, false);
            var hRect = (RectTransform)horizontal.transform;
            hRect.anchorMin = Vector2.zero;
            hRect.anchorMax = Vector2.right;
            hRect.pivot = Vector2.zero;
            hRect.sizeDelta = new Vector2(0f, 20f);
            var vBar = VerticalScrollbar("Scrollbar Vertical", root.transform, resources);

            // Unity's builder also sets both scrollbars to auto-hide and expand the viewport, with
            // a spacing of -3; this scroll rect has no such settings, so both bars stay and the
            // viewport keeps its full stretch.
            var scroll = root.GetComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = viewRect;
            scroll.horizontalScrollbar = horizontal.GetComponent<Scrollbar>();
            scroll.verticalScrollbar = vBar;
            return root;
        }

        public static GameObject CreateSlider(Resources resources)
        {
            var root = Part("Slider", null, typeof(Slider));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);
            var background = Part("Background", root.transform, typeof(Image));
            Sliced(background, resources.background);
            var bRect = Stretch(background);
            bRect.anchorMin = new Vector2(0f, 0.25f);
            bRect.anchorMax = new Vector2(1f, 0.75f);
            var fillArea = Part("Fill Area", root.transform);
            var faRect = Stretch(fillArea);
            faRect.anchorMin = new Vector2(0f, 0.25f);
            faRect.anchorMax = new Vector2(1f, 0.75f);
            faRect.anchoredPosition = new Vector2(-5f, 0f);
            faRect.sizeDelta = new Vector2(-20f, 0f);
            var fill = Part("Fill", fillArea.transform, typeof(Image));
            Sliced(fill, resources.standard);
            var fillRect = Stretch(fill);
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.sizeDelta = new Vector2(10f, 0f);
            var handleArea = Part("Handle Slide Area", root.transform);
            Stretch(handleArea).sizeDelta = new Vector2(-20f, 0f);
            var handle = Part("Handle", handleArea.transform, typeof(Image));
            var handleRect = Stretch(handle);
            handleRect.anchorMax = new Vector2(0f, 1f);
            handleRect.sizeDelta = new Vector2(20f, 0f);
            var slider = root.GetComponent<Slider>();
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            slider.targetGraphic = handle.GetComponent<Image>();
            handle.GetComponent<Image>().sprite = resources.knob;
            return root;
        }
    }
}
