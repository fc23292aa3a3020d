/*
 * After the local player dies carrying at least one totem, with the feature on, a window offers to
 * rise at the grave (using up a totem) or at the bed. Harmony patches carry this: the tombstone
 * setup records the grave's ZDOID, the death postfix stores the death position and shows the
 * window, the respawn request keeps re-scheduling itself while the answer is pending, and the
 * spawn-point search returns the grave once Grave is chosen. Everything shares static state,
 * chiefly _state, which moves from None to Asking and then to Grave or back to None. Tick, when
 * called, closes the window once the player is gone or alive again, and treats Escape as choosing
 * the bed.
 */
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Markers;
using TortaTra.UI;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Info
{
    /// <summary>
    /// Lets the player choose where to get up after death: at the grave, by using up a totem,
    /// or at the bed as usual. The window shows right after death.
    /// </summary>
    internal static class DeathRespawn
    {
        /// <summary>
        /// Panel size, used both to build the window and by ScreenFit each time it is shown.
        /// </summary>
        private const float Width = 460f;
        private const float Height = 230f;

        /// <summary>
        /// Asking is entered only through Show and left through ChooseGrave, ChooseBed or Tick;
        /// Grave lasts until PlacePatch has placed the player.
        /// </summary>
        private enum State
        {
            /// <summary>Normal death -- rise at the bed.</summary>
            None,
            /// <summary>Waiting for the player to choose in the window.</summary>
            Asking,
            /// <summary>Chose the grave.</summary>
            Grave
        }

        private static State _state = State.None;
        /// <summary>
        /// Set by GravePatch. DeathPatch clears it before OnDeath runs, so a grave from an earlier
        /// death is not reused.
        /// </summary>
        private static ZDOID _grave = ZDOID.None;
        /// <summary>
        /// Fallback used when the grave's ZDO cannot be found; GravePosition overwrites it whenever
        /// the ZDO is found.
        /// </summary>
        private static Vector3 _deathPosition;

        /// <summary>
        /// Private flag on Game; PlacePatch acts only while it is true, so a spawn that does not
        /// follow a death is left alone.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, bool> AfterDeath =
            AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");
        /// <summary>
        /// Returned by reference, so PlacePatch can advance the game's own respawn timer itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, float> Wait =
            AccessTools.FieldRefAccess<Game, float>("m_respawnWait");

        private static GameObject _panel;
        private static TMP_Text _title;
        private static TMP_Text _note;
        private static Button _graveButton;
        private static Button _bedButton;
        /// <summary>
        /// Mirrors whether this class has asked GUIManager to block input, so BlockInput is called
        /// only on a change.
        /// </summary>
        private static bool _blocked;
        /// <summary>
        /// UI look version the panel was built for; -1 forces the first build.
        /// </summary>
        private static int _look = -1;
        /// <summary>
        /// Frame on which a visible window was closed, read by EscapePatch.
        /// </summary>
        private static int _closedFrame = -1;

        /// <summary>Whether a death may offer to use up a totem and rise at the grave.</summary>
        public static bool KeepsTotem =>
            Plugin.Active && Cfg.DeathRespawn != null && Cfg.DeathRespawn.Value
            && ExtraInventory.EquipmentOn;

        public static bool IsVisible =>
            _panel != null && _panel.activeSelf;

        /// <summary>
        /// Returns the grave's current position when its ZDO is known, else the last stored
        /// position, and caches what it finds as the new fallback.
        /// </summary>
        private static Vector3 GravePosition()
        {
            ZDO zdo = _grave.IsNone() ? null : ZDOMan.instance.GetZDO(_grave);
            if (zdo != null) _deathPosition = zdo.GetPosition();
            return _deathPosition;
        }

        /// <summary>
        /// Does nothing unless a choice is pending.
        /// </summary>
        public static void Tick()
        {
            if (_state != State.Asking) return;
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsDead())
            {
                Close();
                _state = State.None;
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) ChooseBed();
        }

        /// <summary>
        /// If Build fails, the state stays None and the respawn goes on at the bed as usual.
        /// </summary>
        private static void Show()
        {
            if (!Build()) return;
            _state = State.Asking;
            // Called only for its side effect of caching the grave position while the grave's ZDO
            // is at hand.
            GravePosition();

            _title.text = Loc.T("rise.title");
            // The {0} in the note is replaced with the number of totems carried.
            _note.text = Loc.T("rise.note").Replace("{0}", ExtraInventory.TotemCount().ToString());
            _graveButton.GetComponentInChildren<TMP_Text>().text = Loc.T("rise.yes");
            _bedButton.GetComponentInChildren<TMP_Text>().text = Loc.T("rise.no");

            ScreenFit.Apply(_panel, Width, Height);
            _panel.SetActive(true);
            // Moved to last so it draws above the other windows under the same parent.
            _panel.transform.SetAsLastSibling();
            SetBlocked(true);
        }

        /// <summary>
        /// If UseTotem fails, the state falls back to None, so the player rises at the bed.
        /// </summary>
        private static void ChooseGrave()
        {
            if (_state != State.Asking) return;
            // Once the state leaves Asking, HoldPatch stops holding and the next scheduled request
            // goes through.
            Close();
            _state = ExtraInventory.UseTotem() ? State.Grave : State.None;
        }

        private static void ChooseBed()
        {
            if (_state != State.Asking) return;
            Close();
            _state = State.None;
        }

        private static void Close()
        {
            // The frame is kept so the Escape that closed the window does not also open the menu.
            if (IsVisible) _closedFrame = Time.frameCount;
            if (_panel != null) _panel.SetActive(false);
            SetBlocked(false);
        }

        private static void SetBlocked(bool blocked)
        {
            if (_blocked == blocked) return;
            _blocked = blocked;
            GUIManager.BlockInput(blocked);
        }

        /// <summary>
        /// Reuses the panel while the UI look version is unchanged; otherwise destroys it and
        /// builds it again.
        /// </summary>
        private static bool Build()
        {
            if (_panel != null && _look == CaltabexUi.Version) return true;
            if (_panel != null)
            {
                Object.Destroy(_panel);
                _panel = null;
            }
            _look = CaltabexUi.Version;

            // Returns false without a GUI, for example on a headless server.
            if (GUIManager.Instance == null || GUIManager.IsHeadless() ||
                GUIManager.CustomGUIFront == null)
                return false;
            try
            {
                _panel = CaltabexUi.Window(GUIManager.CustomGUIFront.transform, Width, Height, false);
                _panel.name = "TortaTra_RiseWindow";
                _panel.SetActive(false);

                _title = MarkerUi.Label(string.Empty, _panel.transform, 22, bold: true, color: CaltabexUi.Accent);
                CaltabexUi.TitleLook(_title);
                _title.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
                _title.enableAutoSizing = true;
                _title.fontSizeMin = 12f;
                _title.fontSizeMax = 22f;
                MarkerUi.Place(_title.gameObject, 20f, 20f, 18f, 52f);

                _note = MarkerUi.Label(string.Empty, _panel.transform, 15, bold: false, color: CaltabexUi.Hint, body: true);
                _note.alignment = CaltabexUi.Align(TextAnchor.MiddleCenter);
                _note.enableWordWrapping = true;
                _note.enableAutoSizing = true;
                _note.fontSizeMin = 10f;
                _note.fontSizeMax = 15f;
                MarkerUi.Place(_note.gameObject, 30f, 30f, 58f, 120f);

                _graveButton = MarkerUi.Button(string.Empty, _panel.transform, 18);
                MarkerUi.Place(_graveButton.gameObject, 30f, 235f, 144f, 200f);
                _graveButton.onClick.AddListener(ChooseGrave);

                _bedButton = MarkerUi.Button(string.Empty, _panel.transform, 18);
                MarkerUi.Place(_bedButton.gameObject, 235f, 30f, 144f, 200f);
                _bedButton.onClick.AddListener(ChooseBed);
                return true;
            }
            catch (System.Exception e)
            {
                Log.Error("Could not build the window to choose where to rise: " + e);
                // Destroys a half-built panel, so the next Show tries again from scratch.
                if (_panel != null) Object.Destroy(_panel);
                _panel = null;
                return false;
            }
        }

        /// <summary>Remembers the local player's grave.</summary>
        [HarmonyPatch(typeof(TombStone), "Setup")]
        private static class GravePatch
        {
            private static void Postfix(TombStone __instance, long ownerUID)
            {
                // Only graves whose owner ID matches the local profile's player ID are remembered.
                if (Game.instance == null || ownerUID != Game.instance.GetPlayerProfile().GetPlayerID())
                    return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) _grave = view.GetZDO().m_uid;
            }
        }

        /// <summary>Asks where to rise when a totem is carried.</summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                _grave = ZDOID.None;
                // A pending question is kept; any other state, including a leftover Grave, is
                // reset.
                if (_state != State.Asking) _state = State.None;
            }

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !KeepsTotem) return;
                if (ExtraInventory.TotemCount() <= 0) return;

                // Stored before Show so GravePosition already has a fallback.
                _deathPosition = __instance.transform.position;
                Show();
            }
        }

        /// <summary>Holds the respawn while choosing, instead of rising at once.</summary>
        [HarmonyPatch(typeof(Game), "_RequestRespawn")]
        private static class HoldPatch
        {
            /// <summary>
            /// While the question is pending, the original is skipped and re-invoked 0.25 s later,
            /// so respawn resumes within a quarter second of the choice.
            /// </summary>
            private static bool Prefix(Game __instance)
            {
                if (_state != State.Asking) return true;
                __instance.Invoke("_RequestRespawn", 0.25f);
                return false;
            }
        }

        /// <summary>Puts the respawn at the grave when that was chosen.</summary>
        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        private static class PlacePatch
        {
            private static bool Prefix(Game __instance, ref Vector3 point,
                ref bool usedLogoutPoint, float dt, ref bool __result)
            {
                // Only a respawn after death with Grave chosen is handled; otherwise the original
                // runs.
                if (_state != State.Grave || !AfterDeath.Invoke(__instance)) return true;

                usedLogoutPoint = true;
                point = Vector3.zero;
                // By default, no point is reported yet; the early return below keeps it that way
                // while loading.
                __result = false;

                Vector3 grave = GravePosition();
                // Adds dt itself; the point is only given once the timer passes
                // m_respawnLoadDuration and the area around the grave is ready.
                ref float wait = ref Wait.Invoke(__instance);
                wait += dt;

                // Makes the network keep the area around the grave loaded.
                ZNet.instance.SetReferencePosition(grave);
                if (Wait.Invoke(__instance) <= __instance.m_respawnLoadDuration ||
                    !ZNetScene.instance.IsAreaReady(grave))
                    return false;

                // Half a metre above the grave; if that is under the ground, raised to 0.25 above
                // the ground height.
                point = grave + Vector3.up * 0.5f;
                if (ZoneSystem.instance.GetGroundHeight(grave, out float height) && point.y < height)
                    point.y = height + 0.25f;

                // Reset so the next death starts fresh.
                _state = State.None;
                __result = true;
                Log.Info("Risen at the grave.");
                return false;
            }
        }

        /// <summary>Keeps Esc from opening the game menu while the window is shown.</summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class EscapePatch
        {
            private static bool Prefix()
            {
                // Menu.Update is skipped only when Escape is pressed this frame and the window is
                // visible or closed on this same frame. Either way the Escape that answered the
                // window does not open the menu, whichever update runs first.
                return (!IsVisible && _closedFrame != Time.frameCount) || !Input.GetKeyDown(KeyCode.Escape);
            }
        }
    }
}
