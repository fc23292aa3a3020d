using System.Collections.Generic;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Portals {
    /// <summary>
    /// Tames through portals. When the local player goes through a portal, every tame within reach
    /// that follows them is brought along and set down in rows in front of the arrival spot.
    ///
    /// A tame that is being ridden is left where it stands.
    /// </summary>
    internal static class TameFollow {
        // How near the player a tame has to be to come along.
        private const float Reach = 50f;
        /// <summary>
        /// Compared against sqrMagnitude, so no square root is taken per tame; 50 reach gives 2500.
        /// </summary>
        private const float ReachSquared = Reach * Reach;

        // Set while a teleport goes through a portal, so that its arrival brings the tames along.
        private static bool _byPortal;

        private static bool On {
            get {
                // A null entry counts as off, so the feature stays off until the setting is bound.
                return Plugin.Active && Config.Cfg.TamesThroughPortals != null
                       && Config.Cfg.TamesThroughPortals.Value;
            }
        }

        /// <summary>Teleports the player as a portal would, so that following tames come along.</summary>
        public static bool ThroughPortal(Player player, Vector3 exit, Quaternion rotation) {
            // The earlier value is kept and put back in finally, so a nested call or a teleport
            // that throws leaves the flag as it found it.
            bool was = _byPortal;
            _byPortal = true;
            try {
                return player.TeleportTo(exit, rotation, true);
            } finally {
                _byPortal = was;
            }
        }

        /// <summary>The tames that follow the player are brought to where the player arrived.</summary>
        private static void Bring(Player player, Vector3 exit, Quaternion rotation) {
            // Read before the move is applied, so reach is measured from where the player stood
            // before the jump.
            Vector3 was = player.transform.position;
            GameObject leader = player.gameObject;
            string name = player.GetPlayerName();

            // A reused list, so that it does not have to allocate every arrival.
            Followers.Clear();

            int nearby = 0;

            foreach (Character other in Character.GetAllCharacters()) {
                // The player is skipped even if tamed-looking, and dead tames never come along.
                if (other == null || other == player || !other.IsTamed() || other.IsDead()) {
                    continue;
                }

                // Tames out of reach are not counted.
                if ((other.transform.position - was).sqrMagnitude > ReachSquared) {
                    continue;
                }

                // Counted before the follow check, so the closing log can say how many nearby
                // tames stayed behind.
                nearby++;

                if (!Follows(other, leader, name)) {
                    Log.Info("Portal: " + other.m_name + " nearby does not follow " + name
                             + " (it follows '" + FollowName(other) + "').");
                    continue;
                }

                Followers.Add(other);
            }

            // The tames are set down in rows in front of the arrival spot, turned the way the
            // player arrives.
            int number = 0;

            foreach (Character tame in Followers) {
                // A tame that is not saved with the world is left where it is.
                ZNetView view = tame.GetComponent<ZNetView>();
                // GetZDO is only called on a valid view; an invalid one is treated like a tame
                // with no ZDO.
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;

                if (zdo == null || !zdo.Persistent) {
                    Log.Info("Portal: " + tame.m_name + " is not kept with the world and stays.");
                    continue;
                }

                // A tame that is being ridden stays.
                Tameable tameable = tame.GetComponent<Tameable>();

                // Checked after the ZDO test and before ownership is claimed, so a ridden tame is
                // not taken over from its rider.
                if (tameable != null && tameable.m_saddle != null && tameable.m_saddle.HaveValidUser()) {
                    continue;
                }

                // Only the owner may move it, so ownership is claimed first.
                if (!view.IsOwner()) {
                    // The claim may not take effect at once, so ownership is checked again below
                    // rather than assumed.
                    view.ClaimOwnership();
                }

                if (!view.IsOwner()) {
                    Log.Info("Portal: " + tame.m_name + " could not be taken over and stays.");
                    continue;
                }

                // number only grows for tames actually moved, so skipped tames leave no gap in the
                // rows.
                Vector3 at = exit + rotation * Spot(number++);

                // The transform, the rigidbody and the ZDO are all set, so physics and the network
                // agree on the new spot.
                tame.transform.position = at;
                Rigidbody body = tame.GetComponent<Rigidbody>();

                if (body != null) {
                    body.position = at;
                    // Velocity is zeroed so the tame does not carry its old motion into the
                    // arrival spot.
                    body.linearVelocity = Vector3.zero;
                }

                // The ZDO carries the new position too.
                zdo.SetPosition(at);
            }

            // Cleared again so the reused list holds no references to characters between arrivals.
            Followers.Clear();

            Log.Info(string.Format("Portal: {0} of {1} tame(s) near {2} come along.",
                                   number, nearby, name));
        }

        /// <summary>Following the player, a player of the same name, or recorded as following that name.</summary>
        private static bool Follows(Character character, GameObject leader, string name) {
            // The AI carries the follow target - the player themself while it follows them.
            MonsterAI ai = character.GetBaseAI() as MonsterAI;

            if (ai != null) {
                GameObject target = ai.GetFollowTarget();

                if (target == leader) {
                    return true;
                }

                Player followed = target != null ? target.GetComponent<Player>() : null;

                // An empty name never matches, so two nameless players are not taken for one
                // another.
                if (followed != null && !string.IsNullOrEmpty(name) && followed.GetPlayerName() == name) {
                    return true;
                }
            }

            // Otherwise the name the tame follows, as the game writes it down.
            return FollowsByName(character, name);
        }

        private static string FollowName(Character character) {
            ZNetView view = character.GetComponent<ZNetView>();

            // Empty when there is no valid view, which also keeps the log line readable.
            return view != null && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_follow, "") : "";
        }

        private static bool FollowsByName(Character character, string name) {
            ZNetView view = character.GetComponent<ZNetView>();

            return view != null && view.IsValid() && !string.IsNullOrEmpty(name)
                   && view.GetZDO().GetString(ZDOVars.s_follow, "") == name;
        }

        /// <summary>Five abreast in front of the arrival direction, a row deeper once the first is full.</summary>
        private static Vector3 Spot(int n) {
            // Five across centred on the player, 1.5 apart, starting 2 ahead. For n = 7, x = (2 -
            // 2) * 1.5 = 0 and z = 2 + 1 * 1.5 = 3.5.
            return new Vector3((n % 5 - 2) * 1.5f, 0f, 2f + n / 5 * 1.5f);
        }

        // A teleport started by a portal counts as one.
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        private static class PortalPatch {
            /// <summary>
            /// The previous flag travels in __state, so a portal teleport inside another leaves it
            /// as it was.
            /// </summary>
            private static void Prefix(out bool __state) {
                __state = _byPortal;
                _byPortal = true;
            }

            /// <summary>
            /// A finalizer runs even when the teleport throws, so the flag is never left stuck on.
            /// </summary>
            private static void Finalizer(bool __state) {
                _byPortal = __state;
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class TeleportPatch {
            private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result) {
                // Only a successful portal teleport of the local player brings tames, and only
                // while the feature is on.
                if (!__result || !_byPortal || __instance != Player.m_localPlayer || !On) {
                    return;
                }

                Bring(__instance, pos, rot);
            }
        }

        // Reused each arrival.
        private static readonly List<Character> Followers = new List<Character>(8);
    }
}
