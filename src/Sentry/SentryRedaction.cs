using Sentry;
using Sentry.Protocol;
using System.Text.RegularExpressions;

namespace TypinatorExpansion.Sentry;

/// <summary>
/// Scrubs Sentry content before it leaves the device: truncates fields to a bounded
/// size and removes absolute user-profile paths (usernames) from event text, extras,
/// and breadcrumbs. Pure string/data transforms; only the BeforeSend hooks apply data
/// to an event. Paths under %USERPROFILE% are replaced with the placeholder.
/// </summary>
public static class SentryRedaction
{
    /// <summary>Upper bound for any single reported string field.</summary>
    public const int MaxFieldLength = 500;

    private const string ProfilePlaceholder = "%USERPROFILE%";

    // Extra headroom removed BEFORE the expensive RedactProfile replaces, so a
    // multi-MB exception/message (log spew, JS stack) can't hand its whole body
    // to every replace in the chain. The exact Bound still enforces MaxFieldLength.
    private const int PreBoundMargin = 300;

    // Resolved once; null when the profile folder can't be read.
    private static readonly string UserProfile = ReadUserProfile();

    private static string ReadUserProfile()
    {
        try
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(profile) ? null : profile;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Removes any occurrence of the caller's user-profile path, in all separator styles</summary>
    public static string RedactProfile(string text)
    {
        return RedactProfile(text, UserProfile);
    }

    // userProfile is injectable so tests can exercise this without touching the
    // user's real profile path (which doesn't exist in CI).
    public static string RedactProfile(string text, string userProfile)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null is mapped to an empty string, so callers always receive a non-null result.
            return text ?? "";
        }
        if (string.IsNullOrEmpty(userProfile))
        {
            return text;
        }

        // Case-insensitive matching, because Windows paths are case-insensitive and text may carry
        // a different casing of the same profile.
        var redacted = Regex.Replace(text, Regex.Escape(userProfile), ProfilePlaceholder, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Some libraries escape JSON strings. Windows profile values can therefore appear
        // with slash separators or doubled backslashes in parsed exception text. Replace
        // those escaped forms as well without changing non-path content.
        if (userProfile.Contains('\\'))
        {
            // The forward-slash and doubled-backslash forms are only derived when the profile
            // contains a backslash; other profile values get the single plain replace.
            redacted = Regex.Replace(redacted, Regex.Escape(userProfile.Replace('\\', '/')), ProfilePlaceholder, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            redacted = Regex.Replace(redacted, Regex.Escape(userProfile.Replace("\\", "\\\\")), ProfilePlaceholder, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        return redacted;
    }

    /// <summary>Truncates to a bounded length; the bound is explicit and testable</summary>
    public static string Bound(string value, int maxLength = MaxFieldLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        // The truncated result is maxLength plus the 15-character suffix. For example, 600
        // characters with the default bound become 500 + 15 = 515.
        return value.Length <= maxLength ? value : value[..maxLength] + "... [truncated]";
    }

    /// <summary>
    /// Bounds then redacts a single reported string (message, exception type/value).
    /// A pre-trim caps the input BEFORE the expensive RedactProfile replaces, so a
    /// multi-MB value doesn't run its whole body through several String.Replace passes.
    /// A path cut at the pre-trim boundary may miss one replace; the exact Bound below
    /// then truncates the result to maxLength.
    /// </summary>
    public static string Clean(string value, int maxLength = MaxFieldLength)
    {
        return Clean(value, maxLength, UserProfile);
    }

    // userProfile is injectable so the cost-bound test is deterministic — no
    // dependence on the environment's real %USERPROFILE% length
    public static string Clean(string value, int maxLength, string userProfile)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        // With the defaults, input longer than 800 characters is cut to 800 before any replace
        // runs; Bound then trims it to 500.
        if (value.Length > maxLength + PreBoundMargin)
        {
            value = value[..(maxLength + PreBoundMargin)];
        }
        return Bound(RedactProfile(value, userProfile), maxLength);
    }

    /// <summary>
    /// Per-key throttle key for Sentry events: the same key suppressed for a window
    /// means an identical event storm, not distinct incidents. The profile is redacted
    /// BEFORE the key is formed — absolute path text is not stable across users.
    /// </summary>
    public static string ThrottleKey(string kind, string name, string message)
    {
        // The key is at most the kind plus 60 + 120 characters and two separators. Messages that
        // differ only after 120 characters share one throttle bucket.
        return kind + "|" + Prefix(name, 60) + "|" + Prefix(RedactProfile(message), 120);
    }

    private static string Prefix(string value, int length)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        return value.Length <= length ? value : value[..length];
    }

    /// <summary>
    /// Redacts profile paths from an event's text fields and extras 
    /// before it leaves the device. Best-effort: never throws.
    /// </summary>
    public static SentryEvent RedactEvent(SentryEvent sentryEvent)
    {
        return RedactEvent(sentryEvent, UserProfile);
    }

    // userProfile injectable for testing without mutating the process-wide
    // USERPROFILE (which races with other tests reading the real user directory)
    public static SentryEvent RedactEvent(SentryEvent sentryEvent, string userProfile)
    {
        // Nothing to scrub against — skip the (many) event-field reads entirely
        if (string.IsNullOrEmpty(userProfile))
        {
            return sentryEvent;
        }
        try
        {
            var message = sentryEvent.Message;
            if (message != null)
            {
                if (message.Message != null)
                {
                    message.Message = RedactProfile(message.Message, userProfile);
                }
                if (message.Formatted != null)
                {
                    message.Formatted = RedactProfile(message.Formatted, userProfile);
                }
            }

            var exceptions = sentryEvent.SentryExceptions;
            if (exceptions != null)
            {
                foreach (var exception in exceptions)
                {
                    if (exception.Value != null)
                    {
                        exception.Value = RedactProfile(exception.Value, userProfile);
                    }
                }
            }

            // Extras are copied with ToList because SetExtra writes to the same collection during
            // enumeration.
            foreach (var kvp in sentryEvent.Extra.ToList())
            {
                if (kvp.Value is string stringValue)
                {
                    var scrubbed = RedactProfile(stringValue, userProfile);
                    // Extras are rewritten only when a replace actually produced a new string.
                    // This relies on Replace returning the same instance when nothing matched.
                    if (!ReferenceEquals(scrubbed, stringValue))
                    {
                        sentryEvent.SetExtra(kvp.Key, scrubbed);
                    }
                }
            }
        }
        catch
        {
            // Privacy scrubbing must never be the reason an event is dropped
        }
        return sentryEvent;
    }

    /// <summary>
    /// Redacts profile paths from a breadcrumb's message and data values. Best-effort.
    /// </summary>
    public static Breadcrumb RedactBreadcrumb(Breadcrumb breadcrumb)
    {
        return RedactBreadcrumb(breadcrumb, UserProfile);
    }

    private static Breadcrumb RedactBreadcrumb(Breadcrumb breadcrumb, string userProfile)
    {
        // Nothing to scrub against — skip all reads and the copy-on-write Data allocation
        if (string.IsNullOrEmpty(userProfile))
        {
            return breadcrumb;
        }
        try
        {
            var message = breadcrumb.Message == null
                ? null : RedactProfile(breadcrumb.Message, userProfile);

            var data = breadcrumb.Data;
            Dictionary<string, string> scrubbedData = null;
            if (data != null)
            {
                foreach (var kvp in data)
                {
                    var scrubbed = RedactProfile(kvp.Value, userProfile);
                    if (!ReferenceEquals(scrubbed, kvp.Value))
                    {
                        // The copy is made lazily on the first changed value, so untouched
                        // breadcrumbs allocate nothing.
                        scrubbedData ??= data.ToDictionary(pair => pair.Key, pair => pair.Value);
                        scrubbedData[kvp.Key] = scrubbed;
                    }
                }
            }

            // Nothing changed (the overwhelmingly common case): return the original
            // breadcrumb without rebuilding it — this hook runs for every breadcrumb.
            if (ReferenceEquals(message, breadcrumb.Message) && scrubbedData == null)
            {
                return breadcrumb;
            }

            // A new breadcrumb is built instead of mutating the original, with "Unknown" filled in
            // for a null message or type.
            return new Breadcrumb(
                message ?? "Unknown",
                breadcrumb.Type ?? "Unknown",
                scrubbedData ?? data,
                breadcrumb.Category,
                breadcrumb.Level);
        }
        catch
        {
            // Best-effort. Never let scrubbing drop the event.
            return breadcrumb;
        }
    }
}
