/*
 * Finds and takes crafting and station materials from nearby containers, drawers and loose ground
 * items. Counting queries are answered from a snapshot. EnsureSnapshot sweeps every enabled kind
 * of source once within SweepRadius and files entries by prefab name and by shared name plus
 * quality. Each query then filters those entries by its own range from its own origin. Takes walk
 * the live sources instead: TakeShared drops the whole snapshot afterwards, while station takes
 * either patch it in place through NoteTaken or mark the touched containers for
 * RefreshDirtyContainers. All state is static, including the scratch lists and dictionaries, so
 * each call overwrites what the previous call left in them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTra.Config;
using TortaTra.Drawers;
using UnityEngine;

namespace TortaTra.Core
{
    /// <summary>
    /// Three stages share one cached index. Sweeps fill ByPrefab and ByShared, counts read them,
    /// and takes either patch them or invalidate them. Nothing is locked, so every method relies on
    /// being called from one thread at a time.
    /// </summary>
    internal static class ItemSources
    {
        // A snapshot is reused while it is younger than this and the player has moved less
        // than two metres from where it was taken.
        private const float SnapshotSeconds = 0.2f;
        private const float SnapshotMoveSqr = 4f;
        private static Vector3 _stationListOrigin;
        private static Vector3 _snapshotCenter;
        private static bool _snapshotValid;

        /// <summary>
        /// When set, the shared-name take passes false as the last argument of
        /// ContainerIndex.CollectNearby instead of true. Snapshot sweeps always pass true.
        /// </summary>
        internal static bool NoCarts;
        /// <summary>
        /// Distance in metres within which a booked take is matched to a snapshot entry of the same
        /// kind. A take reported at a container's position finds that container's entries at
        /// distance zero.
        /// </summary>
        private const float SiteTolerance = 0.5f;
        /// <summary>
        /// The prefab and shared name that BookTake and BookDrawerTake pass to NoteTaken.
        /// TakeStationPrefabCore sets them before any take that can report through those delegates,
        /// so the delegates always book against the current station request.
        /// </summary>
        private static string _bookingPrefab;
        private static string _bookingShared;

        /// <summary>
        /// Reused by SweepContainers and SharedFromContainers, so each call replaces what the other
        /// collected.
        /// </summary>
        private static readonly List<Container> ContainerBuffer = new List<Container>(64);
        private static readonly List<ItemDrop> GroundBuffer = new List<ItemDrop>(32);
        /// <summary>
        /// Diagnostic counters. SnapshotTicks and StationTakeTicks add up raw Stopwatch timestamp
        /// differences, not milliseconds.
        /// </summary>
        public static long SnapshotBuildCount { get; private set; }
        public static long SourceRefreshCount { get; private set; }
        public static long SnapshotTicks { get; private set; }
        public static long StationTakeTicks { get; private set; }
        /// <summary>
        /// Fixed capacity for the physics fallback. A query that returns this many hits is reported
        /// as possibly truncated.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[1024];
        /// <summary>
        /// Deduplicates drops in the physics fallback, where several colliders can belong to one
        /// ItemDrop.
        /// </summary>
        private static readonly HashSet<ItemDrop> GroundSeen = new HashSet<ItemDrop>();

        private static int ItemLayerMask
        {
            get
            {
                // The field starts at -1, so the first read resolves the mask by layer name. A
                // result of zero is looked up again on the next read.
                if (_itemLayerMask <= 0) _itemLayerMask = LayerMask.GetMask("item");
                return _itemLayerMask;
            }
        }

        /// <summary>
        /// Names seen by the last physics ground query that found colliders but no loose items. It
        /// keeps its last value until such a query happens again.
        /// </summary>
        public static string LastGroundSample { get; private set; } = "none yet";

        /// <summary>
        /// Key of ByShared. Quality -1 marks the any-quality aggregate that every sweep writes next
        /// to the exact-quality entry. A null Name hashes as 0.
        /// </summary>
        private struct SharedKey : IEquatable<SharedKey>
        {
            public string Name;
            public int Quality;
            public bool Equals(SharedKey other) { return Quality == other.Quality && Name == other.Name; }
            public override bool Equals(object obj) { return obj is SharedKey && Equals((SharedKey)obj); }
            public override int GetHashCode() { return ((Name != null ? Name.GetHashCode() : 0) * 397) ^ Quality; }
        }

        private enum SourceKind { Container, Drawer, Ground }

        /// <summary>
        /// One source's contribution at one position. All is the whole stack count. Matching is the
        /// part at or above the current world level. Prefab entries set both fields to the same
        /// value. Source is null for drawer and ground entries, so only container entries can be
        /// removed as dirty.
        /// </summary>
        private struct Entry
        {
            public Vector3 Position;
            public SourceKind Kind;
            public Container Source;
            public int Matching;
            public int All;
        }

        /// <summary>
        /// Callback a take uses to report each removed piece: where it came from, what kind of
        /// source it was, the item's quality and how many were removed. Station takes pass BookTake
        /// so the snapshot is patched instead of rebuilt.
        /// </summary>
        private delegate void TakeSink(Vector3 position, SourceKind kind, int quality, int amount);

        /// <summary>
        /// Entry lists by prefab name. Station counts and nearest-source lookups read these, and
        /// the amounts have the keep-behind reserve already subtracted.
        /// </summary>
        private static readonly Dictionary<string, List<Entry>> ByPrefab = new Dictionary<string, List<Entry>>(128);
        /// <summary>
        /// Entry lists by shared name and quality, with full amounts. Craft counts read these.
        /// </summary>
        private static readonly Dictionary<SharedKey, List<Entry>> ByShared = new Dictionary<SharedKey, List<Entry>>(128);
        /// <summary>
        /// Entry lists returned by ClearSnapshot and handed out again by Rent, so a rebuild
        /// allocates no new lists once the pool is warm.
        /// </summary>
        private static readonly Stack<List<Entry>> ListPool = new Stack<List<Entry>>(128);
        /// <summary>
        /// Scratch totals for the container being swept. SweepContainer clears and fills PerSource,
        /// LowWorldLevel and PerSourcePrefab, and MergeSource reads them straight afterwards.
        /// </summary>
        private static readonly Dictionary<SharedKey, int> PerSource = new Dictionary<SharedKey, int>(64);
        /// <summary>
        /// Per key, how much of the container's stock is below the current world level. MergeSource
        /// subtracts this from the total to get Matching.
        /// </summary>
        private static readonly Dictionary<SharedKey, int> LowWorldLevel = new Dictionary<SharedKey, int>(16);
        private static readonly Dictionary<string, int> PerSourcePrefab = new Dictionary<string, int>(64);
        private static readonly List<Drawer> DrawerBuffer = new List<Drawer>(32);
        /// <summary>
        /// Containers the last full sweep read. A station take marks a container dirty only if it
        /// is listed here; otherwise the whole snapshot is invalidated.
        /// </summary>
        private static readonly HashSet<Container> SnapshotContainers = new HashSet<Container>();
        private static readonly HashSet<Container> DirtyContainers = new HashSet<Container>();
        private static readonly List<Container> StationContainers = new List<Container>(32);
        /// <summary>
        /// Cache key for ContainersAround: frame time, radius and origin. Negative infinity never
        /// equals Time.time, so the first call always collects.
        /// </summary>
        private static float _stationListStamp = float.NegativeInfinity;
        private static float _stationListRadius = -1;
        private static float _snapshotStamp = float.NegativeInfinity;
        private static int _itemLayerMask = -1;
        private static List<ItemDrop> _dropList;
        /// <summary>
        /// Set once the reflective lookup has run, so a failed lookup is not retried and its
        /// warning is logged only once.
        /// </summary>
        private static bool _dropListLooked;

        private static readonly TakeSink BookTake = delegate(Vector3 position, SourceKind kind, int quality, int amount)
        {
            // Books a container or ground take against the snapshot, using the names
            // TakeStationPrefabCore stored and the quality the take reported.
            NoteTaken(position, kind, SiteTolerance, quality, amount, _bookingPrefab, _bookingShared);
        };
        private static readonly Action<Vector3, int> BookDrawerTake = delegate(Vector3 position, int amount)
        {
            // Drawer takes are booked at quality 1, the same quality AddDrawer files drawer stock
            // under.
            NoteTaken(position, SourceKind.Drawer, SiteTolerance, 1, amount, _bookingPrefab, _bookingShared);
        };

        /// <summary>
        /// Forces the next count to rebuild the snapshot and the next station take to recollect its
        /// containers. Both caches are dropped together, so neither can outlive a take the other
        /// was told about.
        /// </summary>
        public static void InvalidateCounts()
        {
            _snapshotValid = false;
            _stationListStamp = float.NegativeInfinity;
        }

        private static List<Container> ContainersAround(Vector3 origin, float radius)
        {
            // Reuses the list only within the same frame and for an identical origin and radius.
            // Any change, or an invalidation in between, collects again into the same shared list.
            if (_stationListStamp == Time.time && _stationListRadius == radius && _stationListOrigin == origin)
                return StationContainers;
            // The returned list is StationContainers itself, so the next collection here
            // overwrites it.
            ContainerIndex.CollectNearby(origin, radius, StationContainers, true);
            _stationListStamp = Time.time;
            _stationListOrigin = origin;
            _stationListRadius = radius;
            return StationContainers;
        }

        // The widest reach any query here uses: craft range when either side cares, the
        // station range plus 64 metres when refilling, and never less than one metre. One
        // figure for the whole snapshot.
        public static float SweepRadius()
        {
            // Example: craft range 20, refill on, supply range 10 gives max(20, 64 + 10) = 74
            // metres. With everything off, the result is 1.
            float radius = Cfg.CraftFromContainers.Value || Cfg.BuildFromContainers.Value
                ? Cfg.CraftRange.Value : 0f;
            if (Cfg.RefillEnabled.Value) radius = Mathf.Max(radius, 64f + Cfg.StationSupplyRange.Value);
            return Mathf.Max(radius, 1f);
        }

        // Rebuilds what is known when it is old or when the player has gone from where it was
        // taken, refreshes the sources that did change since the last answer. The radius is
        // the larger of the two reaches; every query filters by its own, against positions
        // taken once, so nothing downstream sweeps again.
        private static void EnsureSnapshot(Vector3 playerPosition)
        {
            // The reuse path needs all three conditions: still valid, at most 0.2 s old, and the
            // player at most 2 m from the sweep centre. Containers marked dirty in the meantime
            // are re-read, so a reused snapshot still reflects unbooked station takes.
            if (_snapshotValid
                && Time.time - _snapshotStamp <= SnapshotSeconds
                && (playerPosition - _snapshotCenter).sqrMagnitude <= SnapshotMoveSqr)
            {
                RefreshDirtyContainers();
                return;
            }

            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            SnapshotBuildCount++;
            // Clearing first returns every entry list to the pool and empties DirtyContainers, so
            // a full rebuild also discards any pending refresh.
            Perf.NoteSnapshot();
            ClearSnapshot();
            float radius = SweepRadius();
            // Each kind of source is swept only if its setting is on. A query for a disabled kind
            // therefore finds no entries and counts zero.
            if (Cfg.UseContainers.Value) SweepContainers(playerPosition, radius);
            if (Cfg.UseDrawers.Value)
                DrawerIndex.Enumerate(playerPosition, radius, DrawerBuffer, AddDrawer);
            if (Cfg.UseGroundItems.Value) SweepGround(playerPosition, radius);
            _snapshotStamp = Time.time;
            _snapshotCenter = playerPosition;
            _snapshotValid = true;
            // Stamp and centre are written only after the sweeps finish. If a sweep throws, the
            // snapshot stays invalid and the next call rebuilds.
            SnapshotTicks += System.Diagnostics.Stopwatch.GetTimestamp() - started;
        }

        // A container changed since the last answer: find its entries and reinsert it, rather
        // than rebuilding every container the area holds.
        private static void RefreshDirtyContainers()
        {
            if (DirtyContainers.Count == 0) return;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            // Every entry of each dirty container is removed from both indexes before any is
            // re-read. Otherwise re-sweeping would add a second set of entries next to the stale
            // ones.
            foreach (List<Entry> entries in ByPrefab.Values) RemoveDirtyEntries(entries);
            foreach (List<Entry> entries in ByShared.Values) RemoveDirtyEntries(entries);
            foreach (Container container in DirtyContainers)
            {
                // A destroyed container is dropped without re-reading. Its entries have already
                // been removed above.
                if (container == null) continue;
                SweepContainer(container);
                SourceRefreshCount++;
            }
            DirtyContainers.Clear();
            SnapshotTicks += System.Diagnostics.Stopwatch.GetTimestamp() - started;
        }

        private static void RemoveDirtyEntries(List<Entry> entries)
        {
            // Compacts in place: entries that are kept move down to the write index in their
            // original order, and the tail is cut once. A list can end up empty but stays in its
            // dictionary, where it simply counts zero.
            int write = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (!DirtyContainers.Contains(entry.Source)) entries[write++] = entry;
            }
            if (write < entries.Count) entries.RemoveRange(write, entries.Count - write);
        }

        private static void ClearSnapshot()
        {
            SnapshotContainers.Clear();
            DirtyContainers.Clear();
            foreach (List<Entry> entries in ByPrefab.Values)
            {
                entries.Clear();
                // Lists go back to the pool before the dictionaries are emptied, because
                // afterwards nothing would reach them.
                ListPool.Push(entries);
            }
            foreach (List<Entry> entries in ByShared.Values)
            {
                entries.Clear();
                ListPool.Push(entries);
            }
            ByPrefab.Clear();
            ByShared.Clear();
        }

        private static List<Entry> Rent()
        {
            return ListPool.Count > 0 ? ListPool.Pop() : new List<Entry>(4);
        }

        private static void AddPrefabEntry(string prefabName, Vector3 position, SourceKind kind,
            int amount, Container source = null)
        {
            // A prefab whose reserve leaves nothing usable gets no entry, so station counts see no
            // source there at all.
            if (string.IsNullOrEmpty(prefabName) || amount <= 0) return;
            List<Entry> entries;
            if (!ByPrefab.TryGetValue(prefabName, out entries))
            {
                entries = Rent();
                ByPrefab[prefabName] = entries;
            }
            entries.Add(new Entry { Position = position, Kind = kind, Source = source, Matching = amount, All = amount });
        }

        private static void AddSharedEntry(SharedKey key, Vector3 position, SourceKind kind,
            int matching, int all, Container source = null)
        {
            // Only stock that is entirely absent is skipped. Stock that is all below the current
            // world level still gets an entry with Matching 0, so a count that ignores world level
            // still sees it.
            if (all <= 0) return;
            List<Entry> entries;
            if (!ByShared.TryGetValue(key, out entries))
            {
                entries = Rent();
                ByShared[key] = entries;
            }
            entries.Add(new Entry { Position = position, Kind = kind, Source = source, Matching = matching, All = all });
        }

        private static void SweepContainers(Vector3 playerPosition, float radius)
        {
            ContainerIndex.CollectNearby(playerPosition, radius, ContainerBuffer, true);
            foreach (Container container in ContainerBuffer)
            {
                // Recorded so that a later station take can tell whether this container's entries
                // can be refreshed individually.
                SnapshotContainers.Add(container);
                SweepContainer(container);
            }
        }

        // Reads one container's inventory once, then records a per-quality and an any-quality
        // entry for each distinct shared name in it, and a per-prefab entry.
        private static void SweepContainer(Container container)
        {
            // Read once per container, so every item in it is compared against the same world
            // level and reserve setting.
            int worldLevel = Game.m_worldLevel;
            int reserve = Cfg.KeepInContainer.Value;

            Inventory inventory = container.GetInventory();
            if (inventory == null) return;

            PerSource.Clear();
            LowWorldLevel.Clear();
            PerSourcePrefab.Clear();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null) continue;

                SharedKey key = new SharedKey { Name = item.m_shared.m_name, Quality = item.m_quality };
                int total;
                PerSource.TryGetValue(key, out total);
                // Stacks of the same shared name and quality add up. For example, two stacks of 20
                // and 15 at quality 2 give one total of 35 under one key.
                PerSource[key] = total + item.m_stack;
                // Items below the current world level are counted again here, so MergeSource can
                // split the total into Matching and the rest.
                if (item.m_worldLevel < worldLevel)
                {
                    int lowLevel;
                    LowWorldLevel.TryGetValue(key, out lowLevel);
                    LowWorldLevel[key] = lowLevel + item.m_stack;
                }

                string prefabName = Prefab.NameOf(item);
                if (!string.IsNullOrEmpty(prefabName))
                {
                    int prefabTotal;
                    PerSourcePrefab.TryGetValue(prefabName, out prefabTotal);
                    PerSourcePrefab[prefabName] = prefabTotal + item.m_stack;
                }
            }

            // The container's position stands for all its items. Every entry from it shares this
            // point, which is what booking by position relies on.
            MergeSource(container.transform.position, reserve, container);
        }

        private static void MergeSource(Vector3 position, int reserve, Container source)
        {
            foreach (KeyValuePair<SharedKey, int> pair in PerSource)
            {
                int all = pair.Value;
                if (all <= 0) continue;
                int low;
                LowWorldLevel.TryGetValue(pair.Key, out low);
                // Example: 30 in total with 10 below the world level gives Matching 20 and All 30.
                // The Max keeps Matching from going negative.
                int matching = Mathf.Max(0, all - low);

                AddSharedEntry(pair.Key, position, SourceKind.Container, matching, all, source);
                // The any-quality entry gets one entry per distinct quality. A container holding
                // quality 1 and quality 2 therefore adds two entries at the same position to the
                // -1 list.
                AddSharedEntry(new SharedKey { Name = pair.Key.Name, Quality = -1 },
                    position, SourceKind.Container, matching, all, source);
            }
            foreach (KeyValuePair<string, int> pair in PerSourcePrefab)
            {
                // The reserve is subtracted only from prefab entries, and only when the
                // keep-in-container setting is positive. For example, 50 held with a reserve of 20
                // gives 30. Shared entries keep the full count.
                int inside = reserve > 0 ? Filters.ReserveFor(pair.Key) : 0;
                int usable = inside > 0 ? Mathf.Max(0, pair.Value - inside) : pair.Value;
                AddPrefabEntry(pair.Key, position, SourceKind.Container, usable, source);
            }
        }

        private static void AddDrawer(Vector3 position, string prefabName, int amount)
        {
            if (amount <= 0 || string.IsNullOrEmpty(prefabName)) return;
            // The prefab entry has the reserve subtracted. A negative result is dropped by
            // AddPrefabEntry. The shared entries below carry the full amount.
            AddPrefabEntry(prefabName, position, SourceKind.Drawer, amount - Filters.ReserveFor(prefabName));

            // Drawer contents are counted as quality 1.
            string sharedName = ItemNames.SharedFor(prefabName);
            // Drawers hold no world level, so Matching equals All for drawer stock.
            AddSharedEntry(new SharedKey { Name = sharedName, Quality = 1 },
                position, SourceKind.Drawer, amount, amount);
            AddSharedEntry(new SharedKey { Name = sharedName, Quality = -1 },
                position, SourceKind.Drawer, amount, amount);
        }

        private static void SweepGround(Vector3 playerPosition, float radius)
        {
            CollectGroundItems(playerPosition, radius, GroundBuffer);
            int worldLevel = Game.m_worldLevel;
            foreach (ItemDrop drop in GroundBuffer)
            {
                ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                if (item == null || item.m_shared == null) continue;
                // Drops this client cannot pick up are left out, so counts only include ground
                // items a take could actually remove.
                if (!drop.CanPickup(true)) continue;

                Vector3 position = drop.transform.position;
                int all = item.m_stack;
                // A ground stack counts either entirely or not at all toward Matching, depending
                // on its own world level.
                int matching = item.m_worldLevel >= worldLevel ? all : 0;

                AddSharedEntry(new SharedKey { Name = item.m_shared.m_name, Quality = item.m_quality },
                    position, SourceKind.Ground, matching, all);
                AddSharedEntry(new SharedKey { Name = item.m_shared.m_name, Quality = -1 },
                    position, SourceKind.Ground, matching, all);
                // The prefab entry uses the drop's game object name, minus that drop's reserve.
                AddPrefabEntry(Prefab.NameOf(drop.gameObject), position, SourceKind.Ground,
                    all - Filters.ReserveForDrop(drop));
            }
        }

        // Counts by shared name within craft range; with matchWorldLevel only items of the
        // current world level count.
        public static int CountShared(Vector3 playerPosition, Vector3 origin, string sharedName, int quality, bool matchWorldLevel)
        {
            // Rebuilds or refreshes around the player, but measures reach from origin. With
            // quality -1, it reads the any-quality aggregate.
            if (string.IsNullOrEmpty(sharedName)) return 0;
            EnsureSnapshot(playerPosition);

            List<Entry> entries;
            if (!ByShared.TryGetValue(new SharedKey { Name = sharedName, Quality = quality }, out entries)) return 0;

            float range = Cfg.CraftRange.Value;
            int total = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (!InReach(entry, origin, range)) continue;
                // Each entry counts either its Matching or its All, never both, so one source is
                // counted once per call.
                total += matchWorldLevel ? entry.Matching : entry.All;
            }
            return total;
        }

        // Station supply is always quality-blind.
        public static int CountStationPrefab(Vector3 playerPosition, Vector3 origin, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return 0;
            EnsureSnapshot(playerPosition);

            List<Entry> entries;
            if (!ByPrefab.TryGetValue(prefabName, out entries)) return 0;

            int total = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                // Uses All and ignores world level. The amount already has the container or drawer
                // reserve subtracted, as filed by the sweep.
                if (InReach(entries[i], origin, Cfg.StationSupplyRange.Value)) total += entries[i].All;
            }
            return total;
        }

        // Reports the nearest known source of the prefab, and whether it is within supply reach.
        public static bool TryNearestStationSource(Vector3 playerPosition, Vector3 origin, string prefabName,
            out float distance, out int amount, out string kind, out bool inReach)
        {
            distance = 0f;
            amount = 0;
            kind = "none";
            inReach = false;
            if (string.IsNullOrEmpty(prefabName)) return false;
            EnsureSnapshot(playerPosition);

            List<Entry> entries;
            if (!ByPrefab.TryGetValue(prefabName, out entries) || entries.Count == 0) return false;

            // Distances are compared squared and rooted once at the end. The strict comparison
            // keeps the first of equally near entries. An entry reduced to zero by booking can
            // still be the one reported.
            float nearest = float.MaxValue;
            for (int i = 0; i < entries.Count; i++)
            {
                float d = (entries[i].Position - origin).sqrMagnitude;
                if (d >= nearest) continue;
                nearest = d;
                amount = entries[i].All;
                kind = entries[i].Kind.ToString();
                // Reach is judged only for the nearest entry, so a farther source inside the range
                // still reports false here.
                inReach = InReach(entries[i], origin, Cfg.StationSupplyRange.Value);
            }
            distance = Mathf.Sqrt(nearest);
            return true;
        }

        // The number of known sources of the prefab.
        public static int SourceCount(Vector3 playerPosition, string prefabName)
        {
            EnsureSnapshot(playerPosition);
            List<Entry> entries;
            // Counts entries, including any that booked takes have reduced to zero.
            return ByPrefab.TryGetValue(prefabName, out entries) ? entries.Count : 0;
        }

        private static bool InReach(Entry entry, Vector3 origin, float range)
        {
            // Compared squared to avoid a root. The boundary is inclusive, so a source exactly at
            // the range counts.
            return (entry.Position - origin).sqrMagnitude <= range * range;
        }

        public static int TakeShared(Vector3 origin, string sharedName, int amount, int quality, bool matchWorldLevel, Action<ItemDrop.ItemData> capture = null)
        {
            // Works on live sources, not the snapshot. Each stage asks only for what the earlier
            // ones left, so the total never exceeds amount.
            if (string.IsNullOrEmpty(sharedName) || amount <= 0) return 0;
            int taken = 0;

            // The configured order decides whether drawer stock is spent before containers
            // or covers what the containers could not.
            bool drawersFirst = Cfg.DrawersBeforeChests;
            if (drawersFirst) taken += SharedFromDrawers(origin, sharedName, amount, quality, capture);
            if (taken < amount)
                taken += SharedFromContainers(origin, sharedName, amount - taken, quality, matchWorldLevel, capture);
            if (!drawersFirst && taken < amount)
                taken += SharedFromDrawers(origin, sharedName, amount - taken, quality, capture);
            if (taken < amount && Cfg.UseGroundItems.Value)
                taken += TakeFromGround(origin, Cfg.CraftRange.Value, sharedName, null, amount - taken, quality, matchWorldLevel, false, capture);
            // Shared takes are not booked, so any success drops the snapshot and the cached
            // station container list.
            if (taken > 0) InvalidateCounts();
            return taken;
        }

        private static int SharedFromContainers(Vector3 origin, string sharedName, int amount,
            int quality, bool matchWorldLevel, Action<ItemDrop.ItemData> capture)
        {
            int taken = 0;
            if (!Cfg.UseContainers.Value) return 0;
            // Containers are collected around origin within craft range, then drained in the order
            // the index returns them until the request is met.
            ContainerIndex.CollectNearby(origin, Cfg.CraftRange.Value, ContainerBuffer, !NoCarts);
            foreach (Container container in ContainerBuffer)
            {
                if (taken >= amount) break;
                taken += TakeFromContainer(container, sharedName, null, amount - taken, quality, matchWorldLevel, false, capture);
            }
            return taken;
        }

        private static int SharedFromDrawers(Vector3 origin, string sharedName, int amount,
            int quality, Action<ItemDrop.ItemData> capture)
        {
            int taken = 0;
            // Drawer stock counts as quality 1, so only a request for quality 1 or for any quality
            // can reach it.
            if (!Cfg.UseDrawers.Value || (quality >= 0 && quality != 1)) return 0;

            // Only the qualities that can live in a drawer are taken from one; an absent prefab is skipped,
            // never substituted by name.
            List<string> prefabNames = ItemNames.PrefabsForShared(sharedName);
            for (int i = 0; i < prefabNames.Count && taken < amount; i++)
            {
                // With a capture callback, the prefab must resolve to an ItemDrop. Otherwise no
                // item could be built to report, so that prefab is not withdrawn from.
                GameObject dropPrefab = capture != null ? ObjectDB.instance.GetItemPrefab(prefabNames[i]) : null;
                if (capture != null && (dropPrefab == null || dropPrefab.GetComponent<ItemDrop>() == null)) continue;

                int before = taken;
                taken += DrawerIndex.Withdraw(origin, Cfg.CraftRange.Value, prefabNames[i], amount - taken, null, false);
                if (capture != null && taken > before)
                {
                    // The reported item is a fresh clone of the prefab's data, stamped with the
                    // current world level and with a stack equal to what this prefab yielded.
                    ItemDrop.ItemData drawerItem = dropPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    drawerItem.m_dropPrefab = dropPrefab;
                    drawerItem.m_worldLevel = (byte)Game.m_worldLevel;
                    drawerItem.m_stack = taken - before;
                    capture(drawerItem);
                }
            }
            return taken;
        }

        public static int TakeStationPrefab(Vector3 origin, string prefabName, int amount,
            Action<ItemDrop.ItemData> capture = null)
        {
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            // The finally block adds the elapsed time even when the take throws.
            try { return TakeStationPrefabCore(origin, prefabName, amount, capture); }
            finally { StationTakeTicks += System.Diagnostics.Stopwatch.GetTimestamp() - ticks; }
        }

        private static int TakeStationPrefabCore(Vector3 origin, string prefabName, int amount,
            Action<ItemDrop.ItemData> capture)
        {
            // Everything here is limited to the station supply range.
            if (string.IsNullOrEmpty(prefabName) || amount <= 0) return 0;
            string sharedName = ItemNames.SharedFor(prefabName);
            int taken = 0;
            _bookingPrefab = prefabName;
            _bookingShared = sharedName;
            // Containers are booked in place only when the shared name has no reserve. With a
            // reserve, the container is marked for a re-read instead, because its prefab entry was
            // filed with the reserve already subtracted.
            bool bookContainers = Filters.ReserveForShared(sharedName) == 0;

            bool drawersFirst = Cfg.DrawersBeforeChests;
            if (drawersFirst) taken += StationFromDrawers(origin, prefabName, amount, capture);
            if (taken < amount)
                taken += StationFromContainers(origin, sharedName, prefabName, amount - taken, bookContainers, capture);
            if (!drawersFirst && taken < amount)
                taken += StationFromDrawers(origin, prefabName, amount - taken, capture);
            if (taken < amount && Cfg.UseGroundItems.Value)
                taken += TakeFromGround(origin, Cfg.StationSupplyRange.Value, sharedName, prefabName,
                    amount - taken, -1, true, true, capture, BookTake);
            return taken;
        }

        // When a take is not booked into the snapshot, the container it came from is marked
        // for refresh, or the counts are dropped when the snapshot does not know it.
        private static int StationFromContainers(Vector3 origin, string sharedName, string prefabName, int amount,
            bool bookContainers, Action<ItemDrop.ItemData> capture)
        {
            int taken = 0;
            if (!Cfg.UseContainers.Value) return 0;
            // The cached per-frame list is used, so several station takes in one frame collect
            // containers only once.
            List<Container> containers = ContainersAround(origin, Cfg.StationSupplyRange.Value);
            for (int i = 0; i < containers.Count && taken < amount; i++)
            {
                int before = taken;
                taken += TakeFromContainer(containers[i], sharedName, prefabName, amount - taken,
                    -1, true, true, capture, bookContainers ? BookTake : null);
                if (!bookContainers && taken > before)
                {
                    // A container outside the last sweep has no entries to refresh, so the whole
                    // snapshot is dropped instead.
                    if (_snapshotValid && SnapshotContainers.Contains(containers[i]))
                        DirtyContainers.Add(containers[i]);
                    else InvalidateCounts();
                }
            }
            return taken;
        }

        private static int StationFromDrawers(Vector3 origin, string prefabName, int amount,
            Action<ItemDrop.ItemData> capture)
        {
            if (!Cfg.UseDrawers.Value || amount <= 0) return 0;

            // Capture needs the prefab's ItemDrop to build the reported item. Without one, nothing
            // is taken at all.
            GameObject dropPrefab = capture != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop dropItem = dropPrefab != null ? dropPrefab.GetComponent<ItemDrop>() : null;
            if (capture != null && dropItem == null) return 0;

            // Withdrawals report through BookDrawerTake, so the snapshot's drawer entries are
            // reduced without a rebuild.
            int taken = DrawerIndex.Withdraw(origin, Cfg.StationSupplyRange.Value, prefabName, amount,
                BookDrawerTake, true);
            if (capture != null && taken > 0)
            {
                ItemDrop.ItemData drawerItem = dropItem.m_itemData.Clone();
                drawerItem.m_dropPrefab = dropPrefab;
                drawerItem.m_worldLevel = (byte)Game.m_worldLevel;
                drawerItem.m_stack = taken;
                capture(drawerItem);
            }
            return taken;
        }

        private static void NoteTaken(Vector3 position, SourceKind kind, float radius, int quality,
            int amount, string prefabName, string sharedName)
        {
            // Patches the snapshot after a take; an invalid snapshot has nothing to patch.
            if (!_snapshotValid || amount <= 0) return;
            List<Entry> entries;
            // One take is subtracted from three lists: the prefab list, the exact-quality shared
            // list and the any-quality shared list. These mirror the entries a sweep files for
            // each source.
            if (ByPrefab.TryGetValue(prefabName, out entries)) ReduceAt(entries, position, kind, radius, amount);
            if (ByShared.TryGetValue(new SharedKey { Name = sharedName, Quality = quality }, out entries))
                ReduceAt(entries, position, kind, radius, amount);
            if (ByShared.TryGetValue(new SharedKey { Name = sharedName, Quality = -1 }, out entries))
                ReduceAt(entries, position, kind, radius, amount);
        }

        // Reduces the nearest entries of the given kind within the radius, until the amount
        // taken is accounted for or no such entry is left.
        private static int ReduceAt(List<Entry> entries, Vector3 position, SourceKind kind, float radius, int amount)
        {
            float radiusSqr = radius * radius;
            int reduced = 0;
            // Repeats until the amount is accounted for. Each pass scans the whole list for the
            // nearest live entry, so the cost is entries times touched entries.
            while (reduced < amount)
            {
                int nearest = -1;
                float nearestSqr = float.MaxValue;
                for (int i = 0; i < entries.Count; i++)
                {
                    // Entries at zero or of another kind are skipped. A ground take therefore
                    // never reduces a container entry that happens to be nearby.
                    if (entries[i].All <= 0 || entries[i].Kind != kind) continue;
                    float d = (entries[i].Position - position).sqrMagnitude;
                    if (d > radiusSqr || d >= nearestSqr) continue;
                    nearestSqr = d;
                    nearest = i;
                }
                if (nearest < 0) break;
                Entry entry = entries[nearest];
                // Example: entries at 0.2 m holding 5 and at 0.4 m holding 10, with 8 taken. The
                // first pass takes 5 from the nearer entry and leaves it at 0; the second takes 3
                // from the farther one, leaving 7.
                int step = Mathf.Min(entry.All, amount - reduced);
                entry.All -= step;
                // Matching goes down by the same step but stops at zero, because the taken items
                // may have come from the below-level part.
                entry.Matching = Mathf.Max(0, entry.Matching - step);
                entries[nearest] = entry;
                reduced += step;
            }
            return reduced;
        }

        private static int TakeFromContainer(Container container, string sharedName, string prefabName, int amount, int quality,
            bool matchWorldLevel, bool keepReserve, Action<ItemDrop.ItemData> capture = null, TakeSink sink = null)
        {
            if (container == null || amount <= 0) return 0;
            // The container's inventory is in use elsewhere, so nothing is taken from it.
            if (ContainerIndex.InUse(container)) return 0; // its inventory is live and it is not ours

            Inventory inventory = container.GetInventory();
            if (inventory == null) return 0;

            int reserve = keepReserve ? Filters.ReserveForShared(sharedName) : 0;
            // Counting first means ownership is claimed only when there is something to take. The
            // count ignores prefabName, so the removal loop below may find less than wanted.
            int wanted = Mathf.Min(CountInInventory(inventory, sharedName, quality, matchWorldLevel, reserve, amount), amount);
            if (wanted <= 0) return 0;

            if (!container.IsOwner())
            {
                ZNetView view = ContainerIndex.ViewOf(container);
                if (view == null || !view.IsValid()) return 0;
                view.ClaimOwnership();
                // Ownership is checked again after claiming. If the claim has not taken effect,
                // the container is skipped rather than changed without owning it.
                if (!container.IsOwner()) return 0;
            }

            int removed = 0;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // Walks backwards, so removing a whole stack does not shift the items still to visit.
            for (int i = items.Count - 1; i >= 0 && removed < wanted; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (!Matches(item, sharedName, quality, matchWorldLevel)) continue;
                // A station take asks for one prefab; other prefabs sharing the name stay put.
                if (prefabName != null && Prefab.NameOf(item) != prefabName) continue;

                int step = Mathf.Min(item.m_stack, wanted - removed);
                // Quality is read and the clone is made before removal, because removal can change
                // or drop the stack.
                int tier = item.m_quality;
                ItemDrop.ItemData slice = capture != null ? item.Clone() : null;
                if (slice != null) slice.m_stack = step;
                // A failed removal counts nothing and reports nothing, and the loop goes on to the
                // next item.
                if (!inventory.RemoveItem(item, step)) continue;
                removed += step;
                if (slice != null) capture(slice);
                if (sink != null) sink(container.transform.position, SourceKind.Container, tier, step);
            }
            return removed;
        }

        // Loose items come from the game's own list where it is available, and from a physics
        // query otherwise.
        public static void CollectGround(Vector3 center, float range, List<ItemDrop> results)
        {
            CollectGroundItems(center, range, results);
        }

        /// <summary>
        /// Number of loose items or colliders the last ground collection found.
        /// </summary>
        public static int LastGroundHits { get; private set; }
        public static int GroundLayerMask { get { return ItemLayerMask; } }

        private static List<ItemDrop> DropList
        {
            get
            {
                if (_dropListLooked) return _dropList;
                _dropListLooked = true;
                // Looked up by reflection on ItemDrop, public or not. Only a static field whose
                // value is a List of ItemDrop is used.
                FieldInfo @field = typeof(ItemDrop).GetField("s_instances",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                _dropList = @field != null && @field.IsStatic ? @field.GetValue(null) as List<ItemDrop> : null;
                if (_dropList == null)
                    Log.Warning("The game's list of loose items was not found; loose items are found by a physics query.");
                return _dropList;
            }
        }

        public static bool GroundFromList { get { return DropList != null; } }

        private static void CollectGroundItems(Vector3 center, float range, List<ItemDrop> results)
        {
            List<ItemDrop> drops = DropList;
            // The game's list holds every loose item, so it is filtered here by distance and by
            // whether it is active. It is not filtered by layer.
            if (drops != null)
            {
                results.Clear();
                float rangeSqr = range * range;
                for (int i = 0; i < drops.Count; i++)
                {
                    ItemDrop drop = drops[i];
                    if (drop == null || drop.m_itemData == null) continue;
                    if ((drop.transform.position - center).sqrMagnitude > rangeSqr) continue;

                    // Active items only, as the physics query finds.
                    if (!drop.gameObject.activeInHierarchy) continue;
                    results.Add(drop);
                }
                // On this path, LastGroundHits counts items, not colliders.
                LastGroundHits = results.Count;
                return;
            }
            CollectGroundByPhysics(center, range, results);
        }

        // Fallback when the game's list of loose items is not available: an overlap query on
        // the "item" layer.
        private static void CollectGroundByPhysics(Vector3 center, float range, List<ItemDrop> results)
        {
            results.Clear();
            GroundSeen.Clear();

            int hits = Physics.OverlapSphereNonAlloc(center, range, OverlapBuffer, ItemLayerMask);
            LastGroundHits = hits;
            if (hits >= OverlapBuffer.Length)
                Log.Warning("Ground query filled its buffer of " + OverlapBuffer.Length
                    + " colliders; items beyond it are invisible to collecting. Raise the buffer or shrink the radius.");

            for (int i = 0; i < hits; i++)
            {
                // The hit collider may sit on a child object, so the ItemDrop is searched upwards
                // from it.
                ItemDrop drop = OverlapBuffer[i].GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) continue;

                bool newDrop = GroundSeen.Add(drop);
                if (!newDrop) continue;
                results.Add(drop);
            }
            // A sample of names is taken only when colliders were hit but none resolved to a loose
            // item.
            if (hits > 0 && results.Count == 0) LastGroundSample = Sample(hits);
            GroundSeen.Clear();
            // Cleared over the count that filled it, so the next sweep starts clean.
            Array.Clear(OverlapBuffer, 0, hits);
        }

        // What the query did see, by name, among what resolved to nothing: without it, a
        // geometry layer and a genuinely empty area print the same line.
        private static string Sample(int hits)
        {
            List<string> names = new List<string>(4);
            for (int i = 0; i < hits && names.Count < 4; i++)
            {
                Collider collider = OverlapBuffer[i];
                if (collider == null) continue;
                Transform root = collider.transform.root;
                // Names the collider's root object when there is one. At most four distinct names
                // are gathered.
                string name = Prefab.NameOf(root != null ? root.gameObject : collider.gameObject);
                if (!names.Contains(name)) names.Add(name);
            }
            return names.Count > 0 ? string.Join(", ", names.ToArray()) : "nothing named";
        }

        // Counts the items that would satisfy a take, without taking. The keep-behind reserve
        // is honoured, and the walk stops as soon as something wanted is reached, so sizing a
        // take costs what it will take rather than everything that was sealed away.
        private static int CountInInventory(Inventory inventory, string sharedName, int quality,
            bool matchWorldLevel, int reserve, int wanted)
        {
            int total = 0;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                if (!Matches(items[i], sharedName, quality, matchWorldLevel)) continue;
                total += items[i].m_stack;
                // Example: reserve 5, wanted 10, stacks of 8 and 8. After the first stack, 8 - 5 =
                // 3 is short of 10; after the second, 16 - 5 = 11 is enough, so 10 is returned.
                if (total > reserve && total - reserve >= wanted) return wanted;
            }
            // Stock at or below the reserve yields zero.
            return total > reserve ? total - reserve : 0;
        }

        private static int TakeFromGround(Vector3 origin, float range, string sharedName, string prefabName,
            int amount, int quality, bool matchWorldLevel, bool keepReserve, Action<ItemDrop.ItemData> capture = null,
            TakeSink sink = null)
        {
            CollectGroundItems(origin, range, GroundBuffer);
            int removed = 0;
            foreach (ItemDrop drop in GroundBuffer)
            {
                if (removed >= amount) break;
                ZNetView view = drop != null ? drop.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) continue;

                // Station takes match by game object name alone. Shared-name takes match name,
                // quality and world level.
                if (prefabName != null ? Prefab.NameOf(drop.gameObject) != prefabName : !Matches(drop.m_itemData, sharedName, quality, matchWorldLevel))
                    continue;

                if (!drop.CanPickup(true))
                {
                    // One that is not ours cannot be taken until it is, and without pressing
                    // for it it stays out of reach for as long as its owner does.
                    ZDO zdo = view.GetZDO();
                    // Ownership is requested only for drops with no owner at all. Either way, this
                    // drop is skipped for now.
                    if (zdo != null && zdo.GetOwner() == 0L) drop.RequestOwn();
                    continue;
                }

                // The drop's own reserve is subtracted only for station takes. A drop at or under
                // its reserve is left alone.
                int takeable = drop.m_itemData.m_stack - (keepReserve ? Filters.ReserveForDrop(drop) : 0);
                if (takeable <= 0) continue;
                int step = Mathf.Min(takeable, amount - removed);
                Vector3 position = drop.transform.position;
                int tier = drop.m_itemData.m_quality;
                ItemDrop.ItemData slice = capture != null ? drop.m_itemData.Clone() : null;
                if (slice != null) slice.m_stack = step;

                if (step >= drop.m_itemData.m_stack)
                {
                    // Without a net scene the drop cannot be destroyed, so it is skipped and
                    // nothing is counted.
                    if (ZNetScene.instance == null) continue;
                    int whole = drop.m_itemData.m_stack;
                    // The whole stack is counted here, which is never more than the step: this
                    // branch is only taken when the step covers the stack.
                    removed += whole;
                    ZNetScene.instance.Destroy(drop.gameObject);
                    if (sink != null) sink(position, SourceKind.Ground, tier, whole);
                }
                else
                {
                    // A partial take shrinks the stack in place, and the drop stays on the ground.
                    drop.SetStack(drop.m_itemData.m_stack - step);
                    removed += step;
                    if (sink != null) sink(position, SourceKind.Ground, tier, step);
                }
                if (slice != null) capture(slice);
            }
            return removed;
        }

        // Matches on shared name and, for the per-quality query, on quality.
        private static bool Matches(ItemDrop.ItemData item, string sharedName, int quality, bool matchWorldLevel)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_name != sharedName) return false;
            // A negative quality accepts any quality.
            if (quality >= 0 && item.m_quality != quality) return false;
            // With world-level matching, items below the current world level are rejected. Items
            // at or above it pass.
            return !matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel;
        }
    }
}
