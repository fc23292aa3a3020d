/*
 * Moves loose ground items near the player into drawers or chests on a timed pass, and also stores
 * single items handed in by other code. Tick spaces out the passes; Run gathers the nearby drops
 * and candidate storage into shared static lists, then calls TryStore for each drop. TryStore and
 * StoreAt pick a drawer or chest, with drawers first or chests first as the config says. Chest
 * writes need network ownership, which Claim requests at most once every few seconds per chest.
 * Running totals count why drops were skipped. The lists are reused between calls, so passes and
 * StoreAt calls must not overlap.
 */
using System.Collections.Generic;
using System.Diagnostics;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Drawers;
using TortaTra.Storage;
using UnityEngine;

namespace TortaTra.Collect;

/// <summary>
/// Picks up loose dropped items near the player and puts them into nearby drawers or chests.
/// A loose item is only taken once it can be picked up.
/// </summary>
internal static class Collector
{
    /// <summary>
    /// Buffers refilled on each pass by Run and read by TryStore, FindDrawer and FindTarget, so
    /// those helpers only see what the current pass collected.
    /// </summary>
    static readonly List<ItemDrop> Drops = new List<ItemDrop>(64);
    static readonly List<Container> Candidates = new List<Container>(64);
    static readonly List<Drawer> DrawerCandidates = new List<Drawer>(64);
    /// <summary>
    /// Maps each chest to the Time.time of its last ownership request, so Claim can rate-limit per
    /// chest.
    /// </summary>
    static readonly Dictionary<Container, float> Asked = new Dictionary<Container, float>();
    static readonly List<Container> ForgetBuffer = new List<Container>(64);
    static readonly Stopwatch PassTimer = new Stopwatch();
    /// <summary>
    /// Separate buffers for StoreAt, so a call from outside a pass does not overwrite the pass's
    /// candidate lists.
    /// </summary>
    static readonly List<Container> StoreChests = new List<Container>(16);
    static readonly List<Drawer> StoreDrawers = new List<Drawer>(16);
    /// <summary>
    /// A value of zero or below means no pass has been scheduled yet, and Tick reads it that way.
    /// </summary>
    static float _nextPass;
    const float AskAgain = 5f;

    /// <summary>
    /// LastPassCollected and the timings describe only the latest pass. The other counters add up
    /// until Reset.
    /// </summary>
    public static int LastPassCollected { get; private set; }
    public static int SeenTotal { get; private set; }
    public static int StoredTotal { get; private set; }
    public static int NotReadyTotal { get; private set; }
    public static int RejectedTotal { get; private set; }
    public static int NoRoomTotal { get; private set; }
    public static int InvalidViewTotal { get; private set; }
    public static int NotReadyOrphanTotal { get; private set; }
    public static int NotReadyLocalOwnerTotal { get; private set; }
    public static int NotReadyRemoteOwnerTotal { get; private set; }
    public static double LastPassMs { get; private set; }
    public static double WorstPassMs { get; private set; }

    /// <summary>
    /// Clears the schedule, the counters and the forget buffer. The Asked table is kept, so
    /// ownership rate limits still hold across a reset.
    /// </summary>
    public static void Reset()
    {
        _nextPass = 0f;
        LastPassCollected = 0;
        SeenTotal = 0;
        StoredTotal = 0;
        NotReadyTotal = 0;
        RejectedTotal = 0;
        NoRoomTotal = 0;
        InvalidViewTotal = 0;
        NotReadyOrphanTotal = 0;
        NotReadyLocalOwnerTotal = 0;
        NotReadyRemoteOwnerTotal = 0;
        LastPassMs = 0d;
        WorstPassMs = 0d;
        ForgetBuffer.Clear();
    }

    public static void Tick(Player player)
    {
        if (!Plugin.Active || !Cfg.CollectEnabled.Value || player == null || player.IsDead()) return;

        // The first call after a reset only schedules a pass half an interval away. With an
        // interval of 2, the first scan runs 1 second later.
        if (_nextPass <= 0f)
        {
            _nextPass = Time.time + Cfg.ScanInterval.Value * 0.5f;
            return;
        }
        if (Time.time < _nextPass) return;
        // The next pass is scheduled before this one runs, so a slow pass does not shorten the
        // gap.
        _nextPass = Time.time + Cfg.ScanInterval.Value;

        long perf = Perf.Start();
        PassTimer.Reset();
        PassTimer.Start();
        Run(player.transform.position);
        PassTimer.Stop();
        Perf.Stop(perf);
        LastPassMs = PassTimer.Elapsed.TotalMilliseconds;
        if (LastPassMs > WorstPassMs)
            WorstPassMs = LastPassMs;
    }

    static void Run(Vector3 playerPosition)
    {
        LastPassCollected = 0;

        // At most 64 drops are stored per pass. Drops that fail do not use up the budget.
        int budget = 64;

        ItemSources.CollectGround(playerPosition, 64f, Drops);
        SeenTotal += Drops.Count;
        // Nothing is near, so the container and drawer lookups are skipped. The search radius is
        // widened by the collect range, and the helpers later filter by that range.
        if (Drops.Count == 0) return;
        ContainerIndex.CollectNearby(playerPosition, 64f + Cfg.CollectRange.Value, Candidates, true);
        DrawerIndex.CollectNearby(playerPosition, 64f + Cfg.CollectRange.Value, DrawerCandidates, false);

        for (int i = 0; i < Drops.Count && budget > 0; i++)
        {
            if (TryStore(Drops[i]))
            {
                budget--;
                LastPassCollected++;
                StoredTotal++;
            }
        }

        // Storing changed what is on the ground, so cached item counts are dropped, but only when
        // something was stored.
        if (LastPassCollected > 0) ItemSources.InvalidateCounts();
    }

    static bool TryStore(ItemDrop drop)
    {
        if (drop == null || drop.m_itemData?.m_shared == null) return false;

        ZNetView view = drop.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            if (MultiplayerDiagnostics.Enabled) InvalidViewTotal++;
            return false;
        }

        // A drop that can't be picked up yet is skipped for this pass. If no peer owns it,
        // ownership is requested so a later pass may find it ready.
        if (!drop.CanPickup(true))
        {
            bool orphaned = Orphan(view);
            if (orphaned) drop.RequestOwn();
            if (MultiplayerDiagnostics.Enabled)
            {
                if (orphaned) NotReadyOrphanTotal++;
                else if (view.IsOwner()) NotReadyLocalOwnerTotal++;
                else NotReadyRemoteOwnerTotal++;
            }

            NotReadyTotal++;
            return false;
        }

        string prefabName = Prefab.NameOf(drop.gameObject);
        Vector3 dropPosition = drop.transform.position;
        // Counts items that drawers can't take. The item still goes on to the chest search.
        if (!DrawerItems.CanStore(prefabName)) RejectedTotal++;

        // remembered ends up holding the nearest empty drawer open for auto-assign. It is used
        // only when no matching drawer and no chest has room.
        bool drawerFirst = Cfg.DrawersBeforeChests;
        Drawer remembered = null;
        if (drawerFirst)
        {
            Drawer drawer = FindDrawer(dropPosition, prefabName, drop.m_itemData.m_stack, out remembered);
            if (drawer != null) return StoreInDrawer(drawer, drop, view, prefabName);
        }

        Container target = FindTarget(dropPosition, drop.m_itemData);
        if (target == null)
        {
            // In chests-first mode, the drawer search runs only once no chest was found.
            if (!drawerFirst)
            {
                Drawer drawer = FindDrawer(dropPosition, prefabName, drop.m_itemData.m_stack, out remembered);
                if (drawer != null) return StoreInDrawer(drawer, drop, view, prefabName);
            }
            if (remembered == null)
            {
                NoRoomTotal++;
                return false;
            }
            return StoreInDrawer(remembered, drop, view, prefabName);
        }
        // The chest needs local ownership before its inventory is changed, and the room check is
        // repeated after the claim.
        if (!Claim(target)) return false;

        Inventory inv = target.GetInventory();
        if (inv == null || !inv.CanAddItem(drop.m_itemData))
            return false;

        if (!inv.AddItem(drop.m_itemData))
            return false;

        // Destroying the network view removes the drop only after its item is inside the
        // inventory, so a failed add leaves it on the ground.
        view.Destroy();
        return true;
    }

    static bool StoreInDrawer(Drawer drawer, ItemDrop drop, ZNetView view, string prefabName)
    {
        // The whole stack must fit. For a stack of 20 where 12 are deposited, the 12 are withdrawn
        // again and the drop stays whole.
        int deposited = drawer.Deposit(prefabName, drop.m_itemData.m_stack);
        if (deposited < drop.m_itemData.m_stack)
        {
            if (deposited > 0) drawer.Withdraw(deposited);
            return false;
        }

        view.Destroy();
        return true;
    }

    /// <summary>
    /// Returns the nearest drawer already holding this prefab with room for the full amount.
    /// Through empty, it also gives the nearest unassigned drawer with room, if auto-assign is on.
    /// </summary>
    static Drawer FindDrawer(Vector3 position, string prefabName, int amount, out Drawer empty)
    {
        empty = null;
        if (string.IsNullOrEmpty(prefabName) || !DrawerItems.CanStore(prefabName)) return null;
        float range = Cfg.CollectRange.Value;
        float maxDistSq = range * range;
        Drawer nearest = null;
        float nearestSq = float.MaxValue;
        float emptySq = float.MaxValue;

        foreach (Drawer drawer in DrawerCandidates)
        {
            if (drawer == null) continue;
            float sqrDistance = (drawer.transform.position - position).sqrMagnitude;
            // Drawers out of range, or without room for the whole amount, are ignored for both
            // roles.
            if (sqrDistance > maxDistSq || drawer.FreeSpace < amount) continue;
            string stored = drawer.ItemName;
            if (string.Equals(stored, prefabName, System.StringComparison.Ordinal))
            {
                if (sqrDistance < nearestSq)
                {
                    nearestSq = sqrDistance;
                    nearest = drawer;
                }
            }
            else if (stored == null && Cfg.DrawerAutoAssign.Value && sqrDistance < emptySq)
            {
                emptySq = sqrDistance;
                empty = drawer;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Chest in range that suits the item under the chest rules and has room for it.
    /// A better rank wins; among equal ranks the nearest chest wins.
    /// </summary>
    static Container FindTarget(Vector3 position, ItemDrop.ItemData item)
    {
        // Uses the candidate list filled by the current Run pass.
        return FindTarget(position, item, Candidates);
    }

    static Container FindTarget(Vector3 position, ItemDrop.ItemData item,
        List<Container> candidates)
    {
        float range = Cfg.CollectRange.Value;
        float maxDistSq = range * range;
        Container found = null;
        float foundSqDist = float.MaxValue;
        ChestRules.Rank foundRank = default;
        // Without chest rules, ranks are not compared for order, and any chest no nearer than the
        // current pick is skipped early.
        bool bestFit = ChestRules.On;
        foreach (Container chest in candidates)
        {
            if (chest == null) continue;

            float sqDist = (chest.transform.position - position).sqrMagnitude;
            if (sqDist > maxDistSq) continue;
            if (!bestFit && sqDist >= foundSqDist) continue;

            Inventory inv = chest.GetInventory();
            if (inv == null) continue;
            ChestRules.Rank rank;
            if (!ChestRules.Suits(chest, inv, item, out rank)) continue;
            // A negative or zero cmp means this rank is at least as good as the leader's. The
            // first suitable chest always becomes the leader.
            int cmp = found == null ? -1 : ChestRules.Compare(rank, foundRank);
            if (cmp > 0) continue;
            if (cmp == 0 && sqDist >= foundSqDist) continue;
            // Room is checked last, so a full chest never takes the lead, even with a better rank.
            if (!inv.CanAddItem(item)) continue;

            found = chest;
            foundSqDist = sqDist;
            foundRank = rank;
        }
        return found;
    }

    /// <summary>
    /// Stores one item into a drawer or chest near the given position, skipping
    /// chests the player may not open and chests on ships.
    /// </summary>
    internal static bool StoreAt(Vector3 at, ItemDrop.ItemData item)
    {
        // A bad item, or one with no drop prefab, has no prefab name for drawers, so it is refused
        // at once.
        if (item?.m_shared == null || item.m_stack <= 0 || item.m_dropPrefab == null) return false;
        string prefabName = Prefab.NameOf(item.m_dropPrefab);
        float range = Cfg.CollectRange.Value;
        try
        {
            ContainerIndex.CollectNearby(at, range, StoreChests, false);
            // The list is walked backwards so that RemoveAt does not skip the entry after a
            // removed one.
            for (int i = StoreChests.Count - 1; i >= 0; i--)
            {
                if (!ContainerIndex.PlayerMayOpen(StoreChests[i]) ||
                    StoreChests[i].GetComponentInParent<Ship>() != null)
                    StoreChests.RemoveAt(i);
            }
            DrawerIndex.CollectNearby(at, range, StoreDrawers, true);
            bool drawerFirst = Cfg.DrawersBeforeChests;
            if (drawerFirst && IntoDrawer(at, prefabName, item.m_stack)) return true;

            Container chest = FindTarget(at, item, StoreChests);
            if (chest != null && Claim(chest))
            {
                Inventory inv = chest.GetInventory();
                if (inv != null && inv.CanAddItem(item) && inv.AddItem(item)) return true;
            }
            // In chests-first mode a drawer is tried only after the chest route failed. In
            // drawers-first mode this returns false.
            return !drawerFirst && IntoDrawer(at, prefabName, item.m_stack);
        }
        finally
        {
            // The shared buffers are emptied even on an exception, so no stale chests reach the
            // next call.
            StoreChests.Clear();
            StoreDrawers.Clear();
        }
    }

    /// <summary>
    /// Unlike FindDrawer, only drawers already holding this prefab count. Empty drawers are never
    /// assigned here.
    /// </summary>
    static bool IntoDrawer(Vector3 at, string prefabName, int amount)
    {
        if (string.IsNullOrEmpty(prefabName) || !DrawerItems.CanStore(prefabName)) return false;
        float range = Cfg.CollectRange.Value;
        Drawer drawer = null;
        float drawerSqDist = float.MaxValue;
        foreach (Drawer d in StoreDrawers)
        {
            if (d == null || d.ItemName != prefabName || d.FreeSpace < amount) continue;
            float sqDist = (d.transform.position - at).sqrMagnitude;
            // The `>=` (not a strict `>`) lets the first drawer win a tie in distance.
            if (sqDist > range * range || sqDist >= drawerSqDist) continue;
            drawer = d;
            drawerSqDist = sqDist;
        }
        if (drawer == null) return false;
        int deposited = drawer.Deposit(prefabName, amount);
        if (deposited >= amount) return true;
        // A partial deposit is given back, so the caller sees a failure, as StoreInDrawer does.
        if (deposited > 0) drawer.Withdraw(deposited);
        return false;
    }

    /// <summary>
    /// True when the item's ZDO has no owner.
    /// </summary>
    static bool Orphan(ZNetView view)
    {
        ZDO zdo = view != null ? view.GetZDO() : null;
        // An owner id of zero means no peer owns the ZDO. A missing view or ZDO counts as not
        // orphaned.
        return zdo != null && zdo.GetOwner() == 0;
    }

    /// <summary>
    /// Drops stale or destroyed chests from the ownership-claim table.
    /// </summary>
    static void Forget(float now)
    {
        // Pruning starts only once 64 chests are tracked. Records older than 20 seconds, or whose
        // chest was destroyed, are then removed.
        if (Asked.Count < 64) return;
        // Keys are gathered first because the dictionary can't be changed while it is being
        // enumerated.
        ForgetBuffer.Clear();
        foreach (KeyValuePair<Container, float> record in Asked)
        {
            if (record.Key == null || now - record.Value > 20f)
                ForgetBuffer.Add(record.Key);
        }
        for (int i = 0; i < ForgetBuffer.Count; i++)
            Asked.Remove(ForgetBuffer[i]);
        ForgetBuffer.Clear();
    }

    /// <summary>
    /// Rate-limited per-container ownership request.
    /// </summary>
    static bool Claim(Container container)
    {
        // A chest that is in use is left alone.
        if (ContainerIndex.InUse(container)) return false;

        // An owned chest is used at once, with no request made and no time recorded.
        if (container.IsOwner()) return true;
        ZNetView view = ContainerIndex.ViewOf(container);
        if (view == null || !view.IsValid()) return false;
        float now = Time.time;
        // A chest asked within the last 5 seconds is refused without another request. For a chest
        // asked at 10.0, the next request can be made at 15.0.
        if (Asked.TryGetValue(container, out float askedAt) && now - askedAt < AskAgain)
            return false;
        // The time is stored before claiming, so a claim that has not finished still counts toward
        // the 5-second limit.
        Asked[container] = now;
        Forget(now);
        view.ClaimOwnership();
        // The result is true only if ownership is held right after the request. Otherwise the item
        // is left for a later pass.
        return container.IsOwner();
    }
}
