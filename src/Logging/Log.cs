/*
 * Formats and writes application log lines through NLog and keeps a bounded in-memory history for
 * an in-app viewer. ParseCommandArguments sets the static settings and attaches an asynchronous
 * console target. Instances then log through Info, Warn and Error, which filter on the shared
 * static level and call Out. Out swaps exception arguments for private-use tokens and fills "{}"
 * placeholders via AsString. It truncates only the free text so exception text survives, then
 * wraps the result in a LogMessage, sends it to NLog and enqueues it. All instances share the
 * level, limits and history queue, and that queue is guarded by one lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using static TypinatorExpansion.Interaction.InterceptKeys;
using TypinatorWrapper.Core.Utils;
using LogManager = NLog.LogManager;

namespace TypinatorExpansion.Logging;

public class Log
{
    /// <summary>
    /// Cap used only by TruncateForLog; Out uses _logMaxOutputLength instead.
    /// </summary>
    private const int MaxLogMessageLength = 1000;
    private const char ExceptionTokenLead = '\uE000';
    private const char ExceptionTokenBase = '\uE100';
    /// <summary>
    /// Only the first eight Exception arguments of one call get tokens; any further ones are
    /// formatted inline by AsString and count toward the free-text length.
    /// </summary>
    private const int MaxExceptionTokens = 8;
    private const int MaxExceptionStackLines = 15;
    private const int MaxExceptionLength = 4000;
    private const string PlaceholderMarker = "{}";

    public static IReadOnlyList<LogMessage> GetRecentMessages()
    {
        lock (RecentMessagesLock)
        {
            // Returns a snapshot copy, so callers can enumerate it while other threads keep
            // logging.
            return RecentMessages.ToArray();
        }
    }
    /// <summary>
    /// Shared instance used by the static ParseCommandArguments to report its own result.
    /// </summary>
    protected static readonly Log log = new();
    protected static readonly LogLevel DefaultLogLevel = LogLevel.WARN;
    protected static bool _initialized = false;
    protected static bool _enabled = false;
    protected static bool _debug = false;
    protected static bool _stackTrace = false;
    protected static bool _collectLogMessages = true;
    public static LogLevel Level => _logLevel;
    protected static NLog.LogLevel NLogLevel => MapNLogLevel(_logLevel);
    protected static bool _hideErrors = false;
    /// <summary>
    /// History cap for RecentMessages; with 0 every row is evicted right after it is enqueued.
    /// </summary>
    protected static uint _logHistorySize = 1000;
    /// <summary>
    /// Free-text limit applied by TruncateFreeText and by the array, list and JSON branches of
    /// AsString.
    /// </summary>
    protected static int _logMaxOutputLength = 300;
    public static bool IsDebug => _debug;
    public static bool IsStackTrace => _stackTrace;
    protected static LogLevel _logLevel = DefaultLogLevel;
    private static readonly object RecentMessagesLock = new();
    private static readonly Queue<LogMessage> RecentMessages = new();

    /// <summary>
    /// Group 1 captures a quoted key containing "password" plus the value's opening quote, group 2
    /// the closing quote; the value part skips escaped characters so \" does not end it early. The
    /// 250 ms timeout bounds matching on very large input.
    /// </summary>
    private static readonly Regex SecretJsonValue =
        new(@"(""[A-Za-z_]*password[A-Za-z_]*""\s*:\s*"")(?:[^""\\]|\\.)*("")",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Toggles whether rows are retained for the in-app log viewer. Disabling also clears what has been
    /// collected so far.
    /// </summary>
    public static bool CollectLogMessages
    {
        get => _collectLogMessages;
        set
        {
            _collectLogMessages = value;
            if (!value)
            {
                // Clearing happens under the same lock Out uses, so a concurrent Out cannot re-add
                // a row after this point.
                lock (RecentMessagesLock) { RecentMessages.Clear(); }
            }
        }
    }
    private readonly string _source = string.Empty; 
    private readonly NLog.Logger _nlogLogger;
    private readonly Type? _type;

    public Log()
    {
        // Names the logger after the declaring type of the method one frame up the stack, i.e. the
        // code creating this instance, falling back to "Log" when it cannot be resolved.
        _type = new StackFrame(1, false).GetMethod()?.DeclaringType;
        _nlogLogger = NLog.LogManager.GetLogger(_type?.Name ?? nameof(Log));
    }

    public static void SetLogLevel(LogLevel level)
    {
        // Changes only the early-return filter in Info, Warn and Error; the NLog rule added by
        // ConfigureNLog keeps the level it was built with.
        _logLevel = level;
    }

    /// <summary>
    /// Bounds a potentially huge raw value before embedding it in a log line.
    /// A value carrying a password field is masked before truncating.
    /// </summary>
    public static string TruncateForLog(string value)
    {
        if (value.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            // Mask the value only, keeping the surrounding quotes.
            try
            {
                // Example: {"userPassword":"a\"b"} becomes {"userPassword":"***"}; other keys are
                // untouched.
                value = SecretJsonValue.Replace(value, "$1***$2");
            }
            catch (RegexMatchTimeoutException)
            {
                // Blank the value rather than fail the line or write it out.
                value = "[redacted: could not mask a password field]";
            }
        }
        // The length check runs after masking, so the reported original length is that of the
        // masked text.
        return value.Length <= MaxLogMessageLength
            ? value
            : value[..MaxLogMessageLength] + $"... [truncated, original length: {value.Length}]";
    }

    public static void ParseCommandArguments(string[] args)
    {
        // Arguments are processed in order, so when a switch repeats the last valid value wins; a
        // value that fails to parse leaves the previous setting.
        foreach (var arg in args)
        {
            // Parsed strictly (NumberStyles.None).
            if (arg.Trim().ToLower().StartsWith("--logsize=") &&
                uint.TryParse(arg.Trim()["--logsize=".Length..], NumberStyles.None, CultureInfo.InvariantCulture,
                    out var size))
            {
                // NumberStyles.None rejects signs, spaces and separators: "--logsize=-1" or
                // "--logsize=1,000" keep the default 1000.
                _logHistorySize = size;
            }

            if (arg.Trim().ToLower().StartsWith("--outputlength=") &&
                int.TryParse(arg.Trim()["--outputlength=".Length..], NumberStyles.None, CultureInfo.InvariantCulture,
                    out var length))
            {
                _logMaxOutputLength = length;
            }

            // The prefix test is case-insensitive, and bool.TryParse accepts "true"/"false" in any
            // case.
            if (arg.Trim().ToLower().StartsWith("--hideerrors=") && bool.TryParse(arg.Trim()["--hideerrors=".Length..],
                    out var hide))
            {
                _hideErrors = hide;
            }

            if (arg.Trim().ToLower().StartsWith("--loglevel="))
            {
                // Any unrecognised value, including "info", falls to INFO; e.g. "--loglevel=DEBUG"
                // yields INFO.
                switch (arg.Trim().ToLower()["--loglevel=".Length..])
                {
                    case "warn":
                        _logLevel = LogLevel.WARN;
                        break;
                    case "error":
                        _logLevel = LogLevel.ERROR;
                        break;
                    case "none":
                        _logLevel = LogLevel.NONE;
                        break;
                    default:
                        _logLevel = LogLevel.INFO;
                        break;
                }
            }
        }

        // Computed after the loop, so it reflects the last --loglevel given; Info checks this
        // flag, Warn and Error do not.
        _enabled = _logLevel != LogLevel.NONE;
        _debug = Array.Exists(args, arg => arg.Trim().ToLower().Equals("--debug"));
        _stackTrace = Array.Exists(args, arg => arg.Trim().ToLower().Equals("--stacktrace"));

        // Configure NLog when the level is active or debug was requested
        if (_enabled || _debug)
        {
            ConfigureNLog();
        }

        _initialized = true;
        // Logged only if the parsed level lets Info through; the string[] is rendered by AsString
        // as "[a,b]".
        log.Info("Parsed command line arguments: {}", args);
    }

    /// <summary>
    /// Adds an asynchronous console target to the active NLog configuration when it is missing,
    /// keeping the rest of the configuration.
    /// </summary>
    protected static void ConfigureNLog()
    {
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch (Exception)
        {
            // windows console does not support UTF-8
        }

        // An existing configuration is reused, so targets and rules loaded elsewhere are kept.
        LoggingConfiguration configuration = LogManager.Configuration ?? new LoggingConfiguration();
        // The name check makes repeated calls add the console rule only once.
        if (configuration.FindTargetByName("console-async") == null)
        {
            var consoleTarget = new ConsoleTarget("console")
            {
                Layout = "${message}",
                Encoding = Encoding.UTF8
            };

            // Writes happen on a background thread; when its queue is full, new entries are
            // dropped rather than blocking the caller.
            var asyncWrapper = new AsyncTargetWrapper("console-async", consoleTarget)
            {
                OverflowAction = AsyncTargetWrapperOverflowAction.Discard
            };

            // The minimum level is taken from the current static level at this moment.
            configuration.AddRule(NLogLevel, NLog.LogLevel.Fatal, asyncWrapper, "*");
        }
        // Reassigning the configuration is what makes NLog apply the added rule.
        LogManager.Configuration = configuration;
    }

    protected void Out(LogLevel level, string message, params object[] args)
    {
        List<string>? exceptionTexts = null;
        if (ContainsException(args))
        {
            // Cloned so the caller's array is never modified by the token substitution below.
            args = (object[])args.Clone();
            for (var i = 0; i < args.Length; i++)
            {
                // Each matching exception gets index exceptionTexts.Count - 1 after adding; e.g.
                // args [ex1, "x", ex2] become [E000 E100, "x", E000 E101].
                if (args[i] is Exception exception && (exceptionTexts?.Count ?? 0) < MaxExceptionTokens)
                {
                    (exceptionTexts ??= new List<string>()).Add(AsString(exception));
                    args[i] = ExceptionTokenLead + new string((char)(ExceptionTokenBase + exceptionTexts.Count - 1), 1);
                }
            }
        }
        // Tokens pass through FillPlaceholders unchanged because AsString returns strings with
        // only escape processing, which leaves private-use characters intact.
        message = FillPlaceholders(message, args);
        message = TruncateFreeText(message, exceptionTexts);
        LogMessage logMessage = LogMessage.Create(level, message, _source);
        // NONE rows are sent as Info because MapNLogLevel would map NONE to Off.
        _nlogLogger.Log(level == LogLevel.NONE ? NLog.LogLevel.Info : MapNLogLevel(level), logMessage.ToString());

        // Retain the row for the in-app log viewer. Dequeue evicts the oldest once the cap is reached.
        if (CollectLogMessages)
        {
            lock (RecentMessagesLock)
            {
                // Read again under the lock: collection may have been turned off (and the history
                // cleared) since the check above.
                if (CollectLogMessages)
                    RecentMessages.Enqueue(logMessage);
                // _logHistorySize is a uint, so Count is compared as a widened value; the loop
                // trims any excess, including after the cap was lowered.
                while (RecentMessages.Count > _logHistorySize)
                {
                    RecentMessages.Dequeue();
                }
            }
        }
    }

    /// <summary>
    /// Cheap pre-scan so the common no-exception call path never allocates copies of its argument array.
    /// </summary>
    private static bool ContainsException(object[] args)
    {
        foreach (var arg in args)
        {
            if (arg is Exception)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Substitutes "{}" placeholders in a single pass, so an argument that itself contains "{}" is never
    /// re-substituted. Surplus placeholders stay in the text; surplus arguments are appended
    /// comma-separated.
    /// </summary>
    private string FillPlaceholders(string template, object[] args)
    {
        if (args.Length == 0)
        {
            return template;
        }

        var firstPlaceholder = template.IndexOf(PlaceholderMarker, StringComparison.Ordinal);

        // No placeholder at all: append every argument space-separated
        if (firstPlaceholder < 0)
        {
            var withoutPlaceholders = new StringBuilder(template);
            foreach (var arg in args)
            {
                withoutPlaceholders.Append(' ').Append(AsString(arg));
            }
            return withoutPlaceholders.ToString();
        }

        // Capacity is a guess of 16 characters per argument; the builder grows as needed.
        var rendered = new StringBuilder(template.Length + 16 * args.Length);
        var copied = 0;
        var nextPlaceholder = firstPlaceholder;
        StringBuilder? surplus = null;
        foreach (var arg in args)
        {
            if (nextPlaceholder < 0)
            {
                (surplus ??= new StringBuilder()).Append(',').Append(AsString(arg));
                continue;
            }
            // Copy up to the marker, then the whole argument in one emit - never scanning inside the
            // substituted text for another placeholder.
            rendered.Append(template, copied, nextPlaceholder - copied).Append(AsString(arg));
            copied = nextPlaceholder + PlaceholderMarker.Length;
            // Searching from copied, which lies in the template, is what keeps "{}" inside an
            // argument literal: "{}" with ["{}","q"] yields "{},q".
            nextPlaceholder = template.IndexOf(PlaceholderMarker, copied, StringComparison.Ordinal);
        }
        // Copies the remaining template, leaving unused "{}" markers as they are.
        rendered.Append(template, copied, template.Length - copied);
        if (surplus != null)
        {
            rendered.Append(surplus);
        }
        return rendered.ToString();
    }
    private static string TruncateFreeText(string message, List<string>? exceptionTexts)
    {
        if (exceptionTexts == null)
        {
            // No tokens: a plain cut at the limit, e.g. 350 characters with limit 300 keep 300 and
            // report length 350.
            return message.Length <= _logMaxOutputLength
                ? message
                : message[.._logMaxOutputLength] + $"... [truncated, original length: {message.Length}]";
        }

        var result = new StringBuilder(message.Length + 256);
        var written = 0;
        var logicalLength = 0;
        var truncated = false;
        var exceptionSuffix = new StringBuilder();
        for (var i = 0; i < message.Length; i++)
        {
            // A lead character at the end, or followed by a character outside the token range, is
            // treated as ordinary text.
            var tokenIndex = message[i] == ExceptionTokenLead && i + 1 < message.Length
                ? message[i + 1] - ExceptionTokenBase
                : -1;
            if (tokenIndex >= 0 && tokenIndex < exceptionTexts.Count)
            {
                (truncated ? exceptionSuffix : result).Append(exceptionTexts[tokenIndex]);
                i++;
                continue;
            }

            // logicalLength counts only free-text characters, so the reported original length
            // excludes both tokens and exception text.
            logicalLength++;
            if (written < _logMaxOutputLength)
            {
                result.Append(message[i]);
                written++;
            }
            else
            {
                truncated = true;
            }
        }
        if (truncated)
        {
            result.Append($"... [truncated, original length: {logicalLength}]");
        }
        return result.Append(exceptionSuffix).ToString();
    }

    /// <summary>
    /// Always keeps the exception type and full message; includes at most MaxExceptionStackLines stack
    /// frames and caps the result at MaxExceptionLength.
    /// </summary>
    protected static string FormatException(Exception exception)
    {
        var raw = exception.ToString();
        var filtered = new StringBuilder(Math.Min(raw.Length, MaxExceptionLength) + 64);
        var frameCount = 0;
        var omittedFrames = 0;
        // Lines whose trimmed start is "at " are counted as stack frames; the header line and
        // inner-exception separators are always kept while the length allows.
        foreach (var line in raw.Split('\n'))
        {
            if (line.TrimStart().StartsWith("at ", StringComparison.Ordinal) &&
                ++frameCount > MaxExceptionStackLines)
            {
                omittedFrames++;
                continue;
            }
            filtered.Append(line.TrimEnd('\r')).Append('\n');
            // Stops at the first line that brings the text to MaxExceptionLength, so frames after
            // that point are not counted as omitted.
            if (filtered.Length >= MaxExceptionLength)
            {
                break;
            }
        }
        if (filtered.Length > 0)
        {
            filtered.Length--; // drop the trailing newline
        }

        if (filtered.Length > MaxExceptionLength)
        {
            // The loop may overshoot by up to one line, so the text is cut back to the cap here.
            filtered.Length = MaxExceptionLength;
        }

        if (omittedFrames > 0)
        {
            // Example: 20 frames keep the first 15 and end with "... [5 more stack lines
            // omitted]"; the length note is then not added.
            filtered.Append("\n   ... [").Append(omittedFrames).Append(" more stack lines omitted]");
        }
        else if (filtered.Length >= MaxExceptionLength)
        {
            filtered.Append("... [truncated, original length: ").Append(raw.Length).Append(']');
        }

        return filtered.ToString();
    }

    /// <summary>
    /// NONE and any other unlisted value map to Off.
    /// </summary>
    private static NLog.LogLevel MapNLogLevel(LogLevel level) => level switch
    {
        LogLevel.ERROR => NLog.LogLevel.Error,
        LogLevel.WARN => NLog.LogLevel.Warn,
        LogLevel.INFO => NLog.LogLevel.Info,
        _ => NLog.LogLevel.Off
    };
    private string Trim(string s, int length)
    {
        // Example: Trim("abcdef", 3) returns "abc...".
        return s.Length > length ? $"{s[..length]}..." : s;
    }

    /// <summary>
    /// Renders CR, LF and other control characters as escape sequences before a string is embedded in
    /// a message, so one log message can't span lines or look like multiple entries. TAB is left alone.
    /// </summary>
    protected static string EscapeControlChars(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            // A null input becomes an empty string.
            return s ?? string.Empty;
        }

        // A first scan returns the input unchanged in the common case, allocating only when
        // escaping is needed.
        var needsEscaping = false;
        foreach (char c in s)
        {
            if (c != '\t' && char.IsControl(c))
            {
                needsEscaping = true;
                break;
            }
        }

        if (!needsEscaping)
        {
            return s;
        }

        var escaped = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '\r':
                    escaped.Append(@"\r");
                    break;
                case '\n':
                    escaped.Append(@"\n");
                    break;
                case '\t':
                    escaped.Append('\t');
                    break;
                default:
                    if (char.IsControl(c))
                    {
                        escaped.Append(@"\u").Append(((int)c).ToString("X4"));
                    }
                    else
                    {
                        escaped.Append(c);
                    }

                    break;
            }
        }

        return escaped.ToString();
    }
    protected virtual string AsString(object? obj, string separator = ",", string prefix = "[", string postfix = "]")
    {
        try
        {
            if (obj == null)
                return "null";
            if (obj is string str)
                return EscapeControlChars(str);
            if (obj is char c)
                return EscapeControlChars(c.ToString()) + " (" + Convert.ToUInt32(c) + ")";
            if (obj is string[] strings)
                return prefix + EscapeControlChars(Trim(string.Join(separator, strings), _logMaxOutputLength)) +
                       postfix;
            if (obj is byte[] bytes)
                return prefix + Trim(string.Join(separator, bytes), _logMaxOutputLength) + postfix;
            if (obj is char[] chars)
                return prefix + EscapeControlChars(Trim(string.Join(separator, chars), _logMaxOutputLength)) + postfix;
            if (obj is Exception exception)
                return FormatException(exception);
            if (obj is StringBuilder builder)
                return builder.ToString();
            if (obj is FileInfo info)
                return info.ToString();
            if (obj is DirectoryInfo directoryInfo)
                return directoryInfo.ToString();
            if (obj is IDataObject dataObject)
                return dataObject.ToString() ?? string.Empty;
            if (obj is KeyboardHookStruct keyboardHookStruct)
                return keyboardHookStruct.ToString() ?? string.Empty;
            if (obj is Stream stream)
                return "Stream(size=" + stream.Length + ")";
            // Every array implements IList, so arrays other than the three handled above are
            // rendered here, each element recursively through AsString.
            if (obj is System.Collections.IList list)
            {
                StringBuilder result = new StringBuilder();
                result.Append(prefix);
                foreach (var o in list)
                {
                    result.Append(AsString(o)).Append(separator);
                    // The check follows each append, so the output can pass the limit by one
                    // element before stopping.
                    if (result.Length > _logMaxOutputLength)
                    {
                        break;
                    }
                }

                if (result.Length > 1)
                {
                    result.Remove(result.Length - separator.Length, separator.Length);
                }

                result.Append(postfix);
                return result.ToString();
            }

            if (obj is Array array)
            {
                StringBuilder result = new StringBuilder();
                foreach (var item in array)
                {
                    result.Append(AsString(item)).Append(separator);
                    if (result.Length > _logMaxOutputLength)
                    {
                        break;
                    }
                }

                if (result.Length > 1)
                {
                    result.Remove(result.Length - separator.Length, separator.Length);
                }

                return result.ToString();
            }

            // Remaining reference types are serialised to indented JSON and cut at the limit.
            if (obj.GetType().IsClass)
            {
                string json = JsonUtils.SerializeIndented<object>(obj);
                if (json.Length > _logMaxOutputLength)
                {
                    json = json[.._logMaxOutputLength] + "...}";
                }

                return json;
            }

            // Value types such as numbers, enums and structs fall through to ToString with control
            // characters escaped.
            return obj.ToString() != null ? EscapeControlChars(obj.ToString()!) : "null";
        }
        catch (Exception e)
        {
            // A formatting failure yields the exception message instead, so rendering an argument
            // never throws out of Out.
            return e.Message;
        }
    }

    /// <summary>
    /// The body is empty, so trace output is never written; IsTraceEnabled reports false to match.
    /// </summary>
    [Conditional("DEBUG")]
    public void Trace(string message, params object[] args)
    {
    }

    [Conditional("DEBUG")]
    public void Debug(string message, params object[] args)
    {
    }

    public void Info(string message, params object[] args)
    {
        // Info is the only level that also requires logging to be enabled by
        // ParseCommandArguments.
        if (!_enabled || _logLevel < LogLevel.INFO) return;
        Out(LogLevel.INFO, message, args);
    }
    public void Warn(string message, params object[] args)
    {
        // Returns early when the current level compares below WARN.
        if (_logLevel < LogLevel.WARN) return;
        Out(LogLevel.WARN, message, args);
    }
    public void Error(string message, params object[] args)
    {
        if (_logLevel < LogLevel.ERROR) return;
        Out(LogLevel.ERROR, message, args);
    }
    public bool IsInfoEnabled() => _logLevel >= LogLevel.INFO;
    /// <summary>
    /// Always false because Debug writes nothing.
    /// </summary>
    public bool IsDebugEnabled() => false;
    public bool IsTraceEnabled() => false;

    public void SetLevel(LogLevel level)
    {
        // Same shared static field as SetLogLevel, so changing it on one instance affects every
        // logger.
        _logLevel = level;
    }

    public static void Out(string s)
    {
        // Writes straight to the console, skipping the level check, formatting, NLog and the
        // history.
        Console.Out.WriteLine(s);
    }
}
