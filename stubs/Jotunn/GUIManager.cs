// Stand-in for Jotunn's GUI manager: the custom GUI canvases, the game's UI colours, fonts and
// sprites, and the controls it builds, as plain GameObjects. Nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Jotunn's settings attributes, read by the config manager and the synchronisation.
public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
    public bool? Browsable;
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        // Raised by the start once the game's GUI is there, after CustomGUIFront is made.
        public static event Action OnCustomGUIAvailable;

        public static GameObject CustomGUIFront { get; private set; }
        public static GameObject CustomGUIBack { get; private set; }

        // True on a dedicated server; the start runs with a screen.
        public static bool Headless;

        // How many callers block the game's input at the moment.
        public static int InputBlocks { get; private set; }

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(0.989f, 0.855f, 0.658f, 1f);
        public ColorBlock ValheimToggleColorBlock = ColorBlock.defaultColorBlock;
        public ColorBlock ValheimScrollbarHandleColorBlock = ColorBlock.defaultColorBlock;
        public DefaultControls.Resources ValheimControlResources;
        public Font AveriaSerifBold = new Font("AveriaSerifLibre-Bold");
        public TMP_FontAsset TMP_Norse = Named<TMP_FontAsset>("Norse");
        public TMP_FontAsset TMP_AveriaSansLibre = Named<TMP_FontAsset>("Valheim-AveriaSansLibre");

        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// This returns the settable Headless flag, while Jotunn checks whether the graphics device
        /// type is null.
        /// </summary>
        public static bool IsHeadless() => Headless;

        public static void BlockInput(bool block)
        {
            InputBlocks = Math.Max(0, InputBlocks + (block ? 1 : -1));
        }

        public static void RaiseCustomGUIAvailable()
        {
            if (CustomGUIFront == null)
            {
                CustomGUIFront = Canvas("CustomGUIFront", 2);
                CustomGUIBack = Canvas("CustomGUIBack", 1);
            }
            OnCustomGUIAvailable?.Invoke();
        }

        private static GameObject Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            go.GetComponent<Canvas>().sortingOrder = order;
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        private static T Named<T>(string name) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        // The game's sprite of that name; the stand-in game's sprites are blank.
        public Sprite GetSprite(string name)
        {
            if (!_sprites.TryGetValue(name, out Sprite sprite) || sprite == null)
            {
                sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                _sprites[name] = sprite;
            }
            return sprite;
        }

        private static GameObject Control(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
                                          Vector2 position, float width, float height, params Type[] components)
        {
            var types = new List<Type> { typeof(RectTransform) };
            types.AddRange(components);
            var go = new GameObject(name, types.ToArray());
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
                                          float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = Control("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            panel.GetComponent<Image>().sprite = GetSprite("woodpanel_trophys");
            if (draggable) panel.AddComponent<Jotunn.GUI.DragWindowCntrl>();
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
                                       float width = 0f, float height = 0f)
        {
            GameObject button = Control("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            button.GetComponent<Button>().targetGraphic = button.GetComponent<Image>();
            GameObject label = Control("Text", button.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text));
            label.GetComponent<Text>().text = text;
            label.GetComponent<Text>().font = AveriaSerifBold;
            return button;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            GameObject toggle = Control("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(Toggle));
            GameObject box = Control("Background", toggle.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Image));
            GameObject mark = Control("Checkmark", box.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Image));
            mark.GetComponent<Image>().sprite = GetSprite("checkbox_marker");
            Toggle control = toggle.GetComponent<Toggle>();
            control.targetGraphic = box.GetComponent<Image>();
            control.graphic = mark.GetComponent<Image>();
            control.colors = ValheimToggleColorBlock;
            return toggle;
        }

        /// <summary>
        /// handleDistanceToBorder is ignored and only the vertical scrollbar is built, so
        /// showHorizontalScrollbar only switches horizontal scrolling; Jotunn builds and places
        /// both bars.
        /// </summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar,
                                           float handleSize, float handleDistanceToBorder, ColorBlock handleColors,
                                           Color slidingAreaBackgroundColor, float width, float height)
        {
            GameObject view = Control("Scroll View", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height,
                                      typeof(Image), typeof(ScrollRect));
            GameObject viewport = Control("Viewport", view.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Image), typeof(Mask));
            GameObject content = Control("Content", viewport.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, 0f, 0f);
            ScrollRect scroll = view.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;
            if (showVerticalScrollbar)
            {
                GameObject bar = Control("Scrollbar Vertical", view.transform, new Vector2(1f, 0f), Vector2.one, Vector2.zero, handleSize, 0f,
                                         typeof(Image), typeof(Scrollbar));
                bar.GetComponent<Image>().color = slidingAreaBackgroundColor;
                Scrollbar scrollbar = bar.GetComponent<Scrollbar>();
                scrollbar.colors = handleColors;
                scroll.verticalScrollbar = scrollbar;
            }
            return view;
        }

        public void ApplySliderStyle(Slider slider, Vector2 handleSize)
        {
            if (slider == null) return;
            slider.colors = ValheimScrollbarHandleColorBlock;
            if (slider.handleRect != null) slider.handleRect.sizeDelta = handleSize;
        }

        public void ApplyScrollRectStyle(ScrollRect scrollRect)
        {
            if (scrollRect == null) return;
            if (scrollRect.verticalScrollbar != null) scrollRect.verticalScrollbar.colors = ValheimScrollbarHandleColorBlock;
            if (scrollRect.horizontalScrollbar != null) scrollRect.horizontalScrollbar.colors = ValheimScrollbarHandleColorBlock;
        }
    }
}
