using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace TypinatorExpansion.Sentry;

/// <summary>
/// Locates the abnormal-termination event for the previous Typinator.exe process
/// in the Application event log.
/// </summary>
public static class PreviousSessionCrashLookup
{
    private const string ExecutableName = "Typinator.exe";

    /// <summary>
    /// Returns the matching Application Error fault, or null when the event log
    /// cannot be read or no event matches the session.
    /// </summary>
    public static PreviousSessionCrash? Find(PreviousSession session)
    {
        try
        {
            // The event log stores SystemTime in UTC, so the session's local start time is
            // converted before building the XPath filter.
            var startedUtc = session.StartedLocal.ToUniversalTime();
            var since = startedUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                CultureInfo.InvariantCulture);
            var query = "*[System[Provider[@Name='Application Error'] and (EventID=1000) " +
                        $"and TimeCreated[@SystemTime>='{since}']]]";

            using var reader = new EventLogReader(new EventLogQuery("Application",
                PathType.LogName, query));

            // The lookup stops at the first event whose executable and process ID match; older or
            // unrelated faults after the session start are skipped.
            for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                using (record)
                {
                    var values = new List<object?>(record.Properties.Count);
                    foreach (var property in record.Properties)
                        values.Add(property.Value);

                    // If the record has no creation time, the current local time is used, so
                    // TimeLocal is never missing.
                    if (TryParse(values, session.ProcessId, record.TimeCreated ?? DateTime.Now)
                        is { } match)
                    {
                        return match;
                    }
                }
            }
        }
        catch
        {
            // The event log may be unavailable; showing no event is preferable to failing.
        }

        return null;
    }

    /// <summary>
    /// Converts the properties of an Application Error event into a populated
    /// PreviousSessionCrash only when the executable name and process ID agree with the
    /// session.
    /// </summary>
    public static PreviousSessionCrash? TryParse(
        IReadOnlyList<object?> properties,
        int processId,
        DateTime timeLocal)
    {
        // Indexes up to 8 are read below; events with fewer properties come from a different
        // layout and are rejected.
        if (properties.Count < 9)
            return null;

        if (!string.Equals(Text(properties[0]), ExecutableName, StringComparison.OrdinalIgnoreCase))
            return null;

        // The process ID in property 8 is a hex string, for example "0x1a2c" is 6700; a decimal
        // comparison would never match.
        if (!TryParseHex(Text(properties[8]), out var eventProcessId) || eventProcessId != processId)
            return null;

        var module = Text(properties[3]);
        // TrimStart drops any run of '0', 'x' and 'X' characters, so "0xc0000005" becomes
        // "c0000005", and an all-zero value is restored to "0x0" below.
        var exceptionCode = Text(properties[6]).TrimStart('0', 'x', 'X');
        var faultOffset = Text(properties[7]).TrimStart('0', 'x', 'X');

        return new PreviousSessionCrash(
            Module: module.Length == 0 ? "unknown" : module,
            ExceptionCode: "0x" + (exceptionCode.Length == 0 ? "0" : exceptionCode.ToUpperInvariant()),
            FaultOffset: "0x" + (faultOffset.Length == 0 ? "0" : faultOffset.ToUpperInvariant()),
            AppVersion: Text(properties[1]),
            TimeLocal: timeLocal);
    }

    private static string Text(object? value)
        => (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();

    /// <summary>
    /// The "0x" prefix is removed by hand because AllowHexSpecifier does not accept it.
    /// </summary>
    private static bool TryParseHex(string text, out long value)
    {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            text = text[2..];

        return long.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
    }
}
