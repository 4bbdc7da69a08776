namespace TypinatorExpansion.Sentry;

/// <summary>
/// Caps identical Sentry events: at most maxPerKey per key in each window; the rest are counted and the
/// count is handed to the next event the key may send.
/// </summary>
public sealed class CaptureThrottle
{
    internal static Func<long> NowMs = () => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    internal const long WindowMs = 10 * 60 * 1000;

    private readonly int _maxPerKey;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    private sealed class Entry
    {
        public long WindowStart;
        public int Sent;
        public int Suppressed;
    }

    public CaptureThrottle(int maxPerKey) => _maxPerKey = maxPerKey;

    /// <summary>True when an event with this key may be sent; suppressed is then the number dropped since the last one sent.</summary>
    public bool TryAcquire(string key, out int suppressed)
    {
        suppressed = 0;
        var now = NowMs();
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry))
            {
                _entries[key] = entry = new Entry { WindowStart = now };
            }
            else if (now - entry.WindowStart >= WindowMs)
            {
                entry.WindowStart = now;
                entry.Sent = 0;
            }

            if (entry.Sent >= _maxPerKey)
            {
                entry.Suppressed++;
                return false;
            }

            entry.Sent++;
            suppressed = entry.Suppressed;
            entry.Suppressed = 0;
            return true;
        }
    }

    /// <summary>Stable key of an exception: its type and the start of its profile-redacted message.</summary>
    public static string KeyOf(Exception exception) =>
        SentryRedaction.ThrottleKey("exception", exception.GetType().FullName, exception.Message);
}
