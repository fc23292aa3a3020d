using HarmonyLib;

namespace TortaTra.UI;

/// <summary>
/// Silences the click that plays when the inventory switches to the tab that is
/// already open. The click is skipped only when it asks to play and the tab it
/// names is already the active one. Every other sound in the menu still plays.
/// </summary>
internal static class TabSound
{
    /// <summary>
    /// Reads the menu's private record of the open tab, so the check needs no copy of its own that
    /// could drift from it.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, int> Active =
        AccessTools.FieldRefAccess<InventoryGui, int>("m_activeGroup");

    [HarmonyPatch(typeof(InventoryGui), "SetActiveGroup",
        typeof(int), typeof(bool))]
    private static class GroupPatch
    {
        private static void Prefix(InventoryGui __instance, int index, ref bool playSound)
        {
            // Only a request to play is touched; a silent switch or a switch to another tab passes
            // through unchanged.
            if (playSound && index == Active.Invoke(__instance))
            {
                playSound = false;
            }
        }
    }
}
