/*
 * Builds and drives a replacement corner HUD laid out in a fixed sketch space that is scaled by K.
 * It holds a circular portrait, three curved bars for health, eitr and stamina, a diamond
 * guardian-power gauge, three food circles, ammo and quick slots, and armour and weight widgets.
 * Tick is the entry point: it rebuilds everything under the game Hud when the Hud instance
 * changes, places and scales the root, and fades it in only after several still ticks, while
 * hiding the game's own panels through CanvasGroups. Shapes are generated once as distance-field
 * textures and cached, and slot placement is shared with ExtraInventory through SlotHost and the
 * SlotIndex table.
 */
using System.Collections.Generic;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Loc = TortaTra.Core.Loc;

namespace TortaTra.UI;

internal static class CornerHud
{
    /// <summary>
    /// Pairs a slot kind with its 1-based number. A SlotUse's position in Uses is the index shared
    /// by every Slot* array.
    /// </summary>
    private struct SlotUse
    {
        public EquipmentSlots.Kind Kind;
        public int Number;

        public SlotUse(EquipmentSlots.Kind kind, int number)
        {
            Kind = kind;
            Number = number;
        }
    }

    /// <summary>
    /// Scale from sketch units to the root's local units. Every position and size below is in
    /// sketch units and passes through D, so a 66-unit slot becomes 214.5 local units.
    /// </summary>
    private const float K = 3.25f;

    /// <summary>
    /// Root size in sketch units, giving a 3022.5 by 1072.5 local rect after D.
    /// </summary>
    private const float SketchWidth = 930f;
    private const float SketchHeight = 330f;
    private const float FaceRadius = 100f;
    private const float FaceBody = 106f;
    /// <summary>
    /// Used only as the spacing between neighbouring widgets in UpdateWidgets.
    /// </summary>
    private const float BarArc = 118f;
    /// <summary>
    /// BarRight is the sketch x where the bars end (810). BarPoint is how far a slanted bar end
    /// cuts back from that x.
    /// </summary>
    private const float BarRight = SketchWidth - 120f;
    private const float BarPoint = 36f;

    /// <summary>
    /// Centres are measured from the sketch's top-left with y growing downward; PortraitArea
    /// negates y when placing them.
    /// </summary>
    private static readonly Vector2 FaceAt = new(210f, 155f);
    private static readonly Vector2[] FoodAt = { new(78.9f, 70.5f), new(54f, 155f), new(78.9f, 239.5f) };
    private static readonly Vector2 PowerAt = new(210f, 250f);
    /// <summary>
    /// Vertical bounds of bar i, where index 0 is health, 1 is eitr and 2 is stamina, matching
    /// gameBars in Build and the SetBar calls. With BarPointAt 1 the bottom edge reaches BarRight
    /// and the top stops BarPoint short; -1 is the reverse; 0 gives a straight end.
    /// </summary>
    private static readonly float[] BarTop = { 83f, 137f, 169f };
    private static readonly float[] BarBottom = { 123f, 155f, 209f };
    private static readonly int[] BarPointAt = { 1, 0, -1 };

    private const float FoodRadius = 38f;
    private const float PowerHalf = 54f;

    /// <summary>
    /// Column c of a row has its centre x at 316 + c*78 + 33. For example, Quick 8 (column 7) is
    /// centred at 895, so its right edge of 928 stays inside the 930-wide sketch. The ammo row
    /// starts at y 5 and the quick row at y 223.
    /// </summary>
    private const float SlotLeft = 316f;
    private const float SlotStep = 78f;
    private const float SlotSide = 66f;
    private const float AmmoTop = 5f;
    private const float QuickTop = 223f;

    private static RawImage _face;
    private static readonly Image[] CircleFills = new Image[3];
    private static readonly Image[] CircleIcons = new Image[3];

    /// <summary>
    /// Generated sprites live in statics and are not destroyed with the root, so a rebuild reuses
    /// them.
    /// </summary>
    private static Sprite _circle;
    private static Sprite _diamond;
    private static readonly Sprite[] BarShapes = new Sprite[3];
    private static readonly Sprite[] BarEdges = new Sprite[3];

    private const float BarCorner = 5f;
    /// <summary>
    /// Earliest Time.time at which UpdateFace may run again.
    /// </summary>
    private static float _nextFace;

    private const float EdgeWidth = 7f;
    /// <summary>
    /// Inputs to the scale computed in Place.
    /// </summary>
    private const float BaseSize = 0.45f;
    private const float SizeIconPixels = 104f;

    private static RectTransform _root;
    private static Hud _builtFor;
    private static Image _powerFill;
    private static Image _powerIcon;
    private static TMP_Text _powerReady;
    /// <summary>
    /// The HUD counts as settled after Place has found a size and reported no movement for
    /// FramesToSettle consecutive ticks. Until then it stays at alpha 0.
    /// </summary>
    private static bool _settled;
    private static int _stillFrames;
    private const int FramesToSettle = 3;
    private static CanvasGroup _fade;
    private static OwnPosition _position;
    private static RectTransform _canvas;

    /// <summary>
    /// Compared with food time divided by Game.m_foodRate in FoodLayer.
    /// </summary>
    private const float FoodEndingSeconds = 300f;
    private const float WidgetWidth = 106f;
    /// <summary>
    /// The right edge of the rightmost active widget sits at sketch x 774; further widgets step
    /// left by BarArc.
    /// </summary>
    private const float WidgetRight = 774f;
    private const int ArmourWidget = 0;
    private const int WeightWidget = 1;

    /// <summary>
    /// Scratch state for UpdateFoodCircles. CircleOfFood is indexed by food and holds that food's
    /// circle, or -1. CircleEaten persists between ticks so an eaten food can return to the circle
    /// it used before.
    /// </summary>
    private static readonly bool[] CircleTaken = new bool[3];
    private static readonly int[] CircleOfFood = new int[3];
    private static readonly ItemDrop.ItemData[] CircleHeld = new ItemDrop.ItemData[3];
    private static readonly string[] CircleEaten = new string[3];

    /// <summary>
    /// Indices 0-2 are food 1-3, indices 3-5 are ammo and indices 6-13 are quick slots.
    /// UpdateFoodCircles reads SlotIndex[0..2] as circles 0..2, so the food entries must stay first
    /// and in order.
    /// </summary>
    private static readonly SlotUse[] Uses = {
        new(EquipmentSlots.Kind.Food, 1), new(EquipmentSlots.Kind.Food, 2), new(EquipmentSlots.Kind.Food, 3),
        new(EquipmentSlots.Kind.Ammo, 1), new(EquipmentSlots.Kind.Ammo, 2), new(EquipmentSlots.Kind.Ammo, 3),
        new(EquipmentSlots.Kind.Quick, 1), new(EquipmentSlots.Kind.Quick, 2), new(EquipmentSlots.Kind.Quick, 3),
        new(EquipmentSlots.Kind.Quick, 4), new(EquipmentSlots.Kind.Quick, 5), new(EquipmentSlots.Kind.Quick, 6),
        new(EquipmentSlots.Kind.Quick, 7), new(EquipmentSlots.Kind.Quick, 8)
    };

    private static readonly Color PowerGlow = new(240f / 255f, 160f / 255f, 70f / 255f, 0.08f);
    private static readonly Color EdgeLight = new(1f, 0.86f, 0.66f, 0.16f);

    /// <summary>
    /// Last CaltabexUi.Version and ExtraInventory.HudVersion passed to HudKeysLook. A value of -1
    /// forces a refresh on the next UpdateSlots.
    /// </summary>
    private static int _keysLook = -1;
    private static int _keysHud = -1;

    private static readonly Image[] BarFills = new Image[3];
    private static readonly TMP_Text[] BarTexts = new TMP_Text[3];
    /// <summary>
    /// Last integer written to each bar text. int.MinValue forces the first write.
    /// </summary>
    private static readonly int[] BarShown = { int.MinValue, int.MinValue, int.MinValue };

    private static readonly GameObject[] SlotGroups = new GameObject[Uses.Length];
    private static readonly RectTransform[] SlotHosts = new RectTransform[Uses.Length];
    private static readonly Image[] SlotMarks = new Image[Uses.Length];
    private static readonly Image[] SlotEdges = new Image[Uses.Length];
    /// <summary>
    /// CanvasGroups on the game's health panel and gp root, faded by ShowGame.
    /// </summary>
    private static readonly List<CanvasGroup> Hidden = new(2);
    /// <summary>
    /// Shared buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// ExtraInventory slot index for each entry of Uses, recomputed when HudVersion changes.
    /// </summary>
    private static readonly int[] SlotIndex = new int[Uses.Length];
    private static int _slotIndexVersion = -1;
    /// <summary>
    /// Static initializers run in textual order, so Uses is already filled when BuildUseOf runs
    /// here.
    /// </summary>
    private static readonly Dictionary<int, int> UseOf = BuildUseOf();
    /// <summary>
    /// Maps each source font material to its outlined copy, so texts sharing a font also share one
    /// copy.
    /// </summary>
    private static readonly Dictionary<Material, Material> EdgedMaterials = new();
    private static readonly Color NumberOnFill = new(30f / 255f, 21f / 255f, 13f / 255f, 1f);

    private static readonly Color FoodFresh = new(60f / 255f, 176f / 255f, 67f / 255f, 0.5f);
    private static readonly Color FoodEnding = new(1f, 0f, 0f, 64f / 255f);
    private static readonly Color FoodHalf = new(1f, 0.92f, 0.016f, 64f / 255f);

    private static readonly GameObject[] Widgets = new GameObject[2];
    private static readonly TMP_Text[] WidgetNames = new TMP_Text[2];
    private static readonly TMP_Text[] WidgetValues = new TMP_Text[2];
    /// <summary>
    /// NaN compares unequal to every float, so the first armour value is always written.
    /// </summary>
    private static float _armourShown = float.NaN;
    private static int _carriedShown = int.MinValue;
    private static int _carryMaxShown = int.MinValue;
    private static int _widgetsLanguage = -1;
    private static int _widgetsLaid = -1;
    private static bool _overShown;
    private static float _nextWidgets;
    private static readonly Color OverWeight = new(0.9f, 0.25f, 0.2f, 1f);

    /// <summary>
    /// Converts sketch units to local units by multiplying by K.
    /// </summary>
    private static Vector2 D(Vector2 sketch)
    {
        return sketch * K;
    }

    private static float D(float sketch)
    {
        return sketch * K;
    }

    /// <summary>
    /// Creates a RectTransform on layer 5, anchored to its parent's top-left and centred on the
    /// sketch point. For example, FaceAt (210,155) becomes anchoredPosition (682.5,-503.75). When
    /// no parent is given it attaches to _root, so _root must already exist.
    /// </summary>
    private static RectTransform PortraitArea(string name, Vector2 middle, Vector2 size, Transform parent = null)
    {
        RectTransform rectTransform = (RectTransform)new GameObject(name, typeof(RectTransform))
        {
            layer = 5
        }.transform;
        rectTransform.SetParent(parent != null ? parent : _root, false);
        Vector2 topLeft = new Vector2(0f, 1f);
        rectTransform.anchorMax = topLeft;
        rectTransform.anchorMin = topLeft;
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.sizeDelta = D(size);
        rectTransform.anchoredPosition = new Vector2(D(middle.x), -D(middle.y));
        return rectTransform;
    }

    /// <summary>
    /// Wraps PortraitArea with an Image. raycastTarget is off so these decorations never catch
    /// pointer input.
    /// </summary>
    private static Image PortraitImage(string name, Vector2 middle, Vector2 size, Sprite sprite, Color colour, Transform parent = null)
    {
        Image image = PortraitArea(name, middle, size, parent).gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = colour;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Destroys any previous root and rebuilds the whole HUD under hud.m_rootObject. Children are
    /// created back to front, because sibling order is draw order: rim, shaded body, fill, then
    /// icon or text. It also resets the change caches so the next Tick writes every value.
    /// </summary>
    private static bool Build(Hud hud)
    {
        // Runs before the old root, which holds every Host area returned by SlotHost, is
        // destroyed.
        ExtraInventory.UnhostAll();
        if (_root != null)
        {
            // Destroy takes effect later in the frame. The arrays are cleared right after so that
            // nothing reads the old objects in the meantime.
            Object.Destroy(_root.gameObject);
        }

        for (int i = 0; i < Uses.Length; i++)
        {
            SlotGroups[i] = null;
            SlotHosts[i] = null;
            SlotMarks[i] = null;
            SlotEdges[i] = null;
        }
        for (int i = 0; i < 3; i++)
        {
            CircleFills[i] = null;
            CircleIcons[i] = null;
        }
        _keysLook = _keysHud = -1;

        _builtFor = hud;
        GameObject rootObject = new("EW_CornerHud", typeof(RectTransform));
        _root = (RectTransform)rootObject.transform;
        _root.SetParent(hud.m_rootObject.transform, false);
        // The pivot is top-left and anchoring is to the parent's bottom-left. Place later moves
        // the root by world position anyway.
        _root.anchorMax = _root.anchorMin = Vector2.zero;
        _root.pivot = new Vector2(0f, 1f);
        _root.sizeDelta = D(new Vector2(SketchWidth, SketchHeight));
        // The CanvasGroup starts at alpha 0, so nothing shows until Tick marks the HUD settled.
        rootObject.AddComponent<Canvas>();
        _fade = rootObject.AddComponent<CanvasGroup>();
        _fade.alpha = 0f;
        _fade.blocksRaycasts = false;
        _settled = false;
        _stillFrames = 0;
        for (int i = 0; i < BarShown.Length; i++)
        {
            BarShown[i] = int.MinValue;
        }
        Color slotShade = HudLook.SlotShade;
        TMP_Text healthText = hud.m_healthText;
        // Bar fills take the colour of the matching game bar, or white when that bar is missing.
        GuiBar[] gameBars = new GuiBar[3] { hud.m_healthBarFast, hud.m_eitrBarFast, hud.m_staminaBar2Fast };
        Vector2 faceSize = Vector2.one * FaceBody * 2f;
        // Rims are drawn first, larger by EdgeWidth/K sketch units on each side. After D this is
        // exactly 7 local units per side, whatever K is.
        PortraitImage("Face Edge", FaceAt, faceSize + Vector2.one * (EdgeWidth * 2f / K), CircleSprite(), EdgeLight);
        CaltabexUiDecor.Shade(PortraitImage("Face", FaceAt, faceSize, CircleSprite(), slotShade), true);
        // The mask circle (radius 100) is smaller than the shaded body (radius 106), so a ring of
        // shade frames the picture. showMaskGraphic is false, so only the clipping is kept.
        Image mask = PortraitImage("Face Cut", FaceAt, Vector2.one * (FaceRadius * 2f), CircleSprite(), Color.white);
        mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        // The picture stretches over the mask and stays disabled until UpdateFace has a texture.
        GameObject picture = new("Picture", typeof(RectTransform))
        {
            layer = rootObject.layer
        };
        RectTransform pictureRect = (RectTransform)picture.transform;
        pictureRect.SetParent(mask.transform, false);
        pictureRect.anchorMin = Vector2.zero;
        pictureRect.anchorMax = Vector2.one;
        pictureRect.offsetMax = pictureRect.offsetMin = Vector2.zero;
        _face = picture.AddComponent<RawImage>();
        _face.raycastTarget = false;
        _face.enabled = false;
        for (int i = 0; i < 3; i++)
        {
            BarSprites(i, out var shape, out var edge, out var middle, out var size);
            PortraitImage("Bar Edge", middle, size + Vector2.one * (EdgeWidth * 2f / K), edge, EdgeLight);
            CaltabexUiDecor.Shade(PortraitImage("Bar", middle, size, shape, slotShade), true);
            Image fill = PortraitImage("Fill", middle, size, shape, (gameBars[i] != null) ? gameBars[i].GetColor() : Color.white);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = 0;
            BarFills[i] = fill;
            // The text box starts 16 units right of the arc at whichever of the bar's top or
            // bottom lies further right, so the curve never overlaps it. The box is 120 wide, so
            // its centre is 60 further along.
            float textLeft = Mathf.Max(ArcAt(BarTop[i]), ArcAt(BarBottom[i])) + 16f;
            float height = BarBottom[i] - BarTop[i];
            TMP_Text text = GameText.Add(PortraitArea("Text", new Vector2(textLeft + 60f, (BarTop[i] + BarBottom[i]) * 0.5f), new Vector2(120f, height)).gameObject, healthText, crisp: true);
            CaltabexUiSkin.Dress(text.gameObject);
            // Font size is half the bar height, capped at 20 sketch units. Health (40 tall) gets
            // 20 and eitr (18 tall) gets 9.
            text.fontSize = D(Mathf.Min(height * 0.5f, 20f));
            text.fontStyle = FontStyles.Bold;
            text.enableAutoSizing = false;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            BarTexts[i] = text;
        }
        Vector2 powerSize = Vector2.one * (PowerHalf * 2f);
        PortraitImage("Power Edge", PowerAt, powerSize + Vector2.one * (EdgeWidth * 2f / K), DiamondSprite(), CaltabexUi.Accent);
        CaltabexUiDecor.Shade(PortraitImage("Power", PowerAt, powerSize, DiamondSprite(), slotShade), true);
        _powerFill = PortraitImage("Power Fill", PowerAt, powerSize, DiamondSprite(), PowerGlow);
        _powerFill.type = Image.Type.Filled;
        _powerFill.fillMethod = Image.FillMethod.Vertical;
        _powerFill.fillOrigin = 0;
        // The icon sits 7 units above the diamond's centre and the ready text 24 units below it.
        _powerIcon = PortraitArea("Icon", PowerAt + new Vector2(0f, -7f), Vector2.one * 40f).gameObject.AddComponent<Image>();
        _powerIcon.preserveAspect = true;
        _powerIcon.raycastTarget = false;
        _powerIcon.enabled = false;
        _powerReady = GameText.Add(PortraitArea("Text", PowerAt + new Vector2(0f, 24f), new Vector2(64f, 16f)).gameObject, healthText, crisp: true);
        CaltabexUiSkin.Dress(_powerReady.gameObject);
        _powerReady.fontSize = D(12f);
        _powerReady.enableAutoSizing = true;
        _powerReady.fontSizeMax = D(12f);
        _powerReady.fontSizeMin = D(8f);
        _powerReady.alignment = TextAlignmentOptions.Center;
        _powerReady.textWrappingMode = TextWrappingModes.NoWrap;
        _powerReady.raycastTarget = false;
        _powerReady.gameObject.SetActive(false);
        // Each slot gets its own group object stretched over the whole root. Children can
        // therefore still be placed in root sketch coordinates, and the slot can be switched on or
        // off as a unit.
        for (int j = 0; j < Uses.Length; j++)
        {
            SlotUse use = Uses[j];
            GameObject slotObject = new("Slot " + use.Kind + use.Number, typeof(RectTransform));
            slotObject.layer = rootObject.layer;
            RectTransform slotRect = (RectTransform)slotObject.transform;
            slotRect.SetParent(_root, false);
            slotRect.anchorMin = Vector2.zero;
            slotRect.anchorMax = Vector2.one;
            slotRect.offsetMax = slotRect.offsetMin = Vector2.zero;
            SlotGroups[j] = slotObject;
            if (use.Kind == EquipmentSlots.Kind.Food)
            {
                // Circle i belongs to Food i+1. The empty-looking Mark and Host are filled in
                // later by UpdateSlots and ExtraInventory.
                int circle = use.Number - 1;
                Vector2 centre = FoodAt[circle];
                Vector2 circleSize = Vector2.one * (FoodRadius * 2f);
                SlotEdges[j] = PortraitImage("Edge", centre, circleSize + Vector2.one * (EdgeWidth * 2f / K), CircleSprite(), EdgeLight, slotRect);
                CaltabexUiDecor.Shade(PortraitImage("Circle", centre, circleSize, CircleSprite(), slotShade, slotRect), true);
                Image fill = PortraitImage("Fill", centre, circleSize, CircleSprite(), Color.clear, slotRect);
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Vertical;
                fill.fillOrigin = 0;
                fill.fillAmount = 0f;
                CircleFills[circle] = fill;
                // Shows the eaten food's icon at 60% of the circle while the slot itself is empty.
                Image eaten = PortraitImage("Eaten", centre, circleSize * 0.6f, null, Color.white, slotRect);
                eaten.preserveAspect = true;
                eaten.enabled = false;
                CircleIcons[circle] = eaten;
                SlotMarks[j] = PortraitImage("Mark", centre, circleSize, CircleSprite(), Color.clear, slotRect);
                // SlotHost hands out this area, which is 72% of the circle.
                SlotHosts[j] = PortraitArea("Host", centre, circleSize * 0.72f, slotRect);
            }
            else
            {
                bool isAmmo = use.Kind == EquipmentSlots.Kind.Ammo;
                int column = use.Number - 1;
                // Example: Ammo 2 is column 1, centred at (316+78+33, 5+33) = (427, 38).
                Vector2 centre = new Vector2(SlotLeft + column * SlotStep + SlotSide / 2f, (isAmmo ? AmmoTop : QuickTop) + SlotSide / 2f);
                Vector2 side = Vector2.one * SlotSide;
                Image square = PortraitImage("Square", centre, side, CaltabexUi.BoxSprite, slotShade, slotRect);
                square.type = Image.Type.Sliced;
                square.pixelsPerUnitMultiplier = 16f / 52f;
                CaltabexUiDecor.Window(square, true, 1f);
                Image mark = PortraitImage("Mark", centre, side, CaltabexUi.BoxSprite, Color.clear, slotRect);
                mark.type = Image.Type.Sliced;
                mark.pixelsPerUnitMultiplier = 16f / 52f;
                SlotMarks[j] = mark;
                Image frame = PortraitImage("Edge", centre, side, CaltabexUiDecor.FrameFor(CaltabexUi.BoxSprite), Color.clear, slotRect);
                frame.type = Image.Type.Sliced;
                frame.pixelsPerUnitMultiplier = 16f / 52f;
                SlotEdges[j] = frame;
                SlotHosts[j] = PortraitArea("Host", centre, side * 0.86f, slotRect);
            }
            // Slots start hidden; UpdateSlots decides each tick which to show.
            slotObject.SetActive(false);
        }

        // HideGame only collects the game panels; ShowGame in Tick decides their alpha.
        BuildWidgets(healthText);
        HideGame(hud);
        return true;
    }

    /// <summary>
    /// Returns the x on the right half of a circle centred at FaceAt whose radius squared is 13924
    /// (radius 118). Rows beyond the circle clamp to FaceAt.x. Example: y 83 gives dy -72 and x =
    /// 210 + sqrt(8740), about 303.5.
    /// </summary>
    private static float ArcAt(float y)
    {
        float dy = y - FaceAt.y;
        return FaceAt.x + Mathf.Sqrt(Mathf.Max(0f, 13924f - dy * dy));
    }

    /// <summary>
    /// The leftmost x a bar needs for its curved left edge. For health, the top gives 303.5 and the
    /// bottom (y 123) gives about 323.6, so the bar starts at 303.5 and spans 506.5 by 40.
    /// </summary>
    private static float ArcX(float top, float bottom)
    {
        return Mathf.Min(ArcAt(top), ArcAt(bottom));
    }

    /// <summary>
    /// Lazily builds a 256-pixel circle with radius 127 whose distance is negative inside.
    /// </summary>
    private static Sprite CircleSprite()
    {
        if (!(_circle != null))
        {
            return _circle = Shape("CaltabexUI circle", 256, 256, delegate (float x, float y)
            {
                return Mathf.Sqrt((x - 128f) * (x - 128f) + (y - 128f) * (y - 128f)) - 127f;
            });
        }
        return _circle;
    }

    /// <summary>
    /// Rotates coordinates 45 degrees (0.70710677 is 1/sqrt 2) and measures a rounded square with
    /// corner radius 10, so the square appears as a diamond.
    /// </summary>
    private static Sprite DiamondSprite()
    {
        if (!(_diamond != null))
        {
            return _diamond = Shape("CaltabexUI diamond", 256, 256, delegate (float x, float y)
            {
                float dx = x - 128f;
                float dy = y - 128f;
                float u = (dx + dy) * 0.70710677f;
                float v = (dy - dx) * 0.70710677f;
                float half = 89.80256f;
                return RoundBox(u, v, half, half, 10f);
            });
        }
        return _diamond;
    }

    /// <summary>
    /// Computes bar i's rect from constants and builds its shape and rim sprites once. Later calls
    /// reuse those sprites, since the same inputs always give the same result.
    /// </summary>
    private static void BarSprites(int i, out Sprite shape, out Sprite edge, out Vector2 middle, out Vector2 size)
    {
        float top = BarTop[i];
        float bottom = BarBottom[i];
        float left = ArcX(top, bottom);
        size = new Vector2(BarRight - left, bottom - top);
        middle = new Vector2(left + size.x * 0.5f, top + size.y * 0.5f);
        if (BarShapes[i] == null)
        {
            float grow = EdgeWidth / K;
            BarShapes[i] = BarShape(i, left, top, bottom, 0f, size);
            // The rim is the same shape grown by grow on every side: the rect widens by 2*grow and
            // the distance function moves the arc and the right end outward.
            BarEdges[i] = BarShape(i, left - grow, top - grow, bottom + grow, grow, size + Vector2.one * grow * 2f);
        }
        shape = BarShapes[i];
        edge = BarEdges[i];
    }

    /// <summary>
    /// Rasterises bar i at D(size) pixels, rounded up. Each pixel maps back to sketch space, with y
    /// flipped because texture rows run bottom-up. The left side follows ArcAt and the right side
    /// slants according to BarPointAt. The four side distances combine like a rounded-box distance,
    /// and the result is multiplied by K so Shape's 0.5 band is about one pixel wide.
    /// </summary>
    private static Sprite BarShape(int i, float left, float top, float bottom, float grow, Vector2 size)
    {
        int width = Mathf.CeilToInt(D(size.x));
        int height = Mathf.CeilToInt(D(size.y));
        float innerTop = top + grow;
        float innerBottom = bottom - grow;
        int point = BarPointAt[i];
        return Shape("CaltabexUI bar " + i, width, height, delegate (float px, float py)
        {
            float x = left + px / K;
            float y = top + (height - py) / K;
            float fromArc = x - (ArcAt(y) - grow);
            // across runs from 0 at the inner top to 1 at the inner bottom. The max with 1 avoids
            // dividing by zero for very thin bars.
            float across = Mathf.Clamp01((y - innerTop) / Mathf.Max(1f, innerBottom - innerTop));
            float fromRight = BarRight + grow - ((point > 0) ? (BarPoint * (1f - across)) : ((point < 0) ? (BarPoint * across) : 0f)) - x;
            fromRight *= ((point != 0) ? 0.72f : 1f);
            float fromTop = y - top;
            float fromBottom = bottom - y;
            // Corner radius is capped at half the bar height; for eitr (18 tall) it stays at 5
            // plus grow.
            float corner = Mathf.Min(BarCorner + grow, (bottom - top) * 0.5f);
            float dLeft = corner - fromArc;
            float dRight = corner - fromRight;
            float dTop = corner - fromTop;
            float dBottom = corner - fromBottom;
            // Outside the rounded shape this is the Euclidean distance from the positive parts;
            // inside it is the largest negative part. Subtracting corner rounds the corners.
            float outside = Mathf.Sqrt(Out(dLeft) + Out(dRight) + Out(dTop) + Out(dBottom));
            float inside = Mathf.Min(Mathf.Max(Mathf.Max(dLeft, dRight), Mathf.Max(dTop, dBottom)), 0f);
            return (outside + inside - corner) * K;
        });
    }

    /// <summary>
    /// Signed distance to a rounded rectangle of half-extents hx,hy centred at the origin. The
    /// radius is clamped so it never exceeds a half-extent.
    /// </summary>
    private static float RoundBox(float x, float y, float hx, float hy, float r)
    {
        r = Mathf.Min(r, Mathf.Min(hx, hy));
        float qx = Mathf.Abs(x) - (hx - r);
        float qy = Mathf.Abs(y) - (hy - r);
        return Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f)) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
    }

    /// <summary>
    /// Squares positive distances and returns 0 for zero, negative or NaN input, since the test is
    /// written as !(distance &gt; 0).
    /// </summary>
    private static float Out(float distance)
    {
        if (!(distance > 0f))
        {
            return 0f;
        }
        return distance * distance;
    }

    /// <summary>
    /// Samples the distance function at pixel centres and sets alpha to clamp(0.5 - d). Pixels at d
    /// &lt;= -0.5 are opaque, pixels at d &gt;= 0.5 are clear, and alpha is linear in between.
    /// Pixels are white so Image.color tints them. The texture becomes unreadable after upload, and
    /// the sprite uses 100 pixels per unit.
    /// </summary>
    private static Sprite Shape(string name, int width, int height, System.Func<float, float, float> outside)
    {
        Texture2D texture = new(width, height, TextureFormat.RGBA32, mipChain: false)
        {
            name = name
        };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        Color32[] pixels = new Color32[width * height];
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                float alpha = Mathf.Clamp01(0.5f - outside(j + 0.5f, i + 0.5f));
                pixels[i * width + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(alpha * 255f));
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), FaceRadius);
        sprite.name = name;
        return sprite;
    }

    /// <summary>
    /// Assigns up to three active foods to circles in three passes of falling priority. First, a
    /// circle whose slot holds an item with the same name. Next, an empty-slot circle that last
    /// showed this food as eaten. Last, any empty-slot circle. Example: foods [A,B], circle 0
    /// holding B and CircleEaten[2] = A gives B to circle 0 and A to circle 2. A food matches
    /// nothing only when every free circle's slot holds some other item.
    /// </summary>
    private static void UpdateFoodCircles(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        int count = Mathf.Min(foods.Count, 3);
        for (int circle = 0; circle < 3; circle++)
        {
            CircleTaken[circle] = false;
            CircleOfFood[circle] = -1;
            // Uses SlotIndex[0..2] refreshed by UpdateSlots, which Tick calls first.
            CircleHeld[circle] = ExtraInventory.HudSlotItem(SlotIndex[circle]);
        }
        for (int food = 0; food < count; food++)
        {
            // The loop stops as soon as this food has a circle. Take marks the circle so no later
            // food can share it.
            for (int circle = 0; circle < 3 && CircleOfFood[food] < 0; circle++)
            {
                if (!CircleTaken[circle] && CircleHeld[circle] != null && CircleHeld[circle].m_shared.m_name == foods[food].m_item.m_shared.m_name)
                {
                    Take(food, circle);
                }
            }
        }
        for (int food = 0; food < count; food++)
        {
            for (int circle = 0; circle < 3 && CircleOfFood[food] < 0; circle++)
            {
                if (!CircleTaken[circle] && CircleHeld[circle] == null && CircleEaten[circle] == foods[food].m_item.m_shared.m_name)
                {
                    Take(food, circle);
                }
            }
        }
        for (int food = 0; food < count; food++)
        {
            for (int circle = 0; circle < 3 && CircleOfFood[food] < 0; circle++)
            {
                if (!CircleTaken[circle] && CircleHeld[circle] == null)
                {
                    Take(food, circle);
                }
            }
        }
        // Finds the food assigned to this circle, if any. Take makes the assignment one-to-one, so
        // at most one index matches.
        for (int circle = 0; circle < 3; circle++)
        {
            int foodIndex = -1;
            for (int i = 0; i < count; i++)
            {
                if (CircleOfFood[i] == circle)
                {
                    foodIndex = i;
                }
            }
            Player.Food food = foodIndex >= 0 ? foods[foodIndex] : null;
            // Eaten display happens only when the slot is empty. The name is kept for the second
            // pass next tick, and ExtraInventory is told the slot is covered.
            bool showEaten = food != null && CircleHeld[circle] == null;
            CircleEaten[circle] = (showEaten ? food.m_item.m_shared.m_name : null);
            ExtraInventory.HudSlotCovered(SlotIndex[circle], showEaten);
            Image fill = CircleFills[circle];
            if (fill != null)
            {
                // The remaining fraction of burn time; for example, 600 left of 1800 gives 0.333.
                // With no food it is 0, which hides the fill without changing its colour.
                float left = ((food != null && food.m_item.m_shared.m_foodBurnTime > 0f) ? Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime) : 0f);
                if (fill.fillAmount != left)
                {
                    fill.fillAmount = left;
                }
                if (food != null)
                {
                    Color colour = FoodLayer(food, left);
                    if (food.CanEatAgain())
                    {
                        // While the food can be eaten again, alpha pulses between 0.2 and 1.0
                        // times its base value.
                        colour.a *= 0.6f + Mathf.Sin(Time.time * 5f) * 0.4f;
                    }
                    if (fill.color != colour)
                    {
                        fill.color = colour;
                    }
                }
            }
            Image icon = CircleIcons[circle];
            if (!(icon == null))
            {
                if (showEaten)
                {
                    Sprite sprite = food.m_item.GetIcon();
                    if (icon.sprite != sprite)
                    {
                        icon.sprite = sprite;
                    }
                }
                if (icon.enabled != showEaten)
                {
                    icon.enabled = showEaten;
                }
            }
        }
    }

    private static void Take(int food, int circle)
    {
        CircleOfFood[food] = circle;
        CircleTaken[circle] = true;
    }

    /// <summary>
    /// Refreshes the portrait at most once a second, taking whatever texture CharacterView.Face
    /// holds after KeepFace.
    /// </summary>
    private static void UpdateFace()
    {
        if (_face == null || Time.time < _nextFace)
        {
            return;
        }
        _nextFace = Time.time + 1f;
        CharacterView.KeepFace();
        Texture face = CharacterView.Face;
        if (_face.texture != face)
        {
            _face.texture = face;
        }
        bool hasFace = face != null;
        if (_face.enabled != hasFace)
        {
            _face.enabled = hasFace;
        }
    }

    internal static bool Wanted => CaltabexUi.On;

    /// <summary>
    /// True only once the root is active in the hierarchy and settled. SlotHost and HideBar both
    /// wait for it.
    /// </summary>
    public static bool Active
    {
        get
        {
            if (_root != null && _root.gameObject.activeInHierarchy)
            {
                return _settled;
            }
            return false;
        }
    }

    /// <summary>
    /// When anything is missing, the root is hidden but kept and the game panels are restored.
    /// Otherwise the root is rebuilt for a new Hud instance, shown or hidden by death and Hud
    /// visibility, placed, faded in once settled, and each part is updated.
    /// </summary>
    public static void Tick()
    {
        Hud hud = Hud.instance;
        Player player = Player.m_localPlayer;
        if (!Wanted || hud == null || hud.m_rootObject == null || player == null)
        {
            if (_root != null && _root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }
            ShowGame(visible: true);
            return;
        }
        // A changed Hud instance means the old root hangs under a different hierarchy, so Build
        // makes a new one.
        if (_root == null || _builtFor != hud)
        {
            if (!Build(hud))
            {
                ShowGame(visible: true);
                return;
            }
        }
        bool visible = !player.IsDead() && hud.IsVisible();
        if (_root.gameObject.activeSelf != visible)
        {
            _root.gameObject.SetActive(visible);
        }
        if (!visible)
        {
            ShowGame(visible: true);
            return;
        }
        // Place must succeed (sized) with no movement three ticks in a row; any move or missing
        // size resets the count. Once settled, the HUD stays settled until the next Build.
        bool sized = Place(hud, out bool moved);
        if (!_settled)
        {
            if (sized && !moved)
            {
                _stillFrames++;
            }
            else
            {
                _stillFrames = 0;
            }
            _settled = _stillFrames >= FramesToSettle;
        }
        float alpha = _settled ? 1f : 0f;
        if (_fade != null && !Mathf.Approximately(_fade.alpha, alpha))
        {
            _fade.alpha = alpha;
        }
        // The game's panels stay visible until this HUD is settled, then drop to alpha 0 with
        // raycasts off.
        ShowGame(!_settled);
        UpdateBars(player);
        UpdatePower(player);
        // Must run before UpdateFoodCircles, which reads SlotIndex.
        UpdateSlots();
        UpdateFoodCircles(player);
        UpdateFace();
        UpdateWidgets(player);
    }

    private static void UpdateSlots()
    {
        // HudKeysLook runs only when either version has changed since the last call.
        if (_keysLook != CaltabexUi.Version || _keysHud != ExtraInventory.HudVersion)
        {
            _keysLook = CaltabexUi.Version;
            _keysHud = ExtraInventory.HudVersion;
            ExtraInventory.HudKeysLook();
        }
        if (_slotIndexVersion != ExtraInventory.HudVersion)
        {
            _slotIndexVersion = ExtraInventory.HudVersion;
            for (int j = 0; j < Uses.Length; j++)
            {
                SlotIndex[j] = ExtraInventory.HudSlotIndex(Uses[j].Kind, Uses[j].Number);
            }
        }

        for (int i = 0; i < Uses.Length; i++)
        {
            if (!(SlotGroups[i] == null))
            {
                bool isFood = Uses[i].Kind == EquipmentSlots.Kind.Food;
                // Food circles always show; other slots show only when ExtraInventory says so.
                bool shown = isFood || ExtraInventory.HudSlotShown(SlotIndex[i]);
                if (SlotGroups[i].activeSelf != shown)
                {
                    SlotGroups[i].SetActive(shown);
                }
                if (!shown)
                {
                    continue;
                }
                bool equipped = ExtraInventory.HudSlotEquipped(SlotIndex[i], out _);
                Image mark = SlotMarks[i];
                // Equipped slots get an accent tint at 0.1 alpha.
                Color markColour = (equipped ? new Color(CaltabexUi.Accent.r, CaltabexUi.Accent.g, CaltabexUi.Accent.b, 0.1f) : Color.clear);
                if (mark != null && mark.color != markColour)
                {
                    mark.color = markColour;
                }
                Image edge = SlotEdges[i];
                // Food circles keep a light rim when unequipped, while square frames vanish unless
                // equipped.
                Color edgeColour = (equipped ? CaltabexUi.Accent : (isFood ? EdgeLight : Color.clear));
                if (edge != null && edge.color != edgeColour)
                {
                    edge.color = edgeColour;
                }
            }
        }
    }

    /// <summary>
    /// Returns the Host area for a slot. It returns null before the HUD is settled, for a kind and
    /// number this HUD does not draw, or while that slot's group is hidden.
    /// </summary>
    internal static RectTransform SlotHost(EquipmentSlots.Kind kind, int number)
    {
        if (!Active)
        {
            return null;
        }
        if (!UseOf.TryGetValue(SlotKey(kind, number), out int use))
        {
            return null;
        }
        if (SlotGroups[use] == null || !SlotGroups[use].activeSelf)
        {
            return null;
        }
        return SlotHosts[use];
    }

    /// <summary>
    /// Packs kind and number into one key, for example kind value 2 with number 3 gives 203. Keys
    /// stay distinct while numbers are below 100.
    /// </summary>
    private static int SlotKey(EquipmentSlots.Kind kind, int number)
    {
        return (int)kind * 100 + number;
    }

    /// <summary>
    /// Unlike SlotHost, this answers from the static layout alone, whether or not the HUD is
    /// active.
    /// </summary>
    internal static bool HasPlace(EquipmentSlots.Kind kind, int number)
    {
        return UseOf.ContainsKey(SlotKey(kind, number));
    }

    private static Dictionary<int, int> BuildUseOf()
    {
        Dictionary<int, int> dictionary = new Dictionary<int, int>();
        for (int i = 0; i < Uses.Length; i++)
        {
            dictionary[SlotKey(Uses[i].Kind, Uses[i].Number)] = i;
        }
        return dictionary;
    }

    /// <summary>
    /// Sets every collected game panel's alpha and raycast blocking together.
    /// </summary>
    private static void ShowGame(bool visible)
    {
        foreach (CanvasGroup item in Hidden)
        {
            if (!(item == null))
            {
                float alpha = (visible ? 1f : 0f);
                if (!Mathf.Approximately(item.alpha, alpha))
                {
                    item.alpha = alpha;
                }
                item.blocksRaycasts = visible;
            }
        }
    }

    /// <summary>
    /// Reuses an existing CanvasGroup on each panel or adds one, so ShowGame can fade the panel
    /// without disabling it.
    /// </summary>
    private static void HideGame(Hud hud)
    {
        Hidden.Clear();
        RectTransform[] panels = new RectTransform[2] { hud.m_healthPanel, hud.m_gpRoot };
        foreach (RectTransform panel in panels)
        {
            if (!(panel == null))
            {
                CanvasGroup group = panel.GetComponent<CanvasGroup>() ?? panel.gameObject.AddComponent<CanvasGroup>();
                Hidden.Add(group);
            }
        }
    }

    /// <summary>
    /// Runs as a postfix, so it clears the animator's Visible flag after the game's own update has
    /// set it, but only while this HUD is active.
    /// </summary>
    private static void HideBar(Animator animator)
    {
        if (Active && !(animator == null))
        {
            animator.SetBool("Visible", value: false);
        }
    }

    /// <summary>
    /// First scales the root from the game's first food icon width, then moves its bottom-left to a
    /// target: the saved position when the player has moved it, or else the game's health panel.
    /// Returns whether the scale was found. moved reports any position or scale change.
    /// </summary>
    private static bool Place(Hud hud, out bool moved)
    {
        Vector3 position = _root.position;
        Vector3 localScale = _root.localScale;
        moved = false;
        bool result = false;
        Image foodIcon = ((hud.m_foodIcons != null && hud.m_foodIcons.Length != 0) ? hud.m_foodIcons[0] : null);
        if (foodIcon != null)
        {
            foodIcon.rectTransform.GetWorldCorners(Corners);
            float iconWidth = Corners[2].x - Corners[0].x;
            Transform parent = _root.parent;
            float parentScale = ((parent != null) ? Mathf.Abs(parent.lossyScale.x) : 1f);
            if (iconWidth > 0f && parentScale > 0f)
            {
                // Example: icon width 52, parent scale 0.5, size setting 100 gives
                // 52/104/0.5*0.45*1 = 0.45.
                float scale = iconWidth / SizeIconPixels / parentScale * BaseSize * Cfg.CornerHudSize.Value / 100f;
                Vector3 wanted = new Vector3(scale, scale, 1f);
                if ((_root.localScale - wanted).sqrMagnitude > 1E-07f)
                {
                    _root.localScale = wanted;
                }
                result = true;
            }
        }
        RectTransform canvas = HudPlacement.RootCanvas(_root, ref _canvas);
        _root.GetWorldCorners(Corners);
        Vector2 bottomLeft = Corners[0];
        Vector2 extent = Corners[2] - Corners[0];
        RectTransform healthPanel = hud.m_healthPanel;
        bool hasPanel = healthPanel != null;
        // Falls back to the root's own corner, so no shift follows if there is no panel.
        Vector2 panelAt = bottomLeft;
        if (hasPanel)
        {
            healthPanel.GetWorldCorners(Corners);
            panelAt = Corners[0];
        }
        Vector2 target;
        if (canvas != null)
        {
            HudPlacement.Frame(canvas, out Vector2 frameMin, out Vector2 frameSize);
            if (_position != null)
            {
                if (hasPanel)
                {
                    // The panel's place is recorded as the automatic share, and the free room is
                    // updated for OwnPosition.
                    _position.SetAuto(HudPlacement.ShareOf(frameMin, frameSize, panelAt, extent));
                }
                _position.Room = HudPlacement.RoomInPixels(frameSize, extent);
                // A stored old place becomes a world point, moved down by the HUD's height so it
                // is taken as the bottom-left corner.
                if (_position.TakeOld(out Vector2 old))
                {
                    Vector2 oldAt = HudPlacement.WorldAt(canvas, old);
                    _position.SetQuietly(HudPlacement.ShareOf(frameMin, frameSize, new Vector2(oldAt.x, oldAt.y - extent.y), extent));
                }
            }
            if (Cfg.CornerHudMoved.Value && _position != null)
            {
                target = HudPlacement.MinAt(frameMin, frameSize, extent, _position.Share);
            }
            else if (hasPanel)
            {
                target = panelAt;
            }
            else
            {
                // Without a moved position or a panel there is no target, so the root stays where
                // it is and false is returned.
                return false;
            }
        }
        else if (hasPanel)
        {
            target = panelAt;
        }
        else
        {
            return false;
        }
        Vector3 shift = new Vector3(target.x - bottomLeft.x, target.y - bottomLeft.y, 0f);
        if (shift.sqrMagnitude > 0.0001f)
        {
            _root.position += shift;
        }
        if (canvas != null)
        {
            KeepOnScreen(canvas);
        }
        // Thresholds match the ones used for the writes, so tiny float noise does not count as
        // movement and the settle count can grow.
        moved = (_root.position - position).sqrMagnitude > 0.0001f || (_root.localScale - localScale).sqrMagnitude > 1E-07f;
        return result;
    }

    /// <summary>
    /// Nudges the root by whatever HudPlacement.IntoScreen returns for its current corners.
    /// </summary>
    private static void KeepOnScreen(RectTransform canvas)
    {
        _root.GetWorldCorners(Corners);
        Vector3 shift = HudPlacement.IntoScreen(canvas, Corners[0], Corners[2]);
        if (shift.x != 0f || shift.y != 0f)
        {
            _root.position += shift;
        }
    }

    /// <summary>
    /// Must run before placement uses _position; while it is null, Place positions only by the
    /// health panel.
    /// </summary>
    internal static void Init()
    {
        _position = new OwnPosition(Cfg.CornerHudMoved, Cfg.CornerHudX, Cfg.CornerHudY, (OwnPosition.TakeOldPlace)Cfg.TakeOldCornerHudPlace);
    }

    internal static OwnPosition Position => _position;

    internal static void SeedPosition()
    {
        _position?.Seed(true);
    }

    /// <summary>
    /// Order matches BarTop: health, eitr, stamina. Edged is called each tick but only builds a
    /// material the first time per font.
    /// </summary>
    private static void UpdateBars(Player player)
    {
        SetBar(0, player.GetHealth(), player.GetMaxHealth());
        SetBar(1, player.GetEitr(), player.GetMaxEitr());
        SetBar(2, player.GetStamina(), player.GetMaxStamina());
        Edged(_powerReady);
    }

    /// <summary>
    /// Replaces the text's shared material with an outlined copy. A material that is already one of
    /// the copies is left alone, so it is never wrapped twice.
    /// </summary>
    internal static void Edged(TMP_Text text)
    {
        if (text == null)
        {
            return;
        }
        Material source = text.fontSharedMaterial;
        if (source == null || EdgedMaterials.ContainsValue(source))
        {
            return;
        }
        if (!EdgedMaterials.TryGetValue(source, out var edged))
        {
            edged = new Material(source)
            {
                name = source.name + " (TortaTra edge)"
            };
            edged.EnableKeyword(ShaderUtilities.Keyword_Outline);
            edged.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.22f);
            edged.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, 0.9f));
            EdgedMaterials[source] = edged;
        }
        text.fontSharedMaterial = edged;
    }

    /// <summary>
    /// Example: value 87.2 of max 150 gives fill 0.581 and text "88". A max of 0 or less gives fill
    /// 0. The number is dark at 12% fill or more and uses CaltabexUi.Text below that.
    /// </summary>
    private static void SetBar(int index, float value, float max)
    {
        float fill = ((max > 0f) ? Mathf.Clamp01(value / max) : 0f);
        Image bar = BarFills[index];
        if (bar != null && !Mathf.Approximately(bar.fillAmount, fill))
        {
            bar.fillAmount = fill;
        }
        TMP_Text text = BarTexts[index];
        if (!(text == null))
        {
            int shown = Mathf.CeilToInt(value);
            if (BarShown[index] != shown)
            {
                BarShown[index] = shown;
                text.text = shown.ToString();
            }
            Color colour = ((fill >= 0.12f) ? NumberOnFill : CaltabexUi.Text);
            if (text.color != colour)
            {
                text.color = colour;
            }
        }
    }

    /// <summary>
    /// The fill is 1 when no power is set or there is no cooldown. For example, a 1200-second
    /// cooldown with 300 left gives 0.75. The ready label is localised only when it switches on.
    /// </summary>
    private static void UpdatePower(Player player)
    {
        player.GetGuardianPowerHUD(out var status, out var cdt);
        float fill = 1f;
        if (status != null && cdt > 0f && status.m_cooldown > 0f)
        {
            fill = Mathf.Clamp01(1f - cdt / status.m_cooldown);
        }
        if (_powerFill != null && !Mathf.Approximately(_powerFill.fillAmount, fill))
        {
            _powerFill.fillAmount = fill;
        }
        bool hasPower = status != null;
        if (_powerIcon != null)
        {
            if (_powerIcon.enabled != hasPower)
            {
                _powerIcon.enabled = hasPower;
            }
            if (hasPower && _powerIcon.sprite != status.m_icon)
            {
                _powerIcon.sprite = status.m_icon;
            }
        }
        bool ready = hasPower && cdt <= 0f;
        if (_powerReady != null && _powerReady.gameObject.activeSelf != ready)
        {
            _powerReady.gameObject.SetActive(ready);
            if (ready)
            {
                _powerReady.text = Localization.instance.Localize("$hud_ready");
            }
        }
    }

    /// <summary>
    /// Red when the remaining time divided by the food rate is at most 300, yellow when less than
    /// half the burn time remains, and green otherwise. A food rate of 0 or less counts as 1. Alpha
    /// is halved, so green ends at 0.25.
    /// </summary>
    private static Color FoodLayer(Player.Food food, float left)
    {
        float rate = ((Game.m_foodRate > 0f) ? Game.m_foodRate : 1f);
        Color colour = ((food.m_time / rate <= FoodEndingSeconds) ? FoodEnding : ((left < 0.5f) ? FoodHalf : FoodFresh));
        colour.a *= 0.5f;
        return colour;
    }

    /// <summary>
    /// Both widgets start at the same spot and hidden. Resetting the caches makes UpdateWidgets lay
    /// them out and write their texts on its first run.
    /// </summary>
    private static void BuildWidgets(TMP_Text model)
    {
        for (int i = 0; i < Widgets.Length; i++)
        {
            RectTransform area = PortraitArea((i == 0) ? "Widget Armour" : "Widget Weight", new Vector2(WidgetRight - WidgetWidth / 2f, FoodRadius), new Vector2(WidgetWidth, SlotSide));
            Image box = area.gameObject.AddComponent<Image>();
            box.sprite = CaltabexUi.BoxSprite;
            box.type = Image.Type.Sliced;
            box.pixelsPerUnitMultiplier = 16f / 52f;
            box.color = HudLook.SlotShade;
            box.raycastTarget = false;
            CaltabexUiDecor.Window(box, true, 1f);
            // The name takes the band from 56% to 92% of the box height, and the value the band
            // from 10% to 60%.
            WidgetNames[i] = WidgetText(model, area, 0.56f, 0.92f, 12f, bold: false);
            WidgetNames[i].color = CaltabexUi.Muted;
            WidgetValues[i] = WidgetText(model, area, 0.1f, 0.6f, 21f, bold: true);
            Widgets[i] = area.gameObject;
            area.gameObject.SetActive(value: false);
        }
        _armourShown = float.NaN;
        _carriedShown = (_carryMaxShown = int.MinValue);
        _widgetsLanguage = -1;
        _widgetsLaid = -1;
        _nextWidgets = 0f;
    }

    /// <summary>
    /// Adds a centred, auto-sized text stretched over a horizontal band of the widget box, inset 6%
    /// on each side. Its minimum size is half the maximum.
    /// </summary>
    private static TMP_Text WidgetText(TMP_Text model, RectTransform area, float bottom, float top, float size, bool bold)
    {
        GameObject textObject = new("Text", typeof(RectTransform))
        {
            layer = area.gameObject.layer
        };
        RectTransform rect = (RectTransform)textObject.transform;
        rect.SetParent(area, false);
        rect.anchorMin = new Vector2(0.06f, bottom);
        rect.anchorMax = new Vector2(0.94f, top);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        TMP_Text text = GameText.Add(textObject, model, crisp: true);
        CaltabexUiSkin.Dress(textObject);
        text.enableAutoSizing = true;
        text.fontSizeMax = D(size);
        text.fontSizeMin = D(size * 0.5f);
        text.fontStyle = (bold ? FontStyles.Bold : FontStyles.Normal);
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        text.text = string.Empty;
        return text;
    }

    private static void UpdateWidgets(Player player)
    {
        if (Widgets[0] == null)
        {
            return;
        }
        bool showArmour = Cfg.WidgetArmour.Value;
        bool showWeight = Cfg.WidgetWeight.Value;
        // Bit 1 stands for armour and bit 2 for weight. Layout runs only when this mask changes.
        // With both on, weight is centred at 721 and armour at 721 - 118 = 603.
        int laid = (showArmour ? 1 : 0) | (showWeight ? 2 : 0);
        if (laid != _widgetsLaid)
        {
            _widgetsLaid = laid;
            Widgets[ArmourWidget].SetActive(showArmour);
            Widgets[WeightWidget].SetActive(showWeight);
            float right = WidgetRight;
            // Walks from the last widget so weight takes the rightmost place.
            for (int i = Widgets.Length - 1; i >= 0; i--)
            {
                if (Widgets[i].activeSelf)
                {
                    RectTransform rect = (RectTransform)Widgets[i].transform;
                    rect.anchoredPosition = new Vector2(D(right - WidgetWidth / 2f), rect.anchoredPosition.y);
                    right -= BarArc;
                }
            }
        }
        if (laid == 0)
        {
            return;
        }
        // Names are rewritten only when Loc.Version changes.
        if (_widgetsLanguage != Loc.Version)
        {
            _widgetsLanguage = Loc.Version;
            WidgetNames[ArmourWidget].text = Loc.T("inv.armour");
            WidgetNames[WeightWidget].text = Loc.T("inv.weight");
        }
        // Over weight, the value blinks every tick, outside the 0.25-second throttle below.
        if (showWeight && _overShown)
        {
            Color colour = ((Mathf.Sin(Time.time * 10f) > 0f) ? OverWeight : CaltabexUi.Text);
            if (WidgetValues[WeightWidget].color != colour)
            {
                WidgetValues[WeightWidget].color = colour;
            }
        }
        // Values are read and written at most every 0.25 seconds, and only when changed.
        if (Time.time < _nextWidgets)
        {
            return;
        }
        _nextWidgets = Time.time + 0.25f;
        if (showArmour)
        {
            float armour = player.GetBodyArmor();
            if (armour != _armourShown)
            {
                _armourShown = armour;
                WidgetValues[ArmourWidget].text = armour.ToString();
            }
        }
        if (showWeight)
        {
            int carried = Mathf.CeilToInt(ExtraInventory.TotalWeight(player.GetInventory()));
            int carryMax = Mathf.CeilToInt(player.GetMaxCarryWeight());
            if (carried != _carriedShown || carryMax != _carryMaxShown)
            {
                _carriedShown = carried;
                _carryMaxShown = carryMax;
                WidgetValues[WeightWidget].text = carried + "/" + carryMax;
                // When no longer over weight, the colour is reset at once so the blink does not
                // stop on red.
                _overShown = carried > carryMax;
                if (!_overShown)
                {
                    WidgetValues[WeightWidget].color = CaltabexUi.Text;
                }
            }
        }
    }

    /// <summary>
    /// Postfix patches on the game's stamina and eitr updates keep those bars hidden while this HUD
    /// is active.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "UpdateStamina")]
    private static class StaminaBarPatch
    {
        private static void Postfix(Hud __instance)
        {
            HideBar(__instance.m_staminaAnimator);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateEitr")]
    private static class EitrBarPatch
    {
        private static void Postfix(Hud __instance)
        {
            HideBar(__instance.m_eitrAnimator);
        }
    }
}
