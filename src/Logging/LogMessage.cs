using System.Globalization;
using System.Text;

namespace TypinatorExpansion.Logging;

public class LogMessage
{
    /// <summary>
    /// Local timestamp, formatted with the invariant culture.
    /// </summary>
    public string Timestamp { get; set; } = string.Empty;

    public LogLevel Level { get; set; }

    /// <summary>
    /// Managed id of the logging thread.
    /// </summary>
    public int ThreadId { get; set; }

    /// <summary>
    /// Source label of the message.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Free text log message.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Stack trace for the logged exception, empty otherwise.
    /// </summary>
    public string StackTrace { get; set; } = string.Empty;

    public LogMessage()
    {
    }

    /// <summary>
    /// Creates one row for the log output and the in-app viewer.
    /// </summary>
    public static LogMessage Create(LogLevel level, string message, string source) => new()
    {
        Timestamp = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
        Level = level,
        Source = SanitizeSource(source),
        Message = message,
        ThreadId = Environment.CurrentManagedThreadId
    };

    /// <summary>
    /// Drops control and format characters from a source label so a log entry cannot be split
    /// into multiple entries by an embedded line break.
    /// </summary>
    internal static string SanitizeSource(string source)
    {
        // Null, empty or whitespace yields empty, which ToString treats as no source.
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        var sanitized = new StringBuilder(source.Length);
        foreach (var character in source)
        {
            var category = char.GetUnicodeCategory(character);
            // Surrogates are dropped as well, so characters outside the Basic Multilingual Plane
            // are removed rather than left as half pairs.
            if (category is not (UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate))
            {
                sanitized.Append(character);
            }
        }

        var normalized = sanitized.ToString().Trim();
        // An input that had visible content but is blank after filtering becomes "App",
        // distinguishing it from an input that was blank to begin with.
        return string.IsNullOrWhiteSpace(normalized) ? "App" : normalized;
    }

    /// <summary>
    /// Formats the row as "{ts} ({Level}) ({ThreadId}) ({Source}) {Message}"; the source part is
    /// omitted when empty.
    /// </summary>
    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Source)
            ? $"{Timestamp} ({Level}) ({ThreadId}) {Message}"
            : $"{Timestamp} ({Level}) ({ThreadId}) ({Source}) {Message}";
    }
}
