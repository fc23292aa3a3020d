/*
 * Decides once per session whether the plugin with the given GUID is installed in a version from
 * 2.7.0 up to, but not including, 3.0.0, caches that answer, and logs a warning when it is.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using TortaTra.Core;

namespace TortaTra.Portals
{
    // World Control builds from 2.7.0 up to, but not including, 3.0.0 carry their
    // own portal network. With such a build installed, TortaTra's portal
    // network stays off.
    internal static class WorldControlCheck
    {
        private const string WorldControlGuid = "zenderen.valheim.windcontrol";
        private static readonly System.Version FirstWithPortals = new System.Version(2, 7, 0);
        private static readonly System.Version FirstWithout     = new System.Version(3, 0, 0);

        private static bool _checked;
        private static bool _hasPortals;

        public static bool HasPortals
        {
            get
            {
                if (_checked) return _hasPortals;
                // Marked before the lookup, so a plugin registered after the first read is never
                // seen.
                _checked = true;

                if (Chainloader.PluginInfos.TryGetValue(WorldControlGuid, out PluginInfo info)
                    && info?.Metadata?.Version is System.Version v
                    && v >= FirstWithPortals && v < FirstWithout)
                {
                    _hasPortals = true;
                    Log.Warning($"World Control {v} has its own portal network; TortaTra's portal network stays off. Update World Control to 3.0.0 or later.");
                }

                return _hasPortals;
            }
        }
    }
}
