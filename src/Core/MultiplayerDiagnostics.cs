/*
 * Logs multiplayer ownership and timing for the refill, collect, container and drawer code when
 * verbose logging is on, using Harmony prefixes and postfixes on their methods. Each prefix stores
 * a snapshot of counters or ownership in a `__state` struct, and the matching postfix compares
 * against it. The postfix then adds the results to the window totals and writes detail lines for
 * active, slow or claim events. The refill and collector pass postfixes flush the totals as a
 * SUMMARY line once thirty seconds have passed. A world change flushes them early and also clears
 * the per-station and per-container caches. Every line carries the session tag, real time, frame
 * number and local player ID.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using TortaTra.Collect;
using TortaTra.Config;
using TortaTra.Drawers;
using TortaTra.Refill;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Core;

/// <summary>
/// Opt-in multiplayer ownership and service diagnostics. Enabled by VerboseLog.
/// Records refill/collect ownership, periodic summaries, slow passes, worst RPC, and foreign-owner skips.
/// </summary>
internal static class MultiplayerDiagnostics
{
    /// <summary>
    /// Tag that starts every line, so these entries can be filtered out of the shared log.
    /// </summary>
    private const string Prefix = "[TortaTra:MP]";
    /// <summary>
    /// Length in real-time seconds of one summary window; MaybeWriteSummary compares elapsed time
    /// against it.
    /// </summary>
    private const float SummaryWindowSeconds = 30f;
    /// <summary>
    /// A refill pass at or above this many milliseconds gets a REFILL_SLOW breakdown line.
    /// </summary>
    private const double SlowRefillDetailMs = 5.0;
    private const double SlowCollectorDetailMs = 5.0;

    /// <summary>
    /// The GUID is formatted with "N", which gives 32 hex digits with no hyphens. Taking the first
    /// 8 and uppercasing them gives a short tag that tells apart lines from different game launches
    /// in one log.
    /// </summary>
    private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
    /// <summary>
    /// Set on the first enabled write, so the SESSION line appears once and the first window starts
    /// at that moment rather than at load time.
    /// </summary>
    private static bool _sessionStarted;
    private static float _windowStarted;
    /// <summary>
    /// Per-pass counters: RefillPassPatch.Prefix zeroes them, the Mine and TakeStationPrefab
    /// postfixes raise them during the pass, and the pass postfix adds them into the window sums.
    /// </summary>
    private static int _refillForeignOwnerSkips;
    private static int _refillOrphanClaims;
    private static int _refillShortTakes;

    /// <summary>
    /// Window totals from here down are cleared by ResetWindow each time a summary is written.
    /// </summary>
    private static int _sumRefillPasses;
    private static int _sumRefillStations;
    private static int _sumRefillMoved;
    private static long _sumForeignOwnerSkips;
    private static int _sumOrphanClaims;
    private static int _sumShortTakes;
    /// <summary>
    /// Slowest refill pass in the current window, and the Perf.Passes number it had, so the summary
    /// can point at that pass's REFILL_SLOW line.
    /// </summary>
    private static double _maxRefillMs;
    private static long _maxRefillPass;

    /// <summary>
    /// Collector window totals, built from per-run differences of the Collector's running totals.
    /// </summary>
    private static int _sumCollectPasses;
    private static int _sumCollectSeen;
    private static int _sumCollectStored;
    private static int _sumCollectNotReady;
    private static int _sumCollectNotReadyOrphan;
    private static int _sumCollectNotReadyLocal;
    private static int _sumCollectNotReadyRemote;
    private static int _sumCollectInvalidView;
    private static int _sumCollectRejected;
    private static int _sumCollectNoRoom;
    private static double _maxCollectMs;

    /// <summary>
    /// Claim outcome totals. Only claims made while the local peer was not already owner are
    /// counted.
    /// </summary>
    private static int _sumContainerClaims;
    private static int _sumContainerClaimed;
    private static int _sumContainerClaimInUse;
    private static int _sumContainerClaimDeferred;
    private static int _sumDrawerClaims;
    private static int _sumDrawerClaimed;
    /// <summary>
    /// Counts only owner changes for a station already in StationOwners, not first sightings.
    /// </summary>
    private static int _sumStationOwnerChanges;

    /// <summary>
    /// Last observed owner per station, keyed by the ZNetView instance ID. It is cleared on world
    /// change because instance IDs do not carry across.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, long> StationOwners = new(64);
    /// <summary>
    /// Last reported in-use result per container instance ID, so only changes are logged.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, bool> ContainerInUseState = new(64);

    /// <summary>
    /// Reflection handles to static fields of Refiller, read after a slow pass. If a field is
    /// missing, the handle is null and the Read helpers fall back to 0 or null.
    /// </summary>
    private static readonly FieldInfo SmelterTicks = AccessTools.Field(typeof(Refiller), "_smelterTicks");
    private static readonly FieldInfo FireplaceTicks = AccessTools.Field(typeof(Refiller), "_fireplaceTicks");
    private static readonly FieldInfo CookingTicks = AccessTools.Field(typeof(Refiller), "_cookingTicks");
    private static readonly FieldInfo FermenterTicks = AccessTools.Field(typeof(Refiller), "_fermenterTicks");
    private static readonly FieldInfo CollectTicks = AccessTools.Field(typeof(Refiller), "_collectTicks");
    private static readonly FieldInfo MaterialPickTicks = AccessTools.Field(typeof(Refiller), "_materialPickTicks");
    private static readonly FieldInfo RpcFuelTicks = AccessTools.Field(typeof(Refiller), "_rpcFuelTicks");
    private static readonly FieldInfo RpcMaterialTicks = AccessTools.Field(typeof(Refiller), "_rpcMaterialTicks");
    private static readonly FieldInfo RpcItemTicks = AccessTools.Field(typeof(Refiller), "_rpcItemTicks");
    private static readonly FieldInfo RpcFuelCalls = AccessTools.Field(typeof(Refiller), "_rpcFuelCalls");
    private static readonly FieldInfo RpcMaterialCalls = AccessTools.Field(typeof(Refiller), "_rpcMaterialCalls");
    private static readonly FieldInfo RpcItemCalls = AccessTools.Field(typeof(Refiller), "_rpcItemCalls");
    private static readonly FieldInfo WorstRpcTicks = AccessTools.Field(typeof(Refiller), "_worstRpcTicks");
    private static readonly FieldInfo WorstRpcName = AccessTools.Field(typeof(Refiller), "_worstRpcName");
    private static readonly FieldInfo WorstRpcStation = AccessTools.Field(typeof(Refiller), "_worstRpcStation");
    private static readonly FieldInfo WorstRpcMaterial = AccessTools.Field(typeof(Refiller), "_worstRpcMaterial");

    /// <summary>
    /// False while the config entry is still unbound, so any patch that runs before config setup
    /// stays silent.
    /// </summary>
    public static bool Enabled => Cfg.VerboseLog != null && Cfg.VerboseLog.Value;

    /// <summary>
    /// Reads 0 when no local player exists yet, for example on a dedicated server or before spawn.
    /// </summary>
    private static long LocalPlayerId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

    /// <summary>
    /// Calls WriteRaw directly, because the callers have already checked Enabled. The flag is set
    /// before writing, so the SESSION line is written only once.
    /// </summary>
    private static void EnsureSession()
    {
        if (_sessionStarted) return;
        _sessionStarted = true;
        _windowStarted = Time.realtimeSinceStartup;
        WriteRaw(
            "SESSION",
            "start version=5.1.11 summaryWindow=" + SummaryWindowSeconds.ToString() + "s");
    }

    /// <summary>
    /// Entry point for event lines. It drops everything when disabled and makes sure the SESSION
    /// line precedes the first event.
    /// </summary>
    private static void Write(string area, string details)
    {
        if (!Enabled) return;
        EnsureSession();
        WriteRaw(area, details);
    }

    /// <summary>
    /// Formats every line the same way: prefix, session, time to three decimals in invariant
    /// culture, frame, local player, area, then key=value details.
    /// </summary>
    private static void WriteRaw(string area, string details)
    {
        Log.Info(
            Prefix + " session=" + Session
            + " t=" + Time.realtimeSinceStartup.ToString("0.000", CultureInfo.InvariantCulture)
            + " frame=" + Time.frameCount.ToString()
            + " player=" + LocalPlayerId.ToString()
            + " " + area + " " + details);
    }

    /// <summary>
    /// Called at the end of each refill and collector pass. For example, with the window started at
    /// 100.0 s, a call at 129.9 s does nothing. A call at 130.2 s writes seconds=30.2 and restarts
    /// the window at 130.2.
    /// </summary>
    private static void MaybeWriteSummary()
    {
        if (!Enabled) return;
        EnsureSession();
        float now = Time.realtimeSinceStartup;
        // The check depends on passes running; with no passes, no summary is written however long
        // the gap.
        if (now - _windowStarted < SummaryWindowSeconds) return;
        WriteSummary(now - _windowStarted, "periodic");
        ResetWindow(now);
    }

    /// <summary>
    /// Writes every window total on one line. The reason field tells a periodic flush from a
    /// world-change flush.
    /// </summary>
    private static void WriteSummary(float seconds, string reason)
    {
        WriteRaw(
            "SUMMARY",
            "reason=" + reason
            + " seconds=" + seconds.ToString("0.0", CultureInfo.InvariantCulture)
            + " refillPasses=" + _sumRefillPasses.ToString()
            + " stations=" + _sumRefillStations.ToString()
            + " moved=" + _sumRefillMoved.ToString()
            + " foreignOwnerSkips=" + _sumForeignOwnerSkips.ToString()
            + " orphanClaims=" + _sumOrphanClaims.ToString()
            + " shortTakes=" + _sumShortTakes.ToString()
            + " maxRefillMs=" + _maxRefillMs.ToString("0.00", CultureInfo.InvariantCulture)
            + " maxRefillPass=" + _maxRefillPass.ToString()
            + " collectPasses=" + _sumCollectPasses.ToString()
            + " collectSeen=" + _sumCollectSeen.ToString()
            + " collectStored=" + _sumCollectStored.ToString()
            + " notReady=" + _sumCollectNotReady.ToString()
            + " notReadyOrphan=" + _sumCollectNotReadyOrphan.ToString()
            + " notReadyLocal=" + _sumCollectNotReadyLocal.ToString()
            + " notReadyRemote=" + _sumCollectNotReadyRemote.ToString()
            + " invalidView=" + _sumCollectInvalidView.ToString()
            + " rejected=" + _sumCollectRejected.ToString()
            + " noRoom=" + _sumCollectNoRoom.ToString()
            + " maxCollectMs=" + _maxCollectMs.ToString("0.00", CultureInfo.InvariantCulture)
            + " containerClaims=" + _sumContainerClaims.ToString()
            + " containerClaimed=" + _sumContainerClaimed.ToString()
            + " containerInUse=" + _sumContainerClaimInUse.ToString()
            + " containerDeferred=" + _sumContainerClaimDeferred.ToString()
            + " drawerClaims=" + _sumDrawerClaims.ToString()
            + " drawerClaimed=" + _sumDrawerClaimed.ToString()
            + " stationOwnerChanges=" + _sumStationOwnerChanges.ToString());
    }

    /// <summary>
    /// Zeroes the window totals and restarts the window clock. The per-pass counters and the owner
    /// and in-use caches are left as they are.
    /// </summary>
    private static void ResetWindow(float now)
    {
        _windowStarted = now;
        _sumRefillPasses = 0;
        _sumRefillStations = 0;
        _sumRefillMoved = 0;
        _sumForeignOwnerSkips = 0;
        _sumOrphanClaims = 0;
        _sumShortTakes = 0;
        _maxRefillMs = 0;
        _maxRefillPass = 0;
        _sumCollectPasses = 0;
        _sumCollectSeen = 0;
        _sumCollectStored = 0;
        _sumCollectNotReady = 0;
        _sumCollectNotReadyOrphan = 0;
        _sumCollectNotReadyLocal = 0;
        _sumCollectNotReadyRemote = 0;
        _sumCollectInvalidView = 0;
        _sumCollectRejected = 0;
        _sumCollectNoRoom = 0;
        _maxCollectMs = 0;
        _sumContainerClaims = 0;
        _sumContainerClaimed = 0;
        _sumContainerClaimInUse = 0;
        _sumContainerClaimDeferred = 0;
        _sumDrawerClaims = 0;
        _sumDrawerClaimed = 0;
        _sumStationOwnerChanges = 0;
    }

    /// <summary>
    /// Returns 0 both for a null or invalid view and for a ZDO with no owner, so 0 in the logs
    /// covers either case.
    /// </summary>
    private static long OwnerOf(ZNetView view)
    {
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null ? zdo.GetOwner() : 0L;
    }

    /// <summary>
    /// Falls back to "unknown" when the component or its GameObject is gone, so logging a destroyed
    /// object does not throw.
    /// </summary>
    private static string NameOf(Component component)
    {
        return component != null && component.gameObject != null
            ? Prefab.NameOf(component.gameObject)
            : "unknown";
    }

    /// <summary>
    /// World position as "x,y,z" with one decimal in invariant culture, so commas inside numbers
    /// cannot appear under locales that use a decimal comma.
    /// </summary>
    private static string PositionOf(Transform transform)
    {
        if (transform == null) return "unknown";
        Vector3 p = transform.position;
        return p.x.ToString("0.0", CultureInfo.InvariantCulture)
            + "," + p.y.ToString("0.0", CultureInfo.InvariantCulture)
            + "," + p.z.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads a static field, passing null as the instance. It returns 0 when the field handle is
    /// null or the boxed value is not a long.
    /// </summary>
    private static long ReadLong(FieldInfo field)
    {
        return field != null && field.GetValue(null) is long value ? value : 0L;
    }

    /// <summary>
    /// Same as ReadLong, for static int fields.
    /// </summary>
    private static int ReadInt(FieldInfo field)
    {
        return field != null && field.GetValue(null) is int value ? value : 0;
    }

    /// <summary>
    /// Returns null for a missing field or a non-string value. Callers replace null with "none".
    /// </summary>
    private static string ReadString(FieldInfo field)
    {
        return field?.GetValue(null) as string;
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. For example, 50,000 ticks at a Frequency of
    /// 10,000,000 gives 5.0 ms.
    /// </summary>
    private static double ToMs(long ticks)
    {
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Run at the start of each refill pass, so the per-pass counts cover one Tick only.
    /// </summary>
    private static void ResetRefillCounters()
    {
        _refillForeignOwnerSkips = 0;
        _refillOrphanClaims = 0;
        _refillShortTakes = 0;
    }

    /// <summary>
    /// Called only for foreign-owner skips. A new station is stored and logged with changed=false.
    /// A repeat with the same owner returns quietly. A different owner counts as a change and is
    /// logged with changed=true.
    /// </summary>
    private static void NoteStationOwner(ZNetView view, long owner)
    {
        if (!Enabled || view == null) return;
        int id = view.GetInstanceID();
        // The lookup is made before the store below, so `changed` reflects whether the station had
        // been seen before this call.
        if (StationOwners.TryGetValue(id, out long previous) && previous == owner) return;
        bool changed = StationOwners.ContainsKey(id);
        StationOwners[id] = owner;
        if (changed) _sumStationOwnerChanges++;
        // `localOwner` is read live from the view. It can differ from `observedOwner`, which was
        // captured before the patched call.
        Write(
            "REFILL_OWNER",
            "station=" + NameOf(view)
            + " pos=" + PositionOf(view.transform)
            + " observedOwner=" + owner.ToString()
            + " localOwner=" + view.IsOwner().ToString()
            + " changed=" + changed.ToString());
    }

    /// <summary>
    /// Wraps each refill Tick to turn the Refiller's running counters into per-pass numbers.
    /// </summary>
    [HarmonyPatch(typeof(Refiller), "Tick")]
    private static class RefillPassPatch
    {
        /// <summary>
        /// Snapshots the ItemSources running counts and tick totals so the postfix can subtract
        /// them. When logging is disabled, `__state` stays default.
        /// </summary>
        private static void Prefix(ref RefillRunState __state)
        {
            if (!Enabled) return;
            __state = new RefillRunState
            {
                PassBefore = Perf.Passes,
                SnapshotBuilds = ItemSources.SnapshotBuildCount,
                SourceRefreshes = ItemSources.SourceRefreshCount,
                SnapshotTicks = ItemSources.SnapshotTicks,
                TakeTicks = ItemSources.StationTakeTicks,
            };
            // Cleared here rather than in the postfix, so the counters raised by the Mine and
            // TakeStationPrefab patches during this Tick belong to this pass.
            ResetRefillCounters();
        }

        /// <summary>
        /// Harmony hands over the same `__state` value the prefix filled.
        /// </summary>
        private static void Postfix(RefillRunState __state)
        {
            // When Perf.Passes has not advanced, Tick did no pass this call. Nothing is counted,
            // so idle ticks do not inflate passes or trigger a summary.
            if (!Enabled || Perf.Passes == __state.PassBefore) return;
            _sumRefillPasses++;
            _sumRefillStations += Refiller.LastPassStations;
            _sumRefillMoved += Refiller.LastPassTransfers;
            _sumForeignOwnerSkips += _refillForeignOwnerSkips;
            _sumOrphanClaims += _refillOrphanClaims;
            _sumShortTakes += _refillShortTakes;
            // Strictly greater, so on a tie the earlier pass number is kept.
            if (Refiller.LastPassMs > _maxRefillMs)
            {
                _maxRefillMs = Refiller.LastPassMs;
                _maxRefillPass = Perf.Passes;
            }

            // An ACTIVE line is written only when something happened: items moved, an orphan was
            // claimed, or a take came up short. Passes with foreign-owner skips alone go only into
            // the totals.
            if (Refiller.LastPassTransfers > 0 || _refillOrphanClaims > 0 || _refillShortTakes > 0)
            {
                Write(
                    "REFILL_ACTIVE",
                    "pass=" + Perf.Passes.ToString()
                    + " stations=" + Refiller.LastPassStations.ToString()
                    + " moved=" + Refiller.LastPassTransfers.ToString()
                    + " ms=" + Refiller.LastPassMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " foreignOwnerSkips=" + _refillForeignOwnerSkips.ToString()
                    + " orphanClaims=" + _refillOrphanClaims.ToString()
                    + " shortTakes=" + _refillShortTakes.ToString());
            }

            // A slow pass gets a full timing breakdown in addition to any ACTIVE line above.
            if (Refiller.LastPassMs >= SlowRefillDetailMs)
            {
                // The ItemSources figures are differences against the prefix snapshot, so they
                // cover this pass only.
                double snapshotMs = (ItemSources.SnapshotTicks - __state.SnapshotTicks) * 1000.0 / Stopwatch.Frequency;
                double sourceMs = (ItemSources.StationTakeTicks - __state.TakeTicks) * 1000.0 / Stopwatch.Frequency;
                long snapshots = ItemSources.SnapshotBuildCount - __state.SnapshotBuilds;
                long refreshes = ItemSources.SourceRefreshCount - __state.SourceRefreshes;
                // These Refiller fields are read as they stand after the pass, with no
                // before-value subtracted.
                double smelterMs = ToMs(ReadLong(SmelterTicks));
                double fireplaceMs = ToMs(ReadLong(FireplaceTicks));
                double cookingMs = ToMs(ReadLong(CookingTicks));
                double fermenterMs = ToMs(ReadLong(FermenterTicks));
                double collectMs = ToMs(ReadLong(CollectTicks));
                double pickMs = ToMs(ReadLong(MaterialPickTicks));
                double rpcFuelMs = ToMs(ReadLong(RpcFuelTicks));
                double rpcMaterialMs = ToMs(ReadLong(RpcMaterialTicks));
                double rpcItemMs = ToMs(ReadLong(RpcItemTicks));
                double worstRpcMs = ToMs(ReadLong(WorstRpcTicks));
                // Time not covered by the four station kinds. For example, 8.0 ms total minus 3.0,
                // 1.0, 2.0 and 0.5 gives 1.5 ms.
                double outsideMs = Refiller.LastPassMs
                    - smelterMs - fireplaceMs - cookingMs - fermenterMs;
                // Clamped at zero, since the four parts can add up to more than LastPassMs.
                if (outsideMs < 0.0) outsideMs = 0.0;
                Write(
                    "REFILL_SLOW",
                    "pass=" + Perf.Passes.ToString()
                    + " totalMs=" + Refiller.LastPassMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " stations=" + Refiller.LastPassStations.ToString()
                    + " moved=" + Refiller.LastPassTransfers.ToString()
                    + " stockSweeps=" + snapshots.ToString()
                    + " refreshes=" + refreshes.ToString()
                    + " stockMs=" + snapshotMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " sourceMs=" + sourceMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " smelterMs=" + smelterMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " fireplaceMs=" + fireplaceMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " cookingMs=" + cookingMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " fermenterMs=" + fermenterMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " collectMs=" + collectMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " pickMs=" + pickMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " rpcFuelMs=" + rpcFuelMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + "/" + ReadInt(RpcFuelCalls).ToString()
                    + " rpcMaterialMs=" + rpcMaterialMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + "/" + ReadInt(RpcMaterialCalls).ToString()
                    + " rpcItemMs=" + rpcItemMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + "/" + ReadInt(RpcItemCalls).ToString()
                    + " outsideMs=" + outsideMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " worstRpcMs=" + worstRpcMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + " worstRpc=" + (ReadString(WorstRpcName) ?? "none")
                    + " worstStation=" + (ReadString(WorstRpcStation) ?? "none")
                    + " worstMaterial=" + (ReadString(WorstRpcMaterial) ?? "none"));
            }

            // Checked after every pass, including passes with nothing to log, so the window keeps
            // rolling while refill runs.
            MaybeWriteSummary();
        }
    }

    /// <summary>
    /// Classifies a false result from Refiller.Mine by the owner the station had before the call.
    /// </summary>
    [HarmonyPatch(typeof(Refiller), "Mine")]
    private static class RefillOwnershipPatch
    {
        /// <summary>
        /// Captured before the call, because the call may change ownership.
        /// </summary>
        private static void Prefix(ZNetView nview, ref ViewOwnershipState __state)
        {
            if (Enabled) __state = Capture(nview);
        }

        /// <summary>
        /// Only false results on a view that had a ZDO are classified; true results and views
        /// without a ZDO are ignored.
        /// </summary>
        private static void Postfix(ZNetView nview, bool __result, ViewOwnershipState __state)
        {
            if (!Enabled || __result || !__state.HasZdo) return;
            // Owner 0 before the call means no peer held the station. `ownerAfter` shows whether
            // the claim took effect.
            if (__state.Owner == 0)
            {
                _refillOrphanClaims++;
                Write(
                    "REFILL_OWNER",
                    "station=" + NameOf(nview)
                    + " pos=" + PositionOf(nview != null ? nview.transform : null)
                    + " action=claim-orphan"
                    + " ownerAfter=" + OwnerOf(nview).ToString()
                    + " localOwnerAfter=" + (nview != null && nview.IsValid() && nview.IsOwner()).ToString());
            }
            else
            {
                // A non-zero owner before the call counts as a skip for a station held by another
                // peer. NoteStationOwner logs it only when that owner is new or has changed.
                _refillForeignOwnerSkips++;
                NoteStationOwner(nview, __state.Owner);
            }
        }
    }

    /// <summary>
    /// Flags station takes that returned fewer items than were asked for.
    /// </summary>
    [HarmonyPatch(typeof(ItemSources), nameof(ItemSources.TakeStationPrefab))]
    private static class StationTakePatch
    {
        /// <summary>
        /// The parameter names match the patched method's arguments, which is how Harmony binds
        /// them; `__result` is the number actually taken.
        /// </summary>
        private static void Postfix(Vector3 origin, string prefabName, int amount, int __result)
        {
            // Requests of zero or less are ignored. For example, wanted=10 with got=4 is logged
            // and counted, while got=10 is not.
            if (!Enabled || amount <= 0 || __result >= amount) return;
            _refillShortTakes++;
            Write(
                "SOURCE",
                "action=short-take item=" + prefabName
                + " wanted=" + amount.ToString()
                + " got=" + __result.ToString()
                + " stationPos=" + origin.x.ToString("0.0", CultureInfo.InvariantCulture)
                + "," + origin.y.ToString("0.0", CultureInfo.InvariantCulture)
                + "," + origin.z.ToString("0.0", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Wraps Collector.Run to time one run and turn the Collector's running totals into per-run
    /// counts.
    /// </summary>
    [HarmonyPatch(typeof(Collector), "Run")]
    private static class CollectorPassPatch
    {
        /// <summary>
        /// Snapshots the start timestamp and every running total. When logging is disabled, Started
        /// stays 0.
        /// </summary>
        private static void Prefix(ref CollectorRunState __state)
        {
            if (!Enabled) return;
            __state = new CollectorRunState
            {
                Started = Stopwatch.GetTimestamp(),
                Seen = Collector.SeenTotal,
                Stored = Collector.StoredTotal,
                NotReady = Collector.NotReadyTotal,
                NotReadyOrphan = Collector.NotReadyOrphanTotal,
                NotReadyLocal = Collector.NotReadyLocalOwnerTotal,
                NotReadyRemote = Collector.NotReadyRemoteOwnerTotal,
                InvalidView = Collector.InvalidViewTotal,
                Rejected = Collector.RejectedTotal,
                NoRoom = Collector.NoRoomTotal,
            };
        }

        /// <summary>
        /// Each count below is the running total after the run minus the total captured in the
        /// prefix.
        /// </summary>
        private static void Postfix(CollectorRunState __state)
        {
            // Started is 0 when the prefix ran with logging off. Skipping that case stops logging
            // switched on mid-run from subtracting zero snapshots and logging whole running
            // totals.
            if (!Enabled || __state.Started == 0L) return;
            int seen = Collector.SeenTotal - __state.Seen;
            int stored = Collector.StoredTotal - __state.Stored;
            int notReady = Collector.NotReadyTotal - __state.NotReady;
            int orphan = Collector.NotReadyOrphanTotal - __state.NotReadyOrphan;
            int local = Collector.NotReadyLocalOwnerTotal - __state.NotReadyLocal;
            int remote = Collector.NotReadyRemoteOwnerTotal - __state.NotReadyRemote;
            int invalid = Collector.InvalidViewTotal - __state.InvalidView;
            int rejected = Collector.RejectedTotal - __state.Rejected;
            int noRoom = Collector.NoRoomTotal - __state.NoRoom;
            // Wall time of this run from two Stopwatch timestamps, unlike refill, which uses the
            // Refiller's own LastPassMs.
            double ms = (Stopwatch.GetTimestamp() - __state.Started) * 1000.0 / Stopwatch.Frequency;

            _sumCollectPasses++;
            _sumCollectSeen += seen;
            _sumCollectStored += stored;
            _sumCollectNotReady += notReady;
            _sumCollectNotReadyOrphan += orphan;
            _sumCollectNotReadyLocal += local;
            _sumCollectNotReadyRemote += remote;
            _sumCollectInvalidView += invalid;
            _sumCollectRejected += rejected;
            _sumCollectNoRoom += noRoom;
            if (ms > _maxCollectMs) _maxCollectMs = ms;

            // A line is written when items were stored, a view was invalid, or the run was slow.
            // The tag is COLLECT_SLOW whenever the run hit 5 ms, even if items were also stored.
            if (stored > 0 || invalid > 0 || ms >= SlowCollectorDetailMs)
            {
                Write(
                    ms >= SlowCollectorDetailMs ? "COLLECT_SLOW" : "COLLECT_ACTIVE",
                    "seen=" + seen.ToString()
                    + " stored=" + stored.ToString()
                    + " notReady=" + notReady.ToString()
                    + " orphan=" + orphan.ToString()
                    + " localOwner=" + local.ToString()
                    + " remoteOwner=" + remote.ToString()
                    + " invalidView=" + invalid.ToString()
                    + " rejected=" + rejected.ToString()
                    + " noRoom=" + noRoom.ToString()
                    + " rawGroundHits=" + ItemSources.LastGroundHits.ToString()
                    + " ms=" + ms.ToString("0.00", CultureInfo.InvariantCulture));
            }

            // The collector path also triggers the periodic summary, so summaries appear even when
            // refill is not running.
            MaybeWriteSummary();
        }
    }

    /// <summary>
    /// Records the outcome of Collector.Claim for containers the local peer did not already own.
    /// </summary>
    [HarmonyPatch(typeof(Collector), "Claim")]
    private static class CollectorClaimPatch
    {
        /// <summary>
        /// Captures ownership and in-use state before the claim. The ContainerIndex.InUse call here
        /// is itself patched by ContainerInUsePatch, so it can emit a CONTAINER line of its own.
        /// </summary>
        private static void Prefix(Container container, ref ContainerClaimState __state)
        {
            if (!Enabled || container == null) return;
            // A null view gives owner 0 through OwnerOf.
            ZNetView view = ContainerIndex.ViewOf(container);
            __state = new ContainerClaimState
            {
                WasOwner = container.IsOwner(),
                InUse = ContainerIndex.InUse(container),
                Owner = OwnerOf(view),
            };
        }

        /// <summary>
        /// Outcomes are checked in order: in-use first, even when the claim returned true, then
        /// success, then everything else as deferred-or-failed.
        /// </summary>
        private static void Postfix(Container container, bool __result, ContainerClaimState __state)
        {
            // Calls on containers the local peer already owned are skipped entirely, so they do
            // not count as claims.
            if (!Enabled || container == null || __state.WasOwner) return;
            _sumContainerClaims++;
            // Read after the call, so it shows any ownership change the claim made.
            long ownerAfter = OwnerOf(ContainerIndex.ViewOf(container));
            if (__state.InUse)
            {
                _sumContainerClaimInUse++;
                Write(
                    "COLLECT_CLAIM",
                    "container=" + Prefab.NameOf(container.gameObject)
                    + " pos=" + PositionOf(container.transform)
                    + " ownerBefore=" + __state.Owner.ToString()
                    + " ownerAfter=" + ownerAfter.ToString()
                    + " result=in-use");
            }
            else if (__result)
            {
                _sumContainerClaimed++;
                Write(
                    "COLLECT_CLAIM",
                    "container=" + Prefab.NameOf(container.gameObject)
                    + " pos=" + PositionOf(container.transform)
                    + " ownerBefore=" + __state.Owner.ToString()
                    + " ownerAfter=" + ownerAfter.ToString()
                    + " result=claimed");
            }
            else
            {
                _sumContainerClaimDeferred++;
                Write(
                    "COLLECT_CLAIM",
                    "container=" + Prefab.NameOf(container.gameObject)
                    + " pos=" + PositionOf(container.transform)
                    + " ownerBefore=" + __state.Owner.ToString()
                    + " ownerAfter=" + ownerAfter.ToString()
                    + " result=deferred-or-failed");
            }
        }
    }

    /// <summary>
    /// Watches every ContainerIndex.InUse(Container) result, not only those made by the claim
    /// patch, and logs transitions only.
    /// </summary>
    [HarmonyPatch(typeof(ContainerIndex), nameof(ContainerIndex.InUse), typeof(Container))]
    private static class ContainerInUsePatch
    {
        private static void Postfix(Container container, bool __result)
        {
            if (!Enabled || container == null) return;
            // Instance IDs are unique only within a loaded world, which is why the world-change
            // patch clears this cache.
            int id = container.GetInstanceID();
            if (ContainerInUseState.TryGetValue(id, out bool previous) && previous == __result) return;
            ContainerInUseState[id] = __result;
            // A transition into in-use is logged, and so is a change back to released, since the
            // cached state was then true. Only a first sighting that is not in use stays quiet: on
            // a first sighting TryGetValue leaves previous false, so a first-seen free container
            // is never logged.
            if (!__result && !previous) return;
            ZNetView view = ContainerIndex.ViewOf(container);
            Write(
                "CONTAINER",
                "state=" + (__result ? "in-use" : "released")
                + " container=" + Prefab.NameOf(container.gameObject)
                + " pos=" + PositionOf(container.transform)
                + " owner=" + OwnerOf(view).ToString()
                + " localOwner=" + (view != null && view.IsValid() && view.IsOwner()).ToString());
        }
    }

    /// <summary>
    /// Records Drawer.Claim attempts on drawers the local peer did not own beforehand.
    /// </summary>
    [HarmonyPatch(typeof(Drawer), nameof(Drawer.Claim))]
    private static class DrawerClaimPatch
    {
        /// <summary>
        /// The ZNetView is looked up on the drawer's GameObject. A missing view gives HasZdo false,
        /// which the postfix skips.
        /// </summary>
        private static void Prefix(Drawer __instance, ref ViewOwnershipState __state)
        {
            if (!Enabled || __instance == null) return;
            __state = Capture(__instance.GetComponent<ZNetView>());
        }

        /// <summary>
        /// Each attempt counts once in `drawerClaims`, and only successes count in `drawerClaimed`.
        /// The line includes the owner before and after.
        /// </summary>
        private static void Postfix(Drawer __instance, bool __result, ViewOwnershipState __state)
        {
            // Skipped when no ZDO was present beforehand or the local peer already owned the
            // drawer.
            if (!Enabled || __instance == null || !__state.HasZdo || __state.WasOwner) return;
            _sumDrawerClaims++;
            if (__result) _sumDrawerClaimed++;
            ZNetView view = __instance.GetComponent<ZNetView>();
            Write(
                "DRAWER_CLAIM",
                "drawer=" + Prefab.NameOf(__instance.gameObject)
                + " pos=" + PositionOf(__instance.transform)
                + " ownerBefore=" + __state.Owner.ToString()
                + " ownerAfter=" + OwnerOf(view).ToString()
                + " success=" + __result.ToString());
        }
    }

    /// <summary>
    /// Flushes and resets everything when the plugin reports a world change, so totals and cached
    /// IDs from one world do not mix with the next.
    /// </summary>
    [HarmonyPatch(typeof(Plugin), nameof(Plugin.OnWorldChanged))]
    private static class WorldChangedPatch
    {
        /// <summary>
        /// The summary is written before ResetWindow; in the other order, the partial window's
        /// counts would be lost.
        /// </summary>
        private static void Postfix()
        {
            if (!Enabled) return;
            EnsureSession();
            float now = Time.realtimeSinceStartup;
            // Written only when time has moved past the window start, so a zero-length window
            // gives no summary.
            if (now > _windowStarted) WriteSummary(now - _windowStarted, "world-change");
            // After clearing, the next sighting of each station or container counts as new, so no
            // owner change or release is reported across the world boundary.
            StationOwners.Clear();
            ContainerInUseState.Clear();
            // The window restarts from the world change, so the next periodic summary comes thirty
            // seconds after it.
            ResetWindow(now);
            Write("WORLD", "state=changed caches=cleared");
        }
    }

    /// <summary>
    /// Collector running totals and start timestamp, from the prefix to the postfix of one run.
    /// </summary>
    private struct CollectorRunState
    {
        public long Started;
        public int Seen;
        public int Stored;
        public int NotReady;
        public int NotReadyOrphan;
        public int NotReadyLocal;
        public int NotReadyRemote;
        public int InvalidView;
        public int Rejected;
        public int NoRoom;
    }

    /// <summary>
    /// Refill pass number and ItemSources counters from before a Tick, for per-pass differences.
    /// </summary>
    private struct RefillRunState
    {
        public long PassBefore;
        public long SnapshotBuilds;
        public long SourceRefreshes;
        public long SnapshotTicks;
        public long TakeTicks;
    }

    /// <summary>
    /// Container state from before a claim: local ownership, in-use result, and ZDO owner ID.
    /// </summary>
    private struct ContainerClaimState
    {
        public bool WasOwner;
        public bool InUse;
        public long Owner;
    }

    /// <summary>
    /// View ownership before a patched call. HasZdo tells apart "no ZDO" from "ZDO with owner 0",
    /// which Owner alone cannot.
    /// </summary>
    private struct ViewOwnershipState
    {
        public bool HasZdo;
        public bool WasOwner;
        public long Owner;
    }

    /// <summary>
    /// Builds the snapshot from a possibly null or invalid view. Invalid views give HasZdo false,
    /// WasOwner false and Owner 0.
    /// </summary>
    private static ViewOwnershipState Capture(ZNetView view)
    {
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return new ViewOwnershipState
        {
            HasZdo = zdo != null,
            WasOwner = view != null && view.IsValid() && view.IsOwner(),
            Owner = zdo != null ? zdo.GetOwner() : 0L,
        };
    }
}
