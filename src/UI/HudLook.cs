using System.Collections.Generic;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    /// <summary>Makes HUD parts outside our panel CaltabexUI's own, without touching their
    /// layout.</summary>
    /// <remarks>
    /// Textures only: no size, place or spacing changes, and turning the switch off
    /// restores every sprite. Re-applied only when the switch turns or the game
    /// rebuilds a part.
    /// </remarks>
    internal static class HudLook
    {
        private static Transform _firstHotkey;
        private static int _hotkeyLook = -1;

        public const float SeeThrough = 0.92f;

        /// <summary>The game's own look, so turning the switch off gives it back.</summary>
        private static readonly List<KeyValuePair<Image, Color>> ChosenFrames = new();
        private static readonly List<Image> ChosenShadows = new();
        private static readonly List<KeyValuePair<Button, ColorBlock>> SlotTints = new();

        /// <summary>
        /// Every slot's ground dimmed alike, so an empty slot sits as well as one
        /// with an item in it.
        /// </summary>
        public static readonly Color SlotShade = new Color(0x1E / 255f, 0x15 / 255f, 0x0D / 255f, SeeThrough);

        private static readonly List<Held> SlotGrounds = new();
        private static readonly List<Held> HeldMarks = new();

        private struct Held
        {
            public Image Image;
            public Sprite Sprite;
            public Image.Type Type;
            public Color Colour;
        }

        /// <summary>Dresses the hotbar after the game has rebuilt its icons.</summary>
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        private static class HotbarPatch
        {
            private static void Postfix(HotkeyBar __instance)
            {
                Transform bar = __instance.transform;
                Transform first = bar.childCount > 0 ? bar.GetChild(0) : null;
                // Skips the work when the bar still starts with the same first slot and the look
                // has not changed since the last pass. A new first child means the game has
                // rebuilt the slots.
                if (first == _firstHotkey && _hotkeyLook == CaltabexUi.Version)
                {
                    return;
                }

                try
                {
                    Hotbar(bar, first);
                }
                catch (System.Exception ex)
                {
                    Log.Warning("CaltabexUI could not dress the hotbar: " + ex.Message);
                    _firstHotkey = first;
                    _hotkeyLook = CaltabexUi.Version;
                }
            }
        }

        private static void Hotbar(Transform bar, Transform first)
        {
            // Read before the fields below are overwritten. It decides whether the held lists are
            // taken anew from the slots.
            bool rebuilt = first != _firstHotkey;
            _firstHotkey = first;
            _hotkeyLook = CaltabexUi.Version;

            // The game's own colours are read on the first pass only: after it
            // every slot already carries ours, and reading those would have every
            // switch turn them lighter, a little more each time.
            if (rebuilt)
            {
                ChosenFrames.Clear();
                ChosenShadows.Clear();
                HeldMarks.Clear();
                SlotGrounds.Clear();
                SlotTints.Clear();

                foreach (Transform slot in bar)
                {
                    Button button = slot.GetComponent<Button>();
                    if (button != null)
                    {
                        SlotTints.Add(new KeyValuePair<Button, ColorBlock>(button, button.colors));
                    }

                    // The slot's dark ground, kept so the switch can give it back.
                    Image ground = slot.Find("bkg")?.GetComponent<Image>();
                    if (ground != null)
                    {
                        SlotGrounds.Add(new Held
                        {
                            Image = ground,
                            Sprite = ground.sprite,
                            Type = ground.type,
                            Colour = ground.color,
                        });
                    }

                    // Runs after the ground is held and before the worn mark is read. The held
                    // values are therefore the game's own, taken before this skin touches the
                    // slot.
                    CaltabexUiSkin.Dress(slot.gameObject).Pictures();

                    Image worn = slot.Find("equiped")?.GetComponent<Image>();
                    if (worn != null)
                    {
                        HeldMarks.Add(new Held
                        {
                            Image = worn,
                            Sprite = worn.sprite,
                            Type = worn.type,
                            Colour = worn.color,
                        });
                    }

                    // The selection frame is tinted; every other image under it is
                    // hidden while the look is on.
                    Transform chosen = slot.Find("selected");
                    if (chosen == null)
                    {
                        continue;
                    }

                    foreach (Image image in chosen.GetComponentsInChildren<Image>(true))
                    {
                        if (image.name == "selected inner")
                        {
                            ChosenFrames.Add(new KeyValuePair<Image, Color>(image, image.color));
                        }
                        else
                        {
                            ChosenShadows.Add(image);
                        }
                    }
                }
            }

            bool on = CaltabexUi.On;

            // Runs on every pass, not only after a rebuild, so the pictures follow the switch both
            // ways.
            foreach (Transform slot in bar)
            {
                if (slot.GetComponent<CaltabexUiSkin>() is CaltabexUiSkin skin)
                {
                    skin.Show();
                }
            }

            foreach (KeyValuePair<Button, ColorBlock> tint in SlotTints)
            {
                Button button = tint.Key;
                if (button == null)
                {
                    continue;
                }

                // A copy of the block the game had. When the switch is off it is written back
                // untouched, which returns the game's tint.
                ColorBlock colours = tint.Value;
                if (on)
                {
                    colours.normalColor = colours.highlightedColor
                        = colours.selectedColor = colours.disabledColor = Color.white;
                    // Pressing still darkens the slot a little, even though every other state is
                    // plain white.
                    colours.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
                    colours.colorMultiplier = 1f;
                }

                button.colors = colours;
                if (button.targetGraphic != null)
                {
                    // Sets the tint at once, with no fade. Otherwise the graphic would keep its
                    // old tint until its next state change.
                    button.targetGraphic.CrossFadeColor(
                        colours.normalColor * colours.colorMultiplier, 0f, true, true);
                }
            }

            foreach (Held ground in SlotGrounds)
            {
                Image image = ground.Image;
                if (image == null)
                {
                    continue;
                }

                image.sprite = on ? CaltabexUi.BoxSprite : ground.Sprite;
                image.type = on ? Image.Type.Sliced : ground.Type;
                image.color = on ? SlotShade : ground.Colour;
                CaltabexUiDecor.Window(image, on, 1f);
            }

            foreach (KeyValuePair<Image, Color> frame in ChosenFrames)
            {
                if (frame.Key != null)
                {
                    frame.Key.color = on ? CaltabexUi.Accent : frame.Value;
                }
            }

            foreach (Image shadow in ChosenShadows)
            {
                // Only changes images whose state actually differs, so images already in the right
                // state are not touched.
                if (shadow != null && shadow.enabled == on)
                {
                    shadow.enabled = !on;
                }
            }

            foreach (Held mark in HeldMarks)
            {
                if (mark.Image == null)
                {
                    continue;
                }

                // With the look off, the sprite, type and colour taken from the game are put back,
                // so turning the switch back gives the game's own mark.
                mark.Image.sprite = on ? CaltabexUiDecor.WornMark() : mark.Sprite;
                mark.Image.type = on ? Image.Type.Sliced : mark.Type;
                mark.Image.color = on ? CaltabexUi.Accent : mark.Colour;
            }
        }

        /// <summary>
        /// The small map's frame and the game's own look of it, taken when a new
        /// one is seen.
        /// </summary>
        private static Image _mapFrame;
        private static Held _mapFrameGame;
        private static int _mapLook = -1;

        /// <summary>The message HUD last dressed, so it is dressed once.</summary>
        private static MessageHud _messages;

        /// <summary>Two lines in the centre of the screen and a log in the corner, none of it ours.</summary>
        private static void Messages()
        {
            MessageHud messages = MessageHud.instance;
            if (messages == null)
            {
                return;
            }

            // A new MessageHud instance is dressed once. Edging below still runs every tick while
            // the look is on.
            if (messages != _messages)
            {
                _messages = messages;

                if (messages.m_messageCenterText != null)
                {
                    // Dressed with a null second argument, unlike the hotbar slots, which use the
                    // single-argument form.
                    CaltabexUiSkin.Dress(messages.m_messageCenterText.gameObject, null).Show();
                }

                if (messages.m_messageText != null)
                {
                    CaltabexUiSkin.Dress(messages.m_messageText.gameObject, null).Show();
                }
            }

            if (!CaltabexUi.On)
            {
                return;
            }

            CornerHud.Edged(messages.m_messageCenterText);
            CornerHud.Edged(messages.m_messageText);
        }

        /// <summary>Run from the panel's own tick.</summary>
        public static void Tick()
        {
            Messages();

            Minimap map = Minimap.instance;
            // No map, no small root or no Image on it means there is nothing to dress this tick.
            Image frame = map != null && map.m_smallRoot != null
                ? map.m_smallRoot.GetComponent<Image>() : null;

            if (frame == null)
            {
                return;
            }

            // Dressed again only when the map's frame is new or the switch has turned.
            if (frame == _mapFrame && _mapLook == CaltabexUi.Version)
            {
                return;
            }

            // The game's look is taken only from a frame not seen before. Re-reading it from a
            // frame already dressed would store our look as the game's.
            if (frame != _mapFrame)
            {
                _mapFrame = frame;
                _mapFrameGame = new Held
                {
                    Image = frame,
                    Sprite = frame.sprite,
                    Type = frame.type,
                    Colour = frame.color,
                };
            }

            // Stored before dressing, so the early return above holds until the switch turns
            // again.
            _mapLook = CaltabexUi.Version;
            bool on = CaltabexUi.On;

            frame.sprite = on ? CaltabexUiDecor.WindowSprite() : _mapFrameGame.Sprite;
            frame.type = on ? Image.Type.Sliced : _mapFrameGame.Type;
            frame.color = on ? CaltabexUi.PanelColour : _mapFrameGame.Colour;

            CaltabexUiDecor.Window(frame, on, 1f);
        }
    }
}
