using System.Diagnostics;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Diagnostics;

/// <summary>
/// Where the expansion hook's own wall-clock goes, so that when typing with the hook enabled feels
/// slow the cost can be pointed at one responsibility instead of guessed at.
/// </summary>
/// <remarks>
/// Diagnostics only. Everything here is in-process arithmetic: no socket is opened and nothing is
/// written to disk.
/// </remarks>
public static class ExpansionTiming
{
    // Average time per injected key event above which injection counts as slow.
    private const double SlowPerEventMicros = 1000;

    // A handful of measurements is not evidence that injection is slow.
    private const int MinEventsForSlowWarning = 10;

    // The warning needs several measurements behind it, not one slow event, so the per-event time is
    // blended into a moving average.
    private const int SlowWarningMinSamples = 20;
    /// <summary>
    /// Each new sample moves the average 10% of the way toward it.
    /// </summary>
    private const double MovingAverageWeight = .1;

    private static readonly Log log = new();

    // Guards the histograms, the moving average, the warning rate-limit and the warning count.
    private static readonly object Gate = new();

    private static readonly long[] PlanBoundsMicros = [5_000, 10_000, 20_000, 50_000, 100_000];
    private static readonly long[] EventBoundsMicros = [50, 100, 250, 500, 1_000];

    /// <summary>Total time of an expansion.</summary>
    public static readonly DurationHistogram Plan = new(PlanBoundsMicros);

    /// <summary>The backspaces that remove the abbreviation plus everything the output writes to the screen.</summary>
    public static readonly DurationHistogram DeleteAndWrite = new(PlanBoundsMicros);

    /// <summary>Cursor positioning and settling after the output has been written.</summary>
    public static readonly DurationHistogram Cursor = new(PlanBoundsMicros);

    /// <summary>One injected key event, averaged over the events a text segment was split into.</summary>
    public static readonly DurationHistogram PerEvent = new(EventBoundsMicros);

    /// <summary>
    /// Starts one interval in the past, so the first slow warning is not held back by the rate
    /// limit.
    /// </summary>
    private static long _lastSlowWarningMs = -SlowWarningIntervalMs;
    private static double _movingAverageMicros;
    private static int _movingAverageSamples;

    private static int _slowWarningsRaised;

    /// <summary>How many slow-injection warnings have been raised since the last reset.</summary>
    public static int SlowWarningsRaised => Volatile.Read(ref _slowWarningsRaised);

    public static void RecordPlan(long totalTicks, long deleteAndWriteTicks, long cursorTicks)
    {
        lock (Gate)
        {
            Plan.Record(totalTicks);
            DeleteAndWrite.Record(deleteAndWriteTicks);
            Cursor.Record(cursorTicks);
        }
    }

    /// <summary>
    /// Clears all histograms and the slow-injection warning state.
    /// </summary>
    public static void ResetAll()
    {
        lock (Gate)
        {
            Plan.Reset();
            DeleteAndWrite.Reset();
            Cursor.Reset();
            PerEvent.Reset();
            _lastSlowWarningMs = -SlowWarningIntervalMs;
            _movingAverageMicros = 0;
            _movingAverageSamples = 0;
            _slowWarningsRaised = 0;
        }
    }

    public static void RecordInjection(long ticks, int events)
    {
        if (events <= 0)
        {
            return;
        }

        // Integer division, so 5000 ticks over 3 events records 1666 ticks each.
        long perEvent = ticks / events;
        lock (Gate)
        {
            PerEvent.Record(perEvent);
        }

        // Only segments with enough events feed the moving average, so that a sustained slowdown
        // raises the warning rather than a single slow event.
        if (events < MinEventsForSlowWarning)
        {
            return;
        }

        double microsPerEvent = perEvent * 1_000_000.0 / Stopwatch.Frequency;
        double averageMicros;
        lock (Gate)
        {
            // The first sample sets the average directly; after that, 500 µs then 1500 µs gives
            // 600 µs.
            _movingAverageMicros = _movingAverageSamples == 0
                ? microsPerEvent
                : _movingAverageMicros + (MovingAverageWeight * (microsPerEvent - _movingAverageMicros));
            _movingAverageSamples++;
            averageMicros = _movingAverageMicros;

            // Needs 20 qualifying segments and an average of at least 1000 µs before any warning.
            if (_movingAverageSamples < SlowWarningMinSamples || averageMicros < SlowPerEventMicros)
            {
                return;
            }

            // Rate-limited so a persistent slowdown does not warn on every expansion.
            long now = Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
            // now is in milliseconds, so the interval is compared in ms and
            // not Stopwatch ticks.
            if (now - _lastSlowWarningMs < SlowWarningIntervalMs)
            {
                return;
            }

            _lastSlowWarningMs = now;
            _slowWarningsRaised++;
        }

        // Logged outside the lock, so writing the log line does not hold up recording.
        log.Warn("Injecting key events is slow: {}µs per event on average. Other software with a low-level keyboard hook (vendor hotkey tools, remapping or recording tools) can slow this down.", (long)averageMicros);
    }

    // Half an hour between slow-injection warnings.
    private const long SlowWarningIntervalMs = 1_800_000;

    /// <summary>Plain-text summary of all histograms, one line each.</summary>
    public static string Summary()
    {
        return string.Join(Environment.NewLine,
            "Expansion plan:      " + Plan.Describe(),
            "  delete + write:   " + DeleteAndWrite.Describe(),
            "  cursor / settle:  " + Cursor.Describe(),
            "Injected key event:  " + PerEvent.Describe());
    }
}
