using System.Diagnostics;

namespace TortaTra.Core;

/// <summary>
/// The load that the mod's own work puts on the game. A scan interval, a
/// range or a station count can then be set against a real number instead
/// of a guess.
/// </summary>
internal static class Perf
{
    /// <summary>
    /// Stopwatch ticks per second vary by machine, so ticks are converted to milliseconds with the
    /// measured frequency.
    /// </summary>
    private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;
    /// <summary>
    /// Ticks spent inside measured regions; nested regions are counted twice.
    /// </summary>
    private static long _ticks;
    private static long _windowStart;

    /// <summary>Time spent in measured regions since the window start.</summary>
    internal static double TotalMs => _ticks * TicksToMs;

    /// <summary>Resets the counters; the caller decides when a measurement starts.</summary>
    internal static void Reset()
    {
        _ticks = 0;
        _windowStart = Stopwatch.GetTimestamp();
        CountCalls = PayCalls = SnapshotBuilds = Passes = UiCalls = 0;
    }

    /// <summary>
    /// Opens a measuring scope that stops the clock when disposed; use it as
    /// <c>using var perf = Perf.Measure();</c>.
    /// </summary>
    internal static Scope Measure() => new(Start());

    /// <summary>
    /// A struct, so measuring a scope allocates nothing.
    /// </summary>
    internal readonly struct Scope : System.IDisposable
    {
        private readonly long _started;
        internal Scope(long started) => _started = started;
        public void Dispose() => Perf.Stop(_started);
    }

    /// <summary>Opens a measured region; close it with <see cref="Stop"/>.</summary>
    internal static long Start()
    {
        // The window starts with the first measurement when Reset was never called.
        if (_windowStart == 0)
            _windowStart = Stopwatch.GetTimestamp();
        return Stopwatch.GetTimestamp();
    }

    internal static void Stop(long started) => _ticks += Stopwatch.GetTimestamp() - started;

    internal static long CountCalls { get; private set; }
    internal static long PayCalls { get; private set; }
    internal static long SnapshotBuilds { get; private set; }
    internal static long Passes { get; private set; }
    internal static long UiCalls { get; private set; }
    internal static void NoteCount() => CountCalls++;
    internal static void NotePay() => PayCalls++;
    internal static void NoteSnapshot() => SnapshotBuilds++;
    internal static void NotePass() => Passes++;
    internal static void NoteUi() => UiCalls++;

    /// <summary>Share of the window spent in the mod, per second of play.</summary>
    internal static double MsPerSecond
    {
        get
        {
            double window = WindowSeconds;
            // Windows of a millisecond or less report 0, keeping a near-zero divisor from
            // inflating the figure. Example: 12 ms measured over 4 s gives 3 ms per second.
            return window > 0.001 ? TotalMs / window : 0;
        }
    }

    /// <summary>
    /// Zero until a window has started, which Summary reports as no measurement yet.
    /// </summary>
    internal static double WindowSeconds => _windowStart == 0
        ? 0
        : (Stopwatch.GetTimestamp() - _windowStart) * TicksToMs / 1000.0;

    /// <summary>
    /// The figures plus what they mean for the frame budget.
    /// </summary>
    internal static string Summary()
    {
        double window = WindowSeconds;
        if (window <= 0.001)
            return "Load: no measurement window yet.";

        return $"Load: {MsPerSecond:0.000} ms of every second spent in TortaTra " +
               $"(measured over {window:0} s). " +
               $"Counts: {CountCalls} inventory lookups, {PayCalls} payments, {SnapshotBuilds} stock sweeps, {Passes} refill passes, {UiCalls} UI updates ({SnapshotBuilds / window:0.0}/s, {Passes / window:0.0}/s, {UiCalls / window:0.0}/s). " +
               Verdict();
    }

    private static string Verdict()
    {
        double perSecond = MsPerSecond;
        // Thresholds are milliseconds of mod work per second of play: under 1, under 5, and 5 or
        // more.
        if (perSecond < 1)
            return "Under 1 ms per second is a rounding error in the frame budget. An average cannot rule out a single long frame though, so judge stutter by the worst pass times above, not by this line.";
        if (perSecond < 5)
            return $"A frame at 60 fps lasts 16.7 ms, so {perSecond:0.0} ms spread across a whole " +
                   "second is a fraction of one frame. A stutter would show up as a worst pass time above, not here. " +
                   "\"tortatra reset\" clears the figures, which tells a one-off cost at load apart from a recurring one.";
        return "Over 5 ms per second is worth acting on: raise the scan interval, shrink the ranges, " +
               "and switch off station types you never actually supply.";
    }
}
