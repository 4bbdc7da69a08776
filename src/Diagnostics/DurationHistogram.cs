using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace TypinatorExpansion.Diagnostics;

/// <summary>
/// Counts durations into a fixed set of buckets so a developer can see the *shape* of a distribution
/// (how often a keystroke is slow, not just the average), with each bucket's share of the total.
/// </summary>
/// <remarks>
/// Diagnostics only: nothing opens a connection and nothing is written to disk.
///
/// Recording is not synchronised here; callers serialise it, while reads take a snapshot without locking.
/// </remarks>
public sealed class DurationHistogram
{
    private static readonly long[] DefaultBoundsMicros = [100, 1000, 5000, 50000];

    private readonly string[] _bucketLabels;
    private readonly long[] _boundsTicks;
    private readonly long[] _buckets;

    private long _count;
    private long _totalTicks;
    private long _maxTicks;

    public DurationHistogram() : this(DefaultBoundsMicros) { }

    /// <param name="boundsMicros">
    /// Ascending bucket borders, each the exclusive upper limit of its bucket; one bucket more than
    /// there are borders collects everything at or above the last one.
    /// </param>
    public DurationHistogram(long[] boundsMicros)
    {
        // Microsecond bounds become Stopwatch ticks. At 10 MHz, 100 µs is 1000 ticks.
        _boundsTicks = [.. boundsMicros.Select(us => us * Stopwatch.Frequency / 1_000_000)];

        // The labels pair with the buckets, giving "<100µs" … "<50ms" and then "≥50ms" for the
        // overflow bucket. An empty bounds array throws here.
        _bucketLabels = [.. boundsMicros.Select(us => $"<{FormatBound(us)}"), $"≥{FormatBound(boundsMicros[^1])}"];
        _buckets = new long[boundsMicros.Length + 1];
    }

    /// <summary>
    /// Whole milliseconds are shown in ms; values under 1000 µs or that are not whole use µs, so
    /// 1500 shows as "1500µs".
    /// </summary>
    private static string FormatBound(long micros) => micros < 1000 || micros % 1000 != 0
        ? $"{micros}µs"
        : $"{micros / 1000}ms";

    /// <summary>Records one duration, measured in <see cref="Stopwatch"/> ticks.</summary>
    public void Record(long elapsedTicks)
    {
        int bucket = 0;
        // A duration that equals a bound goes into the next bucket up, since each bound is
        // exclusive.
        while (bucket < _boundsTicks.Length && elapsedTicks >= _boundsTicks[bucket])
        {
            bucket++;
        }

        _buckets[bucket]++;
        _count++;
        _totalTicks += elapsedTicks;
        if (elapsedTicks > _maxTicks)
        {
            _maxTicks = elapsedTicks;
        }
    }

    public void Reset()
    {
        Array.Clear(_buckets, 0, _buckets.Length);
        _count = 0;
        _totalTicks = 0;
        _maxTicks = 0;
    }

    /// <summary>How many durations have been recorded, for callers that need to know whether there is anything to act on.</summary>
    public long Count => Volatile.Read(ref _count);

    /// <summary>
    /// One line, readable at a glance in the debug window: sample count, mean, maximum, then each
    /// bucket's share. Reads a consistent-enough snapshot without locking.
    /// </summary>
    public string Describe()
    {
        long count = Volatile.Read(ref _count);
        if (count == 0)
        {
            return "no samples";
        }

        var sb = new StringBuilder();
        // The mean uses integer tick division, so any fractional tick is dropped.
        sb.Append(FormattableString.Invariant($"n={count}  avg {FormatMicros(Volatile.Read(ref _totalTicks) / count)}  max {FormatMicros(Volatile.Read(ref _maxTicks))} |"));
        for (int i = 0; i < _buckets.Length; i++)
        {
            // Each bucket is read separately without a lock, so the shares can add up to slightly
            // more or less than 100% while recording is in progress.
            double share = (100.0 * Volatile.Read(ref _buckets[i])) / count;
            sb.Append(FormattableString.Invariant($" {_bucketLabels[i]} {share:0.0}%"));
        }

        return sb.ToString();
    }

    private static string FormatMicros(long ticks)
    {
        double us = ticks * 1_000_000.0 / Stopwatch.Frequency;
        return us < 1000
            ? FormattableString.Invariant($"{us:0}µs")
            : FormattableString.Invariant($"{us / 1000:0.0}ms");
    }
}
