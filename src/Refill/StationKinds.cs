/*
 * Maps smelters, cooking stations and fireplaces to a StationKind by matching substrings of their
 * prefab name, ignoring case, and tells whether the config lets a kind be used. Results are cached
 * by game object instance ID, so each object's name is matched once until ClearCache runs or Store
 * empties the cache on overflow. IsEnabled turns a kind into its config switch and treats a kind
 * without one as enabled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.Refill
{
    internal static class StationKinds
    {
        // Classification is cached per game object instance. The cache is capped and cleared when it grows too large.
        private static readonly Dictionary<int, StationKind> Cache = new Dictionary<int, StationKind>(256);

        public static void ClearCache()
        {
            Cache.Clear();
        }

        public static StationKind Of(Smelter smelter)
        {
            // The key is the instance ID rather than the name, so a cache hit skips fetching the
            // prefab name entirely.
            int instance = smelter.gameObject.GetInstanceID();
            StationKind kind;
            if (Cache.TryGetValue(instance, out kind))
            {
                return kind;
            }

            kind = ClassifySmelter(Prefab.NameOf(smelter.gameObject));
            Store(instance, kind);
            return kind;
        }

        public static StationKind Of(CookingStation station)
        {
            int instance = station.gameObject.GetInstanceID();
            StationKind kind;
            if (Cache.TryGetValue(instance, out kind))
            {
                return kind;
            }

            string name = Prefab.NameOf(station.gameObject);
            // Any cooking station whose name contains "frostfoundry" is reported as FrostFoundry;
            // every other one is a plain CookingStation.
            kind = Has(name, "frostfoundry") ? StationKind.FrostFoundry : StationKind.CookingStation;
            Store(instance, kind);
            return kind;
        }

        public static StationKind Of(Fireplace fireplace)
        {
            int instance = fireplace.gameObject.GetInstanceID();
            StationKind kind;
            if (Cache.TryGetValue(instance, out kind))
            {
                return kind;
            }

            kind = ClassifyFireplace(Prefab.NameOf(fireplace.gameObject));
            Store(instance, kind);
            return kind;
        }

        private static void Store(int id, StationKind kind)
        {
            // The size check runs before the insert. With 4096 entries the next store makes 4097,
            // and the store after that empties the cache and leaves only its own entry.
            if (Cache.Count > 4096)
            {
                Cache.Clear();
            }
            Cache[id] = kind;
        }

        /// <summary>
        /// The checks run in order and the first match wins. A name that matches none of the five
        /// substrings is treated as a plain smelter.
        /// </summary>
        private static StationKind ClassifySmelter(string prefabName)
        {
            if (Has(prefabName, "kiln"))
            {
                return StationKind.Kiln;
            }
            if (Has(prefabName, "blastfurnace"))
            {
                return StationKind.BlastFurnace;
            }
            if (Has(prefabName, "windmill"))
            {
                return StationKind.Windmill;
            }
            if (Has(prefabName, "spinningwheel"))
            {
                return StationKind.SpinningWheel;
            }
            if (Has(prefabName, "eitrrefinery"))
            {
                return StationKind.EitrRefinery;
            }
            return StationKind.Smelter;
        }

        private static StationKind ClassifyFireplace(string prefabName)
        {
            // "groundtorch" is tested before the wall torch names, and "fire_pit" and "campfire"
            // come last. A name that contains several of these substrings therefore takes the
            // earliest kind in this order.
            if (Has(prefabName, "groundtorch"))
            {
                return StationKind.StandingTorch;
            }
            if (Has(prefabName, "walltorch") || Has(prefabName, "sconce"))
            {
                return StationKind.WallTorch;
            }
            if (Has(prefabName, "brazier"))
            {
                return StationKind.Brazier;
            }
            if (Has(prefabName, "bonfire"))
            {
                return StationKind.Bonfire;
            }
            if (Has(prefabName, "hearth"))
            {
                return StationKind.Hearth;
            }
            if (Has(prefabName, "fire_pit") || Has(prefabName, "campfire"))
            {
                return StationKind.Campfire;
            }
            return StationKind.OtherFireplace;
        }

        private static bool Has(string haystack, string needle)
        {
            // OrdinalIgnoreCase compares characters without culture rules, so "Kiln" and "KILN"
            // both match "kiln".
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsEnabled(StationKind kind)
        {
            ConfigEntry<bool> entry = EntryFor(kind);
            // A null entry counts as enabled, so a kind with no switch, or a switch not yet bound,
            // is never filtered out by this check.
            return entry == null || entry.Value;
        }

        private static ConfigEntry<bool> EntryFor(StationKind kind)
        {
            switch (kind)
            {
                case StationKind.Smelter:
                    return Cfg.StationSmelter;
                case StationKind.Kiln:
                    return Cfg.StationKiln;
                case StationKind.BlastFurnace:
                    return Cfg.StationBlastFurnace;
                case StationKind.CookingStation:
                    return Cfg.StationCookingStation;
                case StationKind.Fermenter:
                    return Cfg.StationFermenter;
                case StationKind.Windmill:
                    return Cfg.StationWindmill;
                case StationKind.SpinningWheel:
                    return Cfg.StationSpinningWheel;
                case StationKind.EitrRefinery:
                    return Cfg.StationEitrRefinery;
                case StationKind.Campfire:
                    return Cfg.StationCampfire;
                case StationKind.Hearth:
                    return Cfg.StationHearth;
                case StationKind.StandingTorch:
                    return Cfg.StationStandingTorch;
                case StationKind.WallTorch:
                    return Cfg.StationWallTorch;
                case StationKind.Brazier:
                    return Cfg.StationBrazier;
                case StationKind.Bonfire:
                    return Cfg.StationBonfire;
                case StationKind.OtherFireplace:
                    return Cfg.StationOtherFireplace;
                case StationKind.FrostFoundry:
                    return Cfg.StationFrostFoundry;
                // Kinds without a case here, including any not listed, return null and so stay
                // enabled.
                default:
                    return null;
            }
        }
    }
}
