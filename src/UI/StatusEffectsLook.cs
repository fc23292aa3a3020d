using System.Collections.Generic;
using TortaTra.Config;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    // The HUD's status effect list, drawn again as rows of our own. While Cfg.StatusEffectList is on,
    // the game's list is hidden and this one is drawn in its place: one row per effect, with its icon,
    // its name, its time and a bar for the time left. Turn the config off and the game's own list is
    // shown again.
    //
    // It is put in the list's own parent, just after it, and pinned near the top of the screen, or to
    // the left of the minimap while that is there.

    internal static class StatusEffectsLook
    {
        private const float PadLeft = 6, PadRight = 8;
        private const float MaxNameWidth = 360f;     // never wider, whatever the names ask for
        private const float BarLift = 2;             // the bar sits just above a tile's bottom edge, not on it
        private const float RowHeight = 30, RowGap = 3, IconSize = 26;
        private const float TextGap = 6;             // between the name and the time
        private const float TimeWidth = 52;          // the least room a time column takes
        private const float FontSize = 17;
        private const float BarHeight = 3;           // the bar, across the row
        private static readonly Color Backdrop = new(0, 0, 0, 0.45f);
        private static readonly Color BarBack = new(0, 0, 0, 0.6f);
        private static readonly Color BarFill = new(1, 0.72f, 0.3f, 0.95f);
        private static readonly Color TimeColor = new(1, 0.72f, 0.3f, 1);
        private const float MapGap = 15;             // between the minimap's left edge and the list's right edge
        private const float TopGap = 60;             // below the top of the screen

        /// <summary>
        /// The game's own tiles, read from the Hud's private field. Tile i is taken to belong to
        /// status effect i.
        /// </summary>
        private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> Tiles =
            AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");

        // What each game tile is drawn out of: its art, its name and its time.
        private sealed class Source
        {
            public RectTransform Tile;               // the tile whose children these are
            public RectTransform Icon;               // the icon's own rectangle - see NewParts
            public Graphic[] Parts;                  // the art the icon is made of
            public CanvasGroup Group;                // the tile's fade, if it has one
            public TMP_Text Name;
            public TMP_Text Time;
        }

        // One piece of a tile's art, copied into a row: an Image or a RawImage.
        private sealed class Part
        {
            public Graphic Graphic;                  // what is followed - `Image` or `Raw` below
            public Image Image;
            public RawImage Raw;
            public Vector2 Place;                    // the offset and size it had, in units of the
            public Vector2 Size;                     //   icon's height, so the size can be given later
        }

        // One of ours. Rows are kept once made, and hidden while they are not needed.
        private sealed class Row
        {
            public RectTransform Rect;
            public Image Backdrop;
            public RectTransform Area;
            public CanvasGroup AreaGroup;
            public Part[] Parts;                     // the icon's own pieces, laid back where they were
            public TMP_Text Name;                    // a child of its own
            public TMP_Text Time;                    // a child of its own, so a letter cannot move the name
            public RectTransform NameRect;
            public GameObject Bar;
            public RectTransform Fill;
            public bool TimeOn;                      // whether the time is shown - and so a column of its own
            public float Shown = -1f;                // what the bar is drawn at now - only redrawn when it changes
            public float NameWidth = -1f;            // the width the name asks for, -1 until measured
            public float TimeWidth = -1f;            // the width the time asks for, -1 until measured
            public int TimeLength = -1;              // the time's length when it was last measured
        }

        // What each row is drawn from - remade only when the tiles change.
        private static readonly Source[] NoSources = new Source[0];
        private static Source[] _sources = NoSources;
        // The list, its rows, and what it is stuck to.
        private static RectTransform _list;
        private static readonly List<Row> Rows = new();
        private static CanvasGroup _hide;
        private static Canvas _canvas;
        private static float _builtScale = -1f;
        private static float _nameWidth;             // the widest any name is, at the scale it was measured at
        private static float _timeWidth;            // and the room any time needs - one width, so one time lines under another
        private static int _look = -1;              // CaltabexUi.Version at the last pass - a change restyles the rows

        // The backdrop as CaltabexUi's panel while on, the plain dark box otherwise.

        private static void Look(Row row, bool on)
        {
            Image box = row.Backdrop;
            if (box == null) return;

            box.sprite = on ? CaltabexUi.BoxSprite : null;
            box.type = on ? Image.Type.Sliced : Image.Type.Simple;
            box.color = on ? new Color(CaltabexUi.PanelColour.r, CaltabexUi.PanelColour.g, CaltabexUi.PanelColour.b, 0.92f) : Backdrop;

            CaltabexUiDecor.Window(box, on);
        }

        // How wide a time's column is - never narrower than the default time width at this scale.
        private static float TimeColumn(float scale)
        {
            // At scale 1, with the widest time at 40, the column is 52; with the widest time at
            // 70, it is 70.
            return Mathf.Max(TimeWidth * scale, _timeWidth);
        }

        // -- Valheim's own list ----------------------------------------------------------------------
        //
        // Hiding it is not deleting it: it is only faded out with a CanvasGroup, and faded back in
        // when this list is switched off.

        private static void ShowGame(RectTransform root, bool show)
        {
            // A new CanvasGroup is taken or added only to hide the list. If the list was never
            // hidden, there is nothing to show again.
            if (_hide == null || _hide.transform != root)
            {
                if (show) return;                    // nothing to switch back on - it was never switched off
                _hide = root.GetComponent<CanvasGroup>() ?? root.gameObject.AddComponent<CanvasGroup>();
            }

            float alpha = show ? 1f : 0f;
            // The alpha is written only when it differs, so the game's list is not marked dirty on
            // every pass.
            if (!Mathf.Approximately(_hide.alpha, alpha)) _hide.alpha = alpha;
        }

        // -- the list itself -------------------------------------------------------------------------
        //
        // Built once, into the list's own parent, and built again if the HUD is rebuilt.

        private static bool EnsureList(RectTransform root)
        {
            // The list is built once. It is built again only after Unity has destroyed it with a
            // rebuilt HUD, when this reference compares as null.
            if (_list != null) return true;

            RectTransform parent = root.parent as RectTransform;
            // With no RectTransform parent there is nowhere to place the list. The pass stops, and
            // the game's list stays hidden.
            if (parent == null) return false;

            // The old rows and sources belonged to the old list, so the cached sources and the
            // scale are reset too, to force a full rebuild.
            Rows.Clear();                            // they went with the HUD that was rebuilt - rebuilt too
            _sources = NoSources;
            _builtScale = -1;

            GameObject obj = new("BV_StatusEffectList", typeof(RectTransform));
            _list = (RectTransform)obj.transform;
            _list.SetParent(parent, false);
            // The list is placed just after the game's list among its siblings, so it draws above
            // it.
            _list.SetSiblingIndex(root.GetSiblingIndex() + 1);   // just after Valheim's

            // Anchored at the parent's pivot, pivoted top right, and never stretched - the rows are laid
            // down from that corner.
            _list.anchorMin = _list.anchorMax = parent.pivot;
            _list.pivot = new Vector2(1, 1);
            _list.sizeDelta = Vector2.zero;

            Canvas canvas = parent.GetComponentInParent<Canvas>();
            _canvas = canvas != null ? canvas.rootCanvas : null;
            return true;
        }

        private static void Place(RectTransform root, RectTransform first)
        {
            if (first == null) return;

            RectTransform parent = (RectTransform)_list.parent;

            // The top right corner of the first game tile, in the parent's own space.
            Vector3 right = first.parent.TransformPoint(first.localPosition + (Vector3)first.rect.max);
            Vector3 local = parent.InverseTransformPoint(right);
            Vector2 at = new(local.x, local.y);

            // A fixed gap below the top of the screen.
            float ppu = PixelsPerUnit(parent);       // local units to screen pixels, near enough
            if (_canvas != null && _canvas.transform is RectTransform canvasRect)
            {
                Rect screen = canvasRect.rect;
                Vector3 ceiling = canvasRect.TransformPoint(new Vector3(screen.center.x, screen.yMax));
                // TopGap is in screen pixels, so it is divided by the pixels per unit. With a ppu
                // of 2, the gap is 30 local units.
                at.y = parent.InverseTransformPoint(ceiling).y - TopGap / ppu;
            }

            // Left of the minimap, level with its top, when it is there.
            Minimap map = Minimap.instance;
            // When the minimap is there, its place overrides the height below the top of the
            // screen set just above.
            if (map != null && map.m_smallRoot != null && map.m_smallRoot.transform is RectTransform minimap)
            {
                Rect m = minimap.rect;
                Vector3 leftTop = parent.InverseTransformPoint(minimap.TransformPoint(new Vector3(m.xMin, m.yMax)));
                // This is the x of the list's right edge, because the list is pivoted at its top
                // right. Widths added later grow it leftward, away from the minimap.
                at.x = leftTop.x - MapGap / ppu;     // the list's right end, so width added later cannot move it
                at.y = leftTop.y;
            }

            // The position is written only when it has moved more than 0.1 units, so a still list
            // does not dirty its layout on every pass.
            if ((_list.anchoredPosition - at).sqrMagnitude > 0.01f) _list.anchoredPosition = at;
        }

        // How many screen pixels one of this rectangle's local units is.
        private static float PixelsPerUnit(RectTransform rect)
        {
            Canvas canvas = _canvas;
            if (canvas == null) return 1f;

            // The rectangle's world scale compared with the canvas's. A canvas scale of 0 or below
            // gives 1, so the division is never by zero.
            float lossy = canvas.transform.lossyScale.x > 0f
                ? rect.lossyScale.x / canvas.transform.lossyScale.x
                : 1f;

            float ppu = canvas.scaleFactor * lossy;
            // Values of 0.01 or less count as 1. The callers divide by this, so it must never be
            // near zero.
            return ppu > 0.01f ? ppu : 1f;
        }

        // The room to give every name, and to give each time - the widest each one is asked for, capped.
        // Every row is resized when either changes.

        private static void SetNameWidth(float width, float scale)
        {
            // The cap grows with the scale. At scale 0.5 no name gets more than 180, and at 1.5 no
            // more than 540.
            width = Mathf.Min(Mathf.Ceil(width), MaxNameWidth * scale);
            if (Mathf.Approximately(width, _nameWidth)) return;

            _nameWidth = width;
            foreach (Row row in Rows) Size(row, scale);
        }

        private static void SetTimeWidth(float width, float scale)
        {
            // The time column is held to the same cap as the names.
            width = Mathf.Min(Mathf.Ceil(width), MaxNameWidth * scale);
            if (Mathf.Approximately(width, _timeWidth)) return;

            _timeWidth = width;
            foreach (Row row in Rows) Size(row, scale);
        }

        private static void SourcesFor(List<RectTransform> tiles, int count)
        {
            bool older = _sources.Length == count;
            // The sources are kept while the count is the same and every slot still points at the
            // same game tile in the same place. Any other change rebuilds the whole array.
            for (int i = 0; older && i < count; i++) older = _sources[i] != null && _sources[i].Tile == tiles[i];   // same row, same game tile
            if (older) return;

            _sources = new Source[count];
            for (int i = 0; i < count; i++)
            {
                RectTransform tile = tiles[i];
                // A null game tile leaves its slot null, and the pass skips that effect.
                if (tile == null) continue;

                Transform time = tile.Find("TimeText");
                _sources[i] = new Source
                {
                    Tile = tile,
                    Icon = tile.Find("Icon") as RectTransform ?? tile,       // the tile itself, when there is no icon
                    Parts = PartsOf(tile),
                    Group = tile.GetComponent<CanvasGroup>(),
                    Name = tile.GetComponentInChildren<TMP_Text>(),
                    Time = time != null ? time.GetComponent<TMP_Text>() : null
                };
            }
        }

        // The art a tile is made of, in the order it is drawn - an Image, or raw artwork. Text and the
        // tile's own image are left out: a row has its own words, and its own backdrop.
        private static Graphic[] PartsOf(RectTransform tile)
        {
            List<Graphic> parts = new();
            foreach (Graphic graphic in tile.GetComponentsInChildren<Graphic>(true))
            {
                // The tile's own graphic is left out, so a row's backdrop is never drawn twice.
                if (graphic.transform == tile) continue;                     // the tile's own, whatever it holds
                if (graphic is TMP_Text) continue;                           // the name and the time - its own
                if (graphic is Image || graphic is RawImage) parts.Add(graphic);
            }
            return parts.ToArray();
        }

        private static void Fill(Row row, Source source)
        {
            // The icon follows the game's own art: the same sprites, tints and fill, piece by piece.
            int count = Mathf.Min(row.Parts.Length, source.Parts.Length);
            // Only the pieces both sides have are followed. Pieces beyond the shorter count keep
            // whatever they last showed.
            for (int i = 0; i < count; i++) Follow(row.Parts[i], source.Parts[i]);

            // The tile's own scale and angle.
            Transform tile = source.Tile;
            if (row.Area.localScale != tile.localScale) row.Area.localScale = tile.localScale;
            if (row.Area.localRotation != tile.localRotation) row.Area.localRotation = tile.localRotation;

            float alpha = source.Group != null ? source.Group.alpha : 1f;   // the tile's own fade
            if (!Mathf.Approximately(row.AreaGroup.alpha, alpha)) row.AreaGroup.alpha = alpha;

            string name = source.Name != null ? source.Name.text : "";
            if (row.Name.text != name)
            {
                row.Name.text = name;
                // A new name can change the row's width, and a new time may follow it, so all
                // three are measured again on the next pass.
                row.NameWidth = -1;                  // measured again on the next pass
                row.TimeWidth = -1;
                row.TimeLength = -1;
            }
            if (source.Name != null && row.Name.color != source.Name.color) row.Name.color = source.Name.color;

            bool time = source.Time != null && source.Time.gameObject.activeSelf;
            if (time && row.Time.text != source.Time.text)
            {
                row.Time.text = source.Time.text;
                // The time's width is asked again only when its length changes. Going from "9:59"
                // to "9:58" keeps the measure, but going from "10:00" to "9:59" measures again.
                if (row.Time.text.Length != row.TimeLength)
                {
                    row.TimeLength = row.Time.text.Length;
                    row.TimeWidth = -1;              // its width asked again once its length changes
                }
            }

            // Showing or hiding the time changes the name's right edge, so the name is laid out
            // again here.
            if (row.TimeOn != time)
            {
                row.TimeOn = time;                   // the name gives up room for the time only while it is shown
                row.Time.gameObject.SetActive(time);
                // _builtScale, because Fill is not given the scale. The pass sets _builtScale
                // before any row is filled.
                SizeName(row, _builtScale);
            }
        }

        private static void Follow(Part part, Graphic from)
        {
            Graphic to = part.Graphic;
            // A hidden or disabled game piece hides its copy. Nothing else is copied until the
            // piece shows again.
            bool shown = from != null && from.enabled && from.gameObject.activeInHierarchy;
            if (to.enabled != shown) to.enabled = shown;
            if (!shown) return;

            if (to.color != from.color) to.color = from.color;

            Transform f = from.transform;
            Transform t = to.transform;
            if (t.localScale != f.localScale) t.localScale = f.localScale;
            if (t.localRotation != f.localRotation) t.localRotation = f.localRotation;

            // The sprite and fill are copied only when both sides are Image; the texture and UV
            // only when both are RawImage.
            if (part.Image != null && from is Image image)
            {
                if (part.Image.sprite != image.sprite) part.Image.sprite = image.sprite;
                if (!Mathf.Approximately(part.Image.fillAmount, image.fillAmount)) part.Image.fillAmount = image.fillAmount;
            }
            else if (part.Raw != null && from is RawImage raw)
            {
                if (part.Raw.texture != raw.texture) part.Raw.texture = raw.texture;
                if (part.Raw.uvRect != raw.uvRect) part.Raw.uvRect = raw.uvRect;
            }
        }

        // A row's own copies of a tile's art, in the same order it is drawn. Each one's place and size
        // is kept in units of the icon's height, so Size can lay them out at any scale. Follow keeps
        // them matching.
        private static Part[] NewParts(RectTransform area, Source source)
        {
            RectTransform icon = source.Icon;
            Rect r = icon.rect;
            // A height of 0.01 or less counts as 1, so the division below never blows up. The
            // parts then keep their plain offsets and sizes.
            float size = r.height > 0.01f ? r.height : 1f;        // its height at the moment it is first asked of
            Part[] parts = new Part[source.Parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                Graphic original = source.Parts[i];
                RectTransform op = original.rectTransform;
                Transform parent = op.parent;

                // Where it is and how big it is, in the icon's own space.
                Vector2 place = (Vector2)icon.InverseTransformPoint(op.position) - r.center;
                // The width and height are carried from the piece's parent space into the icon's
                // space, so any scaling in between is kept.
                float width = icon.InverseTransformVector(parent.TransformVector(new Vector3(op.rect.width, 0, 0))).magnitude;
                float height = icon.InverseTransformVector(parent.TransformVector(new Vector3(0, op.rect.height, 0))).magnitude;

                GameObject go = new(original.name, typeof(RectTransform));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(area, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                // The centre anchor matches `Place`, which is measured from the icon's centre.
                rt.pivot = op.pivot;

                Part part = new()
                {
                    Place = place / size,
                    Size = new Vector2(width, height) / size
                };

                if (original is Image image)
                {
                    Image copy = go.AddComponent<Image>();
                    copy.sprite = image.sprite;
                    copy.type = image.type;
                    copy.fillMethod = image.fillMethod;
                    copy.fillOrigin = image.fillOrigin;
                    copy.fillClockwise = image.fillClockwise;
                    copy.fillCenter = image.fillCenter;
                    copy.fillAmount = image.fillAmount;
                    copy.preserveAspect = image.preserveAspect;
                    copy.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier;
                    part.Image = copy;
                    part.Graphic = copy;
                }
                else
                {
                    RawImage raw = (RawImage)original;
                    RawImage copy = go.AddComponent<RawImage>();
                    copy.texture = raw.texture;
                    copy.uvRect = raw.uvRect;
                    part.Raw = copy;
                    part.Graphic = copy;
                }

                part.Graphic.material = original.material;
                // The colour is set once here. Follow overwrites it only while the source piece is
                // shown.
                part.Graphic.color = original.color;     // where nothing follows it
                part.Graphic.raycastTarget = false;
                parts[i] = part;
            }
            return parts;
        }

        // -- one of ours -----------------------------------------------------------------------------

        private static Row RowAt(int index, float scale, Source source)
        {
            while (Rows.Count <= index) Rows.Add(NewRow(scale, source));
            return Rows[index];
        }

        private static Row NewRow(float scale, Source source)
        {
            GameObject self = new("Row", typeof(RectTransform));
            RectTransform rect = (RectTransform)self.transform;
            rect.SetParent(_list, false);

            // Anchored and pivoted together at the top right - and never stretched, so its width can
            // change without moving its right edge.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(1, 1);

            // -- backdrop ----------------------------------------------------------------------------
            GameObject board = new("Backdrop", typeof(RectTransform), typeof(Image));
            RectTransform boardRect = (RectTransform)board.transform;
            boardRect.SetParent(rect, false);
            boardRect.anchorMin = Vector2.zero;
            boardRect.anchorMax = Vector2.one;
            boardRect.offsetMin = Vector2.zero;
            boardRect.offsetMax = Vector2.zero;

            Image box = board.GetComponent<Image>();
            box.color = Backdrop;                    // the plain colour until Look is applied
            box.raycastTarget = false;

            // -- icon: the game's art, in a square of its own; followed by Fill ----------------------
            //
            // A CanvasGroup of its own, to carry the tile's fade.

            GameObject icon = new("Icon", typeof(RectTransform), typeof(CanvasGroup));
            RectTransform area = (RectTransform)icon.transform;
            area.SetParent(rect, false);
            area.anchorMin = area.anchorMax = new Vector2(0, 0.5f);
            area.pivot = new Vector2(0.5f, 0.5f);

            CanvasGroup areaGroup = icon.GetComponent<CanvasGroup>();
            areaGroup.blocksRaycasts = false;        // a tile does not take hover
            areaGroup.interactable = false;

            Row row = new()
            {
                Rect = rect,
                Backdrop = box,
                Area = area,
                AreaGroup = areaGroup,
                Parts = NewParts(area, source),
                Name = NewText(rect, "Name", source.Name, TextAlignmentOptions.Left),
                Time = NewText(rect, "Time", source.Time ?? source.Name, TextAlignmentOptions.Right)
            };
            row.NameRect = row.Name.rectTransform;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;   // a name too long for its room is cut short
            row.Time.color = TimeColor;
            // The time starts hidden so the name has the row's full width until Fill turns the
            // time on.
            row.Time.gameObject.SetActive(false);                 // shown by Fill once the tile has a time

            // -- bar: along the bottom of the tile, hidden until a timed effect shows it -------------

            GameObject barBack = new("Bar", typeof(RectTransform), typeof(Image));
            RectTransform barRect = (RectTransform)barBack.transform;
            barRect.SetParent(rect, false);
            barRect.anchorMin = new Vector2(0, 0);
            barRect.anchorMax = new Vector2(1, 0);
            barRect.pivot = new Vector2(0.5f, 0);

            Image backing = barBack.GetComponent<Image>();
            backing.color = BarBack;
            backing.raycastTarget = false;

            GameObject barFill = new("Fill", typeof(RectTransform), typeof(Image));
            RectTransform fillRect = (RectTransform)barFill.transform;
            fillRect.SetParent(barRect, false);
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;

            Image fillImage = barFill.GetComponent<Image>();
            fillImage.color = BarFill;
            fillImage.raycastTarget = false;

            row.Bar = barBack;
            row.Fill = fillRect;
            barBack.SetActive(false);

            Size(row, scale);
            Look(row, CaltabexUi.On);
            return row;
        }

        // A single-line text for a row's name or time, made after the game's own and dressed by CaltabexUiSkin.
        private static TMP_Text NewText(RectTransform parent, string name, TMP_Text model, TextAlignmentOptions alignment)
        {
            GameObject obj = new(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)obj.transform;
            rect.SetParent(parent, false);

            TextMeshProUGUI text = GameText.Add(obj, model, enrich: true);
            CaltabexUiSkin.Dress(text.gameObject, null);
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            return text;
        }

        private static void Size(Row row, float scale)
        {
            // The tile's whole width is one default time width at this scale, plus the time's
            // column, plus the widest name. At scale 1, with a 200 wide name and a time column of
            // 52, that is 52 + 52 + 200 = 304.
            float width = TimeWidth * scale + TimeColumn(scale) + _nameWidth;        // the whole tile
            row.Rect.sizeDelta = new Vector2(width, RowHeight * scale);

            float icon = IconSize * scale;
            row.Area.sizeDelta = new Vector2(icon, icon);
            row.Area.anchoredPosition = new Vector2(PadLeft * scale + icon * 0.5f, 0);   // centred on the row's height

            // And every piece of the icon back where it was, in the icon's own units.
            foreach (Part p in row.Parts)
            {
                RectTransform r = p.Graphic.rectTransform;
                r.anchoredPosition = p.Place * icon;
                r.sizeDelta = p.Size * icon;
            }

            row.Name.fontSize = FontSize * scale;
            row.Time.fontSize = FontSize * scale;

            // The time sits at the right edge, in a column of its own, the row's full height.
            RectTransform timeRect = row.Time.rectTransform;
            timeRect.anchorMin = new Vector2(1, 0);
            timeRect.anchorMax = new Vector2(1, 1);                                      // along the tile's height
            timeRect.pivot = new Vector2(1, 0.5f);
            timeRect.anchoredPosition = new Vector2(-PadRight * scale, 0);               // flush to the right padding
            timeRect.sizeDelta = new Vector2(TimeColumn(scale), 0);                      // exactly one column wide

            // The bar runs from after the icon to before the time's column, just above the bottom edge.
            RectTransform barRect = (RectTransform)row.Bar.transform;
            barRect.offsetMin = new Vector2((PadLeft + IconSize + TextGap) * scale, BarLift * scale);
            // The bar ends before the time's column whether or not the time is shown.
            barRect.offsetMax = new Vector2(-(PadRight + TextGap) * scale - TimeColumn(scale), (BarHeight + BarLift) * scale);

            SizeName(row, scale);
        }

        // The name takes the room between the icon and the right edge - less the time's column and its
        // gap while the time is shown.
        private static void SizeName(Row row, float scale)
        {
            // A scale of 0 or below leaves the layout unchanged. Fill can pass the -1 that
            // _builtScale holds before the first pass.
            if (scale <= 0) return;

            RectTransform nameRect = row.NameRect;
            nameRect.anchorMin = new Vector2(0, 0);
            nameRect.anchorMax = new Vector2(1, 1);
            nameRect.offsetMin = new Vector2((PadLeft + IconSize + TextGap) * scale, 0);
            // The name's right edge stops at the right padding, plus the gap and the time's column
            // while the time is shown.
            nameRect.offsetMax = new Vector2(-(PadRight * scale + (row.TimeOn ? TextGap * scale + TimeColumn(scale) : 0)), 0);
        }

        private static void ShowBar(Row row, float left)
        {
            // A negative `left` hides the bar, and 0 to 1 sets how much of it is filled.
            bool show = left >= 0;
            if (row.Bar.activeSelf != show) row.Bar.SetActive(show);   // shown only for an effect with a time

            if (!show) return;
            // Changes smaller than 0.005 are skipped. The last drawn value stays until the bar
            // moves by at least half a percent.
            if (Mathf.Abs(row.Shown - left) < 0.005f) return;          // only redrawn when it changes visibly

            row.Shown = left;
            row.Fill.anchorMax = new Vector2(left, 1);
        }

        // -- the pass: after Valheim has updated its own tiles ---------------------------------------

        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        private static class LayoutPatch
        {
            private static void Postfix(Hud __instance, List<StatusEffect> statusEffects)
            {
                RectTransform root = __instance.m_statusEffectListRoot;
                List<RectTransform> tiles = Tiles(__instance);
                if (root == null || tiles == null || statusEffects == null) return;

                bool on = Cfg.StatusEffectList.Value;
                // The game's list is hidden exactly while this list is on, and shown exactly while
                // it is off.
                ShowGame(root, !on);
                if (!on)
                {
                    if (_list != null && _list.gameObject.activeSelf) _list.gameObject.SetActive(false);
                    return;
                }

                if (!EnsureList(root)) return;

                // Each row is restyled once whenever CaltabexUi's version changes, and not on every
                // pass.
                if (_look != CaltabexUi.Version)
                {
                    _look = CaltabexUi.Version;
                    foreach (Row row in Rows) Look(row, CaltabexUi.On);
                }

                if (!_list.gameObject.activeSelf) _list.gameObject.SetActive(true);

                // The size setting is a percent, held between 50 and 150, so the scale runs from
                // 0.5 to 1.5. A setting of 120 gives 1.2, and 200 is cut to 1.5.
                float scale = Mathf.Clamp(Cfg.StatusEffectSize.Value, 50, 150) / 100f;
                // A new scale resizes every kept row and marks its widths as unmeasured. The name
                // and time widths were measured at the old font size, so they must be asked again.
                if (!Mathf.Approximately(scale, _builtScale))
                {
                    _builtScale = scale;
                    foreach (Row row in Rows)
                    {
                        Size(row, scale);
                        row.NameWidth = -1;
                        row.TimeWidth = -1;
                    }
                }

                // Only as many as both lists hold, so neither list is ever indexed past its end.
                int count = Mathf.Min(tiles.Count, statusEffects.Count);
                // The list is only moved while there is a first tile to measure from. With no
                // effects it keeps its last place.
                if (count > 0) Place(root, tiles[0]);
                SourcesFor(tiles, count);

                bool bars = Cfg.StatusEffectBars.Value;
                int shown = 0;
                for (int i = 0; i < count; i++)
                {
                    StatusEffect effect = statusEffects[i];
                    Source source = _sources[i];
                    // Hidden effects, null effects and tiles without a source take no row. `shown`
                    // counts only the rows that are used, so the rows stay packed with no gaps.
                    if (effect == null || effect.m_hidden || source == null) continue;

                    // A row is built from the art of the first source it serves. Later sources can
                    // have more or fewer pieces, which is why Fill follows only as many as both of
                    // them have.
                    Row row = RowAt(shown, scale, source);
                    // Rows are laid downward from the list's top right corner. The third row shown
                    // (shown = 2) at scale 1 sits at -2 * (30 + 3) = -66.
                    row.Rect.anchoredPosition = new Vector2(0, -shown * (RowHeight + RowGap) * scale);
                    Fill(row, source);
                    // The share of time left, from 0 to 1, and -1 for no bar: when bars are off or
                    // the effect has no ttl. With m_ttl 60 and GetDuration 15 it is (60 - 15) / 60
                    // = 0.75; past the ttl it is clamped to 0, never negative.
                    float left = bars && effect.m_ttl > 0 ? Mathf.Clamp01((effect.m_ttl - effect.GetDuration()) / effect.m_ttl) : -1f;
                    ShowBar(row, left);
                    shown++;
                }

                float nameWidth = 0;
                for (int i = 0; i < shown; i++)
                {
                    Row row = Rows[i];
                    // A name is measured once and then reused until Fill or a new scale marks it
                    // unmeasured again.
                    if (row.NameWidth < 0) row.NameWidth = row.Name.GetPreferredValues(row.Name.text).x;
                    nameWidth = Mathf.Max(nameWidth, row.NameWidth);
                }
                SetNameWidth(nameWidth, scale);

                float timeWidth = 0;
                for (int i = 0; i < shown; i++)
                {
                    Row row = Rows[i];
                    // A row without a time adds nothing to the time column, so the column can
                    // shrink back to its default width.
                    if (!row.TimeOn) continue;
                    if (row.TimeWidth < 0) row.TimeWidth = row.Time.GetPreferredValues(row.Time.text).x;
                    timeWidth = Mathf.Max(timeWidth, row.TimeWidth);
                }
                // When nothing has a time, the width given is 0, and TimeColumn still keeps the
                // column at its default width.
                SetTimeWidth(timeWidth, scale);

                // Rows past those used this pass are hidden, not destroyed, so they can be used
                // again when effects return.
                for (int i = 0; i < Rows.Count; i++)
                {
                    bool used = i < shown;
                    GameObject obj = Rows[i].Rect.gameObject;
                    if (obj.activeSelf != used) obj.SetActive(used);
                }
            }
        }
    }
}
