using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    // Remembers how a window's texts, buttons and pictures looked before they were dressed, so one
    // setting can switch them between the flat look and the game's own. `Dress` collects once,
    // `Show` is cheap when nothing changed and re-faces everything when the setting did.
    internal sealed class CaltabexUiSkin : MonoBehaviour
    {
        // how each picture gets dressed.
        public enum Kind { Panel, Inset, Field, Track, Shape, Frame, Line, Flap, Chosen, Hide }

        private struct PanelLook
        {
            public Image Image;
            public Sprite Sprite;
            public Image.Type Type;
            public Color Colour;
            public float PixelsPerUnit;
            public bool Enabled;
            public Material Look;
            public Kind Kind;
        }

        private struct ButtonLook
        {
            public Selectable Control;
            public Image Image;
            public Sprite Sprite;
            public Image.Type Type;
            public Color Colour;
            public float PixelsPerUnit;
            public Selectable.Transition Transition;
            public ColorBlock Colours;
            public SpriteState Sprites;
            public Material Look;
            public bool Bar;
            public bool Tab;
        }

        private struct TextLook
        {
            public TMP_Text Text;
            public TMP_FontAsset Font;
            public Material Material;
            public FontStyles Style;
            public bool Body;
            public float LineSpacing;
        }

        private readonly List<TextLook> _texts = new List<TextLook>();
        private readonly List<ButtonLook> _buttons = new List<ButtonLook>();
        private readonly List<PanelLook> _panels = new List<PanelLook>();
        private bool _on;
        private bool _applied;

        // every live dressing, so the switch in settings can flip all of them at once.
        private static readonly List<CaltabexUiSkin> All = new List<CaltabexUiSkin>();

        public static CaltabexUiSkin Dress(GameObject root, Transform skip = null)
        {
            // This overload collects every Button, Toggle and Scrollbar whatever its picture.
            return Dress(root, skip == null ? null : new[] { skip }, true, true, false);
        }

        // `Dress` with what you want to leave alone: `skip` is an exclude list, `apply` puts the
        // new look on right away or waits until the first `Show`, `buttons = false` leaves the
        // buttons untouched.
        public static CaltabexUiSkin Dress(GameObject root, IList<Transform> skip, bool apply,
            bool buttons = true)
        {
            // Through this overload only buttons that use one of the game's button sprites are
            // collected.
            return Dress(root, skip, apply, buttons, true);
        }

        private static CaltabexUiSkin Dress(GameObject root, IList<Transform> skip, bool apply,
            bool buttons, bool gameButtons)
        {
            if (root == null) { return null; }
            // A root is collected once. Later calls reuse the first record and ignore new `skip`
            // or `buttons` values.
            CaltabexUiSkin skin = root.GetComponent<CaltabexUiSkin>();
            if (skin == null)
            {
                skin = root.AddComponent<CaltabexUiSkin>();
                skin.Collect(skip, buttons, gameButtons);
                All.Add(skin);
            }
            // With `apply` off, the skin stays unapplied and `SwitchAll` passes it by until `Show`
            // is called.
            if (apply) { skin.Apply(CaltabexUi.On); }
            return skin;
        }

        // a window the game built: every button is collected whatever its picture, and its
        // pictures are sorted by their sprite.
        public static CaltabexUiSkin DressOther(GameObject root)
        {
            if (root == null) { return null; }
            CaltabexUiSkin skin = root.GetComponent<CaltabexUiSkin>();
            if (skin == null)
            {
                skin = root.AddComponent<CaltabexUiSkin>();
                // Buttons are collected before `Pictures` runs, so their images are left out of
                // the panel sort.
                skin.Collect(null, true, false);
                // titles are bold or larger than a caption; whatever is neither reads as body text
                for (int i = 0; i < skin._texts.Count; i++)
                {
                    TextLook look = skin._texts[i];
                    // Texts already marked body, bold texts and texts over 14 points are left as
                    // they were.
                    if (look.Body || (look.Style & FontStyles.Bold) != 0 || look.Text == null
                        || look.Text.fontSize > 14f)
                    {
                        continue;
                    }
                    look.Body = true;
                    skin._texts[i] = look;
                }
                // Every sprite-bearing picture not owned by a collected button is sorted; those
                // with no kind are ignored.
                skin.Pictures(null);
                All.Add(skin);
            }
            skin.Apply(CaltabexUi.On);
            return skin;
        }

        // a window copied from a dressed one picks up the original's remembered look part by
        // part: each part of the copy is matched to its twin in the original. a copy whose
        // original was never dressed is dressed from scratch.
        public static CaltabexUiSkin DressCopy(GameObject copy, GameObject original)
        {
            if (copy == null) { return null; }
            CaltabexUiSkin old = original != null ? original.GetComponentInParent<CaltabexUiSkin>(true) : null;
            CaltabexUiSkin skin = copy.GetComponent<CaltabexUiSkin>();
            // A copy that already carries a live skin goes through `Dress`, which returns that skin
            // unchanged and only applies the setting. A skin copied along with a dressed root has
            // none of its records and is in no list, so it is filled here like a new one.
            if (old == null || (skin != null && All.Contains(skin)))
            {
                return Dress(copy, null);
            }
            if (skin == null) { skin = copy.AddComponent<CaltabexUiSkin>(); }
            All.Add(skin);
            foreach (TMP_Text text in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                TMP_Text from = Twin(text, copy.transform, original.transform);
                foreach (TextLook look in old._texts)
                {
                    if (look.Text != from) { continue; }
                    TextLook made = look;
                    made.Text = text;
                    skin._texts.Add(made);
                    break;
                }
            }
            foreach (Selectable control in copy.GetComponentsInChildren<Selectable>(true))
            {
                Selectable from = Twin(control, copy.transform, original.transform);
                foreach (ButtonLook look in old._buttons)
                {
                    if (look.Control != from) { continue; }
                    ButtonLook made = look;
                    made.Control = control;
                    // The twin search runs the other way here because the remembered image belongs
                    // to the original tree. A button whose picture has no twin in the copy is
                    // dropped rather than kept with the original's image.
                    made.Image = Twin(look.Image, original.transform, copy.transform);
                    if (made.Image == null) { break; }
                    skin._buttons.Add(made);
                    break;
                }
            }
            // and the pictures the original remembered as panels, fields and frames
            foreach (Image image in copy.GetComponentsInChildren<Image>(true))
            {
                Image from = Twin(image, copy.transform, original.transform);
                foreach (PanelLook look in old._panels)
                {
                    if (look.Image != from) { continue; }
                    PanelLook made = look;
                    made.Image = image;
                    skin._panels.Add(made);
                    break;
                }
            }
            skin.Apply(CaltabexUi.On);
            return skin;
        }

        // the twin of `part` in a copied tree: the same childs walked down from the new root by
        // name, and the index among the part's own components of that type.
        private static T Twin<T>(T part, Transform from, Transform to) where T : Component
        {
            if (part == null || !part.transform.IsChildOf(from)) { return null; }
            Transform spot = to;
            List<string> steps = new List<string>();
            // Steps are gathered leaf first. For Root/Body/Ok they are ["Ok", "Body"], and the
            // loop below walks them backwards as Find("Body") then Find("Ok").
            for (Transform t = part.transform; t != from; t = t.parent) { steps.Add(t.name); }
            // Finding by name takes the first child with that name, so siblings that share a name
            // all map to the first one.
            for (int i = steps.Count - 1; i >= 0 && spot != null; i--) { spot = spot.Find(steps[i]); }
            if (spot == null) { return null; }
            T[] originals = part.GetComponents<T>();
            T[] copies = spot.GetComponents<T>();
            // Several components of one type on a node are told apart by position, so the second
            // Image on the original maps to the second Image on the copy.
            int at = Array.IndexOf(originals, part);
            return at >= 0 && at < copies.Length ? copies[at] : null;
        }

        public void Show()
        {
            Apply(CaltabexUi.On);
        }

        // a picture this skin did not collect, dressed and remembered, so `SwitchAll` changes it
        // with the rest.
        public CaltabexUiSkin Picture(Image image, Kind kind)
        {
            if (image == null) { return this; }
            // An image already remembered keeps its first record and kind.
            foreach (PanelLook look in _panels) { if (look.Image == image) { return this; } }
            PanelLook made = new PanelLook
            {
                Image = image,
                Sprite = image.sprite,
                Type = image.type,
                Colour = image.color,
                PixelsPerUnit = image.pixelsPerUnitMultiplier,
                Enabled = image.enabled,
                Look = image.material,
                Kind = kind
            };
            _panels.Add(made);
            // A skin that was never applied only remembers the picture; the first `Show` or
            // `SwitchAll` dresses it.
            if (_applied)
            {
                bool shown = _on;
                // Flipping `_on` first defeats the early return in `Apply`, so the whole window,
                // including the new picture, is dressed again in the state it already shows.
                _on = !shown;
                Apply(shown);
            }
            return this;
        }

        // `Pictures` with nothing or a few single parts to skip.
        public CaltabexUiSkin Pictures(params Transform[] skip) => Pictures((IList<Transform>)skip);

        // the game's own boxes: every picture under this window that is not a collected button
        // or skipped is sorted by its sprite and remembered.
        public CaltabexUiSkin Pictures(IList<Transform> skip)
        {
            HashSet<Image> known = new HashSet<Image>();
            // Button images are excluded here so one Image is never dressed both as a button and
            // as a panel.
            foreach (ButtonLook look in _buttons) { known.Add(look.Image); }
            foreach (Image image in GetComponentsInChildren<Image>(true))
            {
                if (image.sprite == null || known.Contains(image) || Skipped(image.transform, skip)) { continue; }
                Kind? kind = KindOf(image);
                if (kind.HasValue) { Picture(image, kind.Value); }
            }
            return this;
        }

        /// <summary>
        /// Order matters: masks and hidden sprites are checked before the broad rules.
        /// "woodpanel_flik" must come before the `Contains("woodpanel")` test, and a scrollbar's
        /// "background" before the generic background group.
        /// </summary>
        private static Kind? KindOf(Image image)
        {
            string sprite = image.sprite.name.ToLowerInvariant();
            if (sprite.EndsWith("_mask") || sprite == "selection_frame") { return Kind.Frame; }
            if (sprite == "darken_blob" || sprite.StartsWith("braidline") || sprite.StartsWith("braidknot")
                || sprite == "panel_bkg_128_transparent")
            {
                return Kind.Hide;
            }
            if (sprite == "background" && image.name == "Selected")
            {
                // the selection line under a tab is hidden; a bluish one elsewhere marks the chosen entry.
                Image parent = image.transform.parent != null ? image.transform.parent.GetComponent<Image>() : null;
                if (parent != null && parent.sprite != null && parent.sprite.name == "button_tab") { return Kind.Hide; }
                // Only a "Selected" picture that is not under a tab and is bluer than red counts
                // as chosen. Any other one falls through to the later rules.
                if (image.color.b > image.color.r) { return Kind.Chosen; }
            }
            if (sprite == "panel_bkg_128") { return Kind.Panel; }
            if (sprite == "key_base") { return Kind.Field; }
            if (sprite == "panel_separator") { return Kind.Line; }
            if (sprite.StartsWith("woodpanel_flik")) { return Kind.Flap; }
            if (sprite == "sunken" || sprite == "crafting_panel_bkg") { return Kind.Inset; }
            // A sliced wood panel with no centre is only a border, so it is hidden. A filled one
            // becomes a panel.
            if (sprite.Contains("woodpanel")) { return image.type == Image.Type.Sliced && !image.fillCenter ? Kind.Hide : Kind.Panel; }
            if (sprite == "background" && image.GetComponent<Scrollbar>() != null) { return Kind.Track; }
            if (sprite == "item_background" || sprite == "inputfieldbackground" || sprite == "uisprite"
                || sprite == "background" || sprite == "text_field")
            {
                Color c = image.color;
                // Near-white tints are fields. Otherwise, for example, a 200×150 picture tinted
                // (0.2, 0.2, 0.2) becomes an inset, while a 100×100 one or a lighter one becomes a
                // shape.
                if (c.r > 0.9f && c.g > 0.9f && c.b > 0.9f)
                {
                    return Kind.Field;
                }
                Rect rect = ((RectTransform)image.transform).rect;
                return rect.width > 120f && rect.height > 120f && c.r < 0.3f && c.g < 0.3f
                    && c.b < 0.3f ? Kind.Inset : Kind.Shape;
            }
            return null;
        }

        // one of the game's button pictures; the glow that sits on some buttons is not one.
        private static bool IsButtonPicture(Image image)
        {
            if (image.sprite == null) { return false; }
            string name = image.sprite.name;
            return name.StartsWith("button") && name != "button_glow";
        }

        private static bool Skipped(Transform t, IList<Transform> skip)
        {
            if (skip == null) { return false; }
            foreach (Transform s in skip)
            {
                if (s != null && t.IsChildOf(s)) { return true; }
            }
            return false;
        }

        public static void SwitchAll(bool on)
        {
            // The loop walks backwards so `RemoveAt` does not skip the next entry. Destroyed skins
            // compare equal to null and are pruned here.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                if (All[i] == null) { All.RemoveAt(i); continue; }
                // Skins still waiting for their first `Show` are left alone, so they pick up the
                // setting when shown.
                if (All[i]._applied) { All[i].Apply(on); }
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Collect(IList<Transform> skip, bool buttons, bool gameButtons)
        {
            foreach (TMP_Text text in GetComponentsInChildren<TMP_Text>(true))
            {
                if (Skipped(text.transform, skip)) { continue; }
                // Text counts as body when its box holds at least three lines of its size; a
                // 16-point text needs a box 48 high.
                bool body = ((RectTransform)text.transform).rect.height >= text.fontSize * 3f;
                _texts.Add(new TextLook
                {
                    Text = text,
                    Font = text.font,
                    Material = text.fontSharedMaterial,
                    Style = text.fontStyle,
                    Body = body,
                    LineSpacing = text.lineSpacing
                });
            }
            foreach (Selectable sel in GetComponentsInChildren<Selectable>(true))
            {
                if (!buttons || Skipped(sel.transform, skip)) { continue; }
                bool bar = sel is Scrollbar;
                if (!(sel is Button) && !(sel is Toggle) && !bar) { continue; }
                // A scrollbar with no target graphic falls back to the picture on its handle. A
                // control whose graphic is not an Image is never collected.
                Graphic target = bar
                    ? sel.targetGraphic ?? ((Scrollbar)sel).handleRect?.GetComponent<Image>()
                    : sel.targetGraphic;
                Image image = target as Image;
                if (image == null) { continue; }
                // With `gameButtons` set, only the game's own button sprites are taken, so buttons
                // with custom pictures keep their look.
                if (gameButtons && !bar && !IsButtonPicture(image)) { continue; }
                bool tab = !bar && image.sprite != null && image.sprite.name == "button_tab";
                _buttons.Add(new ButtonLook
                {
                    Control = sel,
                    Image = image,
                    Sprite = image.sprite,
                    Type = image.type,
                    Colour = image.color,
                    PixelsPerUnit = image.pixelsPerUnitMultiplier,
                    Transition = sel.transition,
                    Colours = sel.colors,
                    Sprites = sel.spriteState,
                    Look = image.material,
                    Bar = bar,
                    Tab = tab
                });
            }
        }

        private void Apply(bool on)
        {
            // Nothing is redone only when the state is unchanged, something was collected and a
            // look was put on before. An empty skin is re-applied on every call, and the first
            // call always runs even if `_on` already matches.
            if (_on == on && _texts.Count + _buttons.Count + _panels.Count > 0 && _applied) { return; }
            _on = on;
            _applied = true;
            foreach (TextLook look in _texts)
            {
                if (look.Text == null) { continue; }
                if (on)
                {
                    CaltabexUi.Reface(look.Text, look.Style, !look.Body);
                    // The flat font runs with spacing 22 lower than recorded; a spacing of 0
                    // becomes -22. The recorded value is put back when switched off.
                    look.Text.lineSpacing = look.LineSpacing + CaltabexUi.TallLines;
                }
                else
                {
                    look.Text.lineSpacing = look.LineSpacing;
                    // Font, material and style are restored one by one because `Reface` may have
                    // changed any of them.
                    look.Text.font = look.Font;
                    look.Text.fontSharedMaterial = look.Material;
                    look.Text.fontStyle = look.Style;
                }
            }
            foreach (ButtonLook look in _buttons)
            {
                if (look.Control == null || look.Image == null) { continue; }
                // The material is set before the flat dispatch, so every flat button shows with
                // the default material and a restored one gets its own back.
                look.Image.material = on ? null : look.Look;
                if (on && look.Bar) { CaltabexUi.FlatScrollbar((Scrollbar)look.Control, look.Image); continue; }
                if (on && look.Tab) { CaltabexUi.FlatTab(look.Control, look.Image); continue; }
                if (on) { CaltabexUi.FlatButton(look.Control, look.Image); continue; }
                // A tab is undone before the shared restore below, which then puts back sprite,
                // colours and transition.
                if (look.Tab) { CaltabexUi.UnTab(look.Control, look.Image); }
                CaltabexUiDecor.Shade(look.Image, false);
                look.Image.sprite = look.Sprite;
                look.Image.type = look.Type;
                look.Image.color = look.Colour;
                look.Image.pixelsPerUnitMultiplier = look.PixelsPerUnit;
                look.Control.transition = look.Transition;
                look.Control.colors = look.Colours;
                look.Control.spriteState = look.Sprites;
            }
            foreach (PanelLook look in _panels)
            {
                if (look.Image == null) { continue; }
                // Hidden pictures keep whatever material they had in both states.
                if (look.Kind != Kind.Hide) { look.Image.material = on ? null : look.Look; }
                if (on) { CaltabexUi.FlatPicture(look.Image, look.Kind); continue; }
                if (look.Kind == Kind.Panel) { CaltabexUiDecor.Window(look.Image, false, 1f); }
                look.Image.sprite = look.Sprite;
                look.Image.type = look.Type;
                look.Image.pixelsPerUnitMultiplier = look.PixelsPerUnit;
                // Shapes, frames and hidden pictures do not get their recorded colour back.
                if (look.Kind != Kind.Shape && look.Kind != Kind.Frame && look.Kind != Kind.Hide)
                {
                    look.Image.color = look.Colour;
                }
                // Only hidden pictures have their enabled state restored.
                if (look.Kind == Kind.Hide) { look.Image.enabled = look.Enabled; }
            }
        }
    }
}
