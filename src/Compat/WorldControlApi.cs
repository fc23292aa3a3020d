using System;
using BepInEx;
using BepInEx.Bootstrap;
using TortaTra.Core;
using TortaTra.Portals;
using TortaTra.UI;
using UnityEngine;

namespace TortaTra.Compat
{
    /// <summary>
    /// What World Control asks of this mod: whether World Control runs its own portal network,
    /// and the players' look for its pieces.
    /// </summary>
    public static class WorldControlApi
    {
        private const string WorldControlGuid = "zenderen.valheim.windcontrol";
        private static readonly System.Version FirstWithPortals = new System.Version(2, 7, 0);
        private static readonly System.Version FirstWithout = new System.Version(3, 0, 0);
        private static bool _checked;
        private static bool _hasPortals;

        /// <summary>
        /// Tells the portal network whether World Control runs its own, and where the order to
        /// take it over is kept.
        /// </summary>
        internal static void Hook()
        {
            PortalNetwork.OtherNetwork = HasPortals;
            PortalNetwork.OrderToTakeOver = world => PortalNetwork.OrderPath(world, "worldcontrol");
        }

        /// <summary>
        /// Whether World Control ships its own portal network, and so whether this mod's stays
        /// off: every version from 2.7.0 and before 3.0.0 does.
        /// </summary>
        private static bool HasPortals()
        {
            if (_checked) {
                return _hasPortals;
            }
            _checked = true;
            if (Chainloader.PluginInfos.TryGetValue(WorldControlGuid, out PluginInfo info) &&
                info?.Metadata?.Version != null &&
                info.Metadata.Version >= FirstWithPortals &&
                info.Metadata.Version < FirstWithout) {
                _hasPortals = true;
                Log.Warning("World Control " + info.Metadata.Version + " has its own portal network; TortaTra's portal network stays off. Update World Control to 3.0.0 or later.");
            }
            return _hasPortals;
        }

        /// <summary>Dresses one of World Control's own pieces in the players' look.</summary>
        public static void Dress(GameObject part)
        {
            CaltabexUiSkin.DressOther(part);
        }

        /// <summary>
        /// Whether the players' own look is on.
        /// </summary>
        public static bool CaltabexUiOn => CaltabexUi.On;
    }
}
