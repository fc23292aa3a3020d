/*
 * Runs a throttled refill pass around the player. Each pass visits nearby smelters, fireplaces,
 * cooking stations and fermenters and moves single items into them from nearby item sources by
 * RPC. One budget of 64 transfers is passed from one station server to the next. A rotation
 * counter changes, from pass to pass, both which server runs first and which station in each list
 * is served first. Two kinds of per-pass cache are cleared at the start of every pass: the Stock
 * counts per station and prefab, and the pending fuel and ore counts for RPCs the ZDO does not
 * show yet. Timings gathered during the pass are logged as a warning when the pass runs slow.
 */
using System.Collections.Generic;
using System.Diagnostics;
using TortaTra.Config;
using TortaTra.Core;
using UnityEngine;

namespace TortaTra.Refill
{
    /// <summary>Keeps smelters, furnaces, fireplaces, cooking stations, and fermenters topped up from nearby item sources.</summary>
    internal static class Refiller
    {
        /// <summary>
        /// Time.time at which the next pass may begin; Reset sets it to zero so the first Tick
        /// afterwards runs a pass at once.
        /// </summary>
        private static float _nextPass;
        /// <summary>
        /// Advanced once per pass and masked to stay non-negative; it is the start offset for both
        /// the server order in Tick and the station order in every server.
        /// </summary>
        private static int _rotation;

        /// <summary>
        /// A pass of 25 ms or more logs a short warning, 50 ms or more logs the full breakdown, and
        /// 100 ms or more labels that breakdown as critical.
        /// </summary>
        private const double WarningThresholdMs = 25.0;
        private const double DetailThresholdMs = 50.0;
        private const double CriticalThresholdMs = 100.0;

        /// <summary>
        /// Per-server time in Stopwatch timestamp units, added by AddServerTicks and zeroed by
        /// ResetPassDiagnostics before each pass.
        /// </summary>
        private static long _smelterTicks;
        private static long _fireplaceTicks;
        private static long _cookingTicks;
        private static long _fermenterTicks;

        /// <summary>
        /// Sub-timings and call counts shared by all servers, plus the slowest single RPC and its
        /// labels as recorded by NoteWorstRpc; they feed only the detailed slow-pass log.
        /// </summary>
        private static long _collectTicks;
        private static long _materialPickTicks;
        private static long _rpcFuelTicks;
        private static long _rpcMaterialTicks;
        private static long _rpcItemTicks;
        private static int _rpcFuelCalls;
        private static int _rpcMaterialCalls;
        private static int _rpcItemCalls;
        private static long _worstRpcTicks;
        private static string _worstRpcName;
        private static string _worstRpcStation;
        private static string _worstRpcMaterial;

        // Reused every pass: no GC churn during heavy base play.
        private static readonly List<Smelter> SmelterBuffer = new(64);
        private static readonly List<Fireplace> FireplaceBuffer = new(128);
        private static readonly List<CookingStation> CookingBuffer = new(32);
        private static readonly List<Fermenter> FermenterBuffer = new(16);

        /// <summary>Per-station container stock seen this pass.</summary>
        private static readonly Dictionary<StationStockKey, int> Stock = new(32);
        /// <summary>
        /// Restarted for every pass and stopped before the slow-pass log is built, so building the
        /// log does not count toward LastPassMs.
        /// </summary>
        private static readonly Stopwatch PassTimer = new();

        /// <summary>
        /// A server gets the transfer budget that is left and returns what remains after its own
        /// transfers; Tick stops calling servers once the budget reaches zero.
        /// </summary>
        private delegate int ServeStations(Vector3 center, float range, int budget);

        /// <summary>
        /// The array positions must match the cases in AddServerTicks (0 smelters, 1 fireplaces, 2
        /// cooking, 3 fermenters), or the timings are charged to the wrong station type.
        /// </summary>
        private static readonly ServeStations[] Servers =
        {
            ServeSmelters, ServeFireplaces, ServeCookingStations, ServeFermenters
        };

        /// <summary>Fuel and ore pushed this pass but not yet visible in the station's ZDO.</summary>
        private static readonly Dictionary<int, int> PendingFuel = new(16);
        /// <summary>
        /// Keyed by the view's Unity instance ID; only smelter ore uses it, because the cooking and
        /// fermenter paths do not note pending items.
        /// </summary>
        private static readonly Dictionary<int, int> PendingMaterial = new(16);

        /// <summary>Transfers performed by the last refill pass.</summary>
        public static int LastPassTransfers { get; private set; }

        /// <summary>Stations visited by the last refill pass, whether or not refill was allowed.</summary>
        public static int LastPassStations { get; private set; }

        /// <summary>Total inclusive time of the last refill pass, in milliseconds.</summary>
        public static double LastPassMs { get; private set; }

        /// <summary>Worst full-pass time seen since the last Reset (or game restart), in milliseconds.</summary>
        public static double WorstPassMs { get; private set; }

        /// <summary>Called when a world is left so the next one starts clean.</summary>
        public static void Reset()
        {
            // With _nextPass at zero, the first Tick in the next world does not wait out an
            // interval set in the previous one.
            _nextPass = 0f;
            LastPassTransfers = 0;
            LastPassStations = 0;
            LastPassMs = 0.0;
            WorstPassMs = 0.0;
            Stock.Clear();
        }

        /// <summary>
        /// Runs at most one pass per scan interval, and only while the plugin and refill are
        /// enabled, a player is given, and at least one of fuel or material refill is on.
        /// </summary>
        public static void Tick(Player player)
        {
            if (!Plugin.Active || !Cfg.RefillEnabled.Value || player == null)
            {
                return;
            }

            if (!Cfg.RefillFuel.Value && !Cfg.RefillMaterial.Value)
            {
                return;
            }

            if (Time.time < _nextPass)
            {
                return;
            }

            // The next pass is timed from the start of this one, so the time this pass takes does
            // not push later passes back.
            _nextPass = Time.time + Cfg.ScanInterval.Value;

            long passId = Perf.Start();
            Perf.NotePass();
            PassTimer.Reset();
            PassTimer.Start();

            // Counters taken before the pass, so a slow pass can be split into
            // stock sweeps and container work.
            long stockSweeps0 = ItemSources.SnapshotBuildCount;
            // ItemSources counters are cumulative; subtracting these snapshots later leaves only
            // what this pass added.
            long sourceRefreshes0 = ItemSources.SourceRefreshCount;
            long stockTicks0 = ItemSources.SnapshotTicks;
            long stationTakeTicks0 = ItemSources.StationTakeTicks;

            // The centre is the player's position; the range and the budget are fixed at 64 here
            // and are not read from the config.
            Vector3 center = player.transform.position;
            float range = 64f;
            // Each successful transfer to any station costs one unit, so no pass moves more than
            // 64 items.
            int budget = 64;

            // Stock counts are only trusted within one pass.
            Stock.Clear();

            // Pending counts only cover RPCs sent during this pass.
            ClearPending();

            LastPassTransfers = 0;
            LastPassStations = 0;
            // The mask clears the sign bit after overflow, so the modulo in Start and in the job
            // index never goes negative; for example, int.MaxValue + 1 wraps to int.MinValue and
            // masks to 0.
            _rotation = (_rotation + 1) & int.MaxValue;
            ResetPassDiagnostics();

            // With _rotation 5 and four servers, the jobs run as 1, 2, 3, 0: fireplaces, cooking,
            // fermenters, then smelters.
            for (int i = 0; i < Servers.Length && budget > 0; i++)
            {
                int job = (_rotation + i) % Servers.Length;
                long t0 = Stopwatch.GetTimestamp();
                budget = Servers[job](center, range, budget);
                // The server's array index is passed, not the loop counter, so its time goes to
                // its own station type whatever the run order.
                AddServerTicks(job, Stopwatch.GetTimestamp() - t0);
            }

            PassTimer.Stop();
            Perf.Stop(passId);

            LastPassMs = PassTimer.Elapsed.TotalMilliseconds;
            if (LastPassMs > WorstPassMs)
            {
                WorstPassMs = LastPassMs;
            }

            if (LastPassMs >= WarningThresholdMs)
            {
                // Both values convert Stopwatch ticks to milliseconds: ticks * 1000 /
                // ticks-per-second.
                double stockMs = (ItemSources.SnapshotTicks - stockTicks0) * 1000.0 / Stopwatch.Frequency;
                double stationSourceMs = (ItemSources.StationTakeTicks - stationTakeTicks0) * 1000.0 / Stopwatch.Frequency;
                long stockSweeps = ItemSources.SnapshotBuildCount - stockSweeps0;
                long sourceRefreshes = ItemSources.SourceRefreshCount - sourceRefreshes0;

                // Passes between 25 and 50 ms get only a one-line summary; the costly breakdown is
                // built only above that.
                if (LastPassMs < DetailThresholdMs)
                {
                    Log.Warning($"Slow refill: {LastPassMs:0.0} ms over {LastPassStations} station(s). "
                        + $"Moved {LastPassTransfers} item(s).");
                }
                else
                {
                    double smelterMs = ToMs(_smelterTicks);
                    double fireplaceMs = ToMs(_fireplaceTicks);
                    double cookingMs = ToMs(_cookingTicks);
                    double fermenterMs = ToMs(_fermenterTicks);
                    double collectMs = ToMs(_collectTicks);
                    double pickMs = ToMs(_materialPickTicks);
                    double fuelRpcMs = ToMs(_rpcFuelTicks);
                    double materialRpcMs = ToMs(_rpcMaterialTicks);
                    double itemRpcMs = ToMs(_rpcItemTicks);
                    double worstRpcMs = ToMs(_worstRpcTicks);
                    double serverSubtotalMs = smelterMs + fireplaceMs + cookingMs + fermenterMs;
                    // This is pass time spent outside the four server calls, such as clearing the
                    // caches. It is clamped at zero because the pass timer and the tick sums are
                    // measured separately; for example, a 60 ms pass with 58.5 ms in servers
                    // leaves 1.5 ms.
                    double uninstrumentedMs = LastPassMs - serverSubtotalMs;
                    if (uninstrumentedMs < 0.0)
                    {
                        uninstrumentedMs = 0.0;
                    }

                    string severity = LastPassMs >= CriticalThresholdMs ? "CRITICAL SLOW REFILL" : "SLOW REFILL";
                    Log.Warning($"{severity}: {LastPassMs:0.0} ms over {LastPassStations} station(s). "
                        + $"Moved {LastPassTransfers} item(s); "
                        + $"stock sweeps {stockSweeps}, container refreshes {sourceRefreshes}; "
                        + $"stock {stockMs:0.00} ms, source takes {stationSourceMs:0.00} ms. "
                        + $"Servers: smelters {smelterMs:0.00} ms, fireplaces {fireplaceMs:0.00} ms, "
                        + $"cooking {cookingMs:0.00} ms, fermenters {fermenterMs:0.00} ms; "
                        + $"collect {collectMs:0.00} ms, material pick {pickMs:0.00} ms; "
                        + $"RPC fuel {fuelRpcMs:0.00} ms/{_rpcFuelCalls}, "
                        + $"material {materialRpcMs:0.00} ms/{_rpcMaterialCalls}, "
                        + $"item {itemRpcMs:0.00} ms/{_rpcItemCalls}; "
                        + $"outside servers {uninstrumentedMs:0.00} ms; "
                        + $"worst RPC {WorstRpcText(worstRpcMs)}.");
                }
            }

            // The on-screen message is shown only when something was moved, the option is on, and
            // the HUD exists.
            if (LastPassTransfers > 0 && Cfg.ShowStatusMessages.Value && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    string.Format(Loc.T("refill.delivered"), LastPassTransfers));
            }
        }

        /// <summary>
        /// Called once per pass before any server runs, so the breakdown and the worst RPC describe
        /// this pass alone.
        /// </summary>
        private static void ResetPassDiagnostics()
        {
            _smelterTicks = 0;
            _fireplaceTicks = 0;
            _cookingTicks = 0;
            _fermenterTicks = 0;

            _collectTicks = 0;
            _materialPickTicks = 0;
            _rpcFuelTicks = 0;
            _rpcMaterialTicks = 0;
            _rpcItemTicks = 0;
            _rpcFuelCalls = 0;
            _rpcMaterialCalls = 0;
            _rpcItemCalls = 0;
            _worstRpcTicks = 0;
            _worstRpcName = null;
            _worstRpcStation = null;
            _worstRpcMaterial = null;
        }

        /// <summary>
        /// Any index outside 0 to 3 is ignored.
        /// </summary>
        private static void AddServerTicks(int serverIndex, long ticks)
        {
            switch (serverIndex)
            {
                case 0:
                    _smelterTicks += ticks;
                    break;
                case 1:
                    _fireplaceTicks += ticks;
                    break;
                case 2:
                    _cookingTicks += ticks;
                    break;
                case 3:
                    _fermenterTicks += ticks;
                    break;
            }
        }

        /// <summary>
        /// Only a strictly slower RPC replaces the record, so on a tie the first RPC recorded is
        /// kept.
        /// </summary>
        private static void NoteWorstRpc(long ticks, string rpcName, string stationName, string material)
        {
            if (ticks <= _worstRpcTicks)
            {
                return;
            }

            _worstRpcTicks = ticks;
            _worstRpcName = rpcName;
            _worstRpcStation = stationName;
            _worstRpcMaterial = material;
        }

        /// <summary>
        /// Stopwatch.Frequency is ticks per second; with a frequency of 10,000,000, 250,000 ticks
        /// give 25 ms.
        /// </summary>
        private static double ToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// When no RPC has been recorded, the tick count is still zero and the text is "none"; an
        /// RPC measured at zero ticks is also shown as none.
        /// </summary>
        private static string WorstRpcText(double worstRpcMs)
        {
            if (_worstRpcTicks <= 0)
            {
                return "none";
            }

            return $"{_worstRpcName} on {_worstRpcStation} ({_worstRpcMaterial}) {worstRpcMs:0.00} ms";
        }

        /// <summary>
        /// Returns 0 for an empty list so the modulo never divides by zero; for example, _rotation
        /// 7 over 3 stations starts at index 1, then visits 2 and 0.
        /// </summary>
        private static int Start(int count)
        {
            return count == 0 ? 0 : _rotation % count;
        }

        /// <summary>
        /// For each owned, enabled, unpaused smelter, adds fuel first and then ore, spending from
        /// the shared budget. It returns 0 when called with no budget, which Tick treats the same
        /// as the budget it was given.
        /// </summary>
        private static int ServeSmelters(Vector3 center, float range, int budget)
        {
            if (budget <= 0)
            {
                return 0;
            }

            long tCollect = Stopwatch.GetTimestamp();
            StationIndex.CollectSmelters(center, range, SmelterBuffer);
            _collectTicks += Stopwatch.GetTimestamp() - tCollect;

            int n = SmelterBuffer.Count;
            int offset = Start(n);
            for (int k = 0; k < n; k++)
            {
                // The modulo wraps the rotated start back to the head of the list, so every
                // collected smelter is still visited once.
                Smelter smelter = SmelterBuffer[(offset + k) % n];
                if (budget <= 0) { break; }

                ZNetView nview = smelter.GetComponent<ZNetView>();
                // Mine may claim an unowned station as a side effect, but the station is still
                // skipped for this pass.
                if (nview == null || !nview.IsValid() || !Mine(nview) || !StationKinds.IsEnabled(StationKinds.Of(smelter)))
                {
                    continue;
                }

                // The station is counted before the pause check, so paused stations still add to
                // LastPassStations.
                LastPassStations++;

                ZDO zdo = nview.GetZDO();
                if (StationChoice.Paused(zdo))
                {
                    continue;
                }

                Vector3 station = smelter.transform.position;

                // Fuel, if this station burns any.
                if (Cfg.RefillFuel.Value && smelter.m_fuelItem != null)
                {
                    string fuelName = Prefab.NameOf(smelter.m_fuelItem);
                    // The fuel in the ZDO plus the fuel still pending must leave room for a whole
                    // unit. For example, with maxFuel 20: 18.5 + 0 <= 19 adds one, then 18.5 + 1 =
                    // 19.5 > 19 stops, so fuel never passes the maximum.
                    while (budget > 0 && zdo.GetFloat(ZDOVars.s_fuel, 0f) + CountPending(nview, fuel: true)
                                      <= smelter.m_maxFuel - 1f)
                    {
                        // When no fuel can be taken, the loop stops instead of retrying an empty
                        // source.
                        if (!TryTake(center, station, fuelName)) { break; }
                        long tRpc = Stopwatch.GetTimestamp();
                        nview.InvokeRPC("RPC_AddFuel");
                        long rpcTicks = Stopwatch.GetTimestamp() - tRpc;
                        _rpcFuelTicks += rpcTicks;
                        _rpcFuelCalls++;
                        NoteWorstRpc(rpcTicks, "RPC_AddFuel", smelter.name, fuelName);
                        budget--;
                        LastPassTransfers++;
                        // Noted after the RPC so the next check counts this unit even though the
                        // ZDO does not show it yet.
                        NotePending(nview, fuel: true);
                    }
                }

                // Ore, up to the station's ore capacity.
                if (Cfg.RefillMaterial.Value)
                {
                    // Fills the ore queue up to m_maxOre; for example, with 8 queued and room for
                    // 10, at most two ores are added this pass.
                    while (budget > 0 && zdo.GetInt(ZDOVars.s_queued, 0) + CountPending(nview, fuel: false)
                                      < smelter.m_maxOre)
                    {
                        long tPick = Stopwatch.GetTimestamp();
                        // The pick is made again on every round, because a take lowers the cached
                        // stock and may leave the first ingredient empty or make a stocked check
                        // change.
                        string ore = PickMaterial(center, station, smelter, zdo);
                        _materialPickTicks += Stopwatch.GetTimestamp() - tPick;
                        // A null pick means no enabled ingredient has stock, which ends the ore
                        // loop for this smelter.
                        if (ore == null || !TryTake(center, station, ore)) { break; }
                        long tRpc = Stopwatch.GetTimestamp();
                        nview.InvokeRPC("RPC_AddOre", ore, false);
                        long rpcTicks = Stopwatch.GetTimestamp() - tRpc;
                        _rpcMaterialTicks += rpcTicks;
                        _rpcMaterialCalls++;
                        NoteWorstRpc(rpcTicks, "RPC_AddOre", smelter.name, ore);
                        budget--;
                        LastPassTransfers++;
                        NotePending(nview, fuel: false);
                    }
                }
            }

            return budget;
        }

        /// <summary>
        /// Fuel only. Fireplaces that cannot be refilled, burn forever or have no fuel item are
        /// dropped before any component lookup, and fireplaces have no pause check.
        /// </summary>
        private static int ServeFireplaces(Vector3 center, float range, int budget)
        {
            if (budget <= 0 || !Cfg.RefillFuel.Value)
            {
                return budget;
            }

            long tCollect = Stopwatch.GetTimestamp();
            StationIndex.CollectFireplaces(center, range, FireplaceBuffer);
            _collectTicks += Stopwatch.GetTimestamp() - tCollect;

            int n = FireplaceBuffer.Count;
            int offset = Start(n);
            for (int k = 0; k < n; k++)
            {
                Fireplace fireplace = FireplaceBuffer[(offset + k) % n];
                if (budget <= 0) { break; }
                if (!fireplace.m_canRefill || fireplace.m_infiniteFuel || fireplace.m_fuelItem == null)
                {
                    continue;
                }

                ZNetView nview = fireplace.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !Mine(nview) || !StationKinds.IsEnabled(StationKinds.Of(fireplace)))
                {
                    continue;
                }

                LastPassStations++;

                ZDO zdo = nview.GetZDO();
                Vector3 station = fireplace.transform.position;
                string name = Prefab.NameOf(fireplace.m_fuelItem);

                // Part-burnt fuel is rounded up to a whole unit. For example, with maxFuel 10 and
                // 8.2 in the ZDO: ceil gives 9 < 10, so one is added; with 1 pending the sum
                // reaches 10 and the loop stops.
                while (budget > 0 && Mathf.CeilToInt(zdo.GetFloat(ZDOVars.s_fuel, 0f)) + CountPending(nview, fuel: true)
                                  < fireplace.m_maxFuel)
                {
                    if (!TryTake(center, station, name)) { break; }
                    long tRpc = Stopwatch.GetTimestamp();
                    nview.InvokeRPC("RPC_AddFuel");
                    long rpcTicks = Stopwatch.GetTimestamp() - tRpc;
                    _rpcFuelTicks += rpcTicks;
                    _rpcFuelCalls++;
                    NoteWorstRpc(rpcTicks, "RPC_AddFuel", fireplace.name, name);
                    budget--;
                    LastPassTransfers++;
                    NotePending(nview, fuel: true);
                }
            }

            return budget;
        }

        /// <summary>
        /// Cooking stations may get fuel in a loop, but they get at most one ingredient each per
        /// pass, and only into a free slot.
        /// </summary>
        private static int ServeCookingStations(Vector3 center, float range, int budget)
        {
            if (budget <= 0)
            {
                return budget;
            }
            // Skips the collection work entirely when neither cooking station kind is enabled.
            if (!StationKinds.IsEnabled(StationKind.CookingStation)
                && !StationKinds.IsEnabled(StationKind.FrostFoundry))
            {
                return budget;
            }

            long tCollect = Stopwatch.GetTimestamp();
            StationIndex.CollectCookingStations(center, range, CookingBuffer);
            _collectTicks += Stopwatch.GetTimestamp() - tCollect;

            int n = CookingBuffer.Count;
            int offset = Start(n);
            for (int k = 0; k < n; k++)
            {
                CookingStation cooker = CookingBuffer[(offset + k) % n];
                if (budget <= 0) { break; }
                if (!StationKinds.IsEnabled(StationKinds.Of(cooker)))
                {
                    continue;
                }

                ZNetView nview = cooker.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !Mine(nview))
                {
                    continue;
                }

                LastPassStations++;

                ZDO zdo = nview.GetZDO();
                if (StationChoice.Paused(zdo))
                {
                    continue;
                }

                Vector3 station = cooker.transform.position;

                if (Cfg.RefillFuel.Value && cooker.m_useFuel && cooker.m_fuelItem != null)
                {
                    string fuelName = Prefab.NameOf(cooker.m_fuelItem);
                    while (budget > 0 && zdo.GetFloat(ZDOVars.s_fuel, 0f) + CountPending(nview, fuel: true)
                                      <= cooker.m_maxFuel - 1f)
                    {
                        if (!TryTake(center, station, fuelName)) { break; }
                        long tRpc = Stopwatch.GetTimestamp();
                        nview.InvokeRPC("RPC_AddFuel");
                        long rpcTicks = Stopwatch.GetTimestamp() - tRpc;
                        _rpcFuelTicks += rpcTicks;
                        _rpcFuelCalls++;
                        NoteWorstRpc(rpcTicks, "RPC_AddFuel", cooker.name, fuelName);
                        budget--;
                        LastPassTransfers++;
                        NotePending(nview, fuel: true);
                    }
                }

                // Material is added only when a ZDO slot is empty and the station rules accept
                // this cooker. Because each cooker is visited once per pass, no pending count is
                // needed here; the next pass reads the slots again.
                if (Cfg.RefillMaterial.Value && budget > 0 && FreeSlot(cooker, zdo) >= 0
                    && StationRules.CookingAccepts(cooker))
                {
                    long tPick = Stopwatch.GetTimestamp();
                    string pick = PickMaterial(center, station, cooker, zdo);
                    _materialPickTicks += Stopwatch.GetTimestamp() - tPick;

                    if (pick != null && TryTake(center, station, pick))
                    {
                        long tRpc = Stopwatch.GetTimestamp();
                        // Cooking stations are sent the prefab name, while the fermenter path
                        // sends the name's stable hash.
                        nview.InvokeRPC("RPC_AddItem", pick, false);
                        long rpcTicks = Stopwatch.GetTimestamp() - tRpc;
                        _rpcItemTicks += rpcTicks;
                        _rpcItemCalls++;
                        NoteWorstRpc(rpcTicks, "RPC_AddItem", cooker.name, pick);
                        budget--;
                        LastPassTransfers++;
                    }
                }
            }

            return budget;
        }

        /// <summary>
        /// Feeds one ingredient to each owned, unpaused fermenter whose s_content value is zero,
        /// and only when material refill and the fermenter kind are enabled.
        /// </summary>
        private static int ServeFermenters(Vector3 center, float range, int budget)
        {
            if (budget <= 0 || !Cfg.RefillMaterial.Value)
            {
                return budget;
            }
            if (!StationKinds.IsEnabled(StationKind.Fermenter))
            {
                return budget;
            }

            long tCollect = Stopwatch.GetTimestamp();
            StationIndex.CollectFermenters(center, range, FermenterBuffer);
            _collectTicks += Stopwatch.GetTimestamp() - tCollect;

            int n = FermenterBuffer.Count;
            int offset = Start(n);
            for (int k = 0; k < n; k++)
            {
                Fermenter fermenter = FermenterBuffer[(offset + k) % n];
                if (budget <= 0) { break; }

                ZNetView nview = fermenter.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !Mine(nview))
                {
                    continue;
                }

                LastPassStations++;

                Vector3 station = fermenter.transform.position;

                // A fermenter with any non-zero content value is skipped, as is a paused one.
                if (nview.GetZDO().GetInt(ZDOVars.s_content, 0) != 0
                    || StationChoice.Paused(nview.GetZDO()))
                {
                    continue;
                }

                long tPick = Stopwatch.GetTimestamp();
                string name = PickMaterial(center, station, fermenter, nview.GetZDO());
                _materialPickTicks += Stopwatch.GetTimestamp() - tPick;
                // The pick runs before the accept check, so its time is counted even for a
                // fermenter that then refuses.
                if (name == null || !StationRules.FermenterAccepts(fermenter) || !TryTake(center, station, name))
                {
                    continue;
                }

                long tRpc = Stopwatch.GetTimestamp();
                // The fermenter RPC is sent the stable hash of the prefab name rather than the
                // name itself.
                nview.InvokeRPC("RPC_AddItem", name.GetStableHashCode(), false);
                long rpcTicks = Stopwatch.GetTimestamp() - tRpc;
                _rpcItemTicks += rpcTicks;
                _rpcItemCalls++;
                NoteWorstRpc(rpcTicks, "RPC_AddItem", fermenter.name, name);
                budget--;
                LastPassTransfers++;
            }

            return budget;
        }

        /// <summary>The first conversion ingredient this smelter may take.</summary>
        private static string PickMaterial(Vector3 playerPosition, Vector3 station, Smelter smelter, ZDO zdo)
        {
            // Checks conversions in their listed order and skips inputs the station chose to skip
            // or whose output is already stocked. It returns the first remaining input that is not
            // blocked and has stock, or null when there is none.
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                string name = PrefabOf(conversion.m_from);
                if (StationChoice.Skips(zdo, name) || Stocked(playerPosition, station, zdo, conversion.m_to))
                {
                    continue;
                }
                if (IsUsableMaterial(playerPosition, station, name))
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>The first ingredient this cooking station can take; see the Smelter overload.</summary>
        private static string PickMaterial(Vector3 playerPosition, Vector3 station, CookingStation cooker, ZDO zdo)
        {
            // Same selection as the smelter overload, applied to the cooking station's
            // conversions.
            foreach (CookingStation.ItemConversion conversion in cooker.m_conversion)
            {
                string name = PrefabOf(conversion.m_from);
                if (StationChoice.Skips(zdo, name) || Stocked(playerPosition, station, zdo, conversion.m_to))
                {
                    continue;
                }
                if (IsUsableMaterial(playerPosition, station, name))
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>The first fermenter ingredient we have any of; see the Smelter overload.</summary>
        private static string PickMaterial(Vector3 playerPosition, Vector3 station, Fermenter fermenter, ZDO zdo)
        {
            // Same selection as the smelter overload, applied to the fermenter's conversions.
            foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
            {
                string name = PrefabOf(conversion.m_from);
                if (StationChoice.Skips(zdo, name) || Stocked(playerPosition, station, zdo, conversion.m_to))
                {
                    continue;
                }
                if (IsUsableMaterial(playerPosition, station, name))
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// A missing drop gives null, which IsUsableMaterial and Stocked treat as nothing to use.
        /// </summary>
        private static string PrefabOf(ItemDrop drop)
        {
            return drop == null ? null : Prefab.NameOf(drop);
        }

        /// <summary>Whether the station's chosen output already holds the stock level
        /// set for it, so refilling it is skipped.</summary>
        private static bool Stocked(Vector3 playerPosition, Vector3 station, ZDO zdo, ItemDrop product)
        {
            // An Until value of zero or less means no stock limit is set. For example, with Until
            // 50, an output count of 50 stops refills for that conversion and 49 lets them
            // continue. The output count comes from the same per-pass Stock cache.
            int until = StationChoice.Until(zdo);
            if (until <= 0 || product == null)
            {
                return false;
            }
            string name = PrefabOf(product);
            return !string.IsNullOrEmpty(name) && Available(playerPosition, station, name) >= until;
        }

        /// <summary>
        /// Blocked or nameless prefabs count as unusable before any stock lookup, so they never
        /// fill the cache.
        /// </summary>
        private static bool IsUsableMaterial(Vector3 playerPosition, Vector3 station, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || Filters.IsBlockedForStation(prefabName))
            {
                return false;
            }

            return Available(playerPosition, station, prefabName) > 0;
        }

        private static StationStockKey StockKey(Vector3 station, string prefabName)
        {
            // The position is cut to whole numbers on x and z only, so stations that share those
            // truncated values and a prefab share one cached count.
            return new StationStockKey(prefabName, (int)station.x, (int)station.z);
        }

        /// <summary>
        /// The first lookup for a station and prefab in a pass asks ItemSources to count. Later
        /// lookups return the cached number, which TryTake lowers after each take.
        /// </summary>
        private static int Available(Vector3 playerPosition, Vector3 station, string prefabName)
        {
            StationStockKey key = StockKey(station, prefabName);
            if (Stock.TryGetValue(key, out int seen))
            {
                return seen;
            }

            int value = ItemSources.CountStationPrefab(playerPosition, station, prefabName);
            Stock[key] = value;
            return value;
        }

        /// <summary>
        /// Takes one item for the station only when the name is set, not blocked, and the cached
        /// stock is above zero.
        /// </summary>
        private static bool TryTake(Vector3 playerPosition, Vector3 station, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            if (Filters.IsBlockedForStation(prefabName))
            {
                return false;
            }

            int available = Available(playerPosition, station, prefabName);
            if (available <= 0)
            {
                return false;
            }

            // When the take does not yield exactly one item, the cached count is dropped so the
            // next lookup counts again instead of trusting a stale number.
            if (ItemSources.TakeStationPrefab(station, prefabName, 1, null) != 1)
            {
                Stock.Remove(StockKey(station, prefabName));
                return false;
            }

            // The cache is lowered by one rather than recounted, which keeps repeated takes in a
            // pass cheap.
            Stock[StockKey(station, prefabName)] = available - 1;
            return true;
        }

        private static bool Mine(ZNetView nview)
        {
            // Only the local owner sends refill RPCs; any other station returns false.
            if (nview.IsOwner())
            {
                return true;
            }

            // An unowned station is claimed so a later pass can serve it.
            ZDO zdo = nview.GetZDO();
            if (zdo != null && zdo.GetOwner() == 0L)
            {
                nview.ClaimOwnership();
            }

            return false;
        }

        // Keyed by the view's instance ID; the counts are cleared at the start of every pass.
        private static int CountPending(ZNetView nview, bool fuel)
        {
            // Returns 0 for a view with no RPCs sent this pass.
            return (fuel ? PendingFuel : PendingMaterial).TryGetValue(nview.GetInstanceID(), out int n) ? n : 0;
        }

        private static void NotePending(ZNetView nview, bool fuel)
        {
            Dictionary<int, int> bucket = fuel ? PendingFuel : PendingMaterial;
            int key = nview.GetInstanceID();
            // Increments the count, starting at 1 for the first RPC sent to a view in this pass.
            bucket[key] = bucket.TryGetValue(key, out int n) ? n + 1 : 1;
        }

        /// <summary>Drops the pending fuel and ore counts.</summary>
        public static void ClearPending()
        {
            PendingFuel.Clear();
            PendingMaterial.Clear();
        }

        private static int FreeSlot(CookingStation station, ZDO zdo)
        {
            // Checks the ZDO strings "slot0", "slot1" and so on, one per entry in m_slots. It
            // returns the index of the first empty one, or -1 when all are filled or the station
            // has no slots.
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string slot = zdo.GetString("slot" + i, "");
                if (string.IsNullOrEmpty(slot))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
