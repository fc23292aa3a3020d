/*
 * Pairs build pieces with boolean config entries and copies each entry's value into its pieces'
 * enabled flag, both at registration and whenever the setting changes. After a change, it rebuilds
 * the local player's available piece list through a delegate bound to the game's private
 * UpdateAvailablePiecesList, so the build menu shows the new state while the game runs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Core
{
    /// <summary>
    /// Ties the enabled flag of build pieces to config entries, so they can change
    /// while the game runs.
    /// </summary>
    internal static class BuildSwitches
    {
        /// <summary>
        /// Several pieces may share one entry, so Apply walks the whole list and matches entries by
        /// reference.
        /// </summary>
        private static readonly List<KeyValuePair<Piece, ConfigEntry<bool>>> Pieces =
            new List<KeyValuePair<Piece, ConfigEntry<bool>>>();

        private static readonly HashSet<ConfigEntry<bool>> Hooked = new HashSet<ConfigEntry<bool>>();

        private static readonly Action<Player> UpdateAvailable =
            AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));

        public static void Register(GameObject prefab, ConfigEntry<bool> entry)
        {
            // A prefab without a Piece component, or a null entry, is ignored without any message.
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || entry == null)
            {
                return;
            }

            Pieces.Add(new KeyValuePair<Piece, ConfigEntry<bool>>(piece, entry));
            piece.m_enabled = entry.Value;

            // Subscribe once per entry, so repeated registrations do not stack handlers.
            if (Hooked.Add(entry))
            {
                entry.SettingChanged += (sender, args) => Apply(entry);
            }
        }

        private static void Apply(ConfigEntry<bool> entry)
        {
            foreach (KeyValuePair<Piece, ConfigEntry<bool>> pair in Pieces)
            {
                if (ReferenceEquals(pair.Value, entry) && pair.Key != null)
                {
                    pair.Key.m_enabled = entry.Value;
                }
            }

            // Without a local player, only the flags change and the list rebuild is skipped.
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                UpdateAvailable(player);
            }
        }
    }
}
