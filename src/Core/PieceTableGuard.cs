using System.Collections.Generic;
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Core;

/// <summary>
/// Keeps a destroyed build piece from breaking building and picking up.
///
/// A PieceTable keeps its buildable pieces in a list (<c>m_pieces</c>).
/// Another mod can destroy one of those prefabs, which leaves a dead entry
/// in that list. The guard removes such entries before the player's known
/// recipes or a table's available pieces are updated.
/// </summary>
internal static class PieceTableGuard
{
    /// <summary>Reused scratch list for the per-player table sweep.</summary>
    private static readonly List<PieceTable> Tables = new();

    /// <summary>
    /// The player's inventory field is not public, so it is read through a field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, Inventory> InventoryOf =
        AccessTools.FieldRefAccess<Player, Inventory>("m_inventory");

    /// <summary>
    /// Only the first table with dead entries is reported; later removals happen silently.
    /// </summary>
    private static bool _logged;

    /// <summary>
    /// Removes every dead entry from the table's piece list and reports the
    /// count once.
    /// </summary>
    private static void Prune(PieceTable table)
    {
        var pieces = table != null ? table.m_pieces : null;
        if (pieces == null)
            return;

        int removed = 0;
        // Walking backwards keeps indices valid while entries are removed.
        for (int i = pieces.Count - 1; i >= 0; i--)
        {
            // Unity's equality treats a destroyed object as null, so this also catches destroyed
            // prefabs still in the list.
            if (pieces[i] == null)
            {
                pieces.RemoveAt(i);
                removed++;
            }
        }

        if (removed == 0 || _logged)
            return;

        _logged = true;
        Log.Warning($"{removed} build piece(s) in '{table.name}' no longer existed " +
                    "(made by another mod and lost again); taken out of the list so " +
                    "building and picking up keep working.");
    }

    // The player's piece tables are pruned before the known recipes are updated.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateKnownRecipesList))]
    private static class KnownPatch
    {
        private static void Prefix(Player __instance)
        {
            var inventory = InventoryOf(__instance);
            if (inventory == null)
                return;

            // The shared list is cleared before and after use so no stale tables are pruned or
            // kept alive.
            Tables.Clear();
            inventory.GetAllPieceTables(Tables);
            for (int i = 0; i < Tables.Count; i++)
                Prune(Tables[i]);
            Tables.Clear();
        }
    }

    // A table is pruned before it updates its available pieces.
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    private static class AvailablePatch
    {
        private static void Prefix(PieceTable __instance) => Prune(__instance);
    }
}
