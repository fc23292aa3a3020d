using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Drawers
{
    /// <summary>
    /// Draws the stored item's icon and count onto a drawer's face, so a stocked drawer is recognisable
    /// at a glance in a room full of them.
    /// </summary>
    internal class DrawerFace : MonoBehaviour
    {
        // The backing behind the contents, and the colour of the count.
        private static readonly Color Inlay = new Color(0.07f, 0.07f, 0.08f, 0.96f);
        private static readonly Color Number = new Color(1f, 0.83f, 0.16f, 1f);

        private DrawerFaceSpec _spec;

        private const float CanvasScale = 0.003f;
        /// <summary>
        /// This is 1 / CanvasScale, so a size in metres becomes canvas units that render back at
        /// that size in the world.
        /// </summary>
        private const float PixelsPerMetre = 333.33334f;
        private const float Inset = 0.9f;

        private Image _inlay;
        private Image _icon;
        private Text _count;

        public static DrawerFace Attach(GameObject drawer)
        {
            if (drawer == null || GUIManager.Instance == null || GUIManager.IsHeadless()) return null;
            DrawerFaceSpec spec = drawer.GetComponent<DrawerFaceSpec>();
            if (spec == null) return null;

            var go = new GameObject("EW_DrawerFace");
            go.transform.SetParent(drawer.transform, false);
            go.transform.localPosition = spec.Anchor;
            // Turned 180 degrees so the canvas faces out of the drawer's front, not into it.
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            go.transform.localScale = Vector3.one * CanvasScale;

            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            // Inset, so the contents do not run to the edge of the front.
            Vector2 panel = spec.Size * Inset * PixelsPerMetre;
            go.GetComponent<RectTransform>().sizeDelta = panel;

            DrawerFace face = go.AddComponent<DrawerFace>();
            face._spec = spec;
            face.Build(go.transform, panel);
            return face;
        }

        private void Build(Transform parent, Vector2 panel)
        {
            _inlay = Panel(parent, "Inlay", Vector2.zero, panel, Inlay);

            // A square, from the smaller side of the panel, so no icon can outgrow the drawer however
            // wide the drawer is. Above centre, leaving room for the count beneath.
            float icon = Mathf.Min(panel.x, panel.y) * 0.78f;
            // Icons use 78% of the panel's shorter side; with a 150 x 120 panel the icon is about
            // 93.6 units square, raised 9.6 units.
            _icon = Panel(parent, "Icon", new Vector2(0f, panel.y * 0.08f), new Vector2(icon, icon), Color.white);
            _icon.preserveAspect = true;

            // The count band is 30% of the panel height, centred 35% below the middle, under the
            // icon.
            float digit = panel.y * 0.3f;

            var count = new GameObject("Count", typeof(RectTransform));
            count.transform.SetParent(parent, false);
            var rect = (RectTransform)count.transform;
            rect.anchoredPosition = new Vector2(0f, -panel.y * 0.35f);
            rect.sizeDelta = new Vector2(panel.x, digit);

            _count = count.AddComponent<Text>();
            _count.font = GUIManager.Instance.AveriaSerifBold;
            // Starts at 80% of the band height, never below 12, and best-fit may shrink it down to
            // 8 to fit long counts.
            _count.fontSize = Mathf.Max(12, Mathf.RoundToInt(digit * 0.8f));
            _count.alignment = TextAnchor.MiddleCenter;
            _count.resizeTextForBestFit = true;
            _count.resizeTextMaxSize = _count.fontSize;
            _count.resizeTextMinSize = 8;
            _count.color = Number;
            _count.raycastTarget = false;

            // The outline keeps the count readable against the wood.
            Outline outline = count.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(2f, -2f);
        }

        private static Image Panel(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            Image image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Show what the drawer holds. A null or empty prefab name shows none, so an unstocked drawer
        /// carries nothing instead of a numeral over a stale icon.
        /// </summary>
        public void Show(string prefabName, int count)
        {
            // Does nothing until Build has run.
            if (_inlay == null) return;

            bool held = !string.IsNullOrEmpty(prefabName);
            // The backing plate is drawn only for a stocked drawer whose model has no panel of its
            // own.
            bool plate = held && !_spec.PanelTextured;
            // Properties are set only when they change, to avoid needless UI rebuilds on each
            // refresh.
            if (_inlay.enabled != plate) _inlay.enabled = plate;
            if (_count.enabled != held) _count.enabled = held;
            if (!held)
            {
                if (_icon.enabled) _icon.enabled = false;
                return;
            }

            Sprite icon = IconFor(prefabName);
            bool showIcon = icon != null;
            if (_icon.enabled != showIcon) _icon.enabled = showIcon;
            if (_icon.sprite != icon) _icon.sprite = icon;

            string text = count.ToString();
            if (_count.text != text) _count.text = text;
        }

        // The item's own icon, for its variant.
        private static Sprite IconFor(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
            if (icons == null || icons.Length == 0) return null;

            int variant = drop.m_itemData.m_variant;
            // A variant outside the icon array falls back to the first icon.
            return icons[variant >= 0 && variant < icons.Length ? variant : 0];
        }
    }
}
