using System.Collections.Generic;
using TortaTra.Core;
using UnityEngine;

namespace TortaTra.Drawers
{
    /// <summary>
    /// Every <see cref="Drawer"/> currently loaded.
    ///
    /// The periodic tick walks it to keep each drawer's face current, and the take path walks it for
    /// items, so drawers feed crafting as a chest does.
    /// </summary>
    internal static class DrawerIndex
    {
        /// <summary>
        /// Drawers that are destroyed leave null entries here; the tick and collection passes
        /// remove them.
        /// </summary>
        private static readonly List<Drawer> Known = new List<Drawer>(128);

        // The distance-ordered view used by Withdraw, kept for the rest of the frame while its key holds.
        private static readonly List<Drawer> Ordered = new List<Drawer>(32);
        private static int _orderedVersion = -1;
        private static int _orderedFrame = -1;

        public static int KnownCount => Known.Count;

        public static List<Drawer> All => Known;

        /// <summary>Periodic visual refresh, which also drops drawers that are gone.</summary>
        public static void TickAll()
        {
            for (int i = Known.Count - 1; i >= 0; i--)
            {
                Drawer drawer = Known[i];
                if (drawer == null) { Known.RemoveAt(i); continue; }
                drawer.Tick();
            }
        }

        public static void Add(Drawer drawer)
        {
            // Duplicates are ignored, and only a real change bumps the version.
            if (drawer != null && !Known.Contains(drawer)) { Known.Add(drawer); _version++; }
        }

        public static void Remove(Drawer drawer)
        {
            if (drawer != null && Known.Remove(drawer)) _version++;
        }

        // Bumped on membership changes, which invalidates the ordered view.
        private static int _version;

        // The key the ordered view was filled under.
        private static Vector3 _orderedCenter;
        private static float _orderedRange;
        private static bool _orderedByHand;
        private static int _orderedAccess;

        /// <summary>
        /// Sorts by squared distance to the centre the view was filled under, so the nearest
        /// drawers come first.
        /// </summary>
        private static readonly System.Comparison<Drawer> DistanceOrder = (a, b) =>
        {
            float da = (a.transform.position - _orderedCenter).sqrMagnitude;
            float db = (b.transform.position - _orderedCenter).sqrMagnitude;
            return da.CompareTo(db);
        };

        /// <summary>
        /// Whether the caller may take from this drawer: anywhere when foreign private containers are
        /// allowed and no one is requesting by hand, otherwise only through the ward check.
        /// </summary>
        public static bool Reachable(Drawer drawer, bool byHand)
        {
            if (drawer == null) return false;
            // Bypassing the ward applies only when there is no requester, the take is not by hand
            // and the config allows foreign containers. Everything else goes through the ward
            // check.
            if (SourceAccess.Requester == null && !byHand && Config.Cfg.UseForeignPrivateContainers != null &&
                Config.Cfg.UseForeignPrivateContainers.Value) return true;
            return SourceAccess.Ward(drawer.transform.position);
        }

        /// <summary>Fill <paramref name="results"/> with the reachable drawers within range.</summary>
        public static void CollectNearby(Vector3 center, float range, List<Drawer> results,
            bool byHand = false)
        {
            results.Clear();
            float r2 = range * range;
            for (int i = Known.Count - 1; i >= 0; i--)
            {
                Drawer drawer = Known[i];
                if (drawer == null) { Known.RemoveAt(i); continue; }
                if ((drawer.transform.position - center).sqrMagnitude > r2) continue;
                if (!Reachable(drawer, byHand)) continue;
                results.Add(drawer);
            }
        }

        /// <summary>
        /// Report each stocked, reachable drawer within range with its position, item and count.
        /// </summary>
        public static void Enumerate(Vector3 center, float range, List<Drawer> buffer,
            System.Action<Vector3, string, int> add)
        {
            // The buffer is cleared and refilled on each call, so callers pass scratch space.
            CollectNearby(center, range, buffer);
            foreach (Drawer drawer in buffer)
            {
                string name = drawer.ItemName;
                int count = drawer.Count;
                if (name == null || count <= 0) continue;
                add(drawer.transform.position, name, count);
            }
        }

        /// <summary>
        /// Take up to <paramref name="amount"/> of <paramref name="prefabName"/>, nearest drawers first.
        /// Returns how much was taken.
        ///
        /// <paramref name="taken"/> is reported as each drawer yields, with its own position.
        /// </summary>
        public static int Withdraw(Vector3 center, float range, string prefabName, int amount,
            System.Action<Vector3, int> taken, bool keepReserve = true, bool byHand = false)
        {
            if (string.IsNullOrEmpty(prefabName) || amount <= 0) return 0;

            // Reuse the ordered view within a frame unless membership, centre, range, hand or the
            // access version changed.
            if (_orderedFrame != UnityEngine.Time.frameCount || _orderedVersion != _version ||
                !_orderedCenter.Equals(center) || _orderedRange != range || _orderedByHand != byHand ||
                _orderedAccess != SourceAccess.Version)
            {
                _orderedCenter = center;
                _orderedRange = range;
                _orderedByHand = byHand;
                _orderedAccess = SourceAccess.Version;
                CollectNearby(center, range, Ordered, byHand);
                Ordered.Sort(DistanceOrder);
                _orderedFrame = UnityEngine.Time.frameCount;
                _orderedVersion = _version;
            }

            int total = 0;
            foreach (Drawer drawer in Ordered)
            {
                if (total >= amount) break;
                // The cached view may list a drawer destroyed in this frame, so null entries are
                // skipped here.
                if (drawer == null || drawer.ItemName != prefabName) continue;

                // Leave the configured reserve in the drawer when asked to.
                int reserve = keepReserve ? Filters.ReserveFor(prefabName) : 0;
                // With a reserve of 20, a drawer holding 25 gives at most 5, and one holding 20 or
                // fewer gives nothing.
                int available = drawer.Count - reserve;
                if (available <= 0) continue;

                int got = drawer.Withdraw(Mathf.Min(available, amount - total));
                if (got <= 0) continue;

                total += got;
                if (taken != null) taken(drawer.transform.position, got);
            }
            return total;
        }
    }
}
