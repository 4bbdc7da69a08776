/*
 * Checks the Sentry integration without sending anything. It covers exception capture with the SDK
 * off, redaction of the user profile and throttling of repeated events, and the session sentinel
 * file that shows whether the last run ended. It also covers parsing of sentinel lines and crash
 * events, text cleaning and truncation, and a duration histogram. Private static members of
 * CaptureThrottle and PreviousSessionCrashLookup are reached by reflection. The throttle's clock
 * is replaced by a settable value, and it is restored in finally along with the static base path
 * and send flag.
 */
using TypinatorExpansion.Diagnostics;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;
using TypinatorExpansion.Sentry;
using Xunit;

namespace ExpansionEngine.Tests;

public class SentryTests
{
    private static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sentry-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // The throttle's clock (internal): replaced so the test can step past the window without waiting.
    private static readonly System.Reflection.FieldInfo ThrottleClock = typeof(CaptureThrottle)
        .GetField("NowMs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

    /// <summary>
    /// This is the throttle window length, read once so the test can step exactly one window ahead.
    /// </summary>
    private static readonly long ThrottleWindowMs = (long)typeof(CaptureThrottle)
        .GetField("WindowMs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
        .GetValue(null)!;

    [Fact]
    public void CaptureException_SdkDisabled_RedactedKeyThrottled_SuppressedCountReported()
    {
        var dir = NewTempDir();
        var previousBase = ExpansionConfig.LocalAppBasePath;
        var previousSend = ExpansionConfig.SendExceptionsToSentry;
        var previousClock = ThrottleClock.GetValue(null);
        var id = Guid.NewGuid().ToString("N");
        try
        {
            ExpansionConfig.LocalAppBasePath = dir;
            ExpansionConfig.SendExceptionsToSentry = true;
            long now = 1_000_000;
            // The delegate reads the local variable now on each call, so later changes to now move
            // the throttle's time.
            ThrottleClock.SetValue(null, (Func<long>)(() => now));
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            LoggingTests.WithConsole(["--loglevel=info"], () =>
            {
                SentryHandler.InitSentry("test-user", "0.0-test", () => "diagnostic report");
                Assert.False(global::Sentry.SentrySdk.IsEnabled); // empty DSN: the SDK is off

                // The profile is redacted before the throttle key is formed, so both casings count as one event.
                for (var i = 0; i < 12; i++)
                {
                    // Even iterations use the profile path as it is, and odd iterations use it
                    // upper-cased.
                    var path = Path.Combine(i % 2 == 0 ? profile : profile.ToUpperInvariant(), id + ".txt");
                    SentryHandler.CaptureException(new IOException("cannot read " + path), waitForDelivery: false);
                }
                // Stepping one window ahead lets the next capture through and brings out the count
                // held back earlier.
                now += ThrottleWindowMs;
                SentryHandler.CaptureException(new IOException("cannot read " + Path.Combine(profile, id + ".txt")), waitForDelivery: false);
            });

            // Suppressed events end up only as a count line in the log ring.
            Assert.Contains(Log.GetRecentMessages(), m => m.Message == "2 similar Sentry events were suppressed");
        }
        finally
        {
            ThrottleClock.SetValue(null, previousClock);
            ExpansionConfig.SendExceptionsToSentry = previousSend;
            ExpansionConfig.LocalAppBasePath = previousBase;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SessionNotEnded_IsFoundAsPreviousOnNextBegin_EndedSessionIsNot()
    {
        var dir = NewTempDir();
        try
        {
            // A new directory holds no sentinel, so there is no previous session.
            Assert.Null(SessionSentinel.BeginSession(dir, "1.0"));
            // No EndSession: the next start finds this session.
            var previous = SessionSentinel.BeginSession(dir, "2.0");
            Assert.NotNull(previous);
            // Both begins ran in this process, so the previous session carries this process's id
            // and the version passed to the first begin.
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, previous!.ProcessId);
            Assert.Equal("1.0", previous.Version);
            Assert.True((DateTime.Now - previous.StartedLocal).Duration() < TimeSpan.FromMinutes(1));

            // EndSession deletes the sentinel file, so the next begin finds no previous session.
            SessionSentinel.EndSession();
            Assert.False(File.Exists(Path.Combine(dir, SessionSentinel.FileName)));
            Assert.Null(SessionSentinel.BeginSession(dir, "3.0"));
        }
        finally
        {
            // This ends the session left by the last begin before the directory is removed.
            SessionSentinel.EndSession();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SentinelParse_NeedsStartAndDecimalPid()
    {
        // Unknown lines are skipped, and "started" and "pid" are both required. The version is
        // optional and comes back as "" when absent, while a negative pid gives null.
        Assert.Equal(new PreviousSession(new DateTime(2024, 1, 2, 3, 4, 5, 678), 1234, ""),
            SessionSentinel.Parse(["junk", "started=2024-01-02T03:04:05.678", "pid=1234"]));
        Assert.Null(SessionSentinel.Parse(["started=2024-01-02T03:04:05.678", "pid=-5"]));
        Assert.Null(SessionSentinel.Parse(["pid=1234", "version=1.0"]));
    }

    [Fact]
    public void CrashEvent_MatchesExecutableAndHexPid_FormatsCodes()
    {
        var exe = (string)typeof(PreviousSessionCrashLookup)
            .GetField("ExecutableName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .GetValue(null)!;
        // The built event has the executable first and the version second. The code and the hex
        // value after it come back upper-case with a 0x prefix and leading zeros dropped.
        object?[] Event(string executable, string pid) =>
            [executable, "9.1", null, "Core.dll", null, null, "c0000005", "0x00001a2b", pid];
        var time = new DateTime(2024, 5, 6);

        // The process id 6700 is 0x1A2C, so the hex pid field matches, and the executable name
        // matches regardless of case.
        var crash = PreviousSessionCrashLookup.TryParse(Event(exe.ToUpperInvariant(), "0x1a2c"), 6700, time);
        Assert.Equal(new PreviousSessionCrash("Core.dll", "0xC0000005", "0x1A2B", "9.1", time), crash);
        // The pid field is expected in hex, so a plain "6700" does not match process 6700.
        Assert.Null(PreviousSessionCrashLookup.TryParse(Event(exe, "6700"), 6700, time));
        Assert.Null(PreviousSessionCrashLookup.TryParse(Event("other.exe", "0x1a2c"), 6700, time));
    }

    [Fact]
    public void Redaction_ReplacesProfileInAllSeparatorStylesAndBounds()
    {
        const string profile = @"C:\Users\Bob";
        // Matching ignores case and accepts backslashes, forward slashes and doubled backslashes,
        // and each match keeps its own separator after %USERPROFILE%.
        Assert.Equal(@"at %USERPROFILE%\a, %USERPROFILE%/b, %USERPROFILE%\\c",
            SentryRedaction.RedactProfile(@"at c:\users\BOB\a, C:/Users/Bob/b, C:\\Users\\Bob\\c", profile));

        // Clean redacts before it cuts: "%USERPROFILE%\" is 14 characters, and 36 "x" characters
        // bring the text to the limit of 50, followed by the truncation note.
        var cleaned = SentryRedaction.Clean(@"C:\Users\Bob\" + new string('x', 2000), 50, profile);
        Assert.Equal(@"%USERPROFILE%\" + new string('x', 36) + "... [truncated]", cleaned);
    }

    [Fact]
    public void Histogram_BoundIsExclusive_DescribeShowsShares()
    {
        // The bounds 100 µs and 1000 µs make three buckets: under 100 µs, under 1 ms, and 1 ms or
        // more.
        var histogram = new DurationHistogram([100, 1000]);
        long TicksOf(long micros) => micros * System.Diagnostics.Stopwatch.Frequency / 1_000_000;
        histogram.Record(TicksOf(50));
        // The bound is exclusive, so exactly 100 µs falls in the second bucket. That gives 50 in
        // the first bucket, both 100s in the second and 2000 in the third, for shares of 25%, 50%
        // and 25%.
        histogram.Record(TicksOf(100));
        histogram.Record(TicksOf(100));
        histogram.Record(TicksOf(2000));

        Assert.EndsWith("| <100µs 25.0% <1ms 50.0% ≥1ms 25.0%", histogram.Describe());
        Assert.Contains("max 2.0ms", histogram.Describe());
        // Reset drops every sample, so Describe reports that there are none.
        histogram.Reset();
        Assert.Equal("no samples", histogram.Describe());
    }
}
