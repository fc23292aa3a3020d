using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TortaTra.Config;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static void HideGroups()
        {
            foreach (Image field in Fields)
            {
                if (field != null && field.gameObject.activeSelf) field.gameObject.SetActive(false);
            }
        }

        /// <summary>The slot panel's sprite, to cut the figure's panel to the same corners.</summary>
        private static Sprite SlotSprite()
        {
            List<InventoryElement> elements = Elements.Invoke(_grid);
            if (elements == null) return null;
            foreach (InventoryElement element in elements)
            {
                Image slot = element != null ? element.GetComponent<Image>() : null;
                // The first slot that has a sprite is used.
                if (slot != null && slot.sprite != null) return slot.sprite;
            }
            return null;
        }

        private static bool Where(Vector2i pos, out Spot spot)
        {
            // The spot counts as known until the kind proves hidden or unplaced.
            spot = new Spot { Known = true };
            if (!SlotVisible(EquipmentSlots.At(pos)))
            {
                spot.Known = false;
                return false;
            }

            // Slot numbers start at 1, so the grid spots below subtract one.
            int n = EquipmentSlots.Number(pos);
            switch (EquipmentSlots.At(pos))
            {
                case EquipmentSlots.Kind.Helmet: return At(ref spot, 0, 0);
                case EquipmentSlots.Kind.Chest:  return At(ref spot, 0, 1);
                case EquipmentSlots.Kind.Legs:   return At(ref spot, 0, 2);
                case EquipmentSlots.Kind.Cape:   return At(ref spot, 0, 3);
                case EquipmentSlots.Kind.Utility: return At(ref spot, 1, n - 1);
                // Not in the grid at all: in the picture. The trinket on the right, the totem on the
                // left, the backpack under the totem.
                case EquipmentSlots.Kind.Trinket:
                    spot.InPicture = true;
                    return true;
                case EquipmentSlots.Kind.Totem:
                    spot.InPicture = true; spot.PictureLeft = true;
                    return true;
                case EquipmentSlots.Kind.Backpack:
                    spot.InPicture = true; spot.PictureLeft = true; spot.PictureRow = 1;
                    return true;
                case EquipmentSlots.Kind.Food:   return At(ref spot, 6, n - 1);
                case EquipmentSlots.Kind.Ammo:   return At(ref spot, 7, n - 1);
                // Key 1 lands in column 6 on row 3.
                case EquipmentSlots.Kind.Key:    return At(ref spot, 5 + n, 3);
                case EquipmentSlots.Kind.Quick:  return At(ref spot, n - 1, 4);
                default:
                    spot.Known = false;
                    return false;
            }
        }

        /// <summary>
        /// Dresses the layout the grid was drawn in: the slots arranged first, then the panels, the
        /// figure and the turn hint, from the cells' actual rectangles. Only the equipment page is dressed.
        /// </summary>
        private static void DressGroups(bool equipment)
        {
            if (_grid == null || _grid.m_gridRoot == null) { HideFigure(); return; }

            // Arrange is called first on every page, so slots on the other pages are still put
            // back on their cells before the figure and groups are hidden.
            if (!Arrange(equipment) || !equipment)
            {
                HideFigure();
                HideGroups();
                return;
            }

            // The cells are read only after Arrange has moved the slots, because their boxes come
            // from the current world corners.
            List<Cell> cells = Cells();
            Groups(cells);
            Figure(cells);
            // This runs after Figure because the mask's corners follow the frame that Figure has
            // just placed.
            AlignTurnHint(cells);
        }

        /// <summary>Dresses the page's slots after each draw: the equipment page in its own layout with its
        /// groups and figure, any other page on its plain grid.</summary>
        private static void DressSlots(bool equipment)
        {
            DressGroups(equipment);
        }

        /// <summary>Whether a kind's slots show on the page: the backpack's only while backpacks are on.</summary>
        private static bool SlotVisible(EquipmentSlots.Kind kind)
        {
            return kind != EquipmentSlots.Kind.Backpack || BackpackOn;
        }

        /// <summary>
        /// Lays a field behind each group of slots, a little larger than the cells it holds; a group
        /// with no cell on the page has its field hidden.
        /// </summary>
        private static void Groups(List<Cell> cells)
        {
            Transform parent = _grid.m_gridRoot;
            // Fields made under an older grid are let go, and new ones are made under this one.
            if (_fieldsParent != parent)
            {
                _fieldsParent = parent;
                for (int g = 0; g < Fields.Length; g++)
                {
                    if (Fields[g] != null) UnityEngine.Object.Destroy(Fields[g].gameObject);
                    Fields[g] = null;
                }
            }

            Sprite sprite = SlotSprite();
            for (int g = 0; g < PageGroups.Length; g++)
            {
                bool any = false;
                float xMin = float.MaxValue, xMax = float.MinValue;
                float yMin = float.MaxValue, yMax = float.MinValue;
                foreach (Cell cell in cells)
                {
                    if (!PageGroups[g].Holds(cell.Spot)) continue;
                    any = true;
                    xMin = Mathf.Min(xMin, cell.Box.xMin);  xMax = Mathf.Max(xMax, cell.Box.xMax);
                    yMin = Mathf.Min(yMin, cell.Box.yMin);  yMax = Mathf.Max(yMax, cell.Box.yMax);
                }

                Image field = Fields[g];
                if (!any)
                {
                    if (field != null && field.gameObject.activeSelf) field.gameObject.SetActive(false);
                    continue;
                }

                if (field == null)
                {
                    var go = new GameObject("EW_Field" + g, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    go.transform.SetParent(parent, false);
                    go.transform.SetAsFirstSibling();        // under the slots
                    field = Fields[g] = go.GetComponent<Image>();
                    field.type = Image.Type.Sliced;
                    field.raycastTarget = false;             // the page's own drag and drop is not its to stop
                    FieldLooks[g] = -1;
                }

                CaltabexUi.GroupField(field, sprite, FieldColour);
                // The edge is drawn again only when the look changes.
                if (FieldLooks[g] != CaltabexUi.Version)
                {
                    FieldLooks[g] = CaltabexUi.Version;
                    CaltabexUiDecor.Window(field, CaltabexUi.On, FieldEdge);
                }
                Place(field.rectTransform, Rect.MinMaxRect(xMin - FieldPadding, yMin - FieldPadding, xMax + FieldPadding, yMax + FieldPadding));
                if (!field.gameObject.activeSelf) field.gameObject.SetActive(true);
            }
        }

        private static bool At(ref Spot spot, int col, int row)
        {
            spot.Col = col;
            spot.Row = row;
            return true;
        }

        /// <summary>
        /// Where a slot in the picture is centred, in cells: on the left or the right, and on the row
        /// given, each row a shrunk slot high.
        /// </summary>
        private static Vector2 PictureCentre(float slotCells, bool left, int row = 0)
        {
            float picture = slotCells * PictureScale;
            // The right-hand slot's edge ends at 5.8 cells, and the left-hand one starts past
            // column 1's slot and a margin. Each row lies one picture height and a margin below
            // the last, so row 1's centre is picture + PictureMargin lower than row 0's.
            return new Vector2(
                left ? 1f + slotCells + PictureMargin + picture * 0.5f : 5.8f - picture * 0.5f,
                PictureMargin + picture * 0.5f + row * (picture + PictureMargin));
        }

        /// <summary>
        /// Puts every slot on its cell. On the equipment page each kind goes to its own spot, shrunk,
        /// and a slot with no spot is moved out of sight. On the other pages a slot keeps its position.
        /// </summary>
        private static bool Arrange(bool equipment)
        {
            List<InventoryElement> elements = Elements.Invoke(_grid);
            if (elements == null || elements.Count == 0) return false;
            if (!Geometry(out Vector2 origin, out float step)) return false;

            foreach (var element in elements)
            {
                if (element == null) continue;
                RectTransform rt = element.transform as RectTransform;
                if (rt == null) continue;

                Vector2 target;
                float scale = equipment ? SlotScale : 1f;
                if (!equipment)
                {
                    target = new Vector2(origin.x + element.Position.x * step,
                                         origin.y - element.Position.y * step);
                }
                else if (Where(element.Position, out Spot spot))
                {
                    if (spot.InPicture)
                    {
                        // This is the slot's width in cells: 64 wide at a step of 70 is about
                        // 0.91.
                        float slotCells = rt.rect.width / step;
                        Vector2 picture = PictureCentre(slotCells, spot.PictureLeft, spot.PictureRow);
                        // Picture slots are shrunk to this fixed scale, whatever SlotScale is.
                        scale = 0.63f;
                        // Taking off half a slot turns the picture centre into the slot's corner,
                        // matching how grid targets are given as the corner at Col and Row.
                        target = new Vector2(origin.x + (picture.x - slotCells * 0.5f) * step,
                                             origin.y - (picture.y - slotCells * 0.5f) * step);
                    }
                    else
                    {
                        target = new Vector2(origin.x + spot.Col * step, origin.y - spot.Row * step);
                    }

                    // Centred the way the icon inside is anchored, so the icon stays where it was.
                    Vector2 size = rt.rect.size;
                    // Scaling shrinks the slot toward its pivot, so the target is moved to keep
                    // the shrunk slot centred on its cell. With a top-left pivot (0, 1), a 64-unit
                    // slot and a scale of 0.8, the shift is (6.4, -6.4).
                    target += new Vector2((0.5f - rt.pivot.x) * size.x,
                                          (0.5f - rt.pivot.y) * size.y) * (1f - scale);
                }
                else
                {
                    // This is forty rows below the first cell, well off the page.
                    target = new Vector2(origin.x, origin.y - step * 40f);
                }

                // The position is written only when it differs, so an unchanged slot does not
                // dirty the layout on each pass.
                if ((rt.anchoredPosition - target).sqrMagnitude > 0.0001f) rt.anchoredPosition = target;

                Vector3 localScale = new Vector3(scale, scale, 1f);
                if (rt.localScale != localScale) rt.localScale = localScale;
            }
            return true;
        }

        /// <summary>Where the first cell goes and how far apart the cells are, with at most five rows.</summary>
        private static bool Geometry(out Vector2 origin, out float step)
        {
            origin = Vector2.zero;
            step = 0f;

            RectTransform bounds = _grid.transform as RectTransform;
            if (bounds == null) return false;

            step = _grid.m_elementSpace;
            // A spacing under one unit means the grid has not been laid out yet, and nothing is
            // moved.
            if (step < 1f) return false;

            // Eight columns and five rows when there is no inventory to read them from.
            int width = Current != null ? Current.GetWidth() : Width;
            int rows = Current != null ? Mathf.Min(Current.GetHeight(), Height) : Height;

            RectTransform gridRoot = _grid.m_gridRoot;
            float rootPivotY = gridRoot != null ? gridRoot.pivot.y : 1f;
            // With fewer than five rows, the origin moves by (5 - rows) steps times the root
            // pivot's distance from its middle. Four rows on a top-pivoted root give -0.5 step.
            origin = new Vector2(bounds.rect.width * 0.5f - width * step * 0.5f,
                                 -(Height - rows) * step * (rootPivotY - 0.5f));

            // The columns centred in the bounds, minding the first slot's pivot.
            List<InventoryElement> elements = Elements.Invoke(_grid);
            RectTransform first = elements != null && elements.Count > 0 && elements[0] != null
                ? elements[0].transform as RectTransform
                : null;
            // This centres the columns by their middles. With a bounds width of 600, eight columns
            // at a step of 70 and a 64-wide first slot pivoted on its left edge, the result is 300
            // - 245 - 32 = 23. That puts the first slot's centre at 55 and the last at 545.
            if (first != null) origin.x = bounds.rect.width * 0.5f - (width - 1) * step * 0.5f
                                          - (0.5f - first.pivot.x) * first.rect.width;
            return true;
        }

        /// <summary>Where each cell sits in the grid, in the grid's own corners.</summary>
        private static List<Cell> Cells()
        {
            CellBuffer.Clear();
            List<InventoryElement> elements = Elements.Invoke(_grid);
            if (elements == null) return CellBuffer;

            foreach (var element in elements)
            {
                if (element == null) continue;
                RectTransform rt = element.transform as RectTransform;
                if (rt == null) continue;

                rt.GetWorldCorners(CellCorners);
                float xMin = float.MaxValue, xMax = float.MinValue;
                float yMin = float.MaxValue, yMax = float.MinValue;
                for (int i = 0; i < CellCorners.Length; i++)
                {
                    // All boxes are taken into the grid root's space so they can be compared; the
                    // min and max hold whatever order the corners come in.
                    Vector3 p = _grid.m_gridRoot.InverseTransformPoint(CellCorners[i]);
                    xMin = Mathf.Min(xMin, p.x);  xMax = Mathf.Max(xMax, p.x);
                    yMin = Mathf.Min(yMin, p.y);  yMax = Mathf.Max(yMax, p.y);
                }

                // The result is not needed: a slot with no place comes back with Known false,
                // which the figure skips.
                Where(element.Position, out Spot spot);
                CellBuffer.Add(new Cell { Pos = element.Position, Spot = spot,
                                          Box = Rect.MinMaxRect(xMin, yMin, xMax, yMax) });
            }
            return CellBuffer;
        }

        /// <summary>
        /// Fills the lane between the utility column and the food column, from the helmet's row down to
        /// the cape's, with the character or, when that is off, the silhouette. Needs the grid already
        /// arranged.
        /// </summary>
        private static void Figure(List<Cell> cells)
        {
            // Without a config entry, the character is shown.
            bool character = Cfg.EquipmentCharacter == null || Cfg.EquipmentCharacter.Value;
            // The silhouette is only the fallback, read at all only when the character is off.
            Sprite sprite = character ? null : FigureSprite();
            if (!character && sprite == null) { HideFigure(); return; }

            float left = float.MinValue;     // the rightmost edge of the utility column
            float right = float.MaxValue;    // the leftmost edge of the food column
            Rect head = default, chest = default;
            bool haveHead = false, haveChest = false;

            foreach (Cell c in cells)
            {
                // Unknown slots and picture slots take no part in the lane.
                if (!c.Spot.Known || c.Spot.InPicture) continue;
                if (c.Spot.Col == 1) left = Mathf.Max(left, c.Box.xMax);
                if (c.Spot.Col == 6) right = Mathf.Min(right, c.Box.xMin);
                if (c.Spot.Col == 0 && c.Spot.Row == 0) { head = c.Box; haveHead = true; }
                else if (c.Spot.Col == 0 && c.Spot.Row == 1) { chest = c.Box; haveChest = true; }
            }

            // The sentinels still being in place means no utility or no food cell was found.
            if (!haveHead || !haveChest || left <= float.MinValue || right >= float.MaxValue)
            {
                HideFigure();
                TortaTra.Core.Log.Debug("The page has no free lane to put the figure in.");
                return;
            }

            // From the top of the helmet's cell down to the bottom of the cape's, four rows below.
            float pitch = head.center.y - chest.center.y;
            float top = head.yMax;
            // Three row pitches below the helmet's centre lies the cape's centre, and half a cell
            // more is its bottom edge. A helmet centred at -35, 64 high, with a pitch of 70 gives
            // a top of -3 and a bottom of -277.
            float bottom = head.center.y - pitch * 3f - head.height * 0.5f;

            if (right - left < 1f || top - bottom < 1f || pitch < 1f)
            {
                HideFigure();
                TortaTra.Core.Log.Debug("The page has no room for the figure.");
                return;
            }

            float gap = _grid.m_elementSpace - head.width;
            // The inset is the gap between cells less 3, but never under 6. A step of 70 with
            // 64-wide cells gives a gap of 6 and an inset of 6.
            float inset = Mathf.Max(6f, gap - 3f);
            left += inset;
            right -= inset;
            Rect area = Rect.MinMaxRect(left, bottom, right, top);

            EnsureFigure(sprite);
            if (_figureFrame == null || _figureRect == null) return;

            Place(_figureFrame, area);

            // One of the two, never both: the character or the silhouette.
            ShowCharacter(character);

            if (character)
            {
                if (!_figureFrame.gameObject.activeSelf) _figureFrame.gameObject.SetActive(true);
                return;
            }

            // The silhouette, covering the frame at its own aspect.
            float aspect = sprite.rect.height > 0f ? sprite.rect.width / sprite.rect.height : 1f;
            float maxW = area.width;
            float maxH = aspect > 0.01f ? maxW / aspect : area.height;
            // The size is fitted to the width first; if that leaves it shorter than the frame, it
            // grows to the frame's height instead, so it always covers. A 200 by 300 area with an
            // aspect of 1 gives 300 by 300, and the RectMask2D on the frame cuts off the overflow.
            if (maxH < area.height) { maxH = area.height; maxW = maxH * aspect; }
            Vector2 size = new Vector2(maxW, maxH);
            if ((_figureRect.sizeDelta - size).sqrMagnitude > 0.0001f) _figureRect.sizeDelta = size;
            if (!_figureFrame.gameObject.activeSelf) _figureFrame.gameObject.SetActive(true);
        }

        private static void EnsureFigure(Sprite sprite)
        {
            Transform parent = _grid != null ? _grid.m_gridRoot : null;
            if (parent == null) { HideFigure(); return; }

            // The frame is rebuilt when the grid root changes, and the old frame is destroyed with
            // everything under it.
            if (_figureFrame == null || _figureRect == null || _figureParent != parent)
            {
                if (_figureFrame != null) UnityEngine.Object.Destroy(_figureFrame.gameObject);

                var frameGo = new GameObject("EW_FigureFrame",
                    typeof(RectTransform), typeof(RectMask2D));
                _figureFrame = (RectTransform)frameGo.transform;
                _figureFrame.SetParent(parent, false);
                _figureFrame.SetAsFirstSibling();        // under the slots
                _figureParent = parent;

                var figureGo = new GameObject("EW_Figure",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                _figureRect = (RectTransform)figureGo.transform;
                _figureRect.SetParent(_figureFrame, false);
                _figureRect.anchorMin = new Vector2(0.5f, 0.5f);
                _figureRect.anchorMax = new Vector2(0.5f, 0.5f);
                _figureRect.pivot = new Vector2(0.5f, 0.5f);
                _figureRect.localScale = Vector3.one;
                _figureRect.localPosition = Vector3.zero;

                _figureImage = figureGo.GetComponent<Image>();
                _figureImage.color = FigureColour;
                _figureImage.preserveAspect = false;     // the rect takes its own shape
                _figureImage.raycastTarget = false;      // the page's own drag and drop is not its to stop
            }

            // A missing sprite keeps the one already there.
            if (_figureImage != null && sprite != null && _figureImage.sprite != sprite)
                _figureImage.sprite = sprite;
        }

        private static void ShowCharacter(bool live)
        {
            // The character is the shared CharacterView, inside a mask on the frame.
            if (live && (_characterMask == null || _characterMask.parent != _figureFrame))
            {
                if (_characterMask != null) UnityEngine.Object.Destroy(_characterMask.gameObject);
                _characterMask = null;
                _characterView = null;

                // A mask cut to the slot panel's corners, so the character is clipped to the same shape.
                Sprite mask = SlotSprite();
                if (mask != null)
                {
                    var maskGo = new GameObject("EW_CharacterMask",
                        typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Mask));
                    _characterMask = (RectTransform)maskGo.transform;
                    _characterMask.SetParent(_figureFrame, false);
                    _characterMask.anchorMin = Vector2.zero;
                    _characterMask.anchorMax = Vector2.one;
                    // The mask sits 3 units in from every side of the frame.
                    _characterMask.offsetMin = new Vector2(3f, 3f);
                    _characterMask.offsetMax = new Vector2(-3f, -3f);
                    var maskImage = maskGo.GetComponent<Image>();
                    maskImage.sprite = mask;
                    maskImage.type = Image.Type.Sliced;
                    maskImage.raycastTarget = false;
                    // The mask clips to the sprite's shape without drawing it.
                    maskGo.GetComponent<Mask>().showMaskGraphic = false;

                    _characterView = CharacterView.NewView(_characterMask);
                    TurnHint();
                }
            }

            if (_figureFieldImage == null && live) _figureFieldImage = FigureField();
            if (_figureFieldImage != null && live) CaltabexUi.GroupField(_figureFieldImage, SlotSprite(), FieldColour);
            // The key combines the UI version and the live flag: version 4 gives 9 when live and 8
            // when not. The window is redone only when one of them or the image changes.
            int look = CaltabexUi.Version * 2 + (live ? 1 : 0);
            if (_figureFieldImage != null && (_figureFieldLook != look || _figureFieldFor != _figureFieldImage))
            {
                _figureFieldLook = look;
                _figureFieldFor = _figureFieldImage;
                CaltabexUiDecor.Window(_figureFieldImage, CaltabexUi.On && live, FieldEdge);
            }

            if (_figureFieldImage != null && _figureFieldImage.enabled != live)
                _figureFieldImage.enabled = live;

            // One of the two, never both: the character or the silhouette.
            if (_characterMask != null && _characterMask.gameObject.activeSelf != live)
                _characterMask.gameObject.SetActive(live);
            // The silhouette is enabled exactly when the character is not.
            if (_figureImage != null && _figureImage.enabled == live)
                _figureImage.enabled = !live;
        }

        /// <summary>
        /// The game's rotation hint, in the character's mask, showing that the character turns when
        /// dragged.
        /// </summary>
        private static void TurnHint()
        {
            Sprite sprite = GUIManager.Instance != null ? GUIManager.Instance.GetSprite(TurnHintSprite) : null;
            if (sprite == null)
            {
                TortaTra.Core.Log.Warning("The game has no sprite called \"" + TurnHintSprite + "\", so the picture shows no hint that the character turns when dragged.");
                return;
            }

            var go = new GameObject("EW_TurnHint", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            _turnHint = rt;
            rt.SetParent(_characterMask, false);
            // The hint is pinned by its bottom-right corner, 8 units in from each edge, at half
            // the sprite's size.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(1f, 0f);
            rt.sizeDelta = sprite.rect.size * TurnHintScale;
            rt.anchoredPosition = new Vector2(-TurnHintMargin, TurnHintMargin);

            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.color = TurnHintColour;
            image.raycastTarget = false;
        }

        /// <summary>Lines the hint up with the trinket's right-hand slot, in the mask's own units.</summary>
        private static void AlignTurnHint(List<Cell> cells)
        {
            if (_turnHint == null || _characterMask == null || !_characterMask.gameObject.activeInHierarchy) return;

            Rect trinket = default;
            bool have = false;
            foreach (Cell cell in cells)
            {
                if (cell.Spot.InPicture && !cell.Spot.PictureLeft) { trinket = cell.Box; have = true; break; }
            }
            if (!have) return;

            _characterMask.GetWorldCorners(HintCorners);
            Vector3 a = _grid.m_gridRoot.InverseTransformPoint(HintCorners[0]);
            Vector3 c = _grid.m_gridRoot.InverseTransformPoint(HintCorners[2]);
            float right = Mathf.Max(a.x, c.x);
            float bottom = Mathf.Max(a.y, c.y);
            float gridW = Mathf.Abs(c.x - a.x);
            if (gridW < 1f) return;

            // This converts grid-root units to the mask's own. A mask 200 wide that spans 100 in
            // the grid root gives 2.
            float unitsPerPx = _characterMask.rect.width / gridW;
            Vector2 pos = new Vector2(-(right - trinket.xMax) * unitsPerPx, (bottom - trinket.yMax) * unitsPerPx);

            // Set only when it moved, so the canvas is not rebuilt for a value that has not changed.
            if ((_turnHint.anchoredPosition - pos).sqrMagnitude > 0.01f) _turnHint.anchoredPosition = pos;
        }

        /// <summary>The frame's panel, in the slots' own sprite.</summary>
        private static Image FigureField()
        {
            Sprite sprite = SlotSprite();
            if (sprite == null || _figureFrame == null) return null;

            Image image = _figureFrame.GetComponent<Image>() ?? _figureFrame.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.color = FieldColour;
            image.raycastTarget = false;
            return image;
        }

        private static void HideFigure()
        {
            if (_figureFrame != null && _figureFrame.gameObject.activeSelf) _figureFrame.gameObject.SetActive(false);
        }

        private static Sprite FigureSprite()
        {
            // A miss is cached as well as a hit, so the packed file is looked up at most once.
            if (_figure != null || _figureMissing) return _figure;

            if (!TortaTra.Core.Packed.Has(FigureFile))
            {
                _figureMissing = true;
                TortaTra.Core.Log.Debug(FigureFile + " is not in the mod; the page goes without the figure.");
                return null;
            }

            _figure = TortaTra.Core.Packed.Sprite(FigureFile);
            _figureMissing = _figure == null;
            if (_figureMissing) TortaTra.Core.Log.Warning(FigureFile + " could not be read.");
            return _figure;
        }

        private static void Place(RectTransform rect, Rect area)
        {
            Vector2 size = area.size;
            Vector3 position = new Vector3(area.center.x, area.center.y, 0f);
            Vector2 centre = new Vector2(0.5f, 0.5f);
            if (rect.anchorMin != centre) rect.anchorMin = centre;
            if (rect.anchorMax != centre) rect.anchorMax = centre;
            if (rect.pivot != centre) rect.pivot = centre;
            // With centred anchors, sizeDelta is the size itself.
            if ((rect.sizeDelta - size).sqrMagnitude > 0.0001f) rect.sizeDelta = size;
            if ((rect.localPosition - position).sqrMagnitude > 0.0001f) rect.localPosition = position;
            if (rect.localScale != Vector3.one) rect.localScale = Vector3.one;
        }

        /// <summary>Remembers where an item lay, as "page,x,y", so that it can go back there from the
        /// grave; page -1 is the main inventory.</summary>
        private static void MarkHome(ItemDrop.ItemData item, int page, Vector2i pos)
        {
            item.m_customData[HomeKey] = page + "," + pos.x + "," + pos.y;
        }

        /// <summary>Where the item was marked to lie; false when it carries no readable mark.</summary>
        private static bool TryHome(ItemDrop.ItemData item, out int page, out Vector2i pos)
        {
            page = MainHome;
            pos = new Vector2i(-1, -1);
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(HomeKey, out string value)) return false;
            string[] bits = value.Split(',');
            if (bits.Length != 3 || !int.TryParse(bits[0], out page) || !int.TryParse(bits[1], out int x) || !int.TryParse(bits[2], out int y)) return false;
            pos = new Vector2i(x, y);
            return true;
        }

        /// <summary>Forgets the item's home; with no item there is nothing to forget.</summary>
        private static void ClearHome(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData.Remove(HomeKey);
        }

        /// <summary>
        /// Puts one item back where it was recorded. Returns how much of the stack came home, so the
        /// caller can tell that at least part of it did.
        /// </summary>
        private static int ReturnHome(Inventory grave, ItemDrop.ItemData item)
        {
            if (!TryHome(item, out int page, out Vector2i pos)) return 0;
            // The record is cleared before the target is looked up, so it is gone whether or not
            // any of the stack comes home.
            ClearHome(item);

            // Page -1 is the owner's own inventory. Other numbers need their page switched on, and
            // any other value ends the return with 0.
            Inventory target = page == MainHome
                ? _owner.GetInventory()
                : page >= 0 && page < PageCount && PagesOn ? _pages[page]
                : page == EquipmentPage && EquipmentOn ? _pages[EquipmentPage]
                : null;
            if (target == null) return 0;

            int wanted = item.m_stack;

            // Its own cell first, then on the equipment page the other slots of its kind that take it.
            foreach (Vector2i cell in HomeCells(target, pos))
            {
                if (cell.x < 0 || cell.y < 0 || cell.x >= target.GetWidth() || cell.y >= target.GetHeight()) continue;
                if (IsEquipment(target) && !EquipmentSlots.Takes(cell, item)) continue;
                ItemDrop.ItemData there = target.GetItemAt(cell.x, cell.y);
                // A filled cell is used only when it holds the same type with room left in its
                // stack.
                if (there != null && !(there.IsSameType(item) && there.m_stack < there.m_shared.m_maxStackSize)) continue;

                // MoveItemToThis also stacks.
                target.MoveItemToThis(grave, item, item.m_stack, cell.x, cell.y);
                // The loop stops once the stack is used up or the item has left the grave;
                // otherwise the next cell takes what is left.
                if (item.m_stack <= 0 || !grave.ContainsItem(item)) break;
            }

            // This is what left the grave. With a stack of 20 of which 5 stayed behind, it returns
            // 15; when the item is no longer in the grave, the whole 20 counts.
            return wanted - (grave.ContainsItem(item) ? item.m_stack : 0);
        }

        /// <summary>
        /// The slots a recorded spot may return to: its own first, then on the equipment page the others
        /// of the same kind.
        /// </summary>
        private static IEnumerable<Vector2i> HomeCells(Inventory target, Vector2i pos)
        {
            yield return pos;
            if (!IsEquipment(target)) yield break;

            EquipmentSlots.Kind kind = EquipmentSlots.At(pos);
            if (kind == EquipmentSlots.Kind.None) yield break;

            // Same-kind slots are numbered from 1, and the recorded one is skipped because it was
            // yielded first.
            for (int n = 1; n <= EquipmentSlots.Count(kind); n++)
            {
                Vector2i slot = EquipmentSlots.Slot(kind, n);
                if (slot.x != pos.x || slot.y != pos.y) yield return slot;
            }
        }

        /// <summary>
        /// Whether an item recorded on the equipment page has an empty slot there that takes it.
        /// </summary>
        private static bool HasEquipmentHome(ItemDrop.ItemData item)
        {
            // Page 5 is the equipment page.
            if (!EquipmentOn || !TryHome(item, out int page, out Vector2i pos) || page != EquipmentPage) return false;

            Inventory target = _pages[EquipmentPage];
            foreach (Vector2i cell in HomeCells(target, pos))
            {
                if (!EquipmentSlots.Takes(cell, item)) continue;
                // Only an empty slot counts here, whereas ReturnHome also tops up a matching
                // stack.
                if (target.GetItemAt(cell.x, cell.y) == null) return true;
            }
            return false;
        }

        /// <summary>
        /// Moves an item the player carries elsewhere into its own equipment slot, when it has one. An
        /// item already in that slot takes the moved item's old place, as a swap by hand would; an
        /// item already on the equipment page stays where it is.
        /// </summary>
        private static void SendToSlot(ItemDrop.ItemData item)
        {
            Inventory slots = Equipment;
            Inventory from = Holding(_owner, item);
            if (slots == null || from == null || from == slots) return;
            Vector2i home = EquipmentSlots.Home(slots, item);
            if (home.x < 0) return;

            // The lists are changed directly, so the item stays the same object and stays worn.
            ItemDrop.ItemData displaced = slots.GetItemAt(home.x, home.y);
            Vector2i origin = item.m_gridPos;
            Items(from).Remove(item);
            if (displaced != null)
            {
                Items(slots).Remove(displaced);
                displaced.m_gridPos = origin;
                Items(from).Add(displaced);
            }
            item.m_gridPos = home;
            Items(slots).Add(item);
            Notify(from);
            Notify(slots);
        }

        /// <summary>
        /// Where an equipment slot sits on the HUD, in cells: ammo on the first row, food on the second,
        /// the rest on the third.
        /// </summary>
        private static Vector2i HudCell(EquipmentSlots.Kind kind, int number)
        {
            switch (kind)
            {
                // Slot numbers start at 1, so slot 1 is column 0.
                case EquipmentSlots.Kind.Food: return new Vector2i(number - 1, 1);
                case EquipmentSlots.Kind.Ammo: return new Vector2i(number - 1, 0);
                default:                       return new Vector2i(number - 1, 2);
            }
        }

        private static void UpdateHud()
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null) return;

            if (_hud == null && !BuildHud(hud)) return;

            Player player = Player.m_localPlayer;
            bool wanted = Available && EquipmentOn
                          && player != null && player == _owner
                          && !player.IsDead() && hud.IsVisible();
            if (_hud.gameObject.activeSelf != wanted) _hud.gameObject.SetActive(wanted);
            if (!wanted) return;

            RefreshHudBindings();

            // Key labels are restyled only when the UI version changes.
            if (_keysLook != CaltabexUi.Version) { _keysLook = CaltabexUi.Version; HudKeysLook(); }

            bool shooting = Shooting(player);
            Inventory equipment = Equipment;

            // How many of each row are filled, so an empty slot between full ones still shows.
            for (int i = 0; i < HudLast.Length; i++) HudLast[i] = 0;
            foreach (var slot in HudSlots)
            {
                slot.Item = equipment.GetItemAt(slot.Pos.x, slot.Pos.y);
                if (slot.Item != null) HudLast[slot.Row] = Mathf.Max(HudLast[slot.Row], slot.Number);
            }

            foreach (var slot in HudSlots)
            {
                // Ammo shows only while shooting or when the corner HUD asks for it.
                bool show = (slot.Kind != EquipmentSlots.Kind.Ammo || shooting || CornerHud.Wanted)
                            && slot.Number <= HudLast[slot.Row]
                            && (!CornerHud.Active || CornerHud.HasPlace(slot.Kind, slot.Number));
                if (slot.Go.activeSelf != show) slot.Go.SetActive(show);
                if (show) ShowHudSlot(slot, slot.Item, player);
            }

            // The corner places the slots itself.
            if (HostInCorner()) return;
            PlaceHud(hud);
        }

        /// <summary>
        /// Dresses a HUD slot for the corner: the icon centred at its own size, the key and the count set
        /// in the corner, the equipped mark faded out. The original rectangles and texts are kept beside
        /// the slot so they can be set back.
        /// </summary>
        private static void DressForCorner(HudSlot slot)
        {
            float side = slot.Size.x;
            slot.Dressed = true;

            if (slot.Icon != null)
            {
                RectTransform icon = slot.Icon.rectTransform;
                // The rectangle is recorded before anything on it changes, so setting it back
                // restores the game's own layout.
                slot.IconRect = RectSnapshot.Of(icon);
                Vector2 size = icon.rect.size;
                icon.pivot = icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
                // With the anchors collapsed to one point, sizeDelta is the whole size, so the
                // size read before the change keeps the icon as large as it was.
                icon.sizeDelta = size;
                icon.anchoredPosition = Vector2.zero;
            }

            if (slot.Binding != null)
            {
                slot.KeyRect = RectSnapshot.Of(slot.Binding.rectTransform);
                slot.KeyText = TextSnapshot.Of(slot.Binding);
                CornerText(slot.Binding, side, true);
            }

            if (slot.Amount != null)
            {
                slot.AmountRect = RectSnapshot.Of(slot.Amount.rectTransform);
                slot.AmountText = TextSnapshot.Of(slot.Amount);
                CornerText(slot.Amount, side, false);
            }

            if (slot.Equipped != null)
            {
                if (slot.EquippedFade == null)
                    slot.EquippedFade = slot.Equipped.GetComponent<CanvasGroup>() ?? slot.Equipped.AddComponent<CanvasGroup>();
                slot.EquippedFade.alpha = 0f;    // hidden by its fade, not by SetActive
            }
        }
    }
}
