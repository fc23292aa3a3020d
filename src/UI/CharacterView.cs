using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TortaTra.UI
{
    /// <summary>
    /// The figure on the character panel, turned by dragging across it
    ///
    /// A copy of the player's own prefab, standing in an empty room high above
    /// the world (ZNetView.m_forceDisableInit is set while the room is switched
    /// on, so the copy's ZNetView does not register with the network). Most of the
    /// copy's components are taken off; VisEquipment is dressed with the player's
    /// own values every frame it is shown, and the animator is driven out of the
    /// sleeping stance before the first frame.
    ///
    /// The copy is garnish: every one of those is guarded, and if any of it fails
    /// the view simply stays empty and the log says why.
    /// </summary>
    internal static class CharacterView
    {
        private const float CameraDistance = 4.6f;
        private const float CameraHeight = 1f;
        private const float LookHeight = 0.95f;
        private const float FieldOfView = 30f;
        private const int FaceSize = 128;

        private static readonly Vector3 RoomPosition = new Vector3(0f, 5000f, 0f);
        private static readonly Color Backdrop = new Color(0.07f, 0.05f, 0.04f, 1f);
        private static readonly Color BackdropLight = new Color(0.27f, 0.2f, 0.15f, 1f);
        private static readonly Color AmbientLight = new Color(0.42f, 0.47f, 0.52f, 1f);

        private static readonly string[] IntFields =
        {
            "m_leftItem", "m_rightItem", "m_chestItem", "m_legItem", "m_helmetItem", "m_shoulderItem",
            "m_beardItem", "m_hairItem", "m_utilityItem", "m_leftBackItem", "m_rightBackItem",
            "m_shoulderItemVariant", "m_leftItemVariant", "m_leftBackItemVariant", "m_rightItemQuality",
            "m_rightBackItemQuality", "m_shoulderItemQuality", "m_leftItemQuality", "m_leftBackItemQuality",
            "m_modelIndex",
        };
        private static readonly string[] TextFields = { "m_trinketItem" };
        private static readonly string[] ColourFields = { "m_skinColor", "m_hairColor" };

        private static GameObject _room;
        private static GameObject _copy;
        private static VisEquipment _look;
        private static Camera _camera;
        private static Light[] _lights;
        private static RenderTexture _texture;
        private static float _yaw;
        private static int _nextLayerCheck;
        private static bool _failed;
        private static AccessTools.FieldRef<VisEquipment, int>[] _ints;
        private static AccessTools.FieldRef<VisEquipment, string>[] _texts;
        private static AccessTools.FieldRef<VisEquipment, Vector3>[] _colours;
        private static GameObject _plate;
        private static RenderTexture _face;
        private static int _faceLook;
        private static int _open;
        private static int _layer = -1;
        private static int _childCount = -1;
        private static int _madeFrame = -1;

        /// The small picture of the head, or null while there is none
        public static Texture Face => _face != null && _face.IsCreated() ? _face : null;

        /// Keeps the head picture up to date; it is drawn again only when the
        /// player's look has changed
        public static void KeepFace()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _failed) return;

            if (_room == null)
            {
                if (Build())
                {
                    _madeFrame = Time.frameCount;
                    // With no panel open the freshly built room is switched off again, so the copy
                    // costs nothing until a view or the face needs it.
                    if (_open == 0) _room.SetActive(false);
                }
                return;
            }
            // Not in the frame the copy was made in
            if (Time.frameCount == _madeFrame) return;

            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            int look = LookOf(zdo);
            // A missing or lost texture forces a redraw even when the look hash is unchanged;
            // otherwise only a changed hash leads past here.
            if (Face != null && look == _faceLook) return;
            _faceLook = look;

            try { DrawFace(player); }
            catch (Exception e) { Log.Warning("Character view: the face could not be drawn: " + e.Message); }
        }

        /// A hash of the look the player's ZDO carries
        private static int LookOf(ZDO zdo) =>
            (((((((zdo.GetInt(ZDOVars.s_modelIndex, 0) * 31 + zdo.GetInt(ZDOVars.s_helmetItem, 0)) * 31
                 + zdo.GetInt(ZDOVars.s_hairItem, 0)) * 31 + zdo.GetInt(ZDOVars.s_beardItem, 0)) * 31
               + zdo.GetInt(ZDOVars.s_shoulderItem, 0)) * 31 + zdo.GetInt(ZDOVars.s_shoulderItemVariant, 0)) * 31
               + zdo.GetInt(ZDOVars.s_chestItem, 0)) * 31 + zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one).GetHashCode()) * 31
               + zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one).GetHashCode();

        /// Draws the head, close, once, into a small texture kept for the row's tiles
        private static void DrawFace(Player player)
        {
            // The room is normally switched off while no panel is open, so "wake" means it has to
            // be switched on for this drawing and switched off again in the finally block; if a
            // panel is open the room stays as it is.
            bool wake = !_room.activeSelf;
            Transform camT = _camera.transform;
            Vector3 camPos = camT.localPosition;
            Quaternion camRot = camT.localRotation;
            float fov = _camera.fieldOfView;
            float aspect = _camera.aspect;
            RenderTexture was = _camera.targetTexture;
            Quaternion copyRot = _copy.transform.localRotation;
            RenderTexture big = null;
            Color bg = _camera.backgroundColor;
            bool plateOn = _plate != null && _plate.activeSelf;

            try
            {
                // A clear background and a hidden plate leave the head on a transparent square.
                // The plate's earlier state is restored afterwards.
                _camera.backgroundColor = Color.clear;
                if (plateOn) _plate.SetActive(false);
                if (wake) { _room.SetActive(true); StandUp(); }
                Dress(player);
                // Two updates so the equipment is on the body before it is drawn
                _look.CustomUpdate(0f, Time.time);
                _look.CustomUpdate(0f, Time.time);
                KeepOnLayer();

                // The figure is faced straight at the camera for the portrait, whatever yaw the
                // panel has; its rotation is restored afterwards.
                _copy.transform.localRotation = Quaternion.identity;
                // The helmet attach point is taken into room space. Without it the head is assumed
                // at 1.6 above the feet. Both are lowered by 0.04.
                Vector3 head = (_look.m_helmet != null ? _room.transform.InverseTransformPoint(_look.m_helmet.position)
                    : new Vector3(0f, 1.6f, 0f)) + new Vector3(0f, -0.04f, 0f);
                // The camera sits 1.25 in front of the head and 0.03 above it, with a 28° field at
                // aspect 1, so the face fills the square.
                camT.localPosition = head + new Vector3(0f, 0.03f, 1.25f);
                camT.LookAt(_room.transform.TransformPoint(head));
                _camera.fieldOfView = 28f;
                _camera.aspect = 1f;

                if (_face == null) _face = new RenderTexture(FaceSize, FaceSize, 0, RenderTextureFormat.ARGB32) { name = "TortaTra_Face" };
                // Returning here still runs the finally block, so the camera, plate and room are
                // put back even when no face texture can be made.
                if (!_face.IsCreated() && !_face.Create()) return;
                // The head is drawn at 256×256 with a depth buffer and then blitted down to the
                // 128×128 face, which softens the edges. The temporary texture is always handed
                // back in the finally block.
                big = RenderTexture.GetTemporary(256, 256, 24, RenderTextureFormat.ARGB32);
                _camera.targetTexture = big;
                Render();
                Graphics.Blit(big, _face);
            }
            finally
            {
                _camera.targetTexture = was;
                _camera.fieldOfView = fov;
                _camera.aspect = aspect;
                camT.localPosition = camPos;
                camT.localRotation = camRot;
                _copy.transform.localRotation = copyRot;
                _camera.backgroundColor = bg;
                if (plateOn) _plate.SetActive(true);
                if (big != null) RenderTexture.ReleaseTemporary(big);
                if (wake && _open == 0) _room.SetActive(false);
            }
        }

        internal static VisEquipment Copy => _look;

        /// A picture box that draws the copy; drag across it to turn the figure
        public static RawImage NewView(RectTransform parent)
        {
            GameObject holder = new GameObject("BV_CharacterView", typeof(RectTransform));
            RectTransform rt = (RectTransform)holder.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            RawImage image = holder.AddComponent<RawImage>();
            image.color = Color.white;
            image.raycastTarget = true;
            holder.AddComponent<Drawer>();
            return image;
        }

        /// The option let go or unloaded; nothing kept between visits
        public static void Clear()
        {
            if (_room != null) Object.Destroy(_room);
            _room = null;
            _copy = null;
            _look = null;
            _camera = null;
            _lights = null;
            _childCount = -1;
            _nextLayerCheck = 0;
            if (_texture != null)
            {
                _texture.Release();
                Object.Destroy(_texture);
            }
            _texture = null;
            _faceLook = 0;
        }

        /// One frame of the open panel: dress the copy, keep it put, draw it
        private static void Draw(RawImage image)
        {
            Player player = Player.m_localPlayer;
            if (player == null || _failed) return;

            if (_room == null && !Build()) return;

            Dress(player);
            KeepOnLayer();

            _copy.transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
            if (!SizeTexture(image)) return;
            if (image.texture != _texture) image.texture = _texture;
            Render();
        }

        /// The camera by hand, with the game's own directional light switched off
        /// while it renders. Fog is switched off and the ambient is flat for the
        /// one frame, so nothing of the world bleeds in behind the figure.
        private static void Render()
        {
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            bool sunOn = sun != null && sun.enabled;
            bool fog = RenderSettings.fog;
            AmbientMode ambientMode = RenderSettings.ambientMode;
            Color ambient = RenderSettings.ambientLight;
            SphericalHarmonicsL2 probe = RenderSettings.ambientProbe;
            try
            {
                // The game's sun is switched off for this one render and switched back on only if
                // it was on before. Fog, the ambient mode, the ambient colour and the probe are
                // all saved first and put back in the finally block, so the world's own cameras
                // never see the flat lighting.
                if (sunOn) sun.enabled = false;
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = AmbientLight;
                SphericalHarmonicsL2 sh = new SphericalHarmonicsL2();
                sh.AddAmbientLight(AmbientLight);
                RenderSettings.ambientProbe = sh;

                // The room's lights are on only for the duration of this render. The finally block
                // checks each one for null, because a light can be destroyed along with the room.
                foreach (Light l in _lights) l.enabled = true;
                _camera.Render();
            }
            finally
            {
                foreach (Light l in _lights) if (l != null) l.enabled = false;
                if (sunOn) sun.enabled = true;
                RenderSettings.fog = fog;
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientLight = ambient;
                RenderSettings.ambientProbe = probe;
            }
        }

        /// Follows the picture box: its size in screen pixels, antialiased
        private static bool SizeTexture(RawImage image)
        {
            Rect r = image.rectTransform.rect;
            Canvas canvas = image.canvas;
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            // The texture's size is the box's size in screen pixels, held between 64 and 2048. For
            // example, a 300×500 box on a canvas scaled 1.5 gives 450×750, with aspect 0.6.
            int w = Mathf.Clamp(Mathf.RoundToInt(r.width * scale), 64, 2048);
            int h = Mathf.Clamp(Mathf.RoundToInt(r.height * scale), 64, 2048);

            if (_texture != null && _texture.width == w && _texture.height == h)
            {
                // The face drawing swaps the camera's target for a while, so the panel's texture
                // is put back here even when its size is unchanged.
                if (_camera.targetTexture != _texture)
                {
                    _camera.targetTexture = _texture;
                    _camera.aspect = (float)w / h;
                }
                return true;
            }

            if (_texture != null)
            {
                // The camera lets go of the old texture before it is released, so it never renders
                // into a destroyed target.
                _camera.targetTexture = null;
                _texture.Release();
                Object.Destroy(_texture);
            }

            _texture = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            { name = "TortaTra_CharacterView", antiAliasing = 4 };
            // Four-sample antialiasing is tried first. If that cannot be created it falls back to
            // none, and only if that also fails does the view show nothing this frame.
            if (!_texture.Create())
            {
                _texture.antiAliasing = 1;
                if (!_texture.Create()) return false;
            }

            _camera.targetTexture = _texture;
            _camera.aspect = (float)w / h;
            return true;
        }

        // ---------------------------------------------------------------- build

        private static bool Build()
        {
            GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (prefab == null) return false;

            _layer = FreeLayer();
            if (_layer < 0) { Fail("no free layer for the character view; it stays empty."); return false; }

            try
            {
                _room = new GameObject("BV_CharacterRoom");
                // The room is off before the prefab is copied into it, so the copy's components do
                // not wake up while still whole. They run only after Strip, when the room is
                // switched on.
                _room.SetActive(false);
                _room.transform.position = RoomPosition;

                _copy = Object.Instantiate(prefab, _room.transform, false);
                _copy.name = "Copy";
                _copy.transform.localPosition = Vector3.zero;
                Strip(_copy);

                _look = _copy.GetComponent<VisEquipment>();
                // Clear destroys the half-made room. Fail has set _failed, so no further attempt
                // is made.
                if (_look == null) { Fail("the player has no VisEquipment; the character view stays empty."); Clear(); return false; }

                foreach (Animator a in _copy.GetComponentsInChildren<Animator>(true))
                {
                    // AlwaysAnimate keeps the animator running although no game camera sees the
                    // figure. Keeping its state on disable means closing and reopening the panel
                    // does not reset the pose.
                    a.updateMode = AnimatorUpdateMode.Normal;
                    a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    a.keepAnimatorStateOnDisable = true;
                }

                BuildCamera();
                SetLayer(_copy.transform);

                // The flag is cleared in a finally block, so other ZNetViews are never left
                // disabled even if switching the room on throws.
                ZNetView.m_forceDisableInit = true;
                try { _room.SetActive(true); }
                finally { ZNetView.m_forceDisableInit = false; }

                StandUp();
                return true;
            }
            catch (Exception e)
            {
                Fail("the character view could not be made: " + e.Message);
                Clear();
                return false;
            }
        }

        /// Asleep on the prefab: the wake-up flag is cleared and the animator
        /// driven through, so the first frame rendered is the useful one rather
        /// than a half-lain one
        private static void StandUp()
        {
            foreach (Animator a in _copy.GetComponentsInChildren<Animator>(true))
            {
                if (a.runtimeAnimatorController == null) continue;
                a.SetBool("wakeup", false);
                // Eight one-second steps run the animator well past the wake-up transition without
                // waiting any real frames.
                for (int i = 0; i < 8; i++) a.Update(1f);
            }
        }

        /// Everything that would run on the copy taken off it
        ///
        /// Behaviours, colliders, bodies, sounds, lights and joints go, except
        /// VisEquipment, ZNetView and the cloth simulation. A part that another
        /// one asks for under [RequireComponent] stays until that one is gone;
        /// removal is tried in a few passes.
        private static void Strip(GameObject copy)
        {
            // Transforms, VisEquipment, ZNetView and anything in a MagicaCloth namespace are kept;
            // everything else that runs, collides, sounds or shines is listed for removal.
            List<Component> doomed = new List<Component>();
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform || c is VisEquipment || c is ZNetView) continue;
                string space = c.GetType().Namespace;
                if (space != null && space.StartsWith("MagicaCloth", StringComparison.Ordinal)) continue;
                if (c is MonoBehaviour || c is Collider || c is Rigidbody ||
                    c is AudioSource || c is Light || c is Joint)
                    doomed.Add(c);
            }

            // Each pass can free parts that an earlier pass still required. This stops after eight
            // passes or after a pass that removed nothing, so a cycle of requirements cannot loop
            // forever.
            for (int pass = 0; pass < 8 && doomed.Count > 0; pass++)
            {
                bool removed = false;
                // The loop goes backwards so RemoveAt does not skip entries. DestroyImmediate
                // removes each part at once, so Needed sees the object as it is now.
                for (int i = doomed.Count - 1; i >= 0; i--)
                {
                    Component c = doomed[i];
                    // Destroying one part can destroy another with it; such entries compare equal
                    // to null and are simply dropped.
                    if (c == null) { doomed.RemoveAt(i); continue; }
                    if (Needed(c)) continue;
                    Object.DestroyImmediate(c);
                    doomed.RemoveAt(i);
                    removed = true;
                }
                if (!removed) break;
            }

            if (doomed.Count > 0)
                Log.Warning("Character view: " + doomed.Count + " part(s) of the copy could not be taken off; it is shown as it is.");
        }

        /// A component here because another one on the same object asks for it
        /// under [RequireComponent], inherited attributes included
        private static bool Needed(Component part)
        {
            Type type = part.GetType();
            foreach (Component other in part.GetComponents<Component>())
            {
                if (other == null || other == part) continue;
                // The attributes are read with inheritance, so a requirement declared on a base
                // class counts too. A required type matches any subclass of it.
                foreach (RequireComponent rc in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    if (Requires(rc.m_Type0, type) || Requires(rc.m_Type1, type) || Requires(rc.m_Type2, type))
                        return true;
            }
            return false;
        }

        private static bool Requires(Type required, Type type)
        {
            return required != null && required.IsAssignableFrom(type);
        }

        // --------------------------------------------------------------- camera

        private static void BuildCamera()
        {
            GameObject camGo = new GameObject("Camera");
            camGo.transform.SetParent(_room.transform, false);
            camGo.transform.localPosition = new Vector3(0f, CameraHeight, CameraDistance);
            // The camera is aimed at 0.95 above the room's origin from 4.6 away and 1 up, a slight
            // downward look at the body's middle.
            camGo.transform.LookAt(_room.transform.position + new Vector3(0f, LookHeight, 0f));

            _camera = camGo.AddComponent<Camera>();
            _camera.enabled = false;
            // The camera culls everything but the room's layer, and the lights light only that
            // layer, so neither the world nor the figure crosses over.
            _camera.cullingMask = 1 << _layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = Backdrop;
            _camera.fieldOfView = FieldOfView;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 20f;
            _camera.allowHDR = false;
            _camera.useOcclusionCulling = false;
            // Nothing is drawn but what is on the room's layer: plate and shadow
            // are quads here too, and the sun and fog are off for the frame
            Scenery();
            _lights = new[]
            {
                NewLight("Key", Quaternion.Euler(FieldOfView, 150f, 0f), new Color(1f, 0.97f, 0.92f), 1.15f),
                NewLight("Rim", Quaternion.Euler(20f, -30f, 0f), new Color(0.65f, 0.82f, 1f), 0.70f),
            };
        }

        /// The stone plate behind the figure and the soft shadow under it
        private static void Scenery()
        {
            Shader unlit = Shader.Find("UI/Default");
            if (unlit == null)
            {
                Log.Debug("Character view: no UI/Default shader; the plain background stays.");
                return;
            }

            // The plate stands behind the figure, turned to face the camera
            Texture2D plate = Radial("TortaTra_ViewPlate", 64, BackdropLight, Backdrop);
            // The quad is turned 180° so its front faces the camera on the +z side; at -1.5 it
            // sits behind the figure.
            _plate = Quad("Plate", unlit, plate,
                new Vector3(0f, LookHeight, -1.5f),
                Quaternion.Euler(0f, 180f, 0f), new Vector3(5f, 5f, 1f));

            // Flat on the floor, about where the feet are, no more than a soft oval
            Texture2D shadow = Radial("TortaTra_ViewShadow", 64,
                new Color(0f, 0f, 0f, 0.65f), new Color(0f, 0f, 0f, 0f));
            // The shadow is laid flat and raised 0.02 above the floor so it does not flicker
            // against the feet.
            Quad("Shadow", unlit, shadow,
                new Vector3(0f, 0.02f, 0f), Quaternion.Euler(90f, 0f, 0f),
                new Vector3(1.3f, 0.8f, 1f));
        }

        private static GameObject Quad(string name, Shader shader, Texture2D texture, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            if (col != null) Object.DestroyImmediate(col);
            go.transform.SetParent(_room.transform, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            go.transform.localScale = scale;
            go.layer = _layer;
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            // Each quad gets its own material, which is owned by the room and dies with it.
            r.sharedMaterial = new Material(shader) { mainTexture = texture };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        /// A fade from the middle to the edge, shared by both quads
        private static Texture2D Radial(string name, int size, Color middle, Color edge)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            float half = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distance is measured from pixel centres, scaled so the edge midpoint is 1.
                    // For a size of 64, pixel 0 gives (0.5−32)/32 ≈ −0.98, and corners are clamped
                    // to 1.
                    float dx = (x + 0.5f - half) / half;
                    float dy = (y + 0.5f - half) / half;
                    float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    float f = d * d * (3f - 2f * d); // smoothstep: no visible ring where it ends
                    pixels[y * size + x] = Color.Lerp(middle, edge, f);
                }
            t.SetPixels(pixels);
            // Passing true frees the CPU copy of the pixels once they are uploaded; the texture is
            // not written again.
            t.Apply(false, true);
            return t;
        }

        private static Light NewLight(string name, Quaternion rotation, Color color, float intensity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_room.transform, false);
            go.transform.localRotation = rotation;
            Light l = go.AddComponent<Light>();
            l.type = UnityEngine.LightType.Directional;
            l.color = color;
            l.intensity = intensity;
            l.shadows = UnityEngine.LightShadows.None;
            l.cullingMask = 1 << _layer;
            l.enabled = false;
            return l;
        }

        /// A layer visible to the camera's culling mask and seen by nothing else
        ///
        /// The highest of the layers above the built-in eight that has no name.
        private static int FreeLayer()
        {
            // The search runs from 31 downwards and never uses the built-in layers 0 to 7. It
            // returns −1 when every layer has a name.
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            return -1;
        }

        // --------------------------------------------------------------- upkeep

        /// The copy's own hierarchy grows rarely (equipment spawned or removed);
        /// looked through on a steady pace, and only written to when it changed
        private static void KeepOnLayer()
        {
            // The hierarchy is checked at most once every 30 frames. The transform count is only a
            // change signal, so a swap that keeps the count the same waits for the next change
            // before its layer is set.
            if (Time.frameCount < _nextLayerCheck) return;
            _nextLayerCheck = Time.frameCount + 30;
            int count = _copy.GetComponentsInChildren<Transform>(true).Length;
            if (count == _childCount) return;
            _childCount = count;
            SetLayer(_copy.transform);
        }

        private static void SetLayer(Transform root)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = _layer;
        }

        /// VisEquipment's whole look, copied through its own fields from the
        /// player onto the copy
        private static void Dress(Player player)
        {
            VisEquipment look = player.GetComponent<VisEquipment>();
            if (look == null || _look == null) return;

            // The field accessors are built once, on first use. A field the game lacks is logged
            // and left out rather than stopping the copy.
            if (_ints == null) { _ints = Refs<int>(IntFields); _texts = Refs<string>(TextFields); _colours = Refs<Vector3>(ColourFields); }

            foreach (AccessTools.FieldRef<VisEquipment, int> f in _ints)
            {
                int v = f(look);
                // Only a value that differs is written, so VisEquipment sees a change only when
                // the player's look really changed.
                if (f(_look) != v) f(_look) = v;
            }
            foreach (AccessTools.FieldRef<VisEquipment, string> f in _texts)
            {
                string v = f(look);
                if (!string.Equals(f(_look), v)) f(_look) = v;
            }
            foreach (AccessTools.FieldRef<VisEquipment, Vector3> f in _colours)
            {
                Vector3 v = f(look);
                if (!f(_look).Equals(v)) f(_look) = v;
            }
        }

        private static AccessTools.FieldRef<VisEquipment, T>[] Refs<T>(string[] names)
        {
            List<AccessTools.FieldRef<VisEquipment, T>> refs = new List<AccessTools.FieldRef<VisEquipment, T>>(names.Length);
            foreach (string name in names)
            {
                if (AccessTools.Field(typeof(VisEquipment), name) == null)
                {
                    Log.Warning("Character view: VisEquipment has no field " + name + "; that part is not copied.");
                    continue;
                }
                refs.Add(AccessTools.FieldRefAccess<VisEquipment, T>(name));
            }
            return refs.ToArray();
        }

        private static void Fail(string why)
        {
            _failed = true;
            Log.Warning("Character view: " + why);
        }

        // ---------------------------------------------------------------- turn

        private static void Turn(float pixels)
        {
            // Each dragged pixel turns the figure 0.4° the other way. Dragging 100 pixels right
            // from 0° gives −40°, which Repeat wraps to 320°.
            _yaw = Mathf.Repeat(_yaw - pixels * 0.4f, 360f);
        }

        private sealed class Drawer : MonoBehaviour, IDragHandler
        {
            private RawImage _image;

            private void Awake() { _image = GetComponent<RawImage>(); }

            private void LateUpdate()
            {
                // Drawing in LateUpdate runs after the game has moved the player's equipment this
                // frame.
                if (_image != null) CharacterView.Draw(_image);
            }

            private void OnEnable()
            {
                // _open counts the open views; the face drawing and the build leave the room
                // switched on only while it is above zero.
                _open++;
                if (_room == null) return;
                if (!_room.activeSelf) _room.SetActive(true);
                // Switching the room on again restarts the animator, so it is stood up at once
                // rather than showing the lying pose for a frame.
                if (_copy != null) StandUp();
            }

            private void OnDisable()
            {
                // The count never drops below zero, even if disabling outnumbers enabling.
                _open = Mathf.Max(0, _open - 1);
                if (_room != null) _room.SetActive(false);
            }

            public void OnDrag(PointerEventData data) { Turn(data.delta.x); }
        }
    }
}
