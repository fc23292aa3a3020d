using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Core;

/// <summary>
/// Whose reach the source counts and withdrawals use for the duration of a
/// refill or a purchase. Null means “the local player”.
/// </summary>
internal static class SourceAccess
{
    internal static Player Requester { get; private set; }

    /// <summary>
    /// The player whose reach is used: the requester while a scope is open, else the local player.
    /// </summary>
    internal static Player Player => Requester != null ? Requester : Player.m_localPlayer;

    /// <summary>Bumped on every change of the above, for caches.</summary>
    internal static int Version { get; private set; }

    internal readonly struct Scope : IDisposable
    {
        private readonly Player _previous;

        /// <summary>
        /// Scopes nest: each one restores the requester it replaced, so they must be disposed in
        /// reverse order of opening.
        /// </summary>
        internal Scope(Player requester)
        {
            _previous = Requester;
            Requester = requester;
            Version++;
            // Source counts depend on whose reach applies, so they are dropped whenever the
            // requester changes.
            ItemSources.InvalidateCounts();
        }

        public void Dispose()
        {
            Requester = _previous;
            Version++;
            ItemSources.InvalidateCounts();
        }
    }

    /// <summary>
    /// Access at a point for the requester. Without a requester, the vanilla
    /// check decides. Otherwise an enabled ward covering the point must have
    /// been built by the requester or must permit them. No ward at the point
    /// means access.
    /// </summary>
    internal static bool Ward(Vector3 position)
    {
        if (Requester == null)
            return PrivateArea.CheckAccess(position, 0, false, false);

        long playerID = Requester.GetPlayerID();
        bool warded = false;
        foreach (var area in Areas)
        {
            if (area == null || !Enabled(area) || !Inside(area, position, 0))
                continue;
            warded = true;

            var piece = PieceOf(area);
            // The creator check binds before the or: access is given when the requester built the
            // ward or is permitted on it.
            if (piece != null && piece.GetCreator() == playerID || Permitted(area, playerID))
                return true;
        }
        // Being inside only wards the requester neither built nor is permitted on means no access.
        return !warded;
    }

    private static readonly List<PrivateArea> Areas = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
    private static readonly Func<PrivateArea, bool> Enabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
    private static readonly Func<PrivateArea, Vector3, float, bool> Inside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
    private static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
    private static readonly AccessTools.FieldRef<PrivateArea, Piece> PieceOf = AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");
}
