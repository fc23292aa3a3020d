using System.Collections.Generic;
using TortaTra.Config;
using TortaTra.Core;
using UnityEngine;

namespace TortaTra.Portals {
    /// <summary>
    /// On the server, watches the players' positions. When a player's ZDO has jumped far since the
    /// last check, as after a teleport, it is sent out at once rather than with the regular pass.
    /// </summary>
    internal static class TeleportSync {
        // How often the positions are checked.
        private const float CheckEvery = 0.25f;

        // Further than a player moves between two checks, short of a teleport.
        private const float Jump = 64f;
        /// <summary>
        /// Compared as a squared distance. A 64 jump means 4096 or more.
        /// </summary>
        private const float JumpSquared = Jump * Jump;

        // The position each player's ZDO had at the last check.
        private static readonly Dictionary<ZDOID, Vector3> Last = new Dictionary<ZDOID, Vector3>();

        // The players in this check, and the ones no longer here.
        private static readonly List<ZDOID> Seen = new List<ZDOID>(16);
        private static readonly List<ZDOID> Gone = new List<ZDOID>(4);
        private static float _next;
        /// <summary>
        /// Runs every frame and returns early until the next check is due.
        /// </summary>
        public static void Tick() {
            if (Cfg.ModEnabled == null || !Cfg.ModEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) {
                // Off, or not the server, drops every stored position so that stale ones are never
                // compared later.
                if (Last.Count > 0) {
                    Last.Clear();
                }

                return;
            }

            // Unscaled time keeps checks every 0.25 s of real time whatever the game's time scale
            // is.
            float now = Time.unscaledTime;

            if (now < _next) {
                return;
            }

            _next = now + CheckEvery;
            Seen.Clear();

            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
                if (peer != null) {
                    Check(peer.m_characterID);
                }
            }

            // The host's own player is not among the peers; a dedicated server has none.
            Player player = Player.m_localPlayer;

            if (player != null) {
                Check(player.GetZDOID());
            }

            // Players who have left are forgotten, or a character ID used again later would be
            // compared with the position of the one that had it.
            if (Last.Count > Seen.Count) {
                // Collected first and removed after, since a dictionary cannot be changed while
                // its keys are enumerated.
                Gone.Clear();

                foreach (ZDOID id in Last.Keys) {
                    if (!Seen.Contains(id)) {
                        Gone.Add(id);
                    }
                }

                foreach (ZDOID id in Gone) {
                    Last.Remove(id);
                }
            }
        }

        private static void Check(ZDOID id) {
            // A player checked twice in one pass, such as the host also listed as a peer, is
            // looked at once.
            if (id == ZDOID.None || Seen.Contains(id)) {
                return;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(id);

            // With no ZDO the ID is not marked seen, so its old position is dropped on this pass.
            if (zdo == null) {
                return;
            }

            Seen.Add(id);

            Vector3 at = zdo.GetPosition();

            // The first sighting only records a position; a jump needs a position from the check
            // before.
            if (Last.TryGetValue(id, out Vector3 was) && (at - was).sqrMagnitude >= JumpSquared) {
                // Sent now rather than with the next regular pass.
                ZDOMan.instance.ForceSendZDO(id);
            }

            // Stored after the send, so the next check measures from the new spot.
            Last[id] = at;
        }
    }
}
