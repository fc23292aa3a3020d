using System;
using System.Collections.Generic;
using TortaTra.Config;

namespace TortaTra.Core
{
    /// <summary>
    /// The reserve stations leave in every source (Cfg.KeepInContainer, limited to the prefabs
    /// of Cfg.ReservedItems when that list is not empty) and the prefabs stations never fetch
    /// (Cfg.BlockedStationItems). The lists are read again whenever their settings change.
    /// </summary>
    internal static class Filters
    {
        private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Init()
        {
            Read();
            Cfg.ReservedItems.SettingChanged += (sender, args) => Read();
            Cfg.BlockedStationItems.SettingChanged += (sender, args) => Read();
        }

        private static void Read()
        {
            Fill(Reserved, Cfg.ReservedItems.Value);
            Fill(Blocked, Cfg.BlockedStationItems.Value);
        }

        // Comma separated names, trimmed; empty ones dropped.
        private static void Fill(HashSet<string> set, string list)
        {
            set.Clear();
            foreach (string part in (list ?? string.Empty).Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0) set.Add(name);
            }
        }

        /// <summary>How many of this prefab every source keeps back from stations.</summary>
        public static int ReserveFor(string prefab)
        {
            int keep = Cfg.KeepInContainer.Value;
            if (keep <= 0 || Reserved.Count == 0) return keep;
            return prefab != null && Reserved.Contains(prefab) ? keep : 0;
        }

        /// <summary>The reserve of a stack lying on the ground.</summary>
        public static int ReserveForDrop(ItemDrop drop)
        {
            return ReserveFor(Prefab.NameOf(drop != null ? drop.gameObject : null));
        }

        /// <summary>The reserve by the shared name the item has in inventories.</summary>
        public static int ReserveForShared(string sharedName)
        {
            int keep = Cfg.KeepInContainer.Value;
            if (keep <= 0 || Reserved.Count == 0) return keep;
            // Matched through the prefabs' shared names, looked up each time, so an early call
            // before ObjectDB is up leaves nothing behind.
            foreach (string prefab in Reserved)
                if (sharedName != null && ItemNames.SharedFor(prefab) == sharedName) return keep;
            return 0;
        }

        /// <summary>Whether stations may never be fed this prefab from sources.</summary>
        public static bool IsBlockedForStation(string prefab)
        {
            return prefab != null && Blocked.Contains(prefab);
        }
    }
}
