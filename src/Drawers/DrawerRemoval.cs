using HarmonyLib;
using UnityEngine;

namespace TortaTra.Drawers
{
    /// <summary>A drawer cannot be removed while it holds items, as a chest cannot be either;
    /// only an empty one goes, so nothing is deleted with a piece that still has its drawers
    /// full. The refusal is the game's own, whose message is said another way when the piece
    /// is a drawer.</summary>
    internal static class DrawerRemoval
    {
        /// <summary>
        /// The frame when a removal was last refused because a drawer held items; -1 means never
        /// refused, since frameCount starts at 0.
        /// </summary>
        private static int _refusedFrame = -1;

        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        private static class CanBeRemovedPatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                // Only a removal the game already allows is checked, so the game's own refusals
                // keep their reason.
                if (!__result || !TortaTra.Plugin.Active) return;
                var drawer = __instance.GetComponent<Drawer>();
                if (drawer == null || drawer.Count <= 0) return;
                __result = false;
                // The game shows its refusal message later in this same frame, so ReasonPatch uses
                // the frame number to reword only that message.
                _refusedFrame = Time.frameCount;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        private static class ReasonPatch
        {
            private static void Prefix(ref string msg)
            {
                // The text is swapped only for the generic cannot-remove message in the refusal's
                // frame, so no other message changes.
                if (_refusedFrame == Time.frameCount && msg == "$msg_cantremovenow")
                    msg = Core.Loc.T("drawer.notempty");
            }
        }
    }
}
