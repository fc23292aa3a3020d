/*
 * Makes dropped items float by adding a Floating component in a prefix on ItemDrop.Awake. Its
 * buoyancy values are copied from the Wood item's Floating. The Wood template is looked up from
 * ObjectDB when first needed. The comma-separated exception list becomes a case-insensitive set,
 * which is rebuilt only when the configured string object changes.
 */
using System;
using System.Collections.Generic;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.World
{
    /// <summary>
    /// Dropped items float on water: every item drop with a Rigidbody and a ZNetView gets a
    /// Floating component whose settings are copied from the Wood prefab's, unless its prefab
    /// name is in the configured exception list.
    /// </summary>
    internal static class FloatingItems
    {
        private static bool On =>
            Config.Cfg.ModEnabled != null && Config.Cfg.ModEnabled.Value &&
            Config.Cfg.FloatingItems != null && Config.Cfg.FloatingItems.Value;

        private static string _exceptionsFrom;
        private static readonly HashSet<string> Exceptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static Floating _template;
        private static bool _templateLooked;

        private static Floating Template()
        {
            // A null result is looked up again on the next call, since ObjectDB may not be loaded
            // when the first item wakes.
            if (_templateLooked && _template != null) return _template;
            _templateLooked = true;
            GameObject wood = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Wood") : null;
            _template = wood != null ? wood.GetComponent<Floating>() : null;
            return _template;
        }

        private static bool Sinks(GameObject go)
        {
            string list = Config.Cfg.FloatingExceptions.Value ?? string.Empty;
            // A reference comparison is enough to notice a new value from the config entry.
            // Re-reading the same string keeps the cached set.
            if (!ReferenceEquals(list, _exceptionsFrom))
            {
                _exceptionsFrom = list;
                Exceptions.Clear();
                foreach (string part in list.Split(','))
                {
                    string name = part.Trim();
                    // Empty entries are dropped, so "Stone,,Flint " yields Stone and Flint.
                    if (name.Length > 0) Exceptions.Add(name);
                }
            }
            // The Count test avoids a name lookup when there are no exceptions.
            return Exceptions.Count > 0 && Exceptions.Contains(Prefab.NameOf(go));
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class AddPatch
        {
            private static void Prefix(ItemDrop __instance)
            {
                if (!On) return;
                GameObject go = __instance.gameObject;
                // Items whose prefab already has Floating keep their own settings.
                if (go.GetComponent<Floating>() != null) return;
                // Drops lacking either a Rigidbody or a ZNetView are left as they are.
                if (go.GetComponent<Rigidbody>() == null || go.GetComponent<ZNetView>() == null) return;
                if (Sinks(go)) return;
                // The component is added before the template check, so without a Wood template the
                // item still floats with Floating's default values.
                Floating f = go.AddComponent<Floating>();
                Floating t = Template();
                if (t == null) return;
                f.m_waterLevelOffset = t.m_waterLevelOffset;
                f.m_forceDistance = t.m_forceDistance;
                f.m_force = t.m_force;
                f.m_balanceForceFraction = t.m_balanceForceFraction;
                f.m_damping = t.m_damping;
                f.m_impactEffects = t.m_impactEffects;
            }
        }
    }
}
