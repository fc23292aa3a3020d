/*
 * Draws a heading strip on the HUD and updates it through Tick, which each call rebuilds the strip
 * if needed, places and scales it, refreshes the direction letters and reads the heading from the
 * main camera. Three sources feed the moving marks: saved markers from MarkerStore, the latest
 * death pin, and boss pins read from the minimap's private pin list. Each source refreshes its
 * data at most every half second, but every active mark is laid again each call. All state is
 * static and shared. Without Init, Position stays null and the strip keeps its automatic place.
 * The Graves list is filled by a Harmony postfix on TombStone.Awake and is read when deciding
 * whether a death pin can be removed.
 */
using System;
using System.Collections.Generic;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Markers;
using Jotunn.Managers;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI
{
    // A heading strip across the top of the HUD: cardinal letters and ticks laid out around the
    // camera's heading (north at 0 deg), plus the nearest saved markers, the player's latest grave
    // and the undefeated boss pins. The mark closest to the middle gets its name and distance.
    internal static class Compass
    {
        /// <summary>
        /// Size of the fixed pool of boss icons; boss pins beyond this many are not shown.
        /// </summary>
        private const int BossCount = 12;
        /// <summary>
        /// Unscaled time before which UpdateBosses reuses its last result; zero forces a refresh on
        /// the next call.
        /// </summary>
        private static float _nextBosses;
        private const float Width = 600f;
        private const float Height = 46f;
        private const float TopMargin = 14f;
        /// <summary>
        /// Degrees from the heading to either end of the strip, so the strip covers 180 degrees
        /// across Width, about 3.33 units per degree.
        /// </summary>
        private const float HalfView = 90f;
        /// <summary>
        /// Share of HalfView after which marks and the base line fade; at 0.65 the fade starts 58.5
        /// degrees off the heading and reaches zero at 90.
        /// </summary>
        private const float FadeFrom = 0.65f;
        /// <summary>
        /// 360 / 15 gives 24 ticks, eight of which (every 45 degrees) also carry a direction
        /// letter.
        /// </summary>
        private const int TickStep = 15;
        /// <summary>
        /// Horizontal meters, compared squared against Flat's result.
        /// </summary>
        private const float MarkerRange = 500f;
        private const int MarkerCount = 12;
        /// <summary>
        /// Seconds between data refreshes for markers, the grave and bosses alike.
        /// </summary>
        private const float MarkerRefresh = 0.5f;
        private static TMP_Text _markerLabel;
        /// <summary>
        /// Mark whose name the label currently shows; together with _labelledMeters it lets
        /// LabelMiddle skip rewriting unchanged text.
        /// </summary>
        private static Mark _labelled;
        /// <summary>
        /// Hud the strip was built under; a different Hud instance makes Tick rebuild.
        /// </summary>
        private static Hud _builtFor;
        private static RectTransform _root;
        /// <summary>
        /// Root canvas cache, filled through the ref parameter of HudPlacement.RootCanvas.
        /// </summary>
        private static RectTransform _canvas;
        private static Image _line;
        private static float _nextMarkers;
        private static OwnPosition _position;
        private static Sprite _fade;
        private static Sprite _triangle;

        // The player's latest death pin: once they have stood near it for a while and none of
        // their own graves is left around it, the pin is taken off the map.
        private const float GraveCheckRange = 15f;
        /// <summary>
        /// Radius around the death pin within which one of the player's tombstones still counts as
        /// there.
        /// </summary>
        private const float GraveSearchRange = 50f;
        /// <summary>
        /// Seconds the player must stay within GraveCheckRange before the tombstones are searched.
        /// </summary>
        private const float GraveCheckDelay = 3f;
        private static Mark _grave;
        /// <summary>
        /// Pin the grave mark follows; null keeps the grave icon hidden.
        /// </summary>
        private static Minimap.PinData _gravePin;
        private static float _nextGrave;

        private static readonly Color BossColor = new Color(0.85f, 0.35f, 0.95f, 1f);
        private static readonly Mark[] Bosses = new Mark[BossCount];
        private static readonly string[] LabelKeys =
        {
            "compass.n", "compass.ne", "compass.e", "compass.se",
            "compass.s", "compass.sw", "compass.w", "compass.nw"
        };
        private static readonly Color LineColor = new Color(1f, 1f, 1f, 0.55f);
        private static readonly Color TickColor = new Color(1f, 1f, 1f, 0.7f);
        private static readonly Color LabelColor = new Color(0.95f, 0.92f, 0.85f, 1f);
        private static readonly Color MarkerColor = new Color(1f, 0.72f, 0.25f, 1f);
        /// <summary>
        /// -1 never equals a rounded square root, so the first label after a build always writes
        /// its text.
        /// </summary>
        private static int _labelledMeters = -1;
        /// <summary>
        /// Letters and ticks; their Angle never changes, so they are laid only when the heading
        /// moves.
        /// </summary>
        private static readonly List<Mark> Fixed = new List<Mark>();
        private static readonly TMP_Text[] Labels = new TMP_Text[8];
        private static readonly Mark[] Markers = new Mark[MarkerCount];
        /// <summary>
        /// Reusable working list of the nearest markers, unsorted, never longer than MarkerCount.
        /// </summary>
        private static readonly List<Marker> Nearest = new List<Marker>(MarkerCount);
        /// <summary>
        /// Loc.Version the letters were last read for; -1 forces a read after each Build.
        /// </summary>
        private static int _labelsLanguage = -1;
        /// <summary>
        /// NaN makes the first Tick after a build lay the fixed marks regardless of heading.
        /// </summary>
        private static float _lastHeading = float.NaN;
        /// <summary>
        /// Buffer for GetWorldCorners, reused so Place allocates nothing.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly Color GraveColor = new Color(0.95f, 0.45f, 0.4f, 1f);
        /// <summary>
        /// Unscaled time the player was first seen within GraveCheckRange of the death pin; -1
        /// while away.
        /// </summary>
        private static float _nearGraveSince = -1f;
        /// <summary>
        /// Direct reference to Minimap's private m_pins list, used for both boss and death pins.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        /// <summary>
        /// Every TombStone seen since its Awake, other players' included; destroyed ones become
        /// null and are pruned in UpdateGrave and Emptied.
        /// </summary>
        private static readonly List<TombStone> Graves = new List<TombStone>();

        /// <summary>
        /// Needs _root to exist, since every icon is parented to it; Build calls this after
        /// creating the root.
        /// </summary>
        private static void BuildBosses()
        {
            for (int b = 0; b < Bosses.Length; b++)
            {
                var icon = new GameObject("Boss", typeof(RectTransform));
                var rt = (RectTransform)icon.transform;
                rt.SetParent(_root, false);
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(16f, 16f);
                rt.anchoredPosition = new Vector2(0f, -19f);
                var img = icon.AddComponent<Image>();
                img.sprite = PinSprite(Minimap.PinType.Boss);
                // With the map's boss icon, white keeps the sprite's own colors; with no sprite
                // the Image draws a plain square in BossColor.
                img.color = img.sprite != null ? Color.white : BossColor;
                img.preserveAspect = true;
                img.raycastTarget = false;
                Bosses[b] = new Mark { Rect = rt, Graphic = img, LabelColor = BossColor };
                icon.SetActive(false);
            }

            // Forces UpdateBosses to read the pins on its next call.
            _nextBosses = 0;
        }

        // The kind's own minimap icon, or null when the map has none.
        private static Sprite PinSprite(Minimap.PinType type)
        {
            // Linear search of the map's icon table; the first entry of the requested type wins.
            Minimap map = Minimap.instance;
            if (map == null || map.m_icons == null) return null;
            foreach (Minimap.SpriteData data in map.m_icons)
                if (data.m_name == type) return data.m_icon;
            return null;
        }

        // Every half second: the unchecked boss pins on the map, up to twelve.
        private static bool UpdateBosses()
        {
            // Bosses[0] is null until the first Build has run.
            if (Bosses[0] == null) return false;
            if (!Cfg.CompassBosses.Value || Minimap.instance == null)
            {
                foreach (Mark mark in Bosses)
                    if (mark.Rect.gameObject.activeSelf) mark.Rect.gameObject.SetActive(false);
                return false;
            }

            // Between refreshes the icons keep their last positions; kept > 0 exactly when the
            // first slot is active, so that slot's state answers the same question.
            if (Time.unscaledTime < _nextBosses) return Bosses[0].Rect.gameObject.activeSelf;
            _nextBosses = Time.unscaledTime + MarkerRefresh;

            List<Minimap.PinData> pins = MapPins(Minimap.instance);
            int kept = 0;

            if (pins != null)
            {
                // Pins fill the pool in map list order, not by distance, so with more than twelve
                // bosses the later ones in the list are left out however close they are.
                for (int i = 0; i < pins.Count && kept < Bosses.Length; i++)
                {
                    Minimap.PinData pin = pins[i];
                    if (pin == null || pin.m_type != Minimap.PinType.Boss || pin.m_checked)
                        continue;

                    Mark mark = Bosses[kept++];
                    mark.Position = pin.m_pos;
                    mark.Name = Localization.instance != null ? Localization.instance.Localize(pin.m_name) : pin.m_name;
                }
            }

            // Slots past kept are deactivated, so a pin that was crossed off since the last
            // refresh disappears.
            for (int b = 0; b < Bosses.Length; b++)
            {
                bool show = b < kept;
                if (Bosses[b].Rect.gameObject.activeSelf != show)
                    Bosses[b].Rect.gameObject.SetActive(show);
            }

            return kept > 0;
        }

        internal static void Init()
        {
            // Ties the strip's placement to its config entries; until this runs, Place leaves the
            // strip at its automatic spot.
            _position = new OwnPosition(Cfg.CompassMoved, Cfg.CompassX, Cfg.CompassY, (OwnPosition.TakeOldPlace)Cfg.TakeOldCompassPlace);
        }

        internal static void SeedPosition()
        {
            // Tells the position whether the strip already exists; does nothing before Init.
            _position?.Seed(_root != null);
        }

        internal static OwnPosition Position => _position;

        public static void Tick()
        {
            Hud hud = Hud.instance;
            Player player = Player.m_localPlayer;
            Camera camera = Utils.GetMainCamera();
            // When switched off or when the game objects are missing, the strip is hidden but
            // kept, so it can reappear without a rebuild.
            if (!Cfg.Compass.Value || hud == null || hud.m_rootObject == null || player == null || camera == null)
            {
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }

            // A strip built for an older Hud went with it: rebuild.
            if (_root == null || _builtFor != hud) Build(hud);
            if (_root == null) return;

            // While the HUD is hidden or the player dead, nothing below runs, so no placement or
            // mark work is done.
            bool shown = hud.IsVisible() && !player.IsDead();
            if (_root.gameObject.activeSelf != shown) _root.gameObject.SetActive(shown);
            if (!shown) return;

            Place();
            Relabel();

            Vector3 f = camera.transform.forward;
            // Atan2(x, z) gives 0 facing +z and 90 facing +x; Follow uses the same convention, so
            // headings and bearings compare directly.
            float heading = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;

            // All three run every call even though each refreshes its data only every half second;
            // each result says whether that kind has marks to lay.
            bool haveMarkers = UpdateMarkers(player);
            bool haveGrave = UpdateGrave(player);
            bool haveBosses = UpdateBosses();

            // The letters and ticks only move when the heading does.
            if (float.IsNaN(_lastHeading) || Mathf.Abs(Mathf.DeltaAngle(heading, _lastHeading)) >= 0.05f)
            {
                _lastHeading = heading;
                foreach (Mark mark in Fixed)
                    Lay(mark, heading);
            }

            // With no moving marks the name label is hidden and the per-mark work is skipped.
            if (!haveMarkers && !haveGrave && !haveBosses)
            {
                if (_markerLabel != null && _markerLabel.enabled) _markerLabel.enabled = false;
                return;
            }

            // Moving marks are followed every call because the player's own movement changes their
            // bearing and distance even when the heading is unchanged.
            Vector3 at = player.transform.position;
            if (haveMarkers)
                foreach (Mark mark in Markers)
                    if (mark.Rect.gameObject.activeSelf) Follow(mark, at, heading);
            if (haveGrave) Follow(_grave, at, heading);
            if (haveBosses)
                foreach (Mark mark in Bosses)
                    if (mark.Rect.gameObject.activeSelf) Follow(mark, at, heading);

            // Runs after every Follow so it compares angles computed in this same call.
            LabelMiddle(heading);
        }

        // Names the visible mark nearest the middle of the strip, with its distance.
        private static void LabelMiddle(float heading)
        {
            if (_markerLabel == null) return;

            // Candidates are checked as markers, then grave, then bosses; Nearer takes only a
            // strictly smaller offset, so on a tie the earlier kind keeps the label.
            Mark best = null;
            float least = float.MaxValue;
            foreach (Mark mark in Markers)
                Nearer(mark, heading, ref best, ref least);
            Nearer(_grave, heading, ref best, ref least);
            foreach (Mark mark in Bosses)
                Nearer(mark, heading, ref best, ref least);

            bool show = best != null;
            if (_markerLabel.enabled != show) _markerLabel.enabled = show;
            if (!show) return;

            // Text is rebuilt only when the mark or its whole-meter distance changes, so standing
            // still creates no new strings.
            if (best != _labelled || best.Meters != _labelledMeters)
            {
                _labelled = best;
                _labelledMeters = best.Meters;
                _markerLabel.text = best.Name.ToUpperInvariant() + "  " + best.Meters + " m";
            }

            // The label slides sideways with the mark but keeps its own height below the strip.
            _markerLabel.rectTransform.anchoredPosition = new Vector2(best.Rect.anchoredPosition.x, _markerLabel.rectTransform.anchoredPosition.y);
            Color color = best.LabelColor;
            // Takes the mark's current alpha so the label fades with it toward the ends.
            color.a = best.Graphic.color.a;
            _markerLabel.color = color;
        }

        private static void Nearer(Mark mark, float heading, ref Mark best, ref float least)
        {
            // Skips marks that are inactive or that Lay disabled for being out of view; off is the
            // angular distance, 0 to 180.
            if (mark == null || !mark.Rect.gameObject.activeSelf || !mark.Graphic.enabled) return;
            float off = Mathf.Abs(Mathf.DeltaAngle(heading, mark.Angle));
            if (off < least)
            {
                least = off;
                best = mark;
            }
        }

        private static void Follow(Mark mark, Vector3 at, float heading)
        {
            // Height is ignored for both bearing and distance; an offset of (300, 20, 400) gives
            // 36.87 degrees and 500 m.
            Vector3 offset = mark.Position - at;
            mark.Angle = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            mark.Meters = Mathf.RoundToInt(Mathf.Sqrt(Flat(offset)));
            Lay(mark, heading);
        }

        // Places a mark along the strip by its angle from the heading, fading it toward the ends.
        private static void Lay(Mark mark, float heading)
        {
            // DeltaAngle wraps into -180..180, so a mark at 350 with heading 10 gives -20, left of
            // the middle.
            float offset = Mathf.DeltaAngle(heading, mark.Angle);
            float share = Mathf.Abs(offset) / HalfView;
            // Out of view only the graphic is disabled, not the object, so the slot stays in use
            // and LabelMiddle skips it.
            bool visible = share <= 1f;
            if (mark.Graphic.enabled != visible) mark.Graphic.enabled = visible;
            if (!visible) return;

            // At an offset of -20 the mark sits at -20 / 90 * 300, about -66.7 units from the
            // centre; its height is kept.
            mark.Rect.anchoredPosition = new Vector2(offset / HalfView * Width * 0.5f, mark.Rect.anchoredPosition.y);
            // At share 0.9 the fade is 1 - 0.25 / 0.35, about 0.29, so a letter ends at alpha 0.29
            // and a tick at 0.7 * 0.29, about 0.2.
            float fade = share <= FadeFrom ? 1f : 1f - (share - FadeFrom) / (1f - FadeFrom);
            Color color = mark.Graphic.color;
            color.a = mark.BaseAlpha * fade;
            mark.Graphic.color = color;
        }

        // Scales the strip to the root canvas and the configured size, then puts it at the top
        // middle of the screen or at the user's own placement.
        private static void Place()
        {
            RectTransform canvas = HudPlacement.RootCanvas(_root, ref _canvas);
            // Without a root canvas the strip is neither scaled nor moved this call.
            if (canvas == null) return;

            Transform parent = _root.parent;
            float parentScale = parent != null ? Mathf.Abs(parent.lossyScale.x) : 1f;
            // Dividing by the parent's scale cancels any scale on the Hud root, so the strip's
            // world scale matches the canvas. With canvas 0.5, parent 0.5 and size 120 the local
            // scale is 1 * 1.2 = 1.2.
            float scale = parentScale > 0f ? Mathf.Abs(canvas.lossyScale.x) / parentScale : 1f;
            scale *= Cfg.CompassSize.Value / 100f;
            // Written only when changed.
            if (!Mathf.Approximately(_root.localScale.x, scale)) _root.localScale = new Vector3(scale, scale, 1f);

            // Corners are read after scaling, so min and size describe the strip as it now is in
            // world space.
            _root.GetWorldCorners(Corners);
            Vector2 min = Corners[0];
            Vector2 size = Corners[2] - Corners[0];
            HudPlacement.Frame(canvas, out Vector2 frameOrigin, out Vector2 frameSize);

            // The automatic spot is the canvas point at the horizontal middle, TopMargin plus half
            // the scaled Height below the top edge; at size 100 that is 14 + 23 = 37 units down.
            // Subtracting half the size turns it into the bottom-left corner the strip should
            // have.
            Vector2 auto = (Vector2)HudPlacement.WorldAt(canvas, new Vector2(0f, canvas.rect.height * 0.5f - TopMargin - Height * Cfg.CompassSize.Value / 100f * 0.5f)) - size * 0.5f;
            Vector2 target = auto;
            if (_position != null)
            {
                // The automatic share and the available room are handed to the position object on
                // every call.
                _position.SetAuto(HudPlacement.ShareOf(frameOrigin, frameSize, auto, size));
                _position.Room = HudPlacement.RoomInPixels(frameSize, size);
                // An older placement, if pending, is converted into a share of the frame and
                // stored quietly.
                if (_position.TakeOld(out Vector2 old))
                {
                    Vector2 oldAt = (Vector2)HudPlacement.WorldAt(canvas, old);
                    _position.SetQuietly(HudPlacement.ShareOf(frameOrigin, frameSize, oldAt - size * 0.5f, size));
                }

                // Only a moved strip uses the user's share, turned back into a bottom-left corner
                // within the frame.
                if (Cfg.CompassMoved.Value) target = HudPlacement.MinAt(frameOrigin, frameSize, size, _position.Share);
            }

            // The root is moved by the gap between the wanted and the current corner; shifts under
            // 0.01 world units are ignored.
            Vector3 shift = new Vector3(target.x - min.x, target.y - min.y, 0f);
            if (shift.sqrMagnitude > 0.0001f) _root.position += shift;
        }

        // Every half second: the twelve nearest shown markers within range.
        private static bool UpdateMarkers(Player player)
        {
            if (!Cfg.CompassMarkers.Value)
            {
                foreach (Mark mark in Markers)
                    if (mark.Rect.gameObject.activeSelf) mark.Rect.gameObject.SetActive(false);
                return false;
            }

            // Between refreshes this returns true even if the last pass found nothing; all slots
            // are then inactive and Tick's loop skips them.
            if (Time.unscaledTime < _nextMarkers) return true;
            _nextMarkers = Time.unscaledTime + MarkerRefresh;

            Vector3 at = player.transform.position;
            Nearest.Clear();
            // Squared so it compares with Flat's result without square roots: 500 m becomes
            // 250000.
            float range = MarkerRange * MarkerRange;
            IReadOnlyList<Marker> all = MarkerStore.All;
            for (int i = 0; i < all.Count; i++)
            {
                Marker marker = all[i];
                if (marker == null || MarkerStore.IsHidden(marker.Name)) continue;

                float distance = Flat(marker.Position - at);
                // Markers farther than the range, and those within one meter, are skipped.
                if (distance > range || distance < 1f) continue;

                // Once twelve are held, a new marker replaces the farthest kept one only if it is
                // nearer. The result is the twelve nearest in no particular order.
                if (Nearest.Count == MarkerCount)
                {
                    int far = Farthest(at);
                    if (Flat(Nearest[far].Position - at) > distance) Nearest[far] = marker;
                }
                else
                {
                    Nearest.Add(marker);
                }
            }

            // Slot m shows Nearest[m]; slots beyond the list's length are deactivated.
            for (int m = 0; m < Markers.Length; m++)
            {
                bool show = m < Nearest.Count;
                Mark mark = Markers[m];
                if (mark.Rect.gameObject.activeSelf != show) mark.Rect.gameObject.SetActive(show);
                if (show)
                {
                    mark.Position = Nearest[m].Position;
                    mark.Name = Nearest[m].Name;
                }
            }

            return true;
        }

        /// <summary>
        /// Squared horizontal distance with height ignored; callers either compare it with squared
        /// ranges or take its root.
        /// </summary>
        private static float Flat(Vector3 offset)
        {
            return offset.x * offset.x + offset.z * offset.z;
        }

        /// <summary>
        /// Index of the kept marker farthest from at, rescanned on each replacement over at most
        /// twelve entries; ties keep the first.
        /// </summary>
        private static int Farthest(Vector3 at)
        {
            int farthest = 0;
            float most = -1f;
            for (int i = 0; i < Nearest.Count; i++)
            {
                float distance = Flat(Nearest[i].Position - at);
                if (distance > most)
                {
                    most = distance;
                    farthest = i;
                }
            }

            return farthest;
        }

        private static void Build(Hud hud)
        {
            // Destroys the previous strip with all its children; the static arrays below are then
            // filled with new objects.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);

            _builtFor = hud;
            // Fixed is cleared because its entries pointed into the destroyed strip.
            Fixed.Clear();
            _labelsLanguage = -1;
            _lastHeading = float.NaN;
            // Marker data refreshes on the next call; the grave and boss builders reset their own
            // timers.
            _nextMarkers = 0f;

            var go = new GameObject("BV_Compass", typeof(RectTransform));
            _root = (RectTransform)go.transform;
            _root.SetParent(hud.m_rootObject.transform, false);
            _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = new Vector2(Width, Height);
            // Gives the strip its own Canvas; the CanvasGroup keeps it from taking clicks.
            go.AddComponent<Canvas>();
            CanvasGroup group = go.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            // Creation order is sibling order, and later siblings draw on top: line, letters and
            // ticks, markers, centre triangle, grave, bosses, then the name label.
            _line = NewImage("Line", FadeSprite(), LineColor);
            _line.rectTransform.sizeDelta = new Vector2(Width, 2f);
            _line.rectTransform.anchoredPosition = new Vector2(0f, -11f);

            // The health text is the model the new labels take their text settings from.
            TMP_Text model = hud.m_healthText;
            for (int angle = 0; angle < 360; angle += TickStep)
            {
                if (angle % 45 == 0)
                {
                    int index = angle / 45;
                    // North is 26 and orange, east, south and west are 22, and the diagonals 17.
                    TMP_Text label = NewLabel(model, index == 0 ? 26f : index % 2 == 0 ? 22f : 17f);
                    label.color = index == 0 ? ValheimOrange() : LabelColor;
                    Labels[index] = label;
                    // angle / 45 runs 0 to 7, matching the order of LabelKeys, so Relabel can
                    // index both arrays together.
                    Fixed.Add(new Mark { Rect = label.rectTransform, Graphic = label, Angle = angle });

                    Image tick = NewImage("Tick", null, TickColor);
                    tick.rectTransform.sizeDelta = new Vector2(2f, 10f);
                    tick.rectTransform.anchoredPosition = new Vector2(0f, -11f);
                    // A tick under each letter at the same angle; BaseAlpha keeps TickColor's 0.7
                    // after Lay applies its fade.
                    Fixed.Add(new Mark { Rect = tick.rectTransform, Graphic = tick, Angle = angle, BaseAlpha = TickColor.a });
                }
                else
                {
                    Image tick = NewImage("Tick", null, TickColor);
                    tick.rectTransform.sizeDelta = new Vector2(1.5f, 6f);
                    tick.rectTransform.anchoredPosition = new Vector2(0f, -11f);
                    // Minor ticks at the fifteen-degree steps between letters, thinner and
                    // shorter.
                    Fixed.Add(new Mark { Rect = tick.rectTransform, Graphic = tick, Angle = angle, BaseAlpha = TickColor.a });
                }
            }

            for (int m = 0; m < Markers.Length; m++)
            {
                Image marker = NewImage("Marker", null, MarkerColor);
                marker.rectTransform.sizeDelta = new Vector2(8f, 8f);
                // Rotating the square 45 degrees turns it into a diamond.
                marker.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                marker.rectTransform.anchoredPosition = new Vector2(0f, -19f);
                Markers[m] = new Mark { Rect = marker.rectTransform, Graphic = marker };
                marker.gameObject.SetActive(false);
            }

            // The centre triangle sits above the strip at x 0 and is never moved, marking the
            // heading.
            Image centre = NewImage("Centre", TriangleSprite(), ValheimOrange());
            centre.rectTransform.sizeDelta = new Vector2(12f, 8f);
            centre.rectTransform.anchoredPosition = new Vector2(0f, 29f);

            BuildGrave(hud);
            BuildBosses();

            // Created last so the name draws over every icon.
            _markerLabel = NewLabel(model, 14f);
            _markerLabel.name = "MarkerName";
            _markerLabel.rectTransform.sizeDelta = new Vector2(240f, 20f);
            _markerLabel.rectTransform.anchoredPosition = new Vector2(0f, -33f);
            _markerLabel.color = MarkerColor;
            _markerLabel.enabled = false;
            // Clears the cache so the first LabelMiddle after a build writes its text.
            _labelled = null;
            _labelledMeters = -1;

            Log.Info("Compass built.");
        }

        private static Color ValheimOrange()
        {
            // Fallback color when GUIManager has no instance.
            if (GUIManager.Instance == null) return new Color(1f, 0.63f, 0.24f);
            return GUIManager.Instance.ValheimOrange;
        }

        // Re-reads the direction letters when the language changes.
        private static void Relabel()
        {
            // Cheap check every call; the letters are reloaded only after the language version
            // changes or a build.
            if (_labelsLanguage == Loc.Version) return;
            _labelsLanguage = Loc.Version;
            for (int i = 0; i < Labels.Length; i++)
                if (Labels[i] != null) Labels[i].text = Loc.T(LabelKeys[i]);
        }

        /// <summary>
        /// Centred pivot and anchors make anchoredPosition an offset from the strip's centre;
        /// raycastTarget is off so the image takes no clicks.
        /// </summary>
        private static Image NewImage(string name, Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_root, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static TMP_Text NewLabel(TMP_Text model, float size)
        {
            var go = new GameObject("Direction", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_root, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(60f, 30f);
            rt.anchoredPosition = new Vector2(0f, 8f);
            // The text is created from the model and then passed to CaltabexUiSkin.Dress before
            // its size and layout are set.
            TextMeshProUGUI text = GameText.Add(go, model, false);
            CaltabexUiSkin.Dress(text.gameObject, null);
            text.fontSize = size;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            return text;
        }

        // The small downward-pointing marker over the middle of the strip.
        private static Sprite TriangleSprite()
        {
            // Cached in a static field, so rebuilds reuse the same sprite.
            if (_triangle != null) return _triangle;

            var texture = new Texture2D(24, 16, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "TortaTra_CompassCentre"
            };
            for (int y = 0; y < 16; y++)
            {
                // Texture rows run bottom to top, so the half width grows from 0.375 at the bottom
                // row to 11.625 at the top: narrow at the bottom, wide at the top, pointing down.
                float halfWidth = (y + 0.5f) / 16f * 12f;
                for (int x = 0; x < 24; x++)
                {
                    float fromMiddle = Mathf.Abs(x + 0.5f - 12f);
                    // The +0.5 with the clamp gives a one-pixel soft edge; at y 7 the half width
                    // is 5.625, and at x 17 the distance from the middle is 5.5, so alpha is
                    // 0.625.
                    float alpha = Mathf.Clamp01(halfWidth - fromMiddle + 0.5f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            texture.Apply();
            _triangle = Sprite.Create(texture, new Rect(0f, 0f, 24f, 16f), new Vector2(0.5f, 0.5f));
            return _triangle;
        }

        // The base line: full alpha in the middle, fading out toward both ends like the marks.
        private static Sprite FadeSprite()
        {
            // Cached like the triangle and shared across rebuilds.
            if (_fade != null) return _fade;

            var texture = new Texture2D(128, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "TortaTra_CompassLine"
            };
            for (int x = 0; x < 128; x++)
            {
                // share is 0 at the middle and nearly 1 at the ends, the same measure Lay uses; at
                // x 0 it is 0.996, giving alpha about 0.01.
                float share = Mathf.Abs((x + 0.5f) / 128f * 2f - 1f);
                float alpha = share <= FadeFrom ? 1f : 1f - (share - FadeFrom) / (1f - FadeFrom);
                texture.SetPixel(x, 0, new Color(1f, 1f, 1f, alpha));
            }

            texture.Apply();
            _fade = Sprite.Create(texture, new Rect(0f, 0f, 128f, 1f), new Vector2(0.5f, 0.5f));
            return _fade;
        }

        private static void BuildGrave(Hud hud)
        {
            // The icon is tinted GraveColor whether or not the map supplies a death sprite.
            Image icon = NewImage("Grave", DeathSprite(), GraveColor);
            icon.rectTransform.sizeDelta = new Vector2(16f, 16f);
            icon.rectTransform.anchoredPosition = new Vector2(0f, -19f);
            icon.preserveAspect = true;
            _grave = new Mark { Rect = icon.rectTransform, Graphic = icon, LabelColor = GraveColor };
            icon.gameObject.SetActive(false);
            // A new strip starts without a pin, refreshes on the next call and restarts the
            // standing timer.
            _gravePin = null;
            _nextGrave = 0f;
            _nearGraveSince = -1f;
        }

        private static Sprite DeathSprite()
        {
            Minimap map = Minimap.instance;
            // Same icon search as PinSprite, fixed to the death pin type.
            if (map == null || map.m_icons == null) return null;
            foreach (Minimap.SpriteData data in map.m_icons)
                if (data.m_name == Minimap.PinType.Death) return data.m_icon;
            return null;
        }

        private static bool UpdateGrave(Player player)
        {
            // _grave is null until the first Build.
            if (_grave == null) return false;

            bool enabled = Cfg.CompassGrave.Value && Minimap.instance != null;
            // The pin is looked up only every half second; between lookups the previous pin is
            // kept.
            if (enabled && Time.unscaledTime >= _nextGrave)
            {
                _nextGrave = Time.unscaledTime + MarkerRefresh;
                // Destroyed tombstones are pruned only once the list grows past 32 entries.
                if (Graves.Count > 32) Graves.RemoveAll(grave => grave == null);

                // Looked up again on each refresh, so a newer death pin replaces the older one.
                _gravePin = LatestDeathPin();
                if (_gravePin != null && Emptied(player, _gravePin))
                {
                    Minimap.instance.RemovePin(_gravePin);
                    Log.Info("The grave at " + _gravePin.m_pos + " is gone; its death pin was taken off the map.");
                    _gravePin = null;
                }
            }

            // When disabled the pin is hidden but not cleared.
            bool show = enabled && _gravePin != null;
            if (_grave.Rect.gameObject.activeSelf != show) _grave.Rect.gameObject.SetActive(show);
            if (!show) return false;

            _grave.Position = _gravePin.m_pos;
            // Read on every call so a language change shows at once.
            _grave.Name = Loc.T("compass.grave");
            return true;
        }

        private static Minimap.PinData LatestDeathPin()
        {
            List<Minimap.PinData> pins = MapPins(Minimap.instance);
            if (pins == null) return null;
            // Scans from the end and returns the last death pin in the list.
            for (int i = pins.Count - 1; i >= 0; i--)
                if (pins[i] != null && pins[i].m_type == Minimap.PinType.Death) return pins[i];
            return null;
        }

        // True once the player has stood near the pin long enough and no grave of theirs is left around it.
        private static bool Emptied(Player player, Minimap.PinData pin)
        {
            Vector3 at = player.transform.position;
            // Leaving the 15 m radius resets the standing timer.
            if (Flat(pin.m_pos - at) > GraveCheckRange * GraveCheckRange)
            {
                _nearGraveSince = -1f;
                return false;
            }

            // The timer starts at the first check in range. Since checks come every half second, a
            // player first seen at 10.0 is searched at 13.0.
            if (_nearGraveSince < 0f) _nearGraveSince = Time.unscaledTime;
            if (Time.unscaledTime - _nearGraveSince < GraveCheckDelay) return false;

            // Owner is 0 when there is no Game instance.
            long owner = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            float search = GraveSearchRange * GraveSearchRange;
            // Runs backwards so RemoveAt does not skip the next entry.
            for (int i = Graves.Count - 1; i >= 0; i--)
            {
                TombStone grave = Graves[i];
                if (grave == null)
                {
                    Graves.RemoveAt(i);
                    continue;
                }

                ZNetView view = grave.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // A tombstone owned by this player within 50 m of the pin means the grave is still
                // there.
                if (zdo != null && zdo.GetLong(ZDOVars.s_owner, 0L) == owner && Flat(grave.transform.position - pin.m_pos) <= search)
                    return false;
            }

            // Resetting the timer makes any later death pin wait its own three seconds.
            _nearGraveSince = -1f;
            return true;
        }

        /// <summary>
        /// Shared by letters, ticks and moving marks: a UI element plus the angle and data needed
        /// to lay and label it.
        /// </summary>
        private sealed class Mark
        {
            public RectTransform Rect;
            public Graphic Graphic;
            /// <summary>
            /// World bearing in degrees, in the same convention as the heading; fixed for letters
            /// and ticks, set by Follow for moving marks.
            /// </summary>
            public float Angle;
            public string Name;
            public Vector3 Position;
            /// <summary>
            /// Horizontal distance rounded to whole meters, set by Follow.
            /// </summary>
            public int Meters;
            /// <summary>
            /// Alpha at full visibility, multiplied by Lay's fade.
            /// </summary>
            public float BaseAlpha = 1f;
            /// <summary>
            /// Color the name label takes while this mark is labelled.
            /// </summary>
            public Color LabelColor = MarkerColor;
        }

        /// <summary>
        /// Records every TombStone once its Awake has run, so Emptied can look for the player's
        /// graves without searching the scene.
        /// </summary>
        [HarmonyPatch(typeof(TombStone), "Awake")]
        private static class GraveAwakePatch
        {
            private static void Postfix(TombStone __instance)
            {
                Graves.Add(__instance);
            }
        }
    }
}
