using HarmonyLib;
using GameZoneSystem = global::ZoneSystem;

namespace TortaTra.Portals;

/// <summary>
/// With the setting on, the world key <see cref="GlobalKeys.TeleportAll"/> is reported as set,
/// so every item may go through a portal.
/// </summary>
internal static class PortalItems
{
    [HarmonyPatch(typeof(GameZoneSystem), nameof(GameZoneSystem.GetGlobalKey), new[] { typeof(GlobalKeys) })]
    private static class TeleportAllPatch
    {
        private static void Postfix(GlobalKeys key, ref bool __result)
        {
            // The postfix only turns false to true. A key the world really has set, and every
            // other key, is left as it was.
            if (__result || key != GlobalKeys.TeleportAll)
            {
                return;
            }
            // The config entry may not be bound yet, so a missing entry counts as off.
            if (Plugin.Active && Config.Cfg.PortalsAllowAllItems != null && Config.Cfg.PortalsAllowAllItems.Value)
            {
                __result = true;
            }
        }
    }
}
