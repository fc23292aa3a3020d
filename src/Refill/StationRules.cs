/*
 * Decides whether a fermenter or cooking station may be fed, reading private game state through
 * Harmony accessors that are built the first time they are needed. Resolve builds them once. If
 * one lookup fails, its feature is turned off with a warning while the other stays usable.
 */
using System;
using System.Reflection;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Refill
{
    internal static class StationRules
    {
        private static AccessTools.FieldRef<Fermenter, bool> _hasRoof;
        private static AccessTools.FieldRef<Fermenter, bool> _exposed;
        private static Func<CookingStation, bool> _isFireLit;
        private static bool _resolved;
        private static bool _fermenterUsable;
        private static bool _cookingUsable;

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }
            // The flag is set before the lookups, so a failed lookup is not retried or warned
            // about on every call.
            _resolved = true;
            try
            {
                _hasRoof = AccessTools.FieldRefAccess<Fermenter, bool>("m_hasRoof");
                _exposed = AccessTools.FieldRefAccess<Fermenter, bool>("m_exposed");
                _fermenterUsable = true;
            }
            catch (Exception ex)
            {
                Log.Warning("Fermenters are not fed: the game's roof state was not found (" + ex.Message + ").");
            }
            try
            {
                MethodInfo fire = AccessTools.Method(typeof(CookingStation), "IsFireLit");
                // The delegate makes a virtual call, so a subclass override of IsFireLit is
                // honored.
                _isFireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(fire, null, true);
                _cookingUsable = true;
            }
            catch (Exception ex)
            {
                Log.Warning("Cooking stations that need a fire are not fed: the game's fire check was not found (" + ex.Message + ").");
            }
        }

        // A fermenter is only fed inside a ward's reach and when it is roofed and not exposed.
        public static bool FermenterAccepts(Fermenter fermenter)
        {
            // The ward check comes first, so fermenters outside a ward are rejected without
            // touching the accessors.
            if (!SourceAccess.Ward(fermenter.transform.position))
            {
                return false;
            }
            Resolve();
            if (!_fermenterUsable)
            {
                return false;
            }
            return _hasRoof(fermenter) && !_exposed(fermenter);
        }

        public static bool CookingAccepts(CookingStation station)
        {
            if (!station.m_requireFire)
            {
                return true;
            }
            Resolve();
            // Short-circuiting keeps the null delegate from being called when the lookup failed;
            // such stations are then refused.
            return _cookingUsable && _isFireLit(station);
        }
    }
}
