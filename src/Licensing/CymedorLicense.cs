/*
 * Manages the application's license life cycle on top of an ILicenseBackend: initialization with
 * backoff retries, login and activation with fallback across an account's other licenses, logout,
 * trial requests, and periodic local and online validation. Every outcome becomes one LicenseState
 * through SetState, which also publishes validity to ExpansionConfig. License metadata is read
 * through CurrentLicense, cached for LicenseFileCacheTtl, and exposed as an immutable
 * LicenseSnapshot. Most SDK calls are serialized under _licenseOperationLock, and a generation
 * counter lets refresh passes that began before an activation or wipe drop their result.
 * Initialize must run before most operations, and an hourly WinForms timer drives
 * RunScheduledCheckAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Interfaces;
using TypinatorExpansion.LicenseSpring;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Licensing;

public class CymedorLicense : IDisposable
{
    protected static Log log = new();
    /// <summary>
    /// Cached result of DefaultHardwareKeySource, filled on the first DefaultHardwareKey call and
    /// reused afterwards by every instance, since the field is static.
    /// </summary>
    protected static string _defaultHardwareKey;
    private readonly IUpdateTrayIcon _updateTrayIcon;
    /// <summary>
    /// Custom-field name prefix. CheckKillSwitch takes the remainder, turns each underscore into a
    /// dot, and compares the result with the running product version.
    /// </summary>
    private static readonly string KillSwitchPrefix = "WIN_FORCE_TO_TRIAL_DATE_";
    private const string KillSwitchDateFormat = "yyyy-MM-dd";

    /// <summary>
    /// IsOnlineCheckStale treats a license whose last server check is this many days old or older
    /// as due for an online check.
    /// </summary>
    public const int OnlineLicenseCheckPeriodDays = 30;
    /// <summary>
    /// Converted to hours for the backend settings in Initialize: 30 days becomes 720 hours.
    /// </summary>
    public const int OnlineLicenseGracePeriodDays = 30;
    public const uint LocalLicenseGracePeriodDays = 30u;

    public const int LocalLicenseCheckHours = 1;

    /// <summary>
    /// Feature code a license must carry. CheckWrongFeature and the trial candidate filter both
    /// test for it by exact code.
    /// </summary>
    private const string FeatureName = "WIN";
    /// <summary>
    /// Policy name passed to the backend when GetTrialOffer asks for a trial license.
    /// </summary>
    private const string TrialPolicyName = "TYP_TRIAL";

    private readonly ILicenseBackend _backend;

    // Computes the default machine fingerprint from product code, app name and app version.
    public static System.Func<string, string, string, string> DefaultHardwareKeySource { get; set; } =
        LicenseSpringBackend.ReadDefaultHardwareId;

    // Resolved once per process; the executable cannot change while it runs.
    private static readonly System.Lazy<string> CurrentVersion =
        new(() =>
        {
            // Reads the product version of the running executable. A missing path, a missing
            // version or any exception yields "0.0", which CheckKillSwitch then compares against
            // the kill-switch field versions.
            try
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "").ProductVersion ?? "0.0";
            }
            catch
            {
                return "0.0";
            }
        });

    // Computes the machine binding identity used to migrate an earlier installation.
    public static System.Func<string> MigrationBindingSource { get; set; } = () =>
        LicenseSpringBackend.ReadMachineBindingId(ProductCodeRelease, AppName, AppVersion);

    /// <summary>
    /// Runs once per process, before any instance is created, so the licensing API host is
    /// registered for certificate pinning before the first SDK call.
    /// </summary>
    static CymedorLicense()
    {
        TypinatorExpansion.NetworkSecurity.CertificatePinning.AddPinnedHost("api.licensespring.com");
    }

    /// <summary>
    /// A WinForms timer raises Tick on the UI thread. OnLicenseTimerTick only starts a background
    /// task, so a slow check never blocks the UI.
    /// </summary>
    private readonly System.Windows.Forms.Timer _licenseTimer = new();

    // Retry policy for failed license initialization, overridable so tests can shorten the waits.
    public System.Collections.Generic.IReadOnlyList<System.TimeSpan> InitializeRetryDelays { get; set; } =
        new[]
        {
            System.TimeSpan.FromSeconds(5),
            System.TimeSpan.FromSeconds(30),
            System.TimeSpan.FromMinutes(2),
            System.TimeSpan.FromMinutes(10)
        };
    /// <summary>
    /// Persists the order store id and the time of the last verified online contact between runs.
    /// </summary>
    private readonly LicenseLocalState _localState = new();
    /// <summary>
    /// Set by EvaluateValidLicenseState and cleared by ResetFailureState. It is volatile because
    /// background passes write it while HasWrongFeature and IsOnlineCheckDue read it.
    /// </summary>
    private volatile bool _wrongFeature;

    private static string ProductCodeRelease { get => "TYP"; }
    /// <summary>
    /// Set by ConvertExceptionToState for backend verdicts where another license of the same
    /// account may still work. LoginStateCore reads it to decide on the multi-license fallback, and
    /// ActivateLicenseState clears it at each attempt.
    /// </summary>
    private volatile bool _multiLicenseFallbackAllowed;

    private static string Account { get => "Cymedor"; }
    private static string AppName { get => "TypinatorWindows"; }
    private static string AppVersion { get => System.Reflection.Assembly.GetExecutingAssembly().GetName()?.Version?.ToString() ?? "1.0"; }

    /// <summary>
    /// Becomes true only after the SDK initialized in Initialize. Until then CurrentLicense returns
    /// null.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _disposed;
    /// <summary>
    /// Consecutive failed initializations. It indexes InitializeRetryDelays and is reset to zero on
    /// success. RunScheduledCheckAsync uses a nonzero value to tell a failed initialization from
    /// one not yet attempted.
    /// </summary>
    private int _initializeFailures;
    /// <summary>
    /// A 0/1 flag flipped with Interlocked.Exchange so that only one successful retry notifies the
    /// tray icon.
    /// </summary>
    private int _postRetryPropagated;
    /// <summary>
    /// Time of the last successful read or local check. Null forces the next CurrentLicense call to
    /// re-read.
    /// </summary>
    private DateTime? _lastLicenseFileCheck;
    private ILicenseHandle _licenseFile;

    // Distinguishes "file not read yet" from "license evaluated as no license".
    private bool _licenseFileRead;
    /// <summary>
    /// Failures of the current read streak. It is reset to zero by any successful read and by
    /// ResetFailureState.
    /// </summary>
    private int _licenseReadFailures;
    private const int MaxLicenseReadFailures = 3;

    // Every installing or wiping operation bumps this number under _licenseOperationLock; a pass that
    // started under an older number no longer publishes its result.
    private int _licenseGeneration;
    /// <summary>
    /// True once an activation or wipe has bumped the counter since the given pass captured it.
    /// </summary>
    private bool IsSuperseded(int generation) => Volatile.Read(ref _licenseGeneration) != generation;

    /// <summary>
    /// Checks and sets inside one _licenseOperationLock block, so a wipe or activation cannot slip
    /// in between. A superseded pass gets the current state back unchanged.
    /// </summary>
    private LicenseState SetStateUnlessSuperseded(int generation, LicenseState state)
    {
        lock (_licenseOperationLock)
        {
            return IsSuperseded(generation) ? CurrentState() : SetState(state);
        }
    }

    // Point-in-time view of the license metadata, published in one assignment so readers never see
    // fields of two different licenses.
    private sealed record LicenseSnapshot(
        DateTime CapturedAtUtc,
        LicenseKind Type, bool IsTrial, bool IsExpired,
        int DaysPassedSinceLastCheck,
        DateTime ValidityPeriod, DateTime GracePeriodEnd,
        string OrderStoreId, string Metadata,
        string UserEmail, LicenseUserInfo User,
        long? ServerId, string OwnerReference)
    {
        // DaysPassedSinceLastCheck was captured at snapshot time; add the days elapsed since then.
        public int DaysSinceLastCheckNow()
            => DaysPassedSinceLastCheck + Math.Max(0, (DateTime.UtcNow.Date - CapturedAtUtc.Date).Days);

        /// <summary>
        /// Evaluates the captured dates against the clock at call time, so the answer can change
        /// without a new snapshot.
        /// </summary>
        public bool IsInSubscriptionGracePeriod()
            => CymedorLicense.IsWithinSubscriptionGrace(Type, ValidityPeriod, GracePeriodEnd);
    }

    /// <summary>
    /// Serializes SDK and handle calls. Monitor locks are reentrant, so nested uses such as
    /// RefreshState calling WipeLocalLicense or EvaluateValidLicenseState calling CheckWrongFeature
    /// do not deadlock.
    /// </summary>
    private readonly object _licenseOperationLock = new();
    /// <summary>
    /// Replaced as a whole and never mutated. Readers therefore see one license's fields or
    /// another's, never a mix.
    /// </summary>
    private volatile LicenseSnapshot? _snapshot;

    // Every state change goes through SetState, which stores the state, the error tag and the
    // published validity in one lock block.
    private volatile LicenseState _lastReturnedState = LicenseState.NotRegistered;
    private readonly object _stateLock = new();
    /// <summary>
    /// Records which LastError instance was current at the first SetState after it was assigned,
    /// and with which state. CurrentErrorCode only reports an error whose recorded state matches
    /// the current state.
    /// </summary>
    private Exception _lastErrorSeen;
    private LicenseState? _lastErrorState;
    /// <summary>
    /// Assigned from many paths without a lock. The last failure wins, whatever operation produced
    /// it.
    /// </summary>
    public Exception LastError { get; private set; }
    public string LastErrorCode => LicenseSpringErrorCodes.FromException(LastError);

    /// <summary>
    /// Active states report no code. Otherwise the exception counts only if it is still the one
    /// SetState recorded and was recorded with this same state. Example: a connectivity failure is
    /// tagged with InternetRequired, and a later CheckError without a new exception gets
    /// ForState(CheckError) instead of the stale network code.
    /// </summary>
    public string CurrentErrorCode()
    {
        var state = _lastReturnedState;
        if (state is LicenseState.Ok or LicenseState.InGracePeriod) return null;

        Exception error;
        LicenseState? errorState;
        lock (_stateLock)
        {
            error = ReferenceEquals(LastError, _lastErrorSeen) ? LastError : null;
            errorState = _lastErrorState;
        }
        var code = error != null && errorState == state
            ? LicenseSpringErrorCodes.FromException(error)
            : null;
        // A missing code, or this specific one, defers to the state's own code when ForState has
        // one. Otherwise the exception's code is kept.
        return code == null || code == "L-L2W6"
            ? LicenseSpringErrorCodes.ForState(state) ?? code
            : code;
    }

    public LicenseState CurrentState() => _lastReturnedState;

    /// <summary>
    /// The state, the error tag and the published validity change inside one _stateLock block, so
    /// ExpansionConfig never sees a validity that disagrees with the stored state. An error already
    /// tagged keeps its first state on later calls.
    /// </summary>
    private LicenseState SetState(LicenseState state)
    {
        lock (_stateLock)
        {
            var active = IsActiveState(state);
            _lastReturnedState = state;
            if (!ReferenceEquals(LastError, _lastErrorSeen))
            {
                _lastErrorSeen = LastError;
                _lastErrorState = state;
            }
            ExpansionConfig.PublishLicenseValidity(active);
        }
        return state;
    }

    /// <summary>
    /// Guards _licenseFile, _licenseFileRead, _lastLicenseFileCheck, _licenseReadFailures and the
    /// snapshot assignments. Code holding it never takes _licenseOperationLock, so the two locks
    /// only nest operation-then-file.
    /// </summary>
    private readonly object _licenseFileLock = new();

    /// <summary>
    /// How long CurrentLicense serves the cached handle before re-reading it from the SDK.
    /// </summary>
    public System.TimeSpan LicenseFileCacheTtl { get; set; } = System.TimeSpan.FromMinutes(5);

    // Bounds shutdown's wait on the SDK operation lock.
    public System.TimeSpan DisposeLockTimeout { get; set; } = System.TimeSpan.FromSeconds(2);
    /// <summary>
    /// Start-up, manual and scheduled passes share this gate, so at most one of them runs at a
    /// time. Initialization retries use their own gate.
    /// </summary>
    private readonly InFlightGate _passGate = new();
    private readonly InFlightGate _initRetryGate = new();
    /// <summary>
    /// Compared using local-date ticks, so the once-per-day limit resets at local midnight rather
    /// than UTC midnight.
    /// </summary>
    private long _lastOnlineAttemptDay; // DateTime.Date.Ticks of the last online-check attempt
    /// <summary>
    /// Refresh passes longer than this are logged with a per-phase breakdown by PassTimer.Finish.
    /// </summary>
    private const int SlowRefreshThresholdMs = 500;

    /// <summary>
    /// Set by a successful Initialize to the background write of the migration identity, so callers
    /// can await it. It stays null until then.
    /// </summary>
    public Task MigrationIdentityTask { get; private set; }

    internal static void PersistMigrationIdentity(string hardwareId)
        => MigrationIdentityStore.EnsureWritten(
            ExpansionConfig.LocalLicensePath, hardwareId, AppVersion, MigrationBindingSource);

    /// <summary>
    /// Static and shared by all instances, backed by fx. Initialize sets it to the backend's id or
    /// an empty string, and WipeLocalLicense resets it to DefaultHardwareKey.
    /// </summary>
    public static string HardwareKey
    {
        get => fx;
        set => fx = value;
    }
    private static string HardwareKeyFilePath => Path.Combine(ExpansionConfig.LocalLicensePath, "Hardware.key");
    /// <summary>
    /// Passed to the backend as its license file location in Initialize.
    /// </summary>
    private static string LicenseFilePath => Path.Combine(ExpansionConfig.LocalLicensePath, "License.key");

    /// <summary>
    /// Pause between the forced re-reads RunLicenseTick makes while a read failure is pending.
    /// </summary>
    private static readonly TimeSpan LicenseReadRetryDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Backing store for HardwareKey, starting empty until Initialize assigns it.
    /// </summary>
    private static string? fx = "";

    /// <summary>
    /// Like the other snapshot accessors, it may trigger a re-read through CurrentLicense when the
    /// cache is older than LicenseFileCacheTtl.
    /// </summary>
    public string MetaData => ReadSnapshot()?.Metadata;
    /// <summary>
    /// A trial reports "Trial" whatever its LicenseKind, and no license yet reports "unknown".
    /// </summary>
    public string LicenseTypeName()
    {
        var license = ReadSnapshot();
        if (license == null)
            return "unknown";
        if (!license.IsTrial)
            return license.Type.ToString();
        return "Trial";
    }

    /// <summary>
    /// The license fields all come from one snapshot, so they describe the same license, while the
    /// hardware id and error code are read live. Dates use the invariant round-trip "o" format, and
    /// the grace end is filled only while the grace period is running.
    /// </summary>
    public LicenseDetails GetLicenseDetails()
    {
        var license = ReadSnapshot();
        if (license == null)
            return null;

        LicenseUserInfo user = license.User;
        // A user with neither name gives an empty string after Trim, which the constructor below
        // turns into null.
        var fullName = user != null ? $"{user.FirstName} {user.LastName}".Trim() : null;
        var isGrace = license.IsInSubscriptionGracePeriod();

        return new LicenseDetails(
            UserName: string.IsNullOrWhiteSpace(fullName) ? null : fullName,
            Email: user?.Email,
            SubscriptionType: license.Type.ToString(),
            ExpiresAt: license.ValidityPeriod.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            IsInGracePeriod: isGrace,
            GracePeriodEndsAt: isGrace
                ? license.GracePeriodEnd.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                : null,
            HardwareId: HardwareId(),
            IsTrial: license.IsTrial,
            ErrorCode: CurrentErrorCode());
    }

    // Structured status for the Settings "license details" screen.
    public record LicenseDetails(
        string UserName,
        string Email,
        string SubscriptionType,
        string ExpiresAt,
        bool IsInGracePeriod,
        string GracePeriodEndsAt,
        string HardwareId,
        bool IsTrial,
        string ErrorCode = null);

    /// <summary>
    /// DateTime.MinValue stands for "no license". TimeUntil maps it to zero remaining time.
    /// </summary>
    public DateTime ValidityEndDateTime => ReadSnapshot()?.ValidityPeriod ?? DateTime.MinValue;
    public DateTime GracePeriodEndDateTime => ReadSnapshot()?.GracePeriodEnd ?? DateTime.MinValue;

    /// <summary>
    /// Walks the whole InnerException chain. A backend exception counts by its Kind alone, but a
    /// non-network backend exception does not stop the walk: a SocketException wrapped inside it
    /// still makes the result true.
    /// </summary>
    private static bool IsConnectivityError(Exception e)
    {
        for (var cursor = e; cursor != null; cursor = cursor.InnerException)
            if (cursor is LicenseBackendException backendError
                    ? backendError.Kind is LicenseFailureKind.Network or LicenseFailureKind.Transport
                    : cursor is System.TimeoutException or HttpRequestException or WebException or SocketException)
                return true;
        return false;
    }

    // The local license file is unreadable or rejected: reset to a fresh state.
    private static bool IsUnusableLicenseFileVerdict(LicenseFailureKind kind) =>
        kind is LicenseFailureKind.Disabled or LicenseFailureKind.NotFound
            or LicenseFailureKind.DeviceNotFound;

    /// <summary>
    /// Records LastError and maps the exception to a state without publishing it. Connectivity
    /// failures become InternetRequired, except that a LoginFailed fallback stays LoginFailed.
    /// Non-backend exceptions and unmapped kinds return the fallback. Kinds where another license
    /// of the account may still work also set _multiLicenseFallbackAllowed.
    /// </summary>
    private LicenseState ConvertExceptionToState(Exception e, LicenseState fallback = LicenseState.CheckError)
    {
        LastError = e;
        if (IsConnectivityError(e))
            return fallback == LicenseState.LoginFailed
                ? LicenseState.LoginFailed
                : LicenseState.InternetRequired;

        if (e is not LicenseBackendException backendError)
            return fallback;

        switch (backendError.Kind)
        {
            case LicenseFailureKind.Disabled:
                // A Disabled verdict whose message mentions too many authentication failures is a
                // login lockout, not a disabled license, so no fallback to other licenses is
                // allowed.
                if (e.Message.Contains("too many authentication failures", StringComparison.OrdinalIgnoreCase))
                    return LicenseState.LoginFailedTooManyTimes;
                _multiLicenseFallbackAllowed = true;
                return LicenseState.NoLicense;
            case LicenseFailureKind.Expired:
            case LicenseFailureKind.Inactive:
                _multiLicenseFallbackAllowed = true;
                return LicenseState.Expired;
            case LicenseFailureKind.TooManyActivations:
                _multiLicenseFallbackAllowed = true;
                return LicenseState.MaxActivations;
            case LicenseFailureKind.TooManyTransfers:
                _multiLicenseFallbackAllowed = true;
                return LicenseState.MaxTransfers;
            case LicenseFailureKind.NotFound:
                _multiLicenseFallbackAllowed = true;
                return LicenseState.NotRegistered;
            // Device and clock verdicts do not set the fallback flag, because switching to another
            // license of the account would not help.
            case LicenseFailureKind.DeviceNotFound:
                return LicenseState.DeviceNotFound;
            case LicenseFailureKind.ClockTampered:
                return LicenseState.ClockTampered;
            default:
                return fallback;
        }
    }
    public string UserEmail() => ReadSnapshot()?.UserEmail;
    public string UserName() => ReadSnapshot()?.User is { } user ? $"{user.FirstName} {user.LastName}" : null;

    /// <summary>
    /// Prefers the backend's live id and falls back to the static HardwareKey, for example before
    /// Initialize configured the backend.
    /// </summary>
    public string HardwareId() => _backend.HardwareId ?? HardwareKey;
    public string UserId() => ReadSnapshot()?.OwnerReference;

    // Order ID from the current license, or the persisted one when no license supplies it.
    public string OrderId()
    {
        var orderId = ReadSnapshot()?.OrderStoreId;
        if (!string.IsNullOrEmpty(orderId))
            return orderId;
        return _localState.ReadOrderStoreId();
    }

    /// <summary>
    /// Reads the id under the operation lock and writes it outside that lock. Any failure is only
    /// logged, so a successful online check is never turned into an error by this step.
    /// </summary>
    private void PersistOrderStoreId(ILicenseHandle license)
    {
        try
        {
            string orderId;
            lock (_licenseOperationLock)
                orderId = license.OrderStoreId();
            _localState.PersistOrderStoreId(orderId);
        }
        catch (Exception ex)
        {
            log.Warn("Failed to persist order store id: {}", ex.Message);
        }
    }

    public long? ServerId() => ReadSnapshot()?.ServerId;

    public bool IsTrialLicense()
    {
        var license = ReadSnapshot();
        return license != null && license.IsTrial;
    }

    public override string ToString()
        => $"CymedorLicense(state={CurrentState()},valid={IsValid()},wrongFeature={HasWrongFeature()})";

    /// <summary>
    /// The timer starts here, so ticks can arrive before Initialize. RunScheduledCheckAsync returns
    /// at once in that case unless an initialization has already failed.
    /// </summary>
    public CymedorLicense(IUpdateTrayIcon updateTrayIcon, ILicenseBackend? backend = null)
    {
        _updateTrayIcon = updateTrayIcon;
        _backend = backend ?? new LicenseSpringBackend();
        // License initialization itself is deferred to Initialize().
        try
        {
            // One hour is 3,600,000 ms, which fits the int Interval.
            _licenseTimer.Interval = (int)System.TimeSpan.FromHours(1).TotalMilliseconds;
            _licenseTimer.Tick += OnLicenseTimerTick;
            _licenseTimer.Enabled = true;
            _licenseTimer.Start();
        }
        catch (Exception ex)
        {
            log.Error("Error initializing license timer", ex);
        }
    }

    /// <summary>
    /// Not locked, so two concurrent first calls may both compute the key. Both would store a value
    /// from the same source.
    /// </summary>
    private static string DefaultHardwareKey()
    {
        _defaultHardwareKey ??= DefaultHardwareKeySource(ProductCodeRelease, AppName, AppVersion);
        return _defaultHardwareKey;
    }

    /// <summary>
    /// Idempotent under the operation lock. It configures and initializes the SDK, records the
    /// hardware id, loads the last online check, and establishes the state offline. The migration
    /// identity is then written in the background. Any failure records LastError, leaves
    /// _initialized false and schedules a backoff retry.
    /// </summary>
    public void Initialize()
    {
        lock (_licenseOperationLock)
        {
            if (_initialized) return;

            // Phase spans for the startup log.
            var phaseWatch = System.Diagnostics.Stopwatch.StartNew();
            var lastPhaseMs = 0L;
            // Logs the cumulative time and the delta since the previous phase. Marks at 40 ms and
            // then 130 ms log "130 ms (+90 ms)" for the second one.
            void LogPhase(string name)
            {
                var now = phaseWatch.ElapsedMilliseconds;
                log.Info("[startup] license: {} — {} ms (+{} ms)", name, now, now - lastPhaseMs);
                lastPhaseMs = now;
            }

            try
            {
                System.IO.Directory.CreateDirectory(ExpansionConfig.LocalLicensePath);
                _backend.Configure(
                    new LicenseBackendSettings(
                        ProductCodeRelease, Account, AppName, AppVersion,
                        (uint)TimeSpan.FromDays(OnlineLicenseGracePeriodDays).TotalHours,
                        LicenseFilePath),
                    LogPhase);
                HardwareKey = _backend.HardwareId ?? "";
                _backend.Initialize();
                LogPhase("SDK initialized");
                // Must be set before RefreshState below, because CurrentLicense returns null while
                // the manager is uninitialized.
                _initialized = true;
                Interlocked.Exchange(ref _initializeFailures, 0);

                _localState.LoadLastOnlineCheck();

                // No online check here: startup must work offline.
                RefreshState(forceOnlineCheck: false, allowOnlineCheck: false);
                LogPhase("local state established");

                // The id is captured now, so the background task uses the value read at
                // initialization time.
                var identity = _backend.HardwareId ?? "";
                MigrationIdentityTask = Task.Run(() => PersistMigrationIdentity(identity));
            }
            catch (Exception ex)
            {
                LastError = ex;
                log.Error("Error initializing license manager", ex);
                ScheduleInitializeRetry();
            }
        }
    }

    // Backoff retries; the hourly tick keeps trying regardless.
    private void ScheduleInitializeRetry()
    {
        // The failure count selects the delay. The first failure waits 5 s and the fourth waits 10
        // min. A fifth failure schedules nothing, leaving the hourly tick to retry.
        var attempt = Interlocked.Increment(ref _initializeFailures);
        var delays = InitializeRetryDelays;
        if (attempt > delays.Count)
        {
            log.Warn("License initialization failed {} times; the hourly check keeps trying", attempt);
            return;
        }
        var delay = delays[attempt - 1];
        log.Warn("License initialization failed (attempt {}) — retrying in {}s", attempt, delay.TotalSeconds);
        // Fire-and-forget. After the delay it checks again whether another path already
        // initialized or the manager was disposed.
        _ = Task.Run(async () =>
            {
                await Task.Delay(delay);
                if (_initialized || _disposed) return;
                try { RunInitializeRetry(); }
                catch (Exception ex) { log.Warn("License initialization retry failed", ex); }
            });
    }

    /// <summary>
    /// Reached from both the backoff task and the timer. Initialize's own guard lets only one call
    /// do the work, and the Exchange flag lets only one caller notify the tray and start the
    /// background online check.
    /// </summary>
    private void RunInitializeRetry()
    {
        Initialize();
        if (!_initialized) return;
        // Only the first successful retry propagates.
        if (Interlocked.Exchange(ref _postRetryPropagated, 1) != 0) return;
        log.Info("License initialization succeeded on retry; state {}", CurrentState());
        _updateTrayIcon.OnLicenseStateChanged(CurrentState());
        _updateTrayIcon.UpdateTrayIcon();
        _ = RefreshInBackground();
    }

    private static bool HasExpiringValidity(ILicenseHandle l) => HasExpiringValidity(l.Type());

    private static bool HasExpiringValidity(LicenseKind type)
        => type is LicenseKind.TimeLimited or LicenseKind.Subscription;

    /// <summary>
    /// A value of 29 is not stale, while 30 or more is.
    /// </summary>
    private static bool IsOnlineCheckStale(int daysPassedSinceLastCheck)
    {
        return daysPassedSinceLastCheck >= OnlineLicenseCheckPeriodDays;
    }

    /// <summary>
    /// A time-limited or subscription license whose validity has already ended, with no verified
    /// online contact today.
    /// </summary>
    private bool IsLapsedAndUnverifiedToday(ILicenseHandle l)
        => HasExpiringValidity(l) && l.ValidityPeriod() < DateTime.UtcNow && !_localState.WasOnlineCheckedToday();

    // Cached read of the installed license; re-read after LicenseFileCacheTtl or on request.
    private ILicenseHandle CurrentLicense(bool forceRead = false)
    {
        try
        {
            if (!_initialized) return null;
            bool needsRefresh;
            lock (_licenseFileLock)
            {
                needsRefresh = forceRead || _lastLicenseFileCheck is null
                    || DateTime.UtcNow - _lastLicenseFileCheck.Value > LicenseFileCacheTtl;
            }

            if (needsRefresh)
            {
                ILicenseHandle? license = null;
                LicenseSnapshot? snapshot = null;
                var refreshed = false;
                try
                {
                    // Once the file has been read successfully, a busy operation lock skips the
                    // re-read; before that, the caller waits for the lock.
                    bool alreadyRead;
                    // Before the first successful read, the caller blocks for the lock so it gets
                    // a real answer. After it, TryEnter with zero wait lets readers take the
                    // cached handle instead of queueing behind a long SDK call.
                    lock (_licenseFileLock) alreadyRead = _licenseFileRead;
                    if (alreadyRead)
                        Monitor.TryEnter(_licenseOperationLock, 0, ref refreshed);
                    else
                        Monitor.Enter(_licenseOperationLock, ref refreshed);
                    if (refreshed)
                    {
                        license = _backend.CurrentLicense();
                        snapshot = license == null ? null : CaptureSnapshot(license);
                    }
                }
                finally
                {
                    if (refreshed) Monitor.Exit(_licenseOperationLock);
                }
                // A skipped read changes nothing, not even the timestamp, so the next call tries
                // again.
                if (refreshed)
                    lock (_licenseFileLock)
                    {
                        // A snapshot that could not be captured keeps the previous one.
                        _licenseFile = license;
                        _snapshot = license == null ? null : (snapshot ?? _snapshot);
                        _licenseFileRead = true;
                        _lastLicenseFileCheck = DateTime.UtcNow;
                        _licenseReadFailures = 0;
                    }
            }
        }
        catch (Exception e)
        {
            bool commit;
            int failures;
            lock (_licenseFileLock)
            {
                failures = ++_licenseReadFailures;
                // Example: with a license cached, a first non-backend failure gives failures=1 and
                // keeps the cache. The third gives failures=3, so the cache is cleared and the
                // converted state is published. A backend verdict, or having no cached license,
                // commits at once.
                commit = e is LicenseBackendException || _licenseFile == null || failures >= MaxLicenseReadFailures;
                if (commit)
                {
                    _licenseFile = null;
                    _snapshot = null;
                }
                else
                {
                    // Moving the timestamp forward makes the TTL defer the next unforced retry
                    // instead of hitting the SDK on every call.
                    _lastLicenseFileCheck = DateTime.UtcNow;
                }
            }

            if (commit)
                SetState(ConvertExceptionToState(e));
            else
                log.Warn("License file could not be read ({} of {}); keeping the cached license", failures, MaxLicenseReadFailures, e);
        }

        lock (_licenseFileLock) return _licenseFile;
    }

    /// <summary>
    /// May return a snapshot from an earlier read when the re-read was skipped because the
    /// operation lock was busy.
    /// </summary>
    private LicenseSnapshot ReadSnapshot()
    {
        CurrentLicense();
        return _snapshot;
    }

    // Re-reads the metadata after a successful check on the same handle.
    private void RefreshSnapshot(ILicenseHandle l)
    {
        var snapshot = CaptureSnapshot(l);
        if (snapshot is null) return;
        lock (_licenseFileLock)
            if (ReferenceEquals(_licenseFile, l))
                _snapshot = snapshot;
    }

    /// <summary>
    /// A failure in a required value (type, trial, expiry, days, validity, server id) returns null
    /// and records LastError. Optional values fall back to their defaults through Optional instead.
    /// </summary>
    private LicenseSnapshot CaptureSnapshot(ILicenseHandle l)
    {
        try
        {
            return new LicenseSnapshot(
                DateTime.UtcNow,
                l.Type(), l.IsTrial(), l.IsExpired(),
                l.DaysPassedSinceLastCheck(),
                l.ValidityPeriod(), ReadGracePeriodEnd(l),
                Optional(l.OrderStoreId), Optional(l.Metadata),
                Optional(l.User), Optional(l.LicenseUser),
                l.ServerId(), Optional(l.OwnerReference));
        }
        catch (Exception e)
        {
            LastError = e;
            log.Warn("Could not read the license details", e);
            return null;
        }
    }

    /// <summary>
    /// Turns any exception from the getter into default(T), such as null for strings, so one
    /// unreadable optional field does not void the snapshot.
    /// </summary>
    private static T Optional<T>(System.Func<T> read)
    {
        try { return read(); }
        catch (Exception)
        {
            return default;
        }
    }

    // The validity end including grace when the license carries it, else the grace period end.
    private static DateTime ReadGracePeriodEnd(ILicenseHandle l)
    {
        try
        {
            var validity = l.ValidityWithGracePeriod();
            return validity.Year > 2000 ? validity : l.GracePeriodEndDateTime();
        }
        catch (Exception)
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Only time-limited and subscription licenses have this grace. The validity day itself still
    /// counts as valid: with validity day V, V plus half a day is not in grace, while V plus two
    /// days is in grace if that is before graceEnd. AddDays on a value near MaxValue throws, which
    /// is treated as "not in grace".
    /// </summary>
    private static bool IsWithinSubscriptionGrace(LicenseKind type, DateTime validityPeriod, DateTime graceEnd)
    {
        if (!HasExpiringValidity(type))
            return false;

        try
        {
            var validityEnd = validityPeriod.AddDays(1);
            var now = DateTime.UtcNow;
            return now > validityEnd && now < graceEnd;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    public bool IsLoggedIn()
    {
        return ReadSnapshot()?.User != null;
    }

    /// <summary>
    /// Clearing the timestamp makes the next CurrentLicense call re-read instead of serving the
    /// cache.
    /// </summary>
    private void ResetFailureState()
    {
        _multiLicenseFallbackAllowed = false;
        _wrongFeature = false;
        lock (_licenseFileLock)
        {
            _lastLicenseFileCheck = null;
            _licenseReadFailures = 0;
        }
    }

    /// <summary>
    /// Throws on a failed check, and each caller decides what the failure means.
    /// </summary>
    private void RunLocalCheck(ILicenseHandle license)
    {
        lock (_licenseOperationLock)
        {
            license.LocalCheck();
            log.Info("Successful local license check for license id {}", license.ServerId());
        }
    }

    /// <summary>
    /// Converts a failure only to record LastError and possibly the fallback flag. It publishes no
    /// state, so the caller chooses one.
    /// </summary>
    private bool LocalCheck(ILicenseHandle l)
    {
        try
        {
            RunLocalCheck(l);
            return true;
        }
        catch (Exception e)
        {
            ConvertExceptionToState(e);
            return false;
        }
    }

    // Releases the native handle under the SDK operation lock with a finite wait.
    private void ReleaseLicenseHandle()
    {
        var entered = false;
        try
        {
            Monitor.TryEnter(_licenseOperationLock, DisposeLockTimeout, ref entered);
            if (!entered)
            {
                log.Warn("License release skipped: an SDK operation is still running");
                return;
            }
            var license = CurrentLicense();
            if (license == null) return;
            license.Release();
        }
        finally
        {
            if (entered) Monitor.Exit(_licenseOperationLock);
        }
    }

    /// <summary>
    /// _disposed is set first so pending initialization retries stop, and the timer is unhooked
    /// before the handle is released. Publishing NotRegistered withdraws the published validity.
    /// The finally block disposes the timer even if an earlier step throws.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        try
        {
            _licenseTimer.Tick -= OnLicenseTimerTick;
            _licenseTimer.Stop();
            ReleaseLicenseHandle();
            SetState(LicenseState.NotRegistered);
            lock (_licenseFileLock)
            {
                _licenseFile = null;
                _snapshot = null;
                _lastLicenseFileCheck = null;
            }
        }
        catch (Exception ex)
        {
            log.Warn("Error disposing license manager", ex);
        }
        finally
        {
            _licenseTimer.Dispose();
        }
    }

    /// <summary>
    /// If the same email's license is still active, a forced online refresh replaces re-activation.
    /// A different account first wipes the old license without releasing its seat, and a failing
    /// wipe only records LastError before login continues. Failures before activation map through a
    /// LoginFailed fallback.
    /// </summary>
    public LicenseState LoginState(string userEmail, string password)
    {
        try
        {
            if (!_initialized) Initialize();
            var current = CurrentLicense();
            if (current != null)
            {
                bool active;
                lock (_licenseOperationLock)
                    active = current.IsStatusActive();
                // Same account: a refresh is enough.
                if (active && string.Equals(ReadSnapshot()?.UserEmail, userEmail, StringComparison.Ordinal))
                    return RefreshState(forceOnlineCheck: true);
                // Another account signs in: the old license goes first.
                if (active)
                {
                    try { WipeLocalLicense(current, releaseWrongFeatureSeat: false); }
                    catch (Exception ex) { LastError = ex; }
                }
            }
        }
        catch (Exception ex)
        {
            return SetState(ConvertExceptionToState(ex, LicenseState.LoginFailed));
        }
        return LoginStateCore(userEmail, password);
    }

    /// <summary>
    /// Activates with the credentials alone. If that does not yield an active state and the verdict
    /// suggests another license could fit, each of the account's licenses is tried. NotRegistered
    /// is reported as LoginFailed. A thrown failure also reaches the multi-license path when the
    /// converted verdict allowed it.
    /// </summary>
    private LicenseState LoginStateCore(string userEmail, string password)
    {
        try
        {
            if (!_initialized) Initialize();
            var state = ActivateLicenseState(new LicenseActivationRequest(null, userEmail, password, null));
            if (IsActiveState(state)) return state;
            // The activation may have picked a license that does not fit; try the account's other licenses.
            if (_multiLicenseFallbackAllowed || FallsBackToOtherLicenses(state))
            {
                state = LoginMultiLicensesState(userEmail, password);
                if (IsActiveState(state)) return state;
            }
            return state == LicenseState.NotRegistered
                ? SetState(LicenseState.LoginFailed)
                : SetState(state);
        }
        catch (Exception ex)
        {
            var converted = ConvertExceptionToState(ex, LicenseState.LoginFailed);
            return _multiLicenseFallbackAllowed
                ? LoginMultiLicensesState(userEmail, password)
                : SetState(converted);
        }
    }

    /// <summary>
    /// States in which the chosen license, not the credentials, is the problem, so another license
    /// of the account may still succeed.
    /// </summary>
    private static bool FallsBackToOtherLicenses(LicenseState state) =>
        state is LicenseState.NoLicense
            or LicenseState.Expired or LicenseState.MaxActivations
            or LicenseState.WrongFeature;

    /// <summary>
    /// Tries each license id in the returned order and stops at the first active state. Otherwise
    /// the last attempt's state is published, and an empty list yields LoginFailed.
    /// </summary>
    private LicenseState LoginMultiLicensesState(string userEmail, string password)
    {
        try
        {
            IReadOnlyList<long> licenseIds;
            lock (_licenseOperationLock)
                licenseIds = _backend.GetUserLicenseIds(userEmail, password);

            var state = LicenseState.LoginFailed;
            foreach (var licenseId in licenseIds)
            {
                state = ActivateLicenseState(new LicenseActivationRequest(null, userEmail, password, licenseId));
                if (IsActiveState(state)) return state;
            }
            return SetState(state);
        }
        catch (Exception ex)
        {
            return SetState(ConvertExceptionToState(ex, LicenseState.LoginFailed));
        }
    }

    /// <summary>
    /// Clears the previous failure flags so this attempt's verdict stands alone. Activation and
    /// snapshot capture share one lock block, and the generation bump makes earlier passes drop
    /// their results. The new handle is cached with a fresh timestamp, so no immediate re-read
    /// follows. The activation counts as verified online contact.
    /// </summary>
    private LicenseState ActivateLicenseState(LicenseActivationRequest request)
    {
        try
        {
            ResetFailureState();
            ILicenseHandle license;
            LicenseSnapshot snapshot;
            lock (_licenseOperationLock)
            {
                license = _backend.ActivateLicense(request);
                snapshot = CaptureSnapshot(license);
                // The activation has committed: passes started before it no longer publish.
                Interlocked.Increment(ref _licenseGeneration);
            }
            lock (_licenseFileLock)
            {
                _licenseFile = license;
                _snapshot = snapshot;
                _licenseFileRead = true;
                _lastLicenseFileCheck = DateTime.UtcNow;
            }
            _localState.RecordVerifiedOnlineContact();
            if (!LocalCheck(license))
                return SetState(LicenseState.Invalid);
            return EvaluateValidLicenseState(license);
        }
        catch (Exception err)
        {
            log.Warn("Error activating license: {}", err.Message);
            return SetState(ConvertExceptionToState(err, LicenseState.LoginFailed));
        }
    }

    /// <summary>
    /// Logout is the one path that releases the seat of a license lacking the Windows feature. Any
    /// failure publishes CheckError.
    /// </summary>
    public LicenseState LogoutState()
    {
        try
        {
            WipeLocalLicense(CurrentLicense(), releaseWrongFeatureSeat: true);
            return SetState(LicenseState.NotRegistered);
        }
        catch (Exception ex)
        {
            LastError = ex;
            SetState(LicenseState.CheckError);
            return LicenseState.CheckError;
        }
    }

    // Clears every local trace of a license. `releaseWrongFeatureSeat` is true only at logout, where a
    // license without the Windows feature gives its seat back.
    private void WipeLocalLicense(ILicenseHandle license, bool releaseWrongFeatureSeat)
    {
        lock (_licenseOperationLock)
        {
            if (releaseWrongFeatureSeat && license != null)
            {
                try { CheckWrongFeature(license, allowNetwork: true); }
                catch (Exception ex)
                {
                    log.Warn("Could not read the features of the license being removed, its seat is not released: {}", ex.Message);
                }
            }
            _backend.ClearLocalStorage();
            DeleteLicenseBackup();
            Interlocked.Increment(ref _licenseGeneration);
        }
        lock (_licenseFileLock)
        {
            _licenseFile = null;
            _snapshot = null;
            _lastLicenseFileCheck = null;
        }
        ResetFailureState();
        _localState.DeleteOrderStoreId();
        _localState.ClearLastOnlineCheck();
        HardwareKey = DefaultHardwareKey();
    }

    /// <summary>
    /// Local check, then flags, then an optional online check, then evaluation. The generation read
    /// at the start lets every publishing step yield to an activation or wipe that committed
    /// meanwhile. With allowOnlineCheck false the pass never calls the server, even when
    /// forceOnlineCheck is true.
    /// </summary>
    public LicenseState RefreshState(bool forceOnlineCheck = false, bool allowOnlineCheck = true)
    {
        var pass = new PassTimer(forceOnlineCheck, allowOnlineCheck);
        var generation = Volatile.Read(ref _licenseGeneration);
        ILicenseHandle license = null;
        try
        {
            license = CurrentLicense();
            pass.Mark(PassStep.CurrentLicense);
            if (license == null)
                return pass.Finish(SetState(LicenseState.NotRegistered));

            var expired = false;
            try
            {
                // A successful local check renews the cache timestamp, so the TTL counts from this
                // pass.
                RunLocalCheck(license);
                lock (_licenseFileLock)
                    _lastLicenseFileCheck = DateTime.UtcNow;
            }
            catch (LicenseBackendException transition) when (transition.Kind == LicenseFailureKind.Expired)
            {
                expired = true;
            }
            catch (LicenseBackendException transition) when (IsUnusableLicenseFileVerdict(transition.Kind))
            {
                log.Warn("Local license check found an unusable license file ({}): removing it so the user can start fresh", transition.Kind);
                LastError = transition;
                pass.Mark(PassStep.LocalCheck);
                lock (_licenseOperationLock)
                {
                    if (IsSuperseded(generation)) return pass.Finish(CurrentState());
                    WipeLocalLicense(license, releaseWrongFeatureSeat: false);
                }
                // Disabled means the file was rejected and is reported as CorruptedLicense.
                // NotFound and DeviceNotFound are reported as Invalid.
                return pass.Finish(SetState(transition.Kind switch
                {
                    LicenseFailureKind.Disabled => LicenseState.CorruptedLicense,
                    _ => LicenseState.Invalid,
                }));
            }
            pass.Mark(PassStep.LocalCheck);
            bool valid;
            int daysPassed;
            // The three flags are read in one lock block, so they describe the same moment.
            lock (_licenseOperationLock)
            {
                valid = license.IsValid();
                if (!expired)
                    expired = license.IsExpired();
                daysPassed = license.DaysPassedSinceLastCheck();
            }
            pass.Mark(PassStep.Flags);

            // Example: a license last checked 30 days ago is due, but with allowOnlineCheck false
            // it is only evaluated locally.
            if ((forceOnlineCheck || expired || !valid || IsOnlineCheckStale(daysPassed))
                && allowOnlineCheck)
            {
                // Back up the license file before the network call.
                BackupLicenseFile();
                try
                {
                    lock (_licenseOperationLock)
                    {
                        // Contact and order id are recorded only if no activation or wipe
                        // superseded this pass. Otherwise they would be written for a license that
                        // is no longer installed.
                        license.Check();
                        RefreshSnapshot(license);
                        if (!IsSuperseded(generation))
                        {
                            _localState.RecordVerifiedOnlineContact();
                            PersistOrderStoreId(license);
                        }
                    }
                    pass.Mark(PassStep.Online);
                }
                // Offline: keep working within the local grace period.
                catch (Exception ex) when (IsConnectivityError(ex))
                {
                    pass.Mark(PassStep.Online);
                    LastError = ex;
                    // More than 60 days since the last check, or a failing local check, ends the
                    // offline tolerance with InternetRequired.
                    if (IsLocalGracePeriodExpired() || !LocalCheck(license))
                    {
                        log.Warn("Online license check failed while offline and local grace expired", ex);
                        return pass.Finish(SetStateUnlessSuperseded(
                            generation,
                            LicenseState.InternetRequired));
                    }
                    log.Info("Online license check skipped (offline); still within local grace period");
                }
            }

            lock (_licenseOperationLock)
            {
                if (IsSuperseded(generation))
                    return pass.Finish(CurrentState());
                // Offline passes evaluate with allowNetwork false, so a license lacking the
                // feature is flagged without its seat being deactivated.
                return pass.Finish(EvaluateValidLicenseState(license, allowNetwork: allowOnlineCheck));
            }
        }
        catch (Exception ex)
        {
            // A NoLicense verdict also wipes the local license unless the pass was superseded.
            // Every other state is published as is.
            var state = ConvertExceptionToState(ex, LicenseState.CheckError);
            if (state != LicenseState.NoLicense)
                return pass.Finish(SetStateUnlessSuperseded(generation, state));

            lock (_licenseOperationLock)
            {
                if (IsSuperseded(generation))
                    return pass.Finish(CurrentState());
                WipeLocalLicense(license, releaseWrongFeatureSeat: false);
            }

            return pass.Finish(SetState(state));
        }
    }

    /// <summary>
    /// If not yet initialized, an offline refresh runs synchronously first. The gated online pass
    /// starts only when IsOnlineCheckDue says so, and it is dropped if another pass holds the gate.
    /// </summary>
    public Task RefreshInBackground()
    {
        if (!_initialized)
            RefreshState(forceOnlineCheck: false, allowOnlineCheck: false);
        if (!IsOnlineCheckDue())
        {
            log.Info("Startup online license check skipped — license healthy and last verified online check is recent");
            return Task.CompletedTask;
        }
        return RunGated(() =>
        {
            var state = RunOnlinePass(forceOnline: true);
            if (!IsActiveState(state))
                log.Warn("Startup online license check returned non-active state {}", state);
        }, "Startup online license check");
    }

    /// <summary>
    /// By operator precedence, the once-per-day limit throttles only the stale and lapsed reasons.
    /// An invalid, expired or wrong-feature license is due on every call. Example: a license last
    /// checked 40 days ago with an attempt earlier today is not due on a oncePerDay tick.
    /// </summary>
    private bool IsOnlineCheckDue(ILicenseHandle l, bool oncePerDay = false)
        => !l.IsValid() || l.IsExpired() || _wrongFeature
            || (IsOnlineCheckStale(l.DaysPassedSinceLastCheck()) || IsLapsedAndUnverifiedToday(l))
                && (!oncePerDay || !WasOnlineAttemptedToday());

    private bool WasOnlineAttemptedToday()
        => Interlocked.Read(ref _lastOnlineAttemptDay) == DateTime.Now.Date.Ticks;

    private void MarkOnlineAttemptedToday()
        => Interlocked.Exchange(ref _lastOnlineAttemptDay, DateTime.Now.Date.Ticks);

    /// <summary>
    /// No license means nothing to check online. If the check itself fails, it answers true so the
    /// pass runs anyway.
    /// </summary>
    private bool IsOnlineCheckDue()
    {
        try
        {
            var license = CurrentLicense();
            if (license == null) return false;
            lock (_licenseOperationLock)
                return IsOnlineCheckDue(license);
        }
        catch (Exception ex)
        {
            log.Warn("Could not determine whether an online license check is due — running it", ex);
            return true;
        }
    }

    /// <summary>
    /// A cached license exists but the last published state is not Ok, so a manual online check may
    /// change it.
    /// </summary>
    public bool HasRecheckableLocalLicense()
        => CurrentLicense() != null && CurrentState() != LicenseState.Ok;

    /// <summary>
    /// Before initialization it does nothing. A request made while another pass holds the gate is
    /// dropped, not queued.
    /// </summary>
    public Task ForceOnlineCheckInBackground()
    {
        if (!_initialized) return Task.CompletedTask;
        return RunGated(() =>
        {
            var state = RunOnlinePass(forceOnline: true);
            log.Info("Manual online license check completed with state {}", state);
        }, "Manual online license check");
    }

    /// <summary>
    /// The attempt is marked before the call, so even a failing attempt counts toward the
    /// once-per-day limit. The tray icon is refreshed in finally, even if the refresh throws.
    /// </summary>
    private LicenseState RunOnlinePass(bool forceOnline)
    {
        MarkOnlineAttemptedToday();
        try
        {
            var state = RefreshState(forceOnline, allowOnlineCheck: true);
            _updateTrayIcon.OnLicenseStateChanged(state);
            return state;
        }
        finally
        {
            _updateTrayIcon.UpdateTrayIcon();
        }
    }

    /// <summary>
    /// Overwrites any earlier .bak copy. A failure is only logged and the online check still runs.
    /// </summary>
    private void BackupLicenseFile()
    {
        try
        {
            if (File.Exists(_backend.LicenseFilePath()))
                File.Copy(_backend.LicenseFilePath(), _backend.LicenseFilePath() + ".bak", true);
        }
        catch (Exception ex)
        {
            log.Error("Could not backup license file", ex);
        }
    }

    /// <summary>
    /// An empty backend path skips the delete. A failure is only logged so that wiping continues.
    /// </summary>
    private void DeleteLicenseBackup()
    {
        try
        {
            var path = _backend.LicenseFilePath();
            if (string.IsNullOrEmpty(path)) return;
            var backup = path + ".bak";
            if (File.Exists(backup))
                File.Delete(backup);
        }
        catch (Exception ex)
        {
            log.Warn("Could not delete the license file backup", ex);
        }
    }

    // A custom field WIN_FORCE_TO_TRIAL_DATE_{version} with a past date forces an update of that version.
    private bool CheckKillSwitch(ILicenseHandle l)
    {
        try
        {
            var version = GetCurrentVersion();
            foreach (var field in l.CustomFields())
            {
                if (field.Name.StartsWith(KillSwitchPrefix, StringComparison.Ordinal))
                {
                    var fieldVersion = field.Name.Substring(KillSwitchPrefix.Length).Replace("_", ".");
                    if (string.Equals(fieldVersion, version, StringComparison.Ordinal)
                        && DateTime.TryParseExact(field.Value, KillSwitchDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                        && date < DateTime.UtcNow.Date)
                    {
                        log.Warn("Kill switch active for version {}: forced update since {}", version, field.Value);
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            log.Error("Error checking kill switch: {}", ex.Message);
        }
        return false;
    }

    // A license without the Windows feature is rejected; with network access its seat is released.
    private bool CheckWrongFeature(ILicenseHandle l, bool allowNetwork = true)
    {
        bool hasFeature;
        lock (_licenseOperationLock)
            hasFeature = l.Features().Any(f => f.Code == FeatureName);
        if (hasFeature)
            return false;

        if (!allowNetwork)
        {
            log.Warn("License does not include required feature '{}' — the seat is released by the next online pass", FeatureName);
            return true;
        }

        log.Warn("License does not include required feature '{}' — deactivating license seat", FeatureName);
        try
        {
            lock (_licenseOperationLock)
            {
                l.Deactivate(true);
                DeleteLicenseBackup();
            }
        }
        catch (Exception ex)
        {
            log.Error("Deactivation after wrong feature failed: {}", ex.Message);
        }
        return true;
    }

    private static string GetCurrentVersion() => CurrentVersion.Value;

    public bool HasWrongFeature() => _wrongFeature;

    /// <summary>
    /// Values index PassTimer._stepMs, which has exactly four slots, so their order and count must
    /// stay in step with that array.
    /// </summary>
    private enum PassStep
    {
        CurrentLicense,
        LocalCheck,
        Flags,
        Online,
    }

    // Per-phase timing of a refresh pass; slow passes are logged.
    private sealed class PassTimer
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly long[] _stepMs = new long[4];
        private long _lastMark = 0;
        private bool force, allowOnline;

        public PassTimer(bool force, bool allowOnline)
        {
            this.force = force;
            this.allowOnline = allowOnline;
        }

        public void Mark(PassStep step)
        {
            var now = _watch.ElapsedMilliseconds;
            _stepMs[(int)step] += now - _lastMark;
            _lastMark = now;
        }

        /// <summary>
        /// Logs only when the pass took longer than SlowRefreshThresholdMs. It returns the state
        /// unchanged, so callers can wrap their return values in it.
        /// </summary>
        public LicenseState Finish(LicenseState state)
        {
            var total = _watch.ElapsedMilliseconds;
            if (total > SlowRefreshThresholdMs)
                log.Info("[license] slow RefreshState: {} ms total (CurrentLicense {} ms, LocalCheck {} ms, flags {} ms, online {} ms, evaluate+rest {} ms; force={}, allowOnline={}) => {}",
                    total, _stepMs[(int)PassStep.CurrentLicense], _stepMs[(int)PassStep.LocalCheck], _stepMs[(int)PassStep.Flags],
                    _stepMs[(int)PassStep.Online], total - System.Linq.Enumerable.Sum(_stepMs), force, allowOnline, state);
            return state;
        }
    }

    /// <summary>
    /// A non-blocking busy flag: TryEnter succeeds only on the 0-to-1 transition, and Exit resets
    /// it to 0 whoever holds it.
    /// </summary>
    private sealed class InFlightGate
    {
        private int _busy;

        public bool TryEnter() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

        public void Exit() => Interlocked.Exchange(ref _busy, 0);
    }

    /// <summary>
    /// Reads the last published state without re-evaluating the license.
    /// </summary>
    public bool IsValid()
        => IsActiveState(_lastReturnedState);

    private static bool IsActiveState(LicenseState state)
        => state is LicenseState.Ok or LicenseState.InGracePeriod;

    /// <summary>
    /// The order decides which state wins when several apply. An inactive status comes first, then
    /// the kill switch, then the missing feature. Grace is checked before expiry, so a lapsed
    /// subscription still inside its grace reports InGracePeriod, which counts as active.
    /// </summary>
    private LicenseState EvaluateValidLicenseState(ILicenseHandle license, bool allowNetwork = true)
    {
        lock (_licenseOperationLock)
        {
            if (!license.IsStatusActive())
                return SetState(LicenseState.Invalid);
            // Kill switch: checked before any network call so it fires on offline machines too.
            if (CheckKillSwitch(license))
                return SetState(LicenseState.UpdateRequired);

            _wrongFeature = CheckWrongFeature(license, allowNetwork);
            if (_wrongFeature)
                return SetState(LicenseState.WrongFeature);

            if (IsInSubscriptionGracePeriod(license))
                return SetState(LicenseState.InGracePeriod);

            if (license.IsStatusExpired())
                return SetState(LicenseState.Expired);

            return SetState(LicenseState.Ok);
        }
    }

    /// <summary>
    /// True only while the published state is active and the snapshot is a non-expired trial.
    /// </summary>
    public bool IsTrialMode()
    {
        if (IsValid())
        {
            var license = ReadSnapshot();
            return license != null && !license.IsExpired && license.IsTrial;
        }

        return false;
    }

    // Whether the app may keep working without reaching the server.
    public bool IsLocalGracePeriodExpired()
    {
        var license = ReadSnapshot();
        return license != null && license.DaysSinceLastCheckNow() > 60;
    }

    public bool IsInSubscriptionGracePeriod() =>
        ReadSnapshot()?.IsInSubscriptionGracePeriod() ?? false;

    /// <summary>
    /// Any exception while reading the license counts as not in grace.
    /// </summary>
    private static bool IsInSubscriptionGracePeriod(ILicenseHandle l)
    {
        try
        {
            return IsWithinSubscriptionGrace(l.Type(), l.ValidityPeriod(), ReadGracePeriodEnd(l));
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool IsExpired() => ReadSnapshot()?.IsExpired ?? false;

    public int DaysRemaining() => WholeDaysUntil(ValidityEndDateTime);

    public int GraceDaysRemaining() => WholeDaysUntil(GracePeriodEndDateTime);

    public TimeSpan TimeRemaining() => TimeUntil(ValidityEndDateTime);

    public TimeSpan GraceTimeRemaining() => TimeUntil(GracePeriodEndDateTime);

    private static TimeSpan TimeUntil(DateTime end)
    {
        if (end <= DateTime.MinValue)
            return TimeSpan.Zero;
        var remaining = end - DateTime.UtcNow;
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    /// <summary>
    /// Rounds up, so 0.2 days left reports 1 day. A past or missing end reports 0.
    /// </summary>
    private static int WholeDaysUntil(DateTime end) => (int)Math.Ceiling(TimeUntil(end).TotalDays);

    /// <summary>
    /// An offer without a key whose user differs from the given email, ignoring case, means the
    /// device is bound to someone else. It returns null and sets the flag.
    /// </summary>
    private LicenseActivationRequest GetTrialOffer(string email, out bool boundToOtherUser)
    {
        boundToOtherUser = false;
        LicenseActivationRequest offer;
        lock (_licenseOperationLock)
            offer = _backend.GetTrialLicense(email, TrialPolicyName);
        if (offer == null)
            return null;
        if (offer.Key == null && !string.Equals(offer.User, email, StringComparison.OrdinalIgnoreCase))
        {
            log.Warn("Trial not issued: this device is already activated for a different user/device");
            boundToOtherUser = true;
            return null;
        }
        return offer;
    }

    /// <summary>
    /// Only asks the backend for an offer and activates nothing. A device bound to another user
    /// also reports NotAvailable, because the flag is discarded.
    /// </summary>
    public TrialRequestResult RequestTrial(string email)
    {
        try
        {
            return GetTrialOffer(email, out _) == null
                ? TrialRequestResult.NotAvailable
                : TrialRequestResult.Success;
        }
        catch (Exception ex)
        {
            LastError = ex;
            log.Warn("Trial request failed: {}", ex.Message);
            return IsConnectivityError(ex) ? TrialRequestResult.InternetRequired : TrialRequestResult.Failed;
        }
    }

    /// <summary>
    /// Counts any license id other than the trial's own, without filtering by feature or status.
    /// Any failure records LastError and answers false.
    /// </summary>
    public bool HasOtherLicensesForTrial()
    {
        try
        {
            if (!IsTrialMode())
                return false;
            var snapshot = ReadSnapshot();
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.UserEmail) || snapshot.ServerId is not long trialId)
                return false;

            IReadOnlyList<long> licenseIds;
            lock (_licenseOperationLock)
                licenseIds = _backend.GetCustomerLicenseIds(snapshot.UserEmail);
            var hasOther = licenseIds.Any(id => id != trialId);
            log.Info("Other-license availability on a trial: {} license ids, another license: {}", licenseIds.Count, hasOther);
            return hasOther;
        }
        catch (Exception ex)
        {
            LastError = ex;
            log.Warn("Other-license availability check failed: {}", ex.Message);
            return false;
        }
    }

    // Looks for another active Windows license of the trial's account and switches to it; restores the
    // trial if none of them activates.
    public OtherLicenseCheckResult CheckOtherLicensesForTrial(string password)
    {
        try
        {
            if (string.IsNullOrEmpty(password))
                return OtherLicenseCheckResult.Failed;
            if (!IsTrialMode())
                return OtherLicenseCheckResult.NotATrial;
            var snapshot = ReadSnapshot();
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.UserEmail) || snapshot.ServerId is not long trialId)
                return OtherLicenseCheckResult.NotATrial;

            var email = snapshot.UserEmail;
            IReadOnlyList<UserLicenseInfo> licenses;
            try
            {
                lock (_licenseOperationLock)
                    licenses = _backend.GetUserLicenses(email, password);
            }
            catch (Exception ex)
            {
                LastError = ex;
                log.Warn("Listing the user's licenses failed: {}", ex.Message);
                return ClassifyOtherLicenseFailure(ex);
            }

            // Eligible licenses are non-trial, active, enabled, not expired, carry the Windows
            // feature, and differ from the trial.
            var candidates = licenses
                .Where(license => license.Id != trialId && !license.IsTrial && license.IsActive && license.IsEnabled
                    && !license.IsExpired && license.FeatureCodes.Contains(FeatureName))
                .ToList();
            log.Info("Multi-license check on a trial: {} licenses, {} candidates", licenses.Count, candidates.Count);
            if (candidates.Count == 0)
                return OtherLicenseCheckResult.NoOtherLicense;

            foreach (var candidate in candidates)
            {
                var state = ActivateLicenseState(new LicenseActivationRequest(null, email, password, candidate.Id));
                if (IsActiveState(state))
                {
                    log.Info("Switched from the trial to license {} (the trial is not deactivated)", candidate.Id);
                    return OtherLicenseCheckResult.Switched;
                }
                log.Info("License {} could not be activated ({}); trying the next one", candidate.Id, state);
            }

            var restored = ActivateLicenseState(new LicenseActivationRequest(null, email, password, trialId));
            if (!IsActiveState(restored))
            {
                log.Warn("The trial could not be restored after the multi-license check ({})", restored);
                return OtherLicenseCheckResult.Failed;
            }
            return OtherLicenseCheckResult.NoOtherLicense;
        }
        catch (Exception ex)
        {
            LastError = ex;
            log.Warn("Multi-license check on a trial failed: {}", ex.Message);
            return ClassifyOtherLicenseFailure(ex);
        }
    }

    /// <summary>
    /// Connectivity failures come first. Among backend failures only InvalidCredentials maps to
    /// WrongPassword, and everything else is Failed.
    /// </summary>
    private static OtherLicenseCheckResult ClassifyOtherLicenseFailure(Exception e)
    {
        if (IsConnectivityError(e))
            return OtherLicenseCheckResult.InternetRequired;
        if (e is not LicenseBackendException backendError || backendError.Kind != LicenseFailureKind.InvalidCredentials)
            return OtherLicenseCheckResult.Failed;
        return OtherLicenseCheckResult.WrongPassword;
    }

    // Runs a background pass unless one behind the same gate is still running.
    private Task RunGated(Action body, string description, InFlightGate gate = null)
    {
        gate ??= _passGate;
        if (!gate.TryEnter())
            return Task.CompletedTask;
        return Task.Run(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                log.Warn("{} failed", description, ex);
            }
            finally
            {
                gate.Exit();
            }
        });
    }

    private void OnLicenseTimerTick(object sender, EventArgs e)
    {
        _ = RunScheduledCheckAsync();
    }

    /// <summary>
    /// Before initialization, it does nothing unless an initialization has failed, in which case it
    /// retries behind its own gate. After initialization, it runs the regular check behind the
    /// shared pass gate.
    /// </summary>
    public Task RunScheduledCheckAsync()
    {
        if (!_initialized)
        {
            if (Volatile.Read(ref _initializeFailures) == 0)
                return Task.CompletedTask;
            return RunGated(RunInitializeRetry, "License initialization retry", _initRetryGate);
        }
        return RunGated(RunLicenseTick, "Scheduled license check");
    }

    /// <summary>
    /// True when the last read failed but a cached license was kept, which means a retry is
    /// worthwhile.
    /// </summary>
    private bool HasPendingReadFailure()
    {
        lock (_licenseFileLock)
            return _licenseReadFailures > 0 && _licenseFile != null;
    }

    /// <summary>
    /// Forces a fresh read, with retries while a read failure is pending. Without a license, or
    /// after NotRegistered or CheckError, only a local refresh runs. Otherwise an online pass runs
    /// if one is due, at most once a day for stale licenses. The tray is notified only when the
    /// state changed.
    /// </summary>
    private void RunLicenseTick()
    {
        var before = CurrentState();
        var license = CurrentLicense(forceRead: true);
        // Together with the first read this makes at most MaxLicenseReadFailures reads: the first
        // read, then two retries 250 ms apart.
        for (var attempt = 1; attempt < MaxLicenseReadFailures && HasPendingReadFailure(); attempt++)
        {
            Thread.Sleep(LicenseReadRetryDelay);
            license = CurrentLicense(forceRead: true);
        }

        if (license == null || before is LicenseState.NotRegistered or LicenseState.CheckError)
        {
            var state = RefreshState(forceOnlineCheck: false, allowOnlineCheck: false);
            if (state != before)
            {
                log.Warn("Scheduled local license check shows state change");
                _updateTrayIcon.OnLicenseStateChanged(state);
                _updateTrayIcon.UpdateTrayIcon();
            }
            return;
        }

        bool due;
        lock (_licenseOperationLock)
            due = IsOnlineCheckDue(license, oncePerDay: true);
        if (due)
        {
            RunOnlinePass(forceOnline: true);
            return;
        }

        // A forced read can itself publish a state through CurrentLicense's failure path, so the
        // state is compared even when no refresh ran.
        if (CurrentState() != before)
        {
            log.Warn("Scheduled local license validity check shows state change");
            _updateTrayIcon.OnLicenseStateChanged(CurrentState());
            _updateTrayIcon.UpdateTrayIcon();
        }
    }
}
