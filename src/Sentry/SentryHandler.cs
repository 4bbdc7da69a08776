#region

using System.Reflection;
using System.Text;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Licensing;
using TypinatorExpansion.Logging;
using TypinatorExpansion.NetworkSecurity;
using Sentry;
using Sentry.Protocol;
using TypinatorWindows.App.DataProtection;
using TypinatorExpansion.Diagnostics;
using TypinatorExpansion.Sentry.Material;

#endregion

namespace TypinatorExpansion.Sentry;

public class SentryHandler
{
    private static Func<string> _generateDiagnosticReport;
    
    private static Log log = new();
    
    // Sentry-send guard: re-entrancy guard + report cache + single-flight refresh
    [ThreadStatic] private static bool _generatingReport;
    private static string _cachedReport;
    private static long _cachedReportTimestampMs;
    private static int _reportGenerationGate;
    private const int ReportCacheTtlMs = 5000;
    
    // Marker file (crash artifact; also consumed as reported-this-start)
    private static readonly object _markerFileLock = new();

    public static readonly byte[] DsnEncrypted = SentryKeyAssembler.AssembleDsnCiphertext();

    // Session state (set by InitSentry; immutable across SDK re-init)
    private static string _stableUserId;
    private static string _appVersion;
    
    // Single source of truth for SDK init — lazy, thread-safe
    private static volatile bool _sdkInitialized;
    private static readonly object _initLock = new();
    
    // Set once the crash marker has been reported in this start
    private static volatile bool _markerReportedThisStart;
    
    // per-exception-type cap, per-message cap
    private static readonly CaptureThrottle Throttle = new(10);

    static SentryHandler()
    {
        // Runs once, in the type initializer, before any send: the decrypted DSN's host is pinned
        // before the pinned HTTP handler can be created.
        CertificatePinning.AddPinnedHost(DataProtection.Decrypt(DsnEncrypted));
    }

    private static string MarkerFilePath =>
        Path.Combine(ExpansionConfig.LocalAppBasePath, "last-native-crash-marker.txt");

    // Exposed as a condition attribute — skip the call entirely in non-Sentry builds so we don't have to sprinkle if directives in non-Sentry builds 
    [System.Diagnostics.Conditional("USE_SENTRY")]
    [System.Diagnostics.Conditional("USE_MARKERFILE")]
    
    public static void WriteMarkerFile(string message, bool cachedReportOnly = false)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        
        // Use the refreshed cached report; or with the option to use only the cached (already generated) report -> never generate
        string diagReport = cachedReportOnly
            ? Interlocked.CompareExchange(ref _cachedReport, null, null)
            : GetOrRefreshCachedReport();
        
        try
        {
            // Shares the lock with DeleteMarkerFile and SendPendingCrashMarker, so a
            // read-and-delete cannot interleave with a write.
            lock (_markerFileLock)
            {
                Directory.CreateDirectory(ExpansionConfig.LocalAppBasePath);
                
                String content = $"About to call {message} at {DateTimeOffset.UtcNow:o}\n\n" + diagReport;
                // Each write overwrites the file, so only the latest "About to call" message
                // survives a crash.
                File.WriteAllText(MarkerFilePath, content);
            }
        }
        catch (Exception ex)
        {
            log.Warn("Failed to write marker file: {}", ex);
        }
    }
    
    /// <summary>
    /// Sentry-send guard: returns the cached diagnostic report and, if the TTL expired,
    /// refreshes it off the sending thread (single-flight).
    /// </summary>
    private static string GetOrRefreshCachedReport()
    {
        // Atomically read the report and up-to-date with the cache-check logic – avoid lock, single warmer, no cache-stampede
        string cached = Volatile.Read(ref _cachedReport);
        // The Stopwatch timestamp in ms is monotonic, so wall-clock changes don't affect the
        // TTL. For example, cached at 10000 and read at 14999 is a hit; read at 15000 refreshes.
        if (cached != null
            && System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000) - Volatile.Read(ref _cachedReportTimestampMs) < ReportCacheTtlMs)
        {
            return cached;
        }

        // Re-entrancy: a report being generated on this thread must not start another one
        if (_generatingReport)
        {
            return cached;
        }
        // Single-flight gate: whichever caller swaps 0 to 1 refreshes the report; callers that see
        // 1 return the stale copy, which may be null.
        if (Interlocked.Exchange(ref _reportGenerationGate, 1) == 1)
        {
            return cached; // another thread is already warming the cache
        }

        // First call after an empty the cached report -> must produce something because only empty cache is returned right after program start
        if (cached == null)
        {
            try
            {
                return RegenerateCachedReport() ?? cached;
            }
            finally
            {
                Interlocked.Exchange(ref _reportGenerationGate, 0);
            }
        }

        // others can run non blocking
        Task.Run(() =>
        {
            try { RegenerateCachedReport(); }
            finally { Interlocked.Exchange(ref _reportGenerationGate, 0); }
        });
        return cached;
    }

    private static string RegenerateCachedReport()
    {
        _generatingReport = true;
        try
        {
            var report = _generateDiagnosticReport?.Invoke();
            // A null report leaves the previous cache and timestamp alone, so a failed generation
            // keeps serving the last good report and the next call retries.
            if (report != null)
            {
                // The timestamp is written before the report. A reader that sees the new report
                // therefore sees a fresh time; a reader that sees the old report with a new time
                // only skips one refresh.
                Volatile.Write(ref _cachedReportTimestampMs, System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000));
                Volatile.Write(ref _cachedReport, report);
            }
            return report;
        }
        catch (Exception ex)
        {
            log.Warn("Failed to generate diagnostic report: {}", ex);
            return null;
        }
        finally
        {
            // Cleared in finally so an exception from the delegate cannot leave this thread
            // permanently unable to generate a report.
            _generatingReport = false;
        }
    }
    
    [System.Diagnostics.Conditional("USE_SENTRY")]
    [System.Diagnostics.Conditional("USE_MARKERFILE")]
    public static void DeleteMarkerFile()
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        
        try
        {
            lock (_markerFileLock)
            {
                if (File.Exists(MarkerFilePath))
                {
                    File.Delete(MarkerFilePath);
                }
            }
        }
        catch (Exception ex)
        {
            log.Warn("Failed to delete marker file: {}", ex);
        }
    }
    
    private sealed class VersionInfo
    {
        public static string GetInformationalVersion()
        {
            return Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "0.0.0.0";
        }
    }

    /// <summary>
    /// Stores the session identity, installs the native crash handler and starts
    /// Sentry when sending exceptions is enabled. Safe to call once per process.
    /// </summary>
    public static void InitSentry(string stableUserId, string appVersion, Func<string> generateDiagnosticReport)
    {
        _stableUserId = stableUserId;
        _appVersion = appVersion;
        _generateDiagnosticReport = generateDiagnosticReport;

        // Install the native crash handler — it owns marker-file writes, so it must be
        // up even when Sentry isn't started yet
        NativeCrashHandler.Install();

        // Privacy: initialize Sentry only when enabled; otherwise the SDK stays off.
        if (ExpansionConfig.SendExceptionsToSentry)
        {
            EnsureInitialized();
        }
    }

    /// <summary>
    /// Starts the Sentry SDK on first need. The lock guarantees single initialization;
    /// the flag makes it idempotent.
    /// </summary>
    public static void EnsureInitialized()
    {
        if (_sdkInitialized)
        {
            return;
        }
        lock (_initLock)
        {
            if (_sdkInitialized)
            {
                return;
            }
            // Callers such as CaptureFeedback may reach this before InitSentry has stored the
            // identity. In that case nothing is initialized and the flag stays false, so a later
            // call can retry.
            if (_stableUserId == null || _appVersion == null)
            {
                // InitSentry has not stored session identity yet — can't initialize
                return;
            }
            InitSdk(_stableUserId, _appVersion);
            // Set only after InitSdk returns. If InitSdk throws, the flag stays false and the next
            // call tries again.
            _sdkInitialized = true;
        }

        // SDK just started → look for the previous crash's marker exactly once more
        SendPendingCrashMarker();
    }

    /// <summary>
    /// Starts the Sentry SDK: marker-file log retrieval, diagnostic report, and scope configuration.
    /// </summary>
    private static void InitSdk(string stableUserId, string appVersion)
    {
        // Whether the process runs elevated; included in the report
        bool asAdmin = UserUtils.IsElevated;
        
        bool isRemoteDesktopSession = ExpansionHandler.IsRemoteDesktopSession;

        SentrySdk.Init(o =>
        {
            o.Dsn = DataProtection.Decrypt(DsnEncrypted);
            // Send events through the certificate-pinned client
            o.CreateHttpMessageHandler = () => CertificatePinning.CreateHandler();
            o.Environment = "production";
            // Error-only: no performance/trace data is sent (errors are still captured regardless of this rate).
            o.TracesSampleRate = 0.0;
            
            o.Release = "typinator-windows@" + appVersion;
            
            o.MaxBreadcrumbs = 100;
            o.Debug = false;

            SentryFileDiagnosticLogger.TryConfigure(o);

            // Disable the Sentry support for WinUI unhandled exceptions. We process them in our App class
#if NET8_0_OR_GREATER
            o.DisableWinUiUnhandledExceptionIntegration();
#endif

            // Scrub profile paths from each breadcrumb before it's transmitted
            o.SetBeforeBreadcrumb(breadcrumb => SentryRedaction.RedactBreadcrumb(breadcrumb));

            // Per-event privacy filter
            o.SetBeforeSend((sentryEvent, hint) =>
            {
                // Feedback reports go through despite the opt-out setting — it is an explicit user action
                bool isFeedback = sentryEvent.Tags.TryGetValue("source", out var source) && source == "feedback";
                // The opt-out is checked again at send time, because the SDK can stay initialized
                // after the user turns sending off; feedback-tagged events are the only exception.
                if (!ExpansionConfig.SendExceptionsToSentry && !isFeedback)
                {
                    return null;
                }
                if (sentryEvent.User != null)
                {
                    sentryEvent.User.Email = null;
                    sentryEvent.User.Username = null;
                    // Email and username are removed even though SetUser put them on the scope.
                    // Only the stable id leaves the device.
                    sentryEvent.User.Id = stableUserId;
                }
                // Scrub user-profile paths that reach Sentry as message/exception text.
                return SentryRedaction.RedactEvent(sentryEvent);
            });
        });

        SentrySdk.ConfigureScope(scope =>
        {
            scope.User = new SentryUser { Id = stableUserId };
            scope.SetTag("os.version", Environment.OSVersion.ToString());
            scope.SetTag("dotnet.version", Environment.Version.ToString());
            scope.SetTag("app.version", appVersion);
            scope.SetTag("app.assembly", VersionInfo.GetInformationalVersion());
            scope.SetTag("admin", asAdmin.ToString()); // tag events with admin status
            scope.SetTag("remote_desktop", isRemoteDesktopSession.ToString());
        });

        // First breadcrumb: session start with version info
        SentrySdk.AddBreadcrumb("Typinator " + appVersion + " initialized", "lifecycle");
    }
    
    /// <summary>
    /// Reads the stale crash-marker file (written just before a hard crash) and reports it,
    /// then deletes it so it isn't reported again on every subsequent launch. Called from
    /// EnsureInitialized (the first SDK use), once per start.
    /// </summary>
    private static void SendPendingCrashMarker()
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        
        try
        {
            string fileContent = null;
            lock (_markerFileLock)
            {
                if (File.Exists(MarkerFilePath))
                {
                    // The file is deleted inside the same lock as the read, so a crash found at
                    // this start is reported at most once.
                    fileContent = File.ReadAllText(MarkerFilePath);
                    File.Delete(MarkerFilePath);
                }
            }

            if (fileContent != null)
            {
                // Set before capture so ReportPreviousSessionCrash skips the WER entry even if
                // this capture is throttled or fails.
                _markerReportedThisStart = true; // the WER event must not double-report this crash
                CaptureMessage("Previous process previously crashed with exception: " + fileContent, SentryLevel.Fatal);
            }
        }
        catch (Exception ex)
        {
            log.Error("Error reading marker file", ex);
        }
    }

    /// <summary>
    /// Reports a previous-session crash found in the Windows error reporting event log.
    /// Skipped when the crash marker already reported this crash in this start.
    /// </summary>
    public static void ReportPreviousSessionCrash(PreviousSessionCrash crash)
    {
        if (!ExpansionConfig.SendExceptionsToSentry || _markerReportedThisStart)
        {
            return; // opted out, or the crash marker already reported this crash
        }
        CaptureMessage(
            $"Previous session crashed: {crash.ExceptionCode} at {crash.Module}+{crash.FaultOffset}",
            scope =>
            {
                scope.Level = SentryLevel.Fatal;
                scope.SetTag("source", "wer-eventlog");
                scope.SetTag("native.code", crash.ExceptionCode);
                scope.SetTag("native.module", crash.Module);
                scope.SetExtra("native.offset", crash.FaultOffset);
                scope.SetExtra("crashed.version", crash.AppVersion);
                scope.SetExtra("crashed.at", crash.TimeLocal.ToString("o"));
            });
    }

    private static void SetUser(string user, string email, long? licenseId)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        SentrySdk.ConfigureScope(scope =>
        {
            // The properties are set on scope.User, which InitSdk created, rather than on a new
            // user, so the stable Id is kept.
            scope.User.Username = user;
            scope.User.Email = email;
            if (licenseId != null)
            {
                scope.SetTag("licenseId", licenseId.ToString());
            }
        });
    }
    
    public static void CaptureMessage(string message, SentryLevel level = SentryLevel.Info)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        
        // one shared per-key identical-send cap
        // A capped message just drops its attached diagnostic report
        if (!AllowCapture(SentryRedaction.ThrottleKey("message", null, message)))
        {
            return;
        }
        
        SentrySdk.CaptureMessage(message, AddDiagnosticReport, level);
        SentrySdk.FlushAsync();
    }

    public static void CaptureMessage(string message, Action<Scope> configureScope, bool fatalCrash = false)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        
        // if fatalCrash = true - throttle pointless - app instance is about to exit right after this
        if (!fatalCrash && !AllowCapture(SentryRedaction.ThrottleKey("message", null, message)))
        {
            return;
        }
        if (fatalCrash)
        {
            // The thread may be about to die (native abort), so capture and flush on a
            // dedicated background thread and wait a bounded time: this reliably delivers
            // the event before the process goes down
            var captureThread = new Thread(() =>
            {
                try
                {
                    SentrySdk.CaptureMessage(message, scope =>
                    {
                        // A native crash uses only the cached report; generating fresh content on
                        // a dying process could hang or fault.
                        AttachDiagnosticReport(scope, cachedReportOnly: true);
                        configureScope(scope);
                    });
                    SentrySdk.Flush(TimeSpan.FromSeconds(4));
                }
                catch
                {
                    // Never let reporting mask the original crash path
                }
            })
            { IsBackground = true, Name = "native-crash-report" };
            captureThread.Start();
            // The join waits 5 seconds, one more than the 4-second flush, so the calling thread is
            // released even if delivery stalls. Being a background thread, it cannot keep the
            // process alive.
            captureThread.Join(TimeSpan.FromSeconds(5));
            return;
        }
        SentrySdk.CaptureMessage(message, scope =>
        {
            AttachDiagnosticReport(scope, cachedReportOnly: false);
            configureScope(scope);
        });
        SentrySdk.FlushAsync();
    }
    
    public static void AddBreadcrumb(string message, string category = null, string type = null,
        IDictionary<string, string> data = null, BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        SentrySdk.AddBreadcrumb(message, category, type, data, level);
    }

    /// <summary>
    /// Reports a JavaScript exception that occurred inside one of the app's WebView2 pages.
    /// </summary>
    public static void CaptureWebViewError(string name, string message, string stack, string url)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        // Values are cleaned before the throttle key is built, so the key and the event both see
        // the same bounded, redacted text. The name is capped at 100 characters.
        name = SentryRedaction.Clean(name, 100);
        message = SentryRedaction.Clean(message);
        stack = SentryRedaction.Clean(stack);
        url = SentryRedaction.Clean(url);

        if (!AllowCapture(SentryRedaction.ThrottleKey("webview", name, message)))
        {
            return;
        }

        SentrySdk.CaptureMessage($"[WebView] {name}: {message}", scope =>
        {
            AddDiagnosticReport(scope);
            scope.SetTag("source", "webview");
            scope.Level = SentryLevel.Error;
            scope.SetTag("error.name", name);
            if (!string.IsNullOrEmpty(url))
            {
                scope.SetTag("webview.url", url);
            }
            if (!string.IsNullOrEmpty(stack))
            {
                scope.SetExtra("js.stack", stack);
            }
        });
        SentrySdk.FlushAsync();
    }
    
    // Returns true while an event with this key may still be sent. When a cap has
    // just lifted (first event after a throttled window), logs the drop count.
    private static bool AllowCapture(string key)
    {
        // suppressed is the count of events dropped for this key since the last allowed one; it is
        // logged only once the cap lets an event through.
        if (!Throttle.TryAcquire(key, out var suppressed))
        {
            return false;
        }
        if (suppressed > 0)
        {
            log.Info("{} similar Sentry events were suppressed", suppressed);
        }
        return true;
    }

    public static void AddDiagnosticReport(Scope scope) 
    {
        AttachDiagnosticReport(scope, cachedReportOnly: false);
    } 
    
    // cachedReportOnly: a native crash must never trigger generation of fresh content.
    // ignoreOptOut: feedback reports attach this too, for a turned-off user
    private static void AttachDiagnosticReport(Scope scope, bool cachedReportOnly, bool ignoreOptOut = false)
    {
        if (!ignoreOptOut && !ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        try
        {
            // The attachment is skipped when the scope already has it, so nested configure
            // callbacks don't add the report twice.
            if (!scope.Attachments.Any(a => a.FileName.Equals("diagnostic-report.txt")))
            {
                var report = cachedReportOnly
                    ? Volatile.Read(ref _cachedReport)
                    : GetOrRefreshCachedReport();
                if (report != null)
                {
                    // A null report, meaning none has been generated yet, just leaves the event
                    // without an attachment.
                    scope.AddAttachment(Encoding.UTF8.GetBytes(report), "diagnostic-report.txt", AttachmentType.Default, "text/plain");
                }
            }
        }
        catch (Exception ex)
        {
            log.Warn("Failed to attach diagnostic report: {}", ex.Message, ex);
        }
    }

    public static void CaptureException(Exception exception, bool waitForDelivery = true)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }

        // A blocking capture is not throttled: callers waiting for delivery expect that the event
        // was actually sent.
        if (!waitForDelivery && !AllowCapture(CaptureThrottle.KeyOf(exception)))
        {
            return;
        }

        SentrySdk.CaptureException(exception, AddDiagnosticReport);

        if (waitForDelivery)
        {
            // Flush with no argument blocks the caller until delivery completes or the SDK's
            // default timeout passes.
            SentrySdk.Flush(); // Ensure exception was sent to Sentry
        }
        else
        {
            SentrySdk.FlushAsync();
        }
    }
    
    public static void CaptureException(Exception exception, Action<Scope> configureScope)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }

        // Cap is owned here, not by callers.
        if (!AllowCapture(CaptureThrottle.KeyOf(exception)))
        {
            return;
        }

        SentrySdk.CaptureException(exception, scope =>
        {
            AddDiagnosticReport(scope);
            configureScope(scope);
        });
        SentrySdk.FlushAsync();
    }

    /// <summary>
    /// Sends a user feedback report to Sentry.
    /// </summary>
    public static SentryId CaptureFeedback(string message, string email = null, string name = null,
        SentryId? associatedEventId = null)
    {
        // Runs regardless of the opt-out, so feedback can start the SDK for a user who disabled
        // reporting.
        EnsureInitialized();
        // Feedback has no exception to trigger diagnosis attachment — attach explicitly
        var sentryId = SentrySdk.CaptureFeedback(
            new SentryFeedback(message, email, name, associatedEventId: associatedEventId),
            scope => AttachDiagnosticReport(scope, cachedReportOnly: false, ignoreOptOut: true));
        SentrySdk.FlushAsync();
        return sentryId;
    }

    /// <summary>
    /// Captures a plain Sentry event to be associated with a feedback form afterwards.
    /// Initializes the SDK if needed and attaches the diagnostic report.
    /// </summary>
    public static SentryId? CaptureEventForFeedback(string message, Action<Scope> configureScope)
    {
        EnsureInitialized();
        // Tagged so BeforeSend lets it through for a user who opted out of diagnostics.
        return SentrySdk.CaptureMessage(message, scope =>
        {
            scope.SetTag("source", "feedback");
            AttachDiagnosticReport(scope, cachedReportOnly: false, ignoreOptOut: true);
            configureScope(scope);
        });
    }
    
    public static void OnFileSystemWatcherError(object sender, ErrorEventArgs e)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        AddBreadcrumb("FileSystemWatcher error: " + e.GetException().Message, "error");
        CaptureException(e.GetException(), false);
    }
    
    public static void SetUserFromLicense(CymedorLicense cymedorLicense)
    {
        if (!ExpansionConfig.SendExceptionsToSentry)
        {
            return;
        }
        // The user is set only when the license carries an email; otherwise the scope keeps just
        // the stable id.
        if (cymedorLicense.UserEmail() != null)
        {
            SetUser(cymedorLicense.OrderId(), cymedorLicense.UserEmail(), cymedorLicense.ServerId());
        }
    }
}
