/*
 * Once TryConfigure finds a path in the environment variable, the SDK's debug output goes to a
 * file logger at Debug level. Log turns each call into one line, and Write appends it to the file
 * under a static lock shared by every instance. Any error along the way is swallowed.
 */
using System.Text;
using Sentry;
using Sentry.Extensibility;

namespace TypinatorExpansion.Sentry;

/// <summary>
/// Append-only SDK trace output, enabled only when TYPINATOR_SENTRY_DEBUG holds a path.
/// One process-wide lock protects interleaving appends from all threads.
/// </summary>
internal sealed class SentryFileDiagnosticLogger : IDiagnosticLogger
{
    public const string EnvironmentVariable = "TYPINATOR_SENTRY_DEBUG";

    private static readonly object _gate = new();
    private readonly string _path;

    private SentryFileDiagnosticLogger(string path) => _path = path;

    public static void TryConfigure(SentryOptions options)
    {
        try
        {
            var value = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrWhiteSpace(value)) return;

            // Relative values resolve against the current directory, and the parent folder is
            // created so the first append cannot fail on a missing directory.
            var path = Path.GetFullPath(value.Trim());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            options.Debug = true;
            options.DiagnosticLevel = SentryLevel.Debug;
            options.DiagnosticLogger = new SentryFileDiagnosticLogger(path);
            Write(path, "Sentry SDK diagnostics started");
        }
        catch
        {
            // Diagnostics must never influence SDK startup or telemetry sends.
        }
    }

    /// <summary>
    /// Accepts every level, so no message is dropped here.
    /// </summary>
    public bool IsEnabled(SentryLevel level) => true;

    public void Log(SentryLevel logLevel, string message,
        Exception? exception = null, params object?[] args)
    {
        try
        {
            string formatted;
            try
            {
                // A template whose placeholders don't match args, such as "{1}" with one argument,
                // throws FormatException and is written unformatted.
                formatted = args is { Length: > 0 }
                    ? string.Format(message, args)
                    : message;
            }
            catch (FormatException) { formatted = message; }

            if (exception != null)
                formatted += " | " + exception.GetType().Name + ": " + exception.Message;

            Write(_path, $"{logLevel}: {formatted}");
        }
        catch
        {
            // Never let trace persistence perturb the host or the SDK.
        }
    }

    private static void Write(string path, string line)
    {
        lock (_gate)
        {
            // Each line reads "HH:mm:ss.fffZ [thread id] text".
            File.AppendAllText(path,
                $"{DateTime.UtcNow:HH:mm:ss.fff}Z [{Environment.CurrentManagedThreadId}] " +
                line + Environment.NewLine, Encoding.UTF8);
        }
    }
}
