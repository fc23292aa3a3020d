using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using HarmonyLib;
using TortaTra.Backpacks;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TortaTra.Markers
{
    // Map markers: the key that places them, their pins on the game's map, and
    // the writing sound.
    //
    // Cfg.MarkerKey over something with a hover name marks it under that name at
    // the player's position; elsewhere it asks for a name. Each marker shows as a
    // pin on the map, which a click (or the left shoulder on the gamepad, at the
    // screen centre) ticks or unticks. Set Cfg.MarkerShare for the pins to go
    // along with the game's own map sharing.

    // Small white stroke icons for the marker list's buttons, drawn once: two
    // strokes each, the pencil's second one a tip that widens along its length.
    internal static class MarkerIcons
    {
        private const int Size = 32;
        private static Sprite _tick;
        private static Sprite _pencil;
        private static Sprite _cross;

        public static Sprite Tick
        {
            get
            {
                // Each sprite is drawn on first use and cached; a destroyed texture reads as null
                // and is drawn again.
                return _tick != null ? _tick
                    : (_tick = Draw("Marker tick", new Vector4(6f, 16f, 13f, 9f), new Vector4(13f, 9f, 26f, 23f)));
            }
        }

        public static Sprite Pencil
        {
            get
            {
                return _pencil != null ? _pencil
                    : (_pencil = Draw("Marker pencil", new Vector4(10f, 10f, 24f, 24f), new Vector4(6f, 6f, 10f, 10f), true));
            }
        }

        public static Sprite Cross
        {
            get
            {
                return _cross != null ? _cross
                    : (_cross = Draw("Marker cross", new Vector4(8f, 8f, 24f, 24f), new Vector4(8f, 24f, 24f, 8f)));
            }
        }

        private static Sprite Draw(string name, Vector4 first, Vector4 second, bool tip = false)
        {
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Vector2 p = new Vector2(x + .5f, y + .5f);
                    float along;
                    // The stroke is 2.4 pixels of full ink on each side of its line. The alpha
                    // ramp ink + .5 fades across one pixel, from 2.9 out to 1.9 out.
                    float firstInk = 2.4f - Distance(p, first, out along);
                    float secondInk = tip
                        ? .9f + 1.5f * Along(p, second) - Distance(p, second, out along)
                        : 2.4f - Distance(p, second, out along);
                    float ink = Mathf.Max(firstInk, secondInk);
                    // Pixels are white, and only the alpha carries the shape, so Image.color tints
                    // the icon.
                    pixels[y * Size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(ink + .5f) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // The second argument makes the texture unreadable afterwards, which frees its CPU
            // copy; its pixels cannot be read back or changed.
            texture.Apply(false, true);

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(.5f, .5f), 100f);
            sprite.name = name;
            return sprite;
        }

        // The distance from p to the stroke, and how far along the stroke (0 to 1)
        // its nearest point lies.
        private static float Distance(Vector2 p, Vector4 stroke, out float t)
        {
            Vector2 start = new Vector2(stroke.x, stroke.y);
            Vector2 direction = new Vector2(stroke.z, stroke.w) - start;
            // A stroke whose two ends are the same point divides by zero here. None of the strokes
            // drawn above has equal ends.
            t = Mathf.Clamp01(Vector2.Dot(p - start, direction) / direction.sqrMagnitude);
            return Vector2.Distance(p, start + direction * t);
        }

        private static float Along(Vector2 p, Vector4 stroke)
        {
            float t;
            Distance(p, stroke, out t);
            return t;
        }

        // A marker panel button with the icon centred on it, in the control text colour.
        public static Button Button(Transform parent, Sprite icon)
        {
            Button button = MarkerUi.Button(string.Empty, parent, 12);
            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image))
            {
                layer = button.gameObject.layer
            };
            iconObject.transform.SetParent(button.transform, false);

            RectTransform rect = (RectTransform)iconObject.transform;
            Vector2 centre = new Vector2(.5f, .5f);
            rect.anchorMax = centre;
            rect.anchorMin = centre;
            rect.sizeDelta = new Vector2(16f, 16f);

            Image image = iconObject.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            image.color = CaltabexUi.ControlText;
            // The icon takes no raycasts, so clicks go through it to the button underneath.
            image.raycastTarget = false;
            return button;
        }
    }

    // A marker list row that lights up under the pointer: the idle children give
    // way to the tools, and the name's room shrinks to make space for them.
    internal sealed class MarkerRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private static readonly Color Lit = new Color(1f, .9f, .75f, .09f);

        public Image Background;
        public Color Rest;
        public GameObject[] Idle;
        public GameObject[] Tools;
        public RectTransform Room;
        public float RoomRest;
        public float RoomTools;

        public void Show(bool tools)
        {
            if (Background != null) Background.color = tools ? Lit : Rest;
            if (Idle != null)
                foreach (GameObject idle in Idle)
                    if (idle != null) idle.SetActive(!tools);
            if (Tools != null)
                foreach (GameObject tool in Tools)
                    if (tool != null) tool.SetActive(tools);
            if (Room != null)
                Room.offsetMax = new Vector2(-(tools ? RoomTools : RoomRest), Room.offsetMax.y);
        }

        public void OnPointerEnter(PointerEventData eventData) { Show(true); }

        public void OnPointerExit(PointerEventData eventData) { Show(false); }
    }

    internal static class MarkerKeys
    {
        // The cartography table's write effects that carry a sound, found once
        // per scene.
        private static readonly List<GameObject> Sounds = new List<GameObject>(2);
        private static ZNetScene _soundsOf;

        // The map's pins for the markers, with the marker each stands for at the
        // same index in PinMarkers. Rebuilt when the map, the switch or the
        // markers' shape changes; otherwise only their ticks are rewritten.
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        private static Minimap _pinMap;
        private static bool _pinsShown;
        private static int _pinRevision = -1;
        private static int _pinShape = -1;

        internal static bool Enabled
        {
            get { return Cfg.MarkersEnabled != null && Cfg.MarkersEnabled.Value; }
        }

        public static void Tick()
        {
            // The prompt, the list and the pins update every tick, before the early returns below,
            // so they keep working while the key is idle or turned off.
            MarkerPrompt.Tick();
            MarkerList.Tick();
            RefreshPins();

            if (!Plugin.Active || !Enabled || MarkerPrompt.IsVisible) return;
            if (!OwnKeys.IsDown(Cfg.MarkerKey)) return;

            Player player = Player.m_localPlayer;
            // This assumes a local player exists whenever the plugin is active.
            if (player.IsDead() || player.IsTeleporting()) return;

            // The position is taken now, so a name typed later still marks the spot where the key
            // was pressed, not the spot the player has walked to.
            Vector3 at = player.transform.position;
            string looked = LookedAtName(player);
            if (looked.Length > 0) Place(player, looked, at);
            else MarkerPrompt.Show(Loc.T("marker.prompt"),
                MarkerStore.Ensure() ? MarkerStore.LastName : string.Empty,
                delegate(string name) { Place(Player.m_localPlayer, name, at); });
        }

        // The hover name under the crosshair, localized and cleaned; empty when
        // nothing with a name is there.
        private static string LookedAtName(Player player)
        {
            GameObject hover = player.GetHoverObject();
            Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
            if (hoverable == null) return string.Empty;
            string name = hoverable.GetHoverName();
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return MarkerStore.Clean(Localization.instance != null
                ? Localization.instance.Localize(name) : name);
        }

        private static void Place(Player player, string name, Vector3 position)
        {
            if (player == null) return;
            name = MarkerStore.Clean(name);
            switch (MarkerStore.Add(name, position))
            {
                case MarkerStore.AddResult.Added:
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("marker.added") + ": " + name);
                    if (Cfg.MarkerSound.Value) PlayWritingSound(player.transform.position);
                    break;
                case MarkerStore.AddResult.Exists:
                    player.Message(MessageHud.MessageType.Center, Loc.T("marker.exists"));
                    break;
                case MarkerStore.AddResult.Full:
                    player.Message(MessageHud.MessageType.Center,
                        string.Format(Loc.T("marker.full"), MarkerStore.MaxMarkers));
                    break;
            }
        }

        // The cartography table's write effects, played locally.
        internal static void PlayWritingSound(Vector3 at)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            // The sounds are searched again for each new ZNetScene, because prefab references from
            // an earlier scene can go stale.
            if (!ReferenceEquals(_soundsOf, scene)) FindSounds(scene);
            LocalSound.Play(Sounds, at);
        }

        // The first prefab with a MapTable gives the write effects: the enabled
        // ones with a sound are kept, and all of them are logged.
        private static void FindSounds(ZNetScene scene)
        {
            _soundsOf = scene;
            Sounds.Clear();

            StringBuilder everything = new StringBuilder();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                MapTable table = prefab != null ? prefab.GetComponent<MapTable>() : null;
                EffectList.EffectData[] write = table != null ? table.m_writeEffects?.m_effectPrefabs : null;
                if (write == null) continue;

                foreach (EffectList.EffectData effect in write)
                {
                    GameObject sound = effect?.m_prefab;
                    if (sound == null) continue;
                    // The log lists every write effect, including disabled and silent ones, to
                    // show why the Sounds count may be lower.
                    if (everything.Length > 0) everything.Append(", ");
                    everything.Append(sound.name);
                    if (effect.m_enabled
                        && (sound.GetComponentInChildren<ZSFX>(true) != null
                            || sound.GetComponentInChildren<AudioSource>(true) != null))
                        Sounds.Add(sound);
                }

                Log.Info("Cartography table (" + prefab.name + ") write effects: "
                    + (everything.Length > 0 ? everything.ToString() : "none")
                    + "; " + Sounds.Count + " with a sound.");
                // Only the first cartography table is used. Any later prefab with a MapTable is
                // never looked at.
                return;
            }
            Log.Info("No cartography table found among the game's prefabs; markers stay silent.");
        }

        private static void RefreshPins()
        {
            Minimap map = Minimap.instance;
            bool show = Enabled && Plugin.Active && MarkerStore.Ensure();
            bool sameMap = ReferenceEquals(map, _pinMap);
            // Nothing to do when the map and the switch are unchanged and, while shown, the
            // store's revision has not moved.
            if (sameMap && show == _pinsShown && (!show || _pinRevision == MarkerStore.Revision)) return;

            // Only the ticks changed: rewrite them on the pins in place.
            if (sameMap && map != null && show && _pinsShown && _pinShape == MarkerStore.ShapeRevision)
            {
                _pinRevision = MarkerStore.Revision;
                for (int i = 0; i < Pins.Count; i++)
                    if (Pins[i] != null) Pins[i].m_checked = PinMarkers[i].Done;
                // This flag is the game's private field that makes the map redraw its pins;
                // without it the new ticks would not appear until something else forces a redraw.
                PinUpdateRequired(map) = true;
                return;
            }

            // The old pins are removed only from the map they were added to. A map that was
            // replaced took its pins with it.
            if (sameMap && map != null)
                foreach (Minimap.PinData pin in Pins)
                    if (pin != null) map.RemovePin(pin);
            Pins.Clear();
            PinMarkers.Clear();
            _pinMap = map;
            _pinsShown = show;
            _pinRevision = MarkerStore.Revision;
            _pinShape = MarkerStore.ShapeRevision;
            if (map == null || !show) return;

            Sprite rune = PinSprite(map);
            foreach (Marker marker in MarkerStore.All)
            {
                // Hidden markers get no pin, so a pin's index can differ from the marker's place
                // in the store. PinMarkers keeps the link.
                if (MarkerStore.IsHidden(marker.Name)) continue;
                Minimap.PinData pin = map.AddPin(marker.Position,
                    rune != null ? Minimap.PinType.None : Minimap.PinType.Icon3,
                    marker.Name, false, false, 0L, default(Splatform.PlatformUserID));
                if (pin == null) continue;
                if (rune != null) pin.m_icon = rune;
                pin.m_checked = marker.Done;
                Pins.Add(pin);
                PinMarkers.Add(marker);
            }
        }

        // Ticks or unticks the marker whose visible pin is nearest the point,
        // unless one of the game's own pins is within reach there.
        private static void TickOffAt(Minimap map, Vector3 at)
        {
            if (!ReferenceEquals(map, _pinMap) || !_pinsShown || Pins.Count == 0) return;
            float radius = InteractRadius(map);
            // The game's own pins come first: a click within reach of one of them ticks none of
            // the markers.
            if (ClosestGamePin(map, at, radius, true) != null) return;

            int closest = -1;
            // Only a pin closer than the map's interaction radius counts, and inactive pin
            // elements, such as those filtered off the map, are skipped.
            float best = radius;
            for (int i = 0; i < Pins.Count; i++)
            {
                Minimap.PinData pin = Pins[i];
                if (pin == null || pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
                float distance = Utils.DistanceXZ(at, pin.m_pos);
                if (distance < best)
                {
                    best = distance;
                    closest = i;
                }
            }
            if (closest >= 0) MarkerStore.SetDone(PinMarkers[closest], !PinMarkers[closest].Done);
        }

        // The map's own icon for the Icon3 pin type, shown for the markers.
        private static Sprite PinSprite(Minimap map)
        {
            if (map.m_icons == null) return null;
            foreach (Minimap.SpriteData icon in map.m_icons)
                if (icon.m_name == Minimap.PinType.Icon3) return icon.m_icon;
            return null;
        }

        private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
        private static readonly System.Func<Minimap, Vector3, float, bool, Minimap.PinData> ClosestGamePin =
            AccessTools.MethodDelegate<System.Func<Minimap, Vector3, float, bool, Minimap.PinData>>(
                AccessTools.Method(typeof(Minimap), "GetClosestPin"), null, true);
        private static readonly System.Func<Minimap, Vector3, Vector3> ScreenToWorld =
            AccessTools.MethodDelegate<System.Func<Minimap, Vector3, Vector3>>(
                AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"), null, true);
        private static readonly System.Func<Minimap, float> InteractRadius =
            AccessTools.MethodDelegate<System.Func<Minimap, float>>(
                AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius"), null, true);

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class ClickPatch
        {
            private static void Prefix(Minimap __instance, bool __runOriginal)
            {
                // A click over the marker list, or one that another prefix has cancelled, ticks
                // nothing. The game's own click handling still runs afterwards.
                if (!__runOriginal || !Enabled || !Plugin.Active || MarkerList.PointerOver) return;
                TickOffAt(__instance, ScreenToWorld(__instance, ZInput.pointerPosition));
            }
        }

        // The gamepad's left shoulder on the large map ticks the marker at the
        // screen centre.
        [HarmonyPatch(typeof(Minimap), "UpdateMap")]
        private static class PadPatch
        {
            /// <summary>
            /// Running last lets the __runOriginal check see the result of every other prefix on
            /// UpdateMap.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Minimap __instance, bool takeInput, bool __runOriginal)
            {
                if (!__runOriginal || !takeInput || __instance.m_mode != Minimap.MapMode.Large
                        || !Enabled || !Plugin.Active || !ZInput.GetButtonDown("JoyTabLeft")) return;
                TickOffAt(__instance, ScreenToWorld(__instance,
                    new Vector3(Screen.width / 2, Screen.height / 2)));
            }
        }

        // With Cfg.MarkerShare on, the marker pins are saved into the game's own
        // shared map data for the duration of the call, under the Icon3 type, and
        // put back afterwards.
        [HarmonyPatch(typeof(Minimap), "GetSharedMapData")]
        private static class SharePatch
        {
            private static void Prefix(Minimap __instance, out bool __state)
            {
                __state = Cfg.MarkerShare != null && Cfg.MarkerShare.Value && ReferenceEquals(__instance, _pinMap) && _pinsShown && Pins.Count > 0;
                if (!__state) return;
                foreach (Minimap.PinData pin in Pins)
                    if (pin != null) { pin.m_save = true; if (pin.m_type == Minimap.PinType.None) pin.m_type = Minimap.PinType.Icon3; }
            }

            /// <summary>
            /// A finalizer runs even when GetSharedMapData throws. The pins always go back to
            /// unsaved, so they are never written into the player's own map save.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                if (!__state) return;
                UnityEngine.Sprite rune = _pinMap != null ? MarkerKeys.PinSprite(_pinMap) : null;
                // The type returns to None only when the rune sprite still exists, matching how
                // the pins were first added.
                foreach (Minimap.PinData pin in Pins) if (pin != null) { pin.m_save = false; if (rune != null) pin.m_type = Minimap.PinType.None; }
            }
        }

        private static readonly List<Marker> PinMarkers = new List<Marker>();
    }
}
