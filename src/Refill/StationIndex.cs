/*
 * Keeps a list for each type of processing station and fire, so that nearby ones can be looked up
 * by distance. Awake postfixes add each new instance through Register. The Collect methods filter
 * one list by distance from a point into a list the caller supplies, and they remove destroyed
 * entries as they go. Callers can reuse their result lists, because each call clears the list
 * first.
 */
using System.Collections.Generic;
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Refill
{
    internal static class StationIndex
    {
        /// <summary>
        /// These capacities only preallocate space; the lists grow past them as needed.
        /// </summary>
        private static readonly List<Smelter> Smelters = new List<Smelter>(64);
        private static readonly List<Fireplace> Fireplaces = new List<Fireplace>(128);
        private static readonly List<CookingStation> CookingStations = new List<CookingStation>(32);
        private static readonly List<Fermenter> Fermenters = new List<Fermenter>(16);
        private static readonly List<Beehive> Beehives = new List<Beehive>(16);

        public static int Count
        {
            // Sums the smelter, fireplace, cooking station and fermenter lists. Destroyed entries
            // still count here until a Gather call removes them.
            get { return Smelters.Count + Fireplaces.Count + CookingStations.Count + Fermenters.Count; }
        }

        public static void Clear()
        {
            Smelters.Clear();
            Fireplaces.Clear();
            CookingStations.Clear();
            Fermenters.Clear();
        }

        public static void CollectSmelters(Vector3 center, float range, List<Smelter> results)
        {
            Gather(Smelters, center, range, results);
        }

        public static void CollectFireplaces(Vector3 center, float range, List<Fireplace> results)
        {
            Gather(Fireplaces, center, range, results);
        }

        public static void CollectCookingStations(Vector3 center, float range, List<CookingStation> results)
        {
            Gather(CookingStations, center, range, results);
        }

        public static void CollectFermenters(Vector3 center, float range, List<Fermenter> results)
        {
            Gather(Fermenters, center, range, results);
        }

        public static void CollectBeehives(Vector3 center, float range, List<Beehive> results)
        {
            Gather(Beehives, center, range, results);
        }

        // Sweeps destroyed entries out as a side effect so the lists do not keep growing over a long session.
        private static void Gather<T>(List<T> source, Vector3 center, float range, List<T> results) where T : Component
        {
            results.Clear();
            // Comparing squared lengths avoids a square root. With range 10 the limit is 100, so a
            // station 8 units away (64) is kept and one 11 units away (121) is not.
            float limit = range * range;
            // Walking backwards lets RemoveAt drop an entry without shifting the entries still to
            // be visited.
            for (int i = source.Count - 1; i >= 0; i--)
            {
                T component = source[i];
                // Unity's overloaded equality makes a destroyed component compare equal to null,
                // which is how stale entries are detected here.
                if (component == null)
                {
                    source.RemoveAt(i);
                    continue;
                }
                if ((component.transform.position - center).sqrMagnitude <= limit)
                {
                    results.Add(component);
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), "Awake")]
        private static class SmelterAwake
        {
            private static void Postfix(Smelter __instance)
            {
                Register(Smelters, __instance);
            }
        }

        [HarmonyPatch(typeof(Fireplace), "Awake")]
        private static class FireplaceAwake
        {
            private static void Postfix(Fireplace __instance)
            {
                Register(Fireplaces, __instance);
            }
        }

        [HarmonyPatch(typeof(CookingStation), "Awake")]
        private static class CookingStationAwake
        {
            private static void Postfix(CookingStation __instance)
            {
                Register(CookingStations, __instance);
            }
        }

        [HarmonyPatch(typeof(Fermenter), "Awake")]
        private static class FermenterAwake
        {
            private static void Postfix(Fermenter __instance)
            {
                Register(Fermenters, __instance);
            }
        }

        [HarmonyPatch(typeof(Beehive), "Awake")]
        private static class BeehiveAwake
        {
            private static void Postfix(Beehive __instance)
            {
                Register(Beehives, __instance);
            }
        }

        private static void Register<T>(List<T> list, T instance) where T : Component
        {
            // Contains is a linear scan, so each registration costs time in proportion to the list
            // length. It keeps a repeated Awake from adding the same instance twice.
            if (instance != null && !list.Contains(instance))
            {
                list.Add(instance);
            }
        }
    }
}
