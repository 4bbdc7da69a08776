/*
 * Checks the logging wrapper on top of NLog. Messages at each level should reach both the console
 * and the in-memory ring of recent messages, with newlines escaped, password fields masked and
 * exceptions appended. Free text should be cut at the output length, and levels should be
 * filtered. WithConsole builds a fresh configuration from command-line style arguments, captures
 * the console, and then restores the earlier configuration, level and console; SentryTests uses it
 * too. Each test tags its lines with a new GUID so it can pick them out of the shared ring.
 */
using NLog;
using TypinatorExpansion.Logging;
using Xunit;
using LogLevel = TypinatorExpansion.Logging.LogLevel;

namespace ExpansionEngine.Tests;

public class LoggingTests
{
    private static readonly Log log = new();

    /// <summary>
    /// Runs body with a fresh NLog configuration from the arguments (parsed twice, as a repeated start would) and the
    /// console captured; restores both. Setting the console encoding resets Console.Out, so the capture starts after parsing.
    /// </summary>
    internal static string WithConsole(string[] args, Action body)
    {
        var previousOut = Console.Out;
        var previousConfig = LogManager.Configuration;
        var previousLevel = Log.Level;
        var console = new StringWriter();
        try
        {
            // Clearing the configuration makes the parse start from no configuration rather than
            // from the previous one.
            LogManager.Configuration = null;
            Log.ParseCommandArguments(args);
            Log.ParseCommandArguments(args);
            Console.SetOut(console);
            body();
            LogManager.Flush(TimeSpan.FromSeconds(5));
            return console.ToString();
        }
        finally
        {
            Console.SetOut(previousOut);
            // The output length is set back to 300 and the level to its earlier value before the
            // old configuration returns.
            Log.ParseCommandArguments(["--outputlength=300"]);
            Log.SetLogLevel(previousLevel);
            LogManager.Flush(TimeSpan.FromSeconds(5));
            LogManager.Configuration = previousConfig;
        }
    }

    /// <summary>
    /// The ring is shared by all tests, so only lines containing this test's marker are kept.
    /// </summary>
    private static string[] RingLinesWith(string marker) =>
        Log.GetRecentMessages().Select(m => m.ToString()).Where(m => m.Contains(marker)).ToArray();

    [Fact]
    public void InfoWarnErrorReachConsoleAndRing_Escaped_Masked_WithException()
    {
        var id = Guid.NewGuid().ToString("N");
        var output = WithConsole(["--loglevel=info"], () =>
        {
            // The {} placeholders are filled in order, and the newline in "a\nb" is written as a
            // backslash followed by "n".
            log.Info("info {} line {} of {}", id, "a\nb", 2);
            // TruncateForLog replaces the value of user_password with "***" and leaves the other
            // fields unchanged.
            log.Warn("warn {} body {}", id, Log.TruncateForLog("{\"user_password\":\"hunter2\",\"n\":1}"));
            // An exception argument is written as its type name followed by its message.
            log.Error("error {} failed: {}", id, new InvalidOperationException("boom"));
        });

        var ring = RingLinesWith(id);
        Assert.Equal(3, ring.Length);
        foreach (var expected in new[]
                 {
                     $"(INFO) ({Environment.CurrentManagedThreadId}) info {id} line a\\nb of 2",
                     $"(WARN) ({Environment.CurrentManagedThreadId}) warn {id} body {{\"user_password\":\"***\",\"n\":1}}",
                     $"(ERROR) ({Environment.CurrentManagedThreadId}) error {id} failed: System.InvalidOperationException: boom",
                 })
        {
            Assert.Single(ring, line => line.Contains(expected));
            // Once: the repeated parse added no second console rule.
            Assert.Equal(1, output.Split('\n').Count(line => line.Contains(expected)));
        }
        // The password value never reaches the console.
        Assert.DoesNotContain("hunter2", output);
    }

    [Fact]
    public void FreeTextIsCutAtOutputLength_ExceptionTextKeptWholeBehindTheNote()
    {
        var id = Guid.NewGuid().ToString("N");
        // The 400 characters after "bad " make the exception text far longer than the limit of 40.
        var exception = new ArgumentException("bad " + new string('y', 400));
        WithConsole(["--loglevel=warn", "--outputlength=40"], () =>
            log.Warn("{} {} {}", id, new string('z', 100), exception));

        var line = Assert.Single(RingLinesWith(id));
        // This keeps the text from the id onward, dropping the level and thread prefix. With a
        // limit of 40, the kept free text is the id (32 characters), a space and 7 "z" characters,
        // exactly 40, followed by the note and the whole exception text.
        var message = line.Substring(line.IndexOf(id, StringComparison.Ordinal));
        // Free text is 32 (id) + 1 + 100 + 1 = 134 characters; the exception after the cut is not counted.
        Assert.Equal(id + " zzzzzzz... [truncated, original length: 134]System.ArgumentException: bad " + new string('y', 400), message);
    }

    [Fact]
    public void LevelNoneDropsErrors_WarnLevelDropsInfo()
    {
        var id = Guid.NewGuid().ToString("N");
        WithConsole(["--loglevel=warn"], () =>
        {
            // Info is below warn and is dropped; after SetLogLevel(NONE), errors are dropped too,
            // so no line with the id appears.
            log.Info("info {}", id);
            Log.SetLogLevel(LogLevel.NONE);
            log.Error("error {}", id);
        });
        Assert.Empty(RingLinesWith(id));
    }
}
