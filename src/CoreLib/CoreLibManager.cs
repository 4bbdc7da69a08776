/*
 * Connects typed input to a native Typinator core wrapper and runs the whole expansion path.
 * MatchAbbreviation finds a rule and marks the app as expanding. ResolveTypinatorLang then turns
 * the template into final text: it normalizes RTFD, RTF and HTML, applies the control markers,
 * evaluates lang expressions and pulls out the positions of special actions. The result runs
 * inline or on ExpansionWorker, and the expanding state and blocked-key queue are reset through
 * DisarmExpansion or the cleanup in ExecuteActiveExpansion. Settings loading, model sync, model
 * saving and context-variable saving are serialised through SyncGate. AppInit must run first so
 * that the core has its base directories and a synced model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using TypinatorExpansion.ClipboardLib;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Exceptions;
using TypinatorExpansion.External;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Logging;
using TypinatorExpansion.Sentry;
using TypinatorExpansion.Utils;
using TypinatorWrapper.Core;
using TypinatorWrapper.Shared.Model;
using TypinatorWrapper.Shared.Options;
using EvalContext = TypinatorWrapper.Shared.Model.TypinatorCoreEvaluationContext;

namespace TypinatorExpansion.CoreLib;

public class CoreLibManager
{
    /// <summary>
    /// Keys into the local settings JSON object returned by the core; LS_SYNCED_DIR is the property
    /// read from each entry of the personal and team directory arrays in GetSyncDirectories.
    /// </summary>
    public const string LS_SYNCED_SETS = "synced_sets";
    public const string LS_SYNCED_DIR = "synced_dir";

    /// <summary>
    /// Both keys hold JSON arrays of directory entries; GetSyncDirectories reads personal entries
    /// first and team entries second.
    /// </summary>
    public const string LS_PERSONAL_SYNCED_DIRS = "personal_synced_directories";
    public const string LS_TEAM_SYNCED_DIRS = "team_synced_directories";

    public const string LS_SYNCED_DIR_MODE = "synced_dir_mode";
    public const string LS_SHORTCUTS = "shortcuts";
    /// <summary>
    /// When present and non-null, this setting is read as an int into ExpansionSettings.GlobalWait
    /// by LoadLocalSettings.
    /// </summary>
    public const string LS_GLOBALWAIT = "global_wait";
    /// <summary>
    /// Caps the passes in EvaluateTypinatorLang and EvaluateValueExpressions, so text that keeps
    /// producing new lang expressions stops after 10 rounds instead of looping.
    /// </summary>
    private const int MAX_EVALUATION_DEPTH = 10;
    public const string LOCAL_APP_SETTINGS_FILENAME = "app-settings.json";

    /// <summary>
    /// Special characters used by Typinator lang key notation; ConvertSpecialUtfCharacters strips
    /// the modifier symbols and maps the space and tab symbols to real whitespace.
    /// </summary>
    public static readonly char UTF_TAB = Convert.ToChar(766);
    public static readonly char UTF_SPACE = Convert.ToChar(765);
    public static readonly char UTF_APPS = Convert.ToChar(8863); // ⊟ PC menu key
    public static readonly char UTF_WIN = Convert.ToChar(8862); // ⊞ PC windows key
    public static readonly char UTF_OPTION = Convert.ToChar(8997); // ⌥ Mac option key
    public static readonly char UTF_CMD = Convert.ToChar(8984); // ⌘ Mac command key
    public static readonly char UTF_SHIFT = Convert.ToChar(8679); // ⇧
    /// <summary>
    /// UTF_ALT has the same code point as UTF_OPTION, so removing UTF_ALT in
    /// ConvertSpecialUtfCharacters also removes the option symbol.
    /// </summary>
    public static readonly char UTF_ALT = Convert.ToChar(8997); // ⌥
    public static readonly char UTF_CTRL = Convert.ToChar(8963); // ⌃
    public static readonly char UTF_ENTER = Convert.ToChar(9166);

    /// <summary>
    /// These three are tested against each single expression matched by Expressions in
    /// ProcessTypinatorLangExpressions, not against the whole text.
    /// </summary>
    public static readonly Regex Clip = new Regex(@"\{clip\}", RegexOptions.IgnoreCase);
    public static readonly Regex Paste = new Regex(@"\{paste\}", RegexOptions.IgnoreCase);
    public static readonly Regex CursorPos = new Regex(@"\{\^\}", RegexOptions.IgnoreCase);

    /// <summary>
    /// The first branch matches {key:...} whose payload is one brace, a brace plus one character,
    /// or text without braces; the second lazily matches {...} across newlines and lets one
    /// brace-free inner group through, so "{a{b}c}" is one match rather than stopping at "{a{b}".
    /// </summary>
    public static readonly Regex Expressions =
        new Regex(@"\{key:(?:\{|\}|\{.|.\}|[^{}]+)\}|\{(?:{[^\{\}]*\}|.|\n)*?\}", RegexOptions.IgnoreCase);

    /// <summary>
    /// Anchored to the whole expression; group 1 is the key text, which Unescape turns into a
    /// literal brace for "{." or ".}", so "{key:{.}" presses "{".
    /// </summary>
    public static readonly Regex KeyPress = new Regex(@"^\{key:(\{|\}|\{.|.\}|[^{}]+)\}$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Group 1, the key name, is passed as typed to SpecialAction.CreateKey.
    /// </summary>
    public static readonly Regex SpecialKeyPress = new Regex(
        @"\{(tab|return|enter|esc|left|right|up|down)\}",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The greedy group takes everything up to the last closing brace of the expression, so
    /// "{delay:1.5}" yields "1.5".
    /// </summary>
    public static readonly Regex Delay = new Regex(@"\{delay\:(.*)\}", RegexOptions.IgnoreCase);

    /// <summary>
    /// Only decides whether an HTML payload is flattened to plain text before special actions are
    /// extracted.
    /// </summary>
    public static readonly Regex SpecialActionMarkers =
        new Regex(@"\{key:|\{delay:|\{paste\}|\{clip\}|\{\^\}", RegexOptions.IgnoreCase);

    public static readonly Regex VariableInput = new Regex(@"\{\{(.*)\?(.*)\}\}");
    public static readonly Regex CalcExpression = new Regex(@"\{\{#(.*)\}\}");
    /// <summary>
    /// Matches any expression that opens with "{/"; such an expression cancels the expansion in
    /// ProcessTypinatorLangExpressions.
    /// </summary>
    public static readonly Regex ScriptExpression = new Regex(@"\{\/(.*)\b(.*)\}");

    /// <summary>
    /// Decodes the raw bytes of text-typed expansion data in EnsureRuleExpansionData.
    /// </summary>
    protected static readonly UTF8Encoding Utf8 = new UTF8Encoding();

    /// <summary>
    /// Static and overwritten by every constructor call, so Version reports the API version of the
    /// most recently created manager.
    /// </summary>
    private static int _apiVersion;

    protected static Log log = new Log();
    protected readonly ITypinatorCoreWrapper _coreLib;

    /// <summary>
    /// UTC time of the last model update call; a non-forced sync within 5 seconds of it is skipped.
    /// </summary>
    protected DateTime _lastSync = DateTime.MinValue;
    /// <summary>
    /// Snapshot of the core's local settings. LoadLocalSettings replaces it, and GetSyncDirectories
    /// refetches it when the personal directories key is missing.
    /// </summary>
    protected JsonObject _localSettings = new();
    /// <summary>
    /// Replaced as a whole object rather than mutated, so readers of the path arrays always see one
    /// consistent snapshot; LoadLocalSettings compares the old and new snapshots to detect folder
    /// changes.
    /// </summary>
    private volatile SyncFolderSettings _syncFolders = SyncFolderSettings.Empty;

    /// <summary>
    /// When set, the next expansion trigger is suppressed. This is used
    /// by the `{X>}` control marker.
    /// </summary>
    private volatile bool _suppressNextExpansion;

    /// <summary>
    /// Protected, so instances come from subclasses; the API version is read once here and kept in
    /// the static field.
    /// </summary>
    protected CoreLibManager(ITypinatorCoreWrapper coreWrapper)
    {
        _coreLib = coreWrapper;
        _apiVersion = _coreLib.ApiVersion;
    }

    /// <summary>
    /// Injected into every evaluation context as Typinator_version.
    /// </summary>
    public static string AppVersion { get; set; } = string.Empty;
    /// <summary>
    /// Each access calls into the core; it is not cached.
    /// </summary>
    public Guid HostUuid => _coreLib.GetLocalHostId();

    public string LocalAppSettingsPath { get; set; } = string.Empty;

    /// <summary>
    /// Built under the user profile folder; it is only checked and logged by
    /// CheckForICloudSyncFolder and never added to the sync folders.
    /// </summary>
    public string ICloudSyncPath => Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "iCloudDrive"),
        "iCloud~com~cymedor~typinator");

    /// <summary>
    /// Copies the current snapshot's paths into a new array on each access, so callers cannot
    /// change the stored set.
    /// </summary>
    public string[] SyncReadWriteDbsPaths => _syncFolders.ReadWrite.ToArray();

    public string[] SyncReadOnlyDbsPaths => _syncFolders.ReadOnly.ToArray();

    public static int Version => _apiVersion;

    /// <summary>
    /// Order matters: the base directories are set without a model sync, the core log level is
    /// lowered to warnings, and then one forced sync runs before the host and cache details are
    /// logged.
    /// </summary>
    private void InitializeCoreLibDirectories()
    {
        InitCoreBaseDirs();
        _coreLib.SetLogLevel(SpdlogLogLevelOption.spdlog_level_warn, SpdlogLogLevelOption.spdlog_level_warn);
        SyncModelIfUpdatesAvailable(true);

        var hostCount = _coreLib.CountTypinatorHosts();
        log.Info("Current HostId: {}. Found {} Hosts: {}", _coreLib.GetLocalHostId(), hostCount,
            _coreLib.GetAllTypinatorHosts());

        var cacheDirectory = _coreLib.GetTypinatorCacheDirectory();
        log.Info("Typinator cache directory: {}", cacheDirectory);
    }

    /// <summary>
    /// Called from AppInit after LoadLocalSettings; subclasses override it to load their own
    /// settings.
    /// </summary>
    protected virtual void LoadLocalAppSettings()
    {
    }

    public void LoadAppSettingsFromFile(string filename)
    {
    }

    public void SaveAppSettingsToLocalFile()
    {
    }

    public void DeleteAppSettingsToLocalFile()
    {
    }

    /// <summary>
    /// Passes syncModel false because InitializeCoreLibDirectories runs its own forced sync right
    /// after setting the log level.
    /// </summary>
    protected void InitCoreBaseDirs()
    {
        SetCoreBaseDirs(ExpansionConfig.LocalAppBasePath, false, false, false);
    }


    /// <summary>
    /// Convenience overload: no reset, and the model is synced afterwards, forced or not as
    /// requested.
    /// </summary>
    public void SetCoreBaseDirs(bool forceSync)
    {
        SetCoreBaseDirs(ExpansionConfig.LocalAppBasePath, forceSync, false, true);
    }

    /// <summary>
    /// Hands the base directory to the core and optionally syncs the model. Any failure is logged
    /// and reported to Sentry with all four arguments as extras, then rethrown, so callers always
    /// see the exception.
    /// </summary>
    public void SetCoreBaseDirs(string localAppBasePath, bool forceSync, bool reset = false, bool syncModel = true)
    {
        log.Info("Setting base dirs to core: local={} sync={}, sync-ro={}", ExpansionConfig.LocalAppBasePath,
            SyncFolderSettings.Describe(_syncFolders.ReadWrite),
            SyncFolderSettings.Describe(_syncFolders.ReadOnly));
        try
        {
            _coreLib.SetTypinatorBaseDirs(localAppBasePath, reset);
            if (syncModel)
            {
                SyncModelIfUpdatesAvailable(forceSync);
            }
        }
        catch (Exception ex)
        {
            log.Error("Error setting base dirs in core", ex);
            SentryHandler.CaptureException(ex, scope =>
            {
                scope.SetTag("native.dll", "TypinatorCore.dll");
                scope.SetTag("native.method", "SetTypinatorBaseDirs");
                scope.SetExtra("localDir", localAppBasePath);
                scope.SetExtra("forceSync", forceSync);
                scope.SetExtra("reset", reset);
                scope.SetExtra("syncModel", syncModel);
            });
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Only logs a detected iCloud folder that is not already a read-write sync path; it does not
    /// change the sync settings.
    /// </summary>
    private void CheckForICloudSyncFolder(ISet<string> syncedRWPaths)
    {
        var info = new DirectoryInfo(ICloudSyncPath);
        if (info.Exists && !syncedRWPaths.Contains(info.FullName))
        {
            log.Info("Found Typinator iCloud sync folder: {}", info.FullName);
        }
    }

    public void LoadLocalSettings()
    {
        LoadLocalSettings(true);
    }


    /// <summary>
    /// Loads the typinator app settings (local, and synced folders) from the core library.
    /// Returns true when the synced folders changed.
    /// </summary>
    public virtual bool LoadLocalSettings(bool syncIfFoldersChanged)
    {
        // Non-blocking: if another sync or load holds the gate, nothing is reloaded and the call
        // reports no change.
        if (!TryEnterSync())
        {
            return false;
        }

        bool change = false;
        try
        {
            // A null result becomes an empty object so the key lookups below cannot throw.
            _localSettings = _coreLib.GetAllLocalSettings() ?? new JsonObject();
            if (_localSettings.ContainsKey(LS_GLOBALWAIT))
            {
                var globalWaitNode = _localSettings[LS_GLOBALWAIT];
                if (globalWaitNode != null)
                {
                    // GetValue<int> throws on a non-integer value; the catch below then skips the
                    // sync-folder update for this load, and the call reports no change.
                    ExpansionSettings.GlobalWait = globalWaitNode.GetValue<int>();
                }
            }

            // Kept so the newly parsed folders can be compared against what was active before.
            var previous = _syncFolders;

            var parsed = SyncFolderSettings.Parse(_localSettings);
            CheckForICloudSyncFolder(parsed.ReadWrite);
            // Published only after parsing succeeded, so a parse exception leaves the previous
            // folder set in place.
            _syncFolders = parsed;

            if (!parsed.SameFoldersAs(previous))
            {
                change = true;
            }
        }
        catch (Exception x)
        {
            log.Warn("Could not load AppConfiguration", x);
        }
        finally
        {
            // The gate is released before the model sync below, because that sync takes the gate
            // on its own.
            ExitSync();
        }

        // A failed load leaves change false, so no sync is started.
        if (change && syncIfFoldersChanged)
        {
            SyncModelIfUpdatesAvailable(true);
        }

        return change;
    }


    public virtual void Dispose()
    {
        // Shuts down the native core; the manager should not be used for expansions afterwards.
        _coreLib.ShutdownTypinator();
    }

    /// <summary>
    /// Entry point from the key hook. It matches the input, rejects unsupported payloads, and
    /// either defers resolution to ExpansionWorker or resolves inline and starts the job. The
    /// decision tells the caller whether an expansion started and whether the trigger character was
    /// swallowed with the abbreviation.
    /// </summary>
    public ExpansionDecision DoExpansion(ExpansionRequest request)
    {
        // `{X>}` suppresses the core from trying to process the expansion at all
        // (no review UI, no paste).
        var input = request.Input;
        var requiresDeletion = request.RequiresDeletion;
        var allowInline = request.AllowInline;
        var triggerChars = request.TriggerChars;
        var triggerSwallowed = false;
        // Empty input returns before the suppression flag is read, so it does not use up a pending
        // {X>}.
        if (input.Length == 0)
        {
            return ExpansionDecision.NotStarted;
        }

        // The flag is cleared before returning, so only the single next trigger is suppressed.
        if (_suppressNextExpansion)
        {
            _suppressNextExpansion = false;
            return ExpansionDecision.NotStarted;
        }


        var expanding = false;
        var armed = false;
        var startTimestamp = Stopwatch.GetTimestamp();
        try
        {
            var expansion = MatchAbbreviation(input);
            // Once matched, MatchAbbreviation has already set IsExpanding and captured the window,
            // so every failure after this point must disarm.
            armed = expansion != null;
            if (expansion == null)
            {
                return ExpansionDecision.NotStarted;
            }

            // Rejections disarm inside the Reject helpers, so these returns leave no expanding
            // state behind.
            if (ExpansionPreflight.IsImageRejectedByApp(expansion))
            {
                RejectUnsupportedImage();
                return ExpansionDecision.NotStarted;
            }

            if (ExpansionPreflight.IsExpansionTypeUnsupported(expansion))
            {
                RejectUnsupportedType(expansion.ExpansionType);
                return ExpansionDecision.NotStarted;
            }

            // Scripts that prompt for input must not run on the key-hook thread:
            // if that dialog were closed via the red X before it deliberately
            // consumed the abbreviation, the hook would fall through and the
            // host application would act.
            if (RequiresInteractiveInput(expansion) ||
                (!allowInline && ExpansionConfig.ResolveOnWorker && ShouldResolveOnWorker(expansion)))
            {
                // Swallowing is prepared before queuing because it edits expansion.Input, which
                // the worker reads later.
                if (requiresDeletion)
                {
                    triggerSwallowed = PrepareTriggerSwallow(expansion, triggerChars);
                }

                // Locals captured for the closure, so the worker sees the values decided here.
                var deferredExpansion = expansion;
                var deferredSwallow = triggerSwallowed;
                ExpansionWorker.BeginInvoke(() => { ResolveAndExecuteDeferred(deferredExpansion, requiresDeletion, deferredSwallow); });
                // Reports started right away because the worker now owns resolution; a
                // cancellation or failure there disarms on its own.
                return new ExpansionDecision(true, triggerSwallowed);
            }

            // Inline path: resolution, including any prompts, runs on the calling thread.
            if (ResolveTypinatorLang(expansion) == ResolveOutcome.Cancelled)
            {
                DisarmExpansion("expansion cancelled");
                return ExpansionDecision.NotStarted;
            }

            if (requiresDeletion)
            {
                triggerSwallowed = PrepareTriggerSwallow(expansion, triggerChars);
            }
            // Returns false when the preflight checks reject the payload, and true once the job is
            // running or queued.
            expanding = DoExpansion(new ExpansionJob(expansion, requiresDeletion, triggerSwallowed), allowInline);
        }
        catch (Exception e)
        {
            log.Warn("Error during expansion (input length {}) in {}ms", input.Length, ElapsedMs(startTimestamp), e);
            // Only disarm when nothing has started; a started job is cleaned up by
            // ExecuteActiveExpansion. The swallow flag is cleared so the caller does not drop the
            // trigger for an expansion that never ran.
            if (armed && !expanding)
            {
                DisarmExpansion("expansion failed");
                triggerSwallowed = false;
            }
        }

        return new ExpansionDecision(expanding, triggerSwallowed);
    }

    /// <summary>
    /// A script can only ask for input when its text contains a dialog marker
    /// that is neither cancelled (<c>{X}</c>) nor suppressed (<c>{X&gt;}</c>).
    /// </summary>
    public static bool RequiresInteractiveInput(TypinatorCoreExpansion expansion)
    {
        // Non-text payloads never prompt.
        if (!expansion.IsTextExpansion)
        {
            return false;
        }

        var text = expansion.ExpansionDataAsText;
        // Any "{?" dialog marker counts unless {X} or {X>} also appears anywhere in the text: "Hi
        // {?Name}" prompts, "Hi {?Name}{X}" does not.
        return text.Contains("{?") && !text.Contains("{X}", StringComparison.Ordinal) &&
               !text.Contains("{X>}", StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the expansion ends with the <c>{&lt;}</c> terminator-suppression
    /// marker: the terminator typed after the abbreviation is kept.
    /// </summary>
    private static bool EndsWithTerminatorSuppression(TypinatorCoreExpansion expansion)
    {
        // Ordinal match of {<} only at the very end of the text; earlier occurrences do not count.
        return expansion.IsTextExpansion && expansion.ExpansionDataAsText.EndsWith("{<}", StringComparison.Ordinal);
    }

    internal static bool ShouldResolveOnWorker(TypinatorCoreExpansion expansion)
    {
        return expansion.IsTextExpansion && ShouldResolveOnWorker(expansion.ExpansionType, expansion.ExpansionDataAsText);
    }

    /// <summary>
    /// Placeholder resolution of a plain text script is pure and can run off the
    /// key hook thread. The markers that cancel or suppress the expansion
    /// (<c>{X}</c>, <c>{X&gt;}</c>, <c>{&lt;}</c>) stay on the critical path.
    /// </summary>
    public static bool ShouldResolveOnWorker(string? expansionType, string text)
    {
        // The type only has to start with text/plain, case-insensitively, so "text/plain;
        // charset=utf-8" also qualifies.
        if (expansionType is null || !expansionType.StartsWith(TEXT_PLAIN, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Without any '{' there is nothing to resolve, so the expansion stays on the calling
        // thread.
        var placeholderStart = text.IndexOf('{');
        if (placeholderStart < 0)
        {
            return false;
        }

        // "{X" covers both {X} and {X>}, and "{<" covers {<}; any text containing these prefixes
        // stays on the critical path.
        return !text.Contains("{X", StringComparison.Ordinal) && !text.Contains("{<", StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs on the ExpansionWorker thread after DoExpansion(request) has already reported the
    /// expansion as started, so it must disarm on cancellation or failure itself.
    /// </summary>
    private void ResolveAndExecuteDeferred(TypinatorCoreExpansion expansion, bool requiresDeletion,
        bool swallowTrigger)
    {
        try
        {
            if (ResolveTypinatorLang(expansion) == ResolveOutcome.Cancelled)
            {
                DisarmExpansion("expansion cancelled");
                return;
            }

            // Uses the default allowInline, so a short plain job may execute directly on this
            // worker thread.
            DoExpansion(new ExpansionJob(expansion, requiresDeletion, swallowTrigger));
        }
        catch (Exception e)
        {
            log.Warn("Error during deferred expansion (input length {})", expansion.Input.Length, e);
            DisarmExpansion("expansion failed");
        }
    }

    /// <summary>
    /// Removes the trigger character from the end of the expansion input so that
    /// it is swallowed together with the abbreviation.
    /// Returns false when the trigger cannot be swallowed.
    /// </summary>
    public bool PrepareTriggerSwallow(TypinatorCoreExpansion expansion, string triggerChars)
    {
        var input = expansion.Input;
        // Only a single-character trigger can be swallowed; empty or multi-character triggers, and
        // empty input, return false.
        if (string.IsNullOrEmpty(triggerChars) || triggerChars.Length != 1 || input.Length == 0)
        {
            return false;
        }

        // The trigger must be the last input character; a surrogate half is refused because
        // removing one char would split a pair.
        var last = input[^1];
        if (last != triggerChars[0] || char.IsSurrogate(last))
        {
            return false;
        }

        // No redundant backspace: a {<} terminator suppression re-injects the
        // terminator or, for ignored keys, queues it for ordered replay
        // -- unless suffixes are typed after the terminator, whose extra
        // backspaces must then cover it.
        var suppressTerminator = expansion.SuppressTerminator || EndsWithTerminatorSuppression(expansion);
        // With a suppressed terminator or typed suffixes, the suffix bookkeeping shrinks with the
        // input: a space trigger (1 UTF-8 byte) on a SuffixLength of 3 leaves 2, never below 0.
        if (suppressTerminator || expansion.SuffixGraphemeCount > 0)
        {
            expansion.Input = input[..^1];
            expansion.SuffixGraphemeCount -= 1;
            expansion.SuffixLength = Math.Max(0,
                expansion.SuffixLength - Encoding.UTF8.GetByteCount(input.AsSpan(input.Length - 1)));
            // Only the suffix case queues the trigger text for re-injection; the
            // suppressed-terminator case restores it elsewhere.
            if (!suppressTerminator)
            {
                TypinatorExpansion.Interaction.BlockedKeyQueue.EnqueueReinjectedText(triggerChars);
            }

            return true;
        }

        // Plain case: the trigger is dropped from Input so the abbreviation deletion also removes
        // it.
        expansion.Input = input[..^1];
        return true;
    }


    /// <summary>
    /// Captures the target window only when expanding starts and never clears it on stop.
    /// IsExpanding changes only on a real transition, so NotifyExpansionFinished fires once per
    /// true-to-false change.
    /// </summary>
    private static void SetExpanding(bool expanding)
    {
        // Set the active expansion window handle from the last active window
        // before the keypress... but do not reset it, once set.
        // The handle is used to paste expansions into the correct window.
        if (expanding)
        {
            if (ExpansionConfig.IsSearchWindowOpen)
            {
                ExpansionConfig.ActiveExpansionWindowHandle =
                    ExpansionHandler.LastWindowHandleBeforeSearchWindow;
            }
            else
            {
                ExpansionConfig.ActiveExpansionWindowHandle =
                    ExpansionHandler.LastActiveWindowBeforeKeypress;
            }
        }

        // Update expanding state...
        if (ExpansionConfig.IsExpanding != expanding)
        {
            ExpansionConfig.IsExpanding = expanding;

            if (!expanding)
            {
                ExpansionConfig.NotifyExpansionFinished();
            }
        }
    }

    /// <summary>
    /// Non-UI contract: <paramref name="job"/> must be fully resolved
    /// (<see cref="ResolveTypinatorLang"/> already applied) and hold an
    /// independent copy of its data. Only the target window capture happens
    /// here on the caller thread; everything else runs on the worker thread.
    /// </summary>
    public bool DoExpansion(ExpansionJob job, bool allowInline = true)
    {
        var expansion = job.Expansion;

        // Repeats the preflight checks because this overload is public and is also called
        // directly, for example from ExpandLoadedRule.
        if (ExpansionPreflight.IsImageRejectedByApp(expansion))
        {
            RejectUnsupportedImage();
            return false;
        }

        if (ExpansionPreflight.IsExpansionTypeUnsupported(expansion))
        {
            RejectUnsupportedType(expansion.ExpansionType);
            return false;
        }

        try
        {
            // Runs on the caller thread before dispatch, so the target window handle is taken from
            // the caller's view of the foreground window.
            SetExpanding(true);


            // Inline only when the caller permits it and the payload qualifies as a short plain
            // job; everything else is queued on the worker.
            if (allowInline && AllowDirectExpansion(expansion))
            {
                ExecuteActiveExpansion(job);
            }
            else
            {
                ExpansionWorker.BeginInvoke(() => ExecuteActiveExpansion(job));
            }
        }
        catch
        {
            // A failed start disarms before rethrowing; the request-level caller then sees
            // expanding false and keeps the trigger.
            DisarmExpansion("expansion could not be started");
            throw;
        }

        return true;
    }

    /// <summary>
    /// Notifies the user that the image expansion is not supported and
    /// disarms the expansion.
    /// </summary>
    private static void RejectUnsupportedImage()
    {
        // Shows the notification first, then resets expanding state and discards the blocked keys.
        ExpansionConfig.NotifyImageExpansionIsNotSupported();
        DisarmExpansion("image expansion not supported");
    }

    /// <summary>
    /// Notifies the user that the expansion type is not supported and
    /// disarms the expansion.
    /// </summary>
    private static void RejectUnsupportedType(string expansionType)
    {
        log.Info("Skipped unsupported expansion type {}", expansionType);
        ExpansionConfig.NotifyUnsupportedExpansionType(expansionType);
        DisarmExpansion("expansion type not supported");
    }

    /// <summary>
    /// Returns the expansion machinery to a non-expanding state without
    /// feeding the blocked-key queue to the target window (the queue is
    /// pasted AS keystrokes) and passes the reason on to the queue.
    /// </summary>
    private static void DisarmExpansion(string reason)
    {
        // Each step runs through SafeCleanup so a failure in one does not skip the other.
        SafeCleanup.Run("disarm expansion", () => SetExpanding(false));
        SafeCleanup.Run("discard blocked keys", () => BlockedKeyQueue.Discard(reason));
    }

    private bool AllowDirectExpansion(TypinatorCoreExpansion expansion)
    {
        // Qualifies only text whose total length is within DirectExpansionLength, which needs no
        // clipboard and has no delay, key, {paste} or {clip} position. A 20-character plain
        // snippet with a limit of 50 runs inline.
        if (expansion.IsTextExpansion &&
            expansion.TotalExpansionLength <= ExpansionSettings.DirectExpansionLength &&
            !ClipboardDecisionPolicy.MustUseClipboard(expansion) &&
            !expansion.SpecialPositions.Any(s =>
                s.Type == SpecialActionType.Delay || s.Type == SpecialActionType.Key) &&
            expansion.PastePosition == -1 && expansion.ClipboardPosition == -1)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the expansion on whichever thread it is used
    /// </summary>
    [STAThread]
    private void ExecuteActiveExpansion(ExpansionJob job)
    {
        // Measures the whole run, including cleanup up to the replay, for the finish log line.
        var expansionStopwatch = Stopwatch.StartNew();
        var ruleId = job.Expansion.RuleId;
        try
        {
            // Called again because this may run on the worker thread; since it only acts on a
            // transition, calling it twice is harmless.
            SetExpanding(true);
            ExpansionHandler.ExecuteActiveExpansion(job);
        }
        catch (Exception e)
        {
            log.Error("Error in threaded expansion", e);
        }
        finally
        {
            // Best effort: a broken expansion must never kill the
            // worker thread, and neither cleanup step may kill the other one.
            SafeCleanup.Run("disarm expansion", () => SetExpanding(false));
            // Order: expanding is cleared first, then modifier state is checked, and only then are
            // the blocked keys replayed, so those keys land after the expansion.
            SafeCleanup.Run("validate modifier keys", () => KeyboardHandler.ValidateModifierKeys());
            SafeCleanup.Run("replay blocked keys", () => ReplayBlockedKeys(expansionStopwatch, ruleId));
        }
    }

    /// <summary>
    /// Replays the keys that were blocked while the expansion ran and logs
    /// the duration of the expansion.
    /// </summary>
    private static void ReplayBlockedKeys(Stopwatch expansionStopwatch, Guid ruleId)
    {
        // The queue description is taken before replay, so the log shows what was pending;
        // ReplayPending is still called when nothing is pending.
        if (BlockedKeyQueue.PendingCount > 0)
        {
            var context = BlockedKeyQueue.Describe();
            var replayed = BlockedKeyQueue.ReplayPending();
            log.Info("Expansion finished in {}ms (rule {}, replayed keys: {} of {})", expansionStopwatch.ElapsedMilliseconds, ruleId, replayed, context);
        }
        else
        {
            BlockedKeyQueue.ReplayPending();
            log.Info("Expansion finished in {}ms (rule {})", expansionStopwatch.ElapsedMilliseconds, ruleId);
        }
    }

    public void ExpandRule(Guid? ruleUuid)
    {
        // A null id or an id the core cannot resolve does nothing.
        if (!ruleUuid.HasValue)
        {
            return;
        }

        var rule = GetRule(ruleUuid.Value);
        if (rule != null)
        {
            ExpandLoadedRule(rule);
        }
    }

    /// <summary>
    /// Expands an already loaded rule. Uses the loaded (and normalized)
    /// expansion WITHOUT a second core round trip - reload could lose a
    /// content-based RTF normalization. Errors are contained: structured
    /// log, no rethrow, no crash report.
    /// </summary>
    public void ExpandLoadedRule(TypinatorRule rule)
    {
        TypinatorCoreExpansion expansion;
        try
        {
            // Default payload is the stored string converted as it is; base64 rules override it
            // below.
            var data = ExpansionUtils.ToByteArray(rule.Expansion);
            // This comparison is case-sensitive, whereas TryGetExpansionText ignores case.
            if (rule.ExpansionEncoding == "base64")
            {
                // non-text expansions need the decoded bytes as data
                if (rule.ExpansionType != null && !rule.ExpansionType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                {
                    data = Convert.FromBase64String(rule.Expansion ?? string.Empty);
                }
                else
                {
                    data = ExpansionUtils.ToByteArray(
                        ExpansionUtils.ExpandBase64(rule.Expansion) ?? string.Empty);
                }
            }

            // Input is empty because nothing was typed, so {input} stays unreplaced and the
            // Typinator_abbreviation variable is empty; the target application is the active
            // process.
            expansion = new TypinatorCoreExpansion
            {
                Abbreviation = rule.Abbreviation ?? string.Empty,
                Input = string.Empty,
                ExpansionType = rule.ExpansionType ?? TEXT_PLAIN,
                ExpansionData = data,
                RuleId = rule.Id ?? Guid.Empty,
                ApplicationId = ExpansionSettings.ActiveProcessName
            };
            // A cancelled resolution just returns; this path never set the expanding state, so
            // there is nothing to disarm.
            if (ResolveTypinatorLang(expansion) == ResolveOutcome.Cancelled)
            {
                return;
            }
        }
        catch (Exception e)
        {
            // No toast: this usually comes from the search/right-click path,
            // where a toast popup would mess with focus handling.
            log.Warn("Rule {} could not be expanded ({})", rule.Id, e.GetType().Name);
            return;
        }

        try
        {
            // No deletion and no swallow, because no abbreviation was typed into the target
            // window.
            DoExpansion(new ExpansionJob(expansion, false, false));
        }
        catch (Exception e)
        {
            log.Warn("Rule {} could not be started ({})", rule.Id, e.GetType().Name);
        }
    }

    private void UpdateHost(TypinatorModel? typinatorModel)
    {
        // Without a valid local host id the model is left untouched.
        if (HostUuid == Guid.Empty)
        {
            log.Error("No valid host uuid set");
            return;
        }

        if (typinatorModel == null)
        {
            return;
        }

        // A model without a host list gets an empty one, so this host can be added.
        typinatorModel.Hosts ??= new List<TypinatorHost>();

        if (!typinatorModel.Hosts.ToList()
                .Exists(host => host.Id.Equals(HostUuid)))
        {
            // First save from this machine: a host entry is added with a UTC timestamp.
            typinatorModel.Hosts.Add(new TypinatorHost
            {
                Location = "Windows App",
                Name = Environment.MachineName,
                UserName = GetUserName(),
                Timestamp = DateTime.UtcNow,
                Id = HostUuid,
            });
        }
        else
        {
            // Existing entry: identity fields and the timestamp are refreshed on every host whose
            // Id matches.
            typinatorModel.Hosts.ToList().ForEach(host =>
            {
                if (host.Id.Equals(HostUuid))
                {
                    host.Location = "Windows App";
                    host.Name = Environment.MachineName;
                    host.UserName = GetUserName();
                    host.Timestamp = DateTime.UtcNow;
                }
            });
        }
    }

    private static string GetUserName()
    {
        // A local account yields "user@PC1"; a domain account in domain CORP yields
        // "CORP/user@PC1".
        if (Equals(Environment.UserDomainName, Environment.MachineName))
        {
            return $"{Environment.UserName}@{Environment.MachineName}";
        }

        return $"{Environment.UserDomainName}/{Environment.UserName}@{Environment.MachineName}";
    }

    /// <summary>
    /// Repairs set and rule consistency in place and returns the number of corrections. A set with
    /// RulesCount 5 that holds 4 rules, one of them pointing to another set, yields 2. A null model
    /// yields 0.
    /// </summary>
    public int ValidateTypinatorModel(TypinatorModel? model, bool updateHost)
    {
        var correctionCount = 0;
        if (model != null)
        {
            if (updateHost)
            {
                UpdateHost(model);
            }

            if (model.Sets != null)
            {
                foreach (var set in model.Sets)
                {
                    if (set.RulesCount != set.Rules.Count)
                    {
                        log.Warn("Found inconsistent rule count for set {}: {} vs {}",
                            set.Id, set.RulesCount, set.Rules.Count);
                        set.RulesCount = set.Rules.Count;
                        correctionCount++;
                    }

                    foreach (var rule in set.Rules)
                    {
                        if (rule.SetId != set.Id)
                        {
                            log.Warn("Found inconsistent rule set id for rule {}: {} vs {}",
                                rule.Id, rule.SetId, set.Id);
                            rule.SetId = set.Id;
                            correctionCount++;
                        }
                    }
                }
            }
        }

        return correctionCount;
    }

    public TypinatorModel? SaveTypinatorModel(TypinatorModel? typinatorModel)
    {
        if (typinatorModel == null)
        {
            return null;
        }

        // Unlike settings loading, this waits for the gate up to EnterSyncTimeout and gives up
        // with null after that.
        if (!EnterSync())
        {
            log.Warn("The typinator model was not saved: a sync did not finish within {} s",
                EnterSyncTimeout.TotalSeconds);
            return null;
        }

        try
        {
            // The model returned by the core replaces the argument and is then validated with host
            // update; the correction count is not used.
            typinatorModel = _coreLib.SaveAndSyncTypinatorModel(typinatorModel);
            ValidateTypinatorModel(typinatorModel, true);
        }
        catch (Exception x)
        {
            log.Error("Error syncing typesets", x);
            // Null tells the caller the save failed; the exception itself is only logged.
            typinatorModel = null;
        }
        finally
        {
            ExitSync();
        }

        return typinatorModel;
    }

    /// <summary>
    /// Deleted sets are the difference between the count including deleted sets and the active
    /// count: 12 and 9 give 3 deleted. On a core error the partially filled stats are returned.
    /// </summary>
    public Stats GetStats()
    {
        var stats = new Stats();
        try
        {
            var setsAll = _coreLib.CountTypinatorSets(true);
            var setsActive = _coreLib.CountTypinatorSets(false);
            stats.deletedSets = setsAll - setsActive;
            stats.availableSets = setsActive;
            stats.hosts = _coreLib.CountTypinatorHosts();
        }
        catch (Exception x)
        {
            log.Error("Error fetching stats from corelib", x);
        }

        return stats;
    }

    /// <summary>
    /// Re-label rich text expansions on a loaded model. The library
    /// can carry text/plain rules that contain RTF; expanding those as plain
    /// shows literal control words.
    /// </summary>
    public void NormalizeRichTextExpansionTypes(TypinatorModel model)
    {
        log.Warn("Normalizing rich text expansion types in typinator model");
        foreach (var rule in AllRules(model))
        {
            // Only rules typed text/plain, case-insensitively, or with no type at all are checked;
            // other types are left alone.
            if (!string.IsNullOrEmpty(rule.ExpansionType) &&
                !rule.ExpansionType.Equals(TEXT_PLAIN, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.IsNullOrEmpty(rule.Expansion))
            {
                continue;
            }

            // Base64 payloads that fail to decode are skipped rather than relabelled.
            if (!TryGetExpansionText(rule, out var text))
            {
                continue;
            }

            if (!RtfTextExtractor.IsRtf(text))
            {
                continue;
            }

            log.Info("Rule '{}' declared text/plain but content is RTF; correcting expansion_type to text/rtf",
                rule.Abbreviation ?? rule.Id?.ToString() ?? "?");
            // Only the label changes; the payload stays as stored.
            rule.ExpansionType = TEXT_RTF;
        }
    }

    /// <summary>
    /// Yields model-level rules first, then each set's rules; it is lazy, so the caller's loop sees
    /// the lists as they are while iterating.
    /// </summary>
    private static IEnumerable<TypinatorRule> AllRules(TypinatorModel model)
    {
        if (model.Rules != null)
        {
            foreach (var rule in model.Rules)
            {
                yield return rule;
            }
        }

        if (model.Sets != null)
        {
            foreach (var set in model.Sets)
            {
                foreach (var rule in set.Rules)
                {
                    yield return rule;
                }
            }
        }
    }

    private static bool TryGetExpansionText(TypinatorRule rule, out string text)
    {
        text = string.Empty;
        var raw = rule.Expansion;
        if (string.IsNullOrEmpty(raw))
        {
            return false;
        }

        // Base64 is recognised case-insensitively, and the decoded bytes are read as UTF-8.
        if (string.Equals(rule.ExpansionEncoding, "base64", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(raw));
            }
            catch (FormatException)
            {
                // Invalid base64 reports no text instead of throwing.
                return false;
            }
        }
        else
        {
            text = raw;
        }

        return true;
    }

    private TypinatorCoreExpansion? GetExpansion(string input, string applicationId = "")
    {
        // MatchAbbreviation passes no application id, so matches from the key hook are looked up
        // with an empty application id.
        var result = _coreLib.FindAndExpandAbbreviation(input, applicationId);
        if (result != null)
        {
            // Replace the expansion abbreviation with the real input, so that location is preserved
            result.Input = input;
            // Text length is counted in characters, while non-text length is counted in bytes;
            // AllowDirectExpansion compares this value with its limit.
            result.TotalExpansionLength = result.IsTextExpansion
                ? result.ExpansionDataAsText.Length
                : result.ExpansionData.Length;
            result.ApplicationId = applicationId;
        }

        return result;
    }


    public TypinatorRule? GetRule(Guid ruleUuid)
    {
        try
        {
            var model = _coreLib.GetModelDataForId(ruleUuid);

            // Takes the first rule of the first set; First throws on an empty list, which is
            // logged and returns null.
            var rule = model?.Sets?.First()?.Rules?.First();
            if (rule != null)
            {
                EnsureRuleExpansionData(rule);
            }

            return rule;
        }
        catch (Exception e)
        {
            log.Error("Could not find rule with uuid {}", ruleUuid, e);
        }

        return null;
    }

    private void EnsureRuleExpansionData(TypinatorRule rule)
    {
        // some TypesetAPI methods return invalid expansion data
        if (rule.Expansion is null or { Length: 0 })
        {
            var data = _coreLib.GetExpansionData(rule.Id ?? Guid.Empty);
            if (data != null && data.ExpansionData.Length > 0)
            {
                rule.ExpansionType = data.ExpansionType;
                // Text types are stored as a UTF-8 decoded string with encoding "text"; every
                // other type is stored as base64 with encoding "base64".
                if (data.ExpansionType.ToLowerInvariant().StartsWith("text"))
                {
                    rule.Expansion = Utf8.GetString(data.ExpansionData);
                    rule.ExpansionEncoding = "text";
                }
                else
                {
                    rule.ExpansionEncoding = "base64";
                    rule.Expansion = Convert.ToBase64String(data.ExpansionData);
                }
            }
        }
    }


    public Guid GetHostUuid()
    {
        return _coreLib.GetLocalHostId();
    }

    public IList<TypinatorSetSubscription> GetAllSubscriptions()
    {
        try
        {
            // Any core failure yields an empty list, so callers never need to handle null or an
            // exception.
            return _coreLib.GetAllTypinatorSubscriptions();
        }
        catch (Exception e)
        {
            log.Warn("Could not load subscriptions: {}", e.Message);
            return new List<TypinatorSetSubscription>();
        }
    }

    /// <summary>
    /// Gets the list of sync dirs.
    /// </summary>
    public IEnumerable<string> GetSyncDirectories()
    {
        try
        {
            // Settings are refetched only when the personal key is missing; if the core returns
            // null, the old snapshot is kept.
            if (!_localSettings.ContainsKey(LS_PERSONAL_SYNCED_DIRS))
            {
                _localSettings = _coreLib.GetAllLocalSettings() ?? _localSettings;
            }

            var directories = new List<string>();
            foreach (var key in new[] { LS_PERSONAL_SYNCED_DIRS, LS_TEAM_SYNCED_DIRS })
            {
                // A missing key gives null from the JsonObject indexer, and anything that is not
                // an array is skipped.
                if (_localSettings[key] is not JsonArray syncDirs)
                {
                    continue;
                }

                // Entries without a string synced_dir value and paths that do not exist on disk
                // are dropped; duplicates across personal and team lists are kept.
                directories.AddRange(syncDirs.Select(entry => entry?[LS_SYNCED_DIR]?.GetValue<string>())
                    .OfType<string>()
                    .Where(path => Directory.Exists(path)));
            }

            return directories;
        }
        catch (Exception e)
        {
            log.Warn("Failed to parse sync directories from settings: {}", e.Message);
            return Enumerable.Empty<string>();
        }
    }

    /// <summary>
    /// Retrieves a TypinatorModel from core. Normalizes expansion types
    /// across every set via <see cref="NormalizeRichTextExpansionTypes"/>.
    /// </summary>
    public TypinatorModel LoadTypinatorModel()
    {
        // Timestamp and HostId stay at their defaults; only the sets are filled, with one core
        // call per set in the metadata.
        var model = new TypinatorModel
        {
            Timestamp = default,
            HostId = default,
            Sets = new List<TypinatorSet>()
        };
        var meta = _coreLib.GetTypinatorModelMetadata();
        foreach (var set in meta?.Sets ?? new List<TypinatorMetaData>())
        {
            var setData = _coreLib.GetModelDataForId(set.Id);
            // Rules are filled in with their expansion data before their set is added, so
            // normalization below sees the refetched payloads.
            setData?.Sets?.ToList().ForEach(s =>
            {
                foreach (var r in s.Rules)
                {
                    EnsureRuleExpansionData(r);
                }

                model.Sets.Add(s);
            });
        }

        NormalizeRichTextExpansionTypes(model);
        return model;
    }

    /// <summary>
    /// Resolves lang expressions and returns the expansion matching the given input. Null otherwise
    /// </summary>
    public TypinatorCoreExpansion? ResolveExpansion(string input)
    {
        // Matching marks the app as expanding as a side effect; the ResolveOutcome is discarded
        // and only the mutated expansion is returned.
        var result = MatchAbbreviation(input);
        if (result != null)
        {
            ResolveTypinatorLang(result);
        }

        return result;
    }

    private TypinatorCoreExpansion? MatchAbbreviation(string input)
    {
        // Called without an application id, so the lookup uses the empty default.
        TypinatorCoreExpansion? result = GetExpansion(input);
        if (result != null)
        {
            // Set on a match before any prompt can take focus, so the window the user typed into
            // is remembered.
            ExpansionConfig.IsExpanding = true;
            ExpansionHandler.LastActiveWindowBeforeKeypress = WindowsNative.GetForegroundWindow();
        }

        return result;
    }

    private string EvaluateLang(string input, ref TypinatorCoreEvaluationContext evaluationContext,
        string applicationId)
    {
        // The application id is refreshed on the context before every evaluation; a null result
        // from the core becomes an empty string.
        evaluationContext.ApplicationId = applicationId;
        return _coreLib.EvaluateTypinatorLang(input, ref evaluationContext) ?? "";
    }

    /// <summary>
    /// RTFD expansions (text/rtfd, text/rich) are directory packages. Paste
    /// and evaluation run on the embedded RTF document. If the package cannot
    /// be parsed the original payload is kept (and logged).
    /// </summary>
    private void NormalizeRtfdExpansion(TypinatorCoreExpansion result)
    {
        if (!RtfdHelper.IsRtfd(result.ExpansionType, result.ExpansionData))
        {
            return;
        }

        // On success the payload is replaced by the embedded document and relabelled text/rtf
        // before any text handling.
        if (RtfdHelper.TryExtractRtf(result.ExpansionData, out var extracted))
        {
            result.SetExpansionData(extracted, TEXT_RTF);
            return;
        }

        log.Warn("RTFD expansion detected (type '{}', {} bytes) but no embedded RTF document was found; leaving payload unchanged",
            result.ExpansionType, result.ExpansionData.Length);
    }

    /// <summary>
    /// Fixed pipeline: RTFD unpacking, then markup normalization (the RTF fast path ends here),
    /// then control markers, then lang evaluation, then the result is stored. Markers are checked
    /// after markup conversion, so RTF or HTML wrapping is already removed when they are searched
    /// for.
    /// </summary>
    private ResolveOutcome ResolveTypinatorLang(TypinatorCoreExpansion result)
    {
        NormalizeRtfdExpansion(result);
        // Non-text payloads such as images skip all evaluation.
        if (!result.IsTextExpansion)
        {
            // images don't need to be expanded
            return ResolveOutcome.Resolved;
        }

        var expanded = result.ExpansionDataAsText;

        if (NormalizeMarkup(result, ref expanded))
        {
            return ResolveOutcome.Resolved;
        }

        switch (ApplyControlMarkers(result, ref expanded))
        {
            case ControlMarkers.Cancelled: return ResolveOutcome.Cancelled;
            case ControlMarkers.Finished: return ResolveOutcome.Resolved;
        }

        if (EvaluateTypinatorLang(result, ref expanded) == ResolveOutcome.Cancelled)
        {
            return ResolveOutcome.Cancelled;
        }

        // Only the evaluated text is written back; cancelled paths return earlier and leave the
        // payload as it was before evaluation.
        result.SetExpansionData(expanded);
        return ResolveOutcome.Resolved;
    }

    /// <summary>
    /// Converts markup payloads to plain text for pasting: complete RTF
    /// documents (TextEdit saves rich snippets as text/plain) and HTML carrying
    /// special actions (delay/paste/clip/cursor) are normalized here.
    /// </summary>
    /// <returns>true when the caller must return immediately (RTF placeholder fast path).</returns>
    private bool NormalizeMarkup(TypinatorCoreExpansion result, ref string expanded)
    {
        if (RtfTextExtractor.IsRtf(expanded))
        {
            // Placeholder-only RTF expansions take the fast path: evaluate the
            // template and paste the substituted document as text/rtf.
            if (RtfPlaceholderEvaluator.TryEvaluate(expanded, joined => EvaluateValueExpressions(joined, result), out var substituted))
            {
                // Character shading is added to the substituted RTF before it is stored, as text/rtf
                // also when the rule declared plain text.
                result.SetExpansionData(RtfWordCompat.AddCharacterShading(substituted));
                result.ExpansionType = TEXT_RTF;
                return true;
            }

            // Unknown constructs or nested evaluation: plain text paste fallback.
            expanded = RtfTextExtractor.ToPlainText(expanded);
            result.SetExpansionData(expanded);
            result.ExpansionType = TEXT_PLAIN;
            return false;
        }

        // Non-RTF text is flattened only when it is HTML and carries special-action markers; the
        // call never ends resolution early.
        ConvertHtmlWithMarkersToPlainText(result, ref expanded);
        return false;
    }

    /// <summary>
    /// Handles the control markers that end or modify the resolution.
    /// </summary>
    private ControlMarkers ApplyControlMarkers(TypinatorCoreExpansion result, ref string expanded)
    {
        // {X} anywhere cancels, regardless of position.
        if (expanded.Contains("{X}"))
        {
            result.ExpansionCanceled = true;
            return ControlMarkers.Cancelled;
        }

        // {X>} anywhere ends resolution as resolved with every occurrence removed, so no lang
        // evaluation runs and the next trigger is skipped.
        if (expanded.Contains("{X>}"))
        {
            // Remove the marker and suppress the next trigger.
            _suppressNextExpansion = true;
            expanded = expanded.Replace("{X>}", string.Empty);
            result.SetExpansionData(expanded);
            return ControlMarkers.Finished;
        }

        // {<} counts only at the end, but every occurrence is removed: "Hi{<}" becomes "Hi" with
        // SuppressTerminator set.
        if (expanded.EndsWith("{<}"))
        {
            result.SuppressTerminator = true;
            expanded = expanded.Replace("{<}", string.Empty);
            result.SetExpansionData(expanded);
        }

        return ControlMarkers.Continue;
    }

    /// <summary>
    /// Evaluates the expansion's typinator lang expressions iteratively,
    /// prompting for user input when needed.
    /// </summary>
    private ResolveOutcome EvaluateTypinatorLang(TypinatorCoreExpansion result, ref string expanded)
    {
        // The context is created lazily on the first pass and reused, so variables from earlier
        // passes stay visible.
        EvalContext? evaluationContext = null;
        var evaluationRequired = _coreLib.ContainsTypinatorLang(expanded);
        var evaluationDepth = 0;
        while (evaluationRequired && evaluationDepth < MAX_EVALUATION_DEPTH)
        {
            evaluationDepth++;
            var preEvaluation = expanded;

            if (evaluationContext == null)
            {
                // Creating a new context already runs one evaluation, so on the first pass the
                // text can be evaluated twice.
                evaluationContext = PrepareEvaluationContext(result, ref expanded);
                if (evaluationContext == null)
                {
                    return ResolveOutcome.Cancelled;
                }
            }

            // Re-read {clip} so the context variable holds the current
            // clipboard content.
            if (expanded.Contains("{clip}"))
            {
                // A deferred or still running restore must not win the race.
                ClipboardLibHelper.ForceRestorePendingClipboard("{clip} evaluation-context read");
                evaluationContext.UpdatedVariables.Clipboard["general"] =
                    ClipboardLibHelper.GetClipboardContentAsText();
            }

            // Prompts appear only on the first pass, so text produced by later passes cannot open
            // another dialog.
            if (evaluationDepth == 1 && ContainsInteractiveExpressions(expanded, evaluationContext))
            {
                // Closing or cancelling the input dialog cancels the whole expansion.
                if (!ExpansionHandler.InputVariableValues(expanded, evaluationContext))
                {
                    result.ExpansionCanceled = true;
                    return ResolveOutcome.Cancelled;
                }

                // Saving is scheduled only after the user has entered values, so list selections
                // are kept.
                PersistContextVariablesLater(evaluationContext.Id);
            }

            expanded = EvaluateLang(expanded, ref evaluationContext, result.ApplicationId);
            evaluationRequired = _coreLib.ContainsTypinatorLang(expanded);
            // No lang left after core evaluation ends the loop without local marker processing.
            if (!evaluationRequired)
            {
                // Terminal: produced text is inserted verbatim, a later
                // pass would expand macro-like content again.
                break;
            }

            // Special actions are extracted only when the core still reports lang after
            // evaluating; a cancel from an unsupported or invalid expression ends resolution.
            expanded = ProcessTypinatorLangExpressions(result, expanded);
            if (result.ExpansionCanceled)
            {
                return ResolveOutcome.Cancelled;
            }

            // A pass that changes nothing stops the loop, so unresolvable lang does not use up all
            // 10 passes.
            if (preEvaluation.Equals(expanded))
            {
                break;
            }

            evaluationRequired = _coreLib.ContainsTypinatorLang(expanded);
        }

        return ResolveOutcome.Resolved;
    }

    /// <summary>
    /// Creates (and evaluates the predefined variables into) a fresh evaluation
    /// context for the expansion, or fetches the existing one. Returns null when
    /// no context could be obtained (the expansion gets cancelled).
    /// </summary>
    private EvalContext? PrepareEvaluationContext(TypinatorCoreExpansion result, ref string expanded)
    {
        // Whitespace-only application ids are normalised to empty before creating the context.
        var applicationId = string.IsNullOrWhiteSpace(result.ApplicationId)
            ? string.Empty
            : result.ApplicationId;

        EvalContext? evaluationContext;
        if (result.EvaluationContextId.Equals(Guid.Empty))
        {
            // A failed creation throws CoreLibException instead of returning null, and resolution
            // callers treat it as an expansion error.
            evaluationContext = _coreLib.CreateEvaluationContext(applicationId);
            if (evaluationContext == null)
            {
                throw new CoreLibException($"Could not create evaluation context for expansion in app {applicationId}");
            }
            evaluationContext.RuleId = result.RuleId;

            InjectPredefinedVariables(evaluationContext, result);
            // The predefined variables are in place before this first evaluation, and the context
            // id is stored so later passes and lookups reuse this context.
            expanded = EvaluateLang(expanded, ref evaluationContext, result.ApplicationId);
            result.EvaluationContextId = evaluationContext.Id;
        }
        else
        {
            evaluationContext = _coreLib.GetEvaluationContext(result.EvaluationContextId);
        }

        // A stored id that no longer resolves cancels the expansion and returns null.
        if (evaluationContext == null)
        {
            log.Warn("Could not load evaluation context for expansion in app {}", applicationId);
            result.ExpansionCanceled = true;
        }

        return evaluationContext;
    }

    /// <summary>
    /// Input variables need to be persisted, or list selections won't be
    /// remembered. Saving is deferred and runs off the calling thread.
    /// </summary>
    private void PersistContextVariablesLater(Guid contextId)
    {
        // Waits 2 seconds and then saves on the thread pool, so the key hook or worker never
        // blocks on the gate.
        Task.Delay(2_000).ContinueWith(
            _ => PersistContextVariables(contextId),
            TaskScheduler.Default);
    }

    /// <summary>
    /// Saves the context variables while holding the <see cref="SyncGate"/>.
    /// </summary>
    private void PersistContextVariables(Guid contextId)
    {
        try
        {
            // Waits for the gate up to EnterSyncTimeout and skips the save if it stays busy; the
            // gate is released even if the core call throws.
            if (!EnterSync())
            {
                log.Warn("Could not save evaluation context variables: a sync did not finish within {} s", EnterSyncTimeout.TotalSeconds);
                return;
            }

            try
            {
                if (!_coreLib.SaveContextVariables(contextId, false))
                {
                    log.Warn("Could not save evaluation context variables");
                }
            }
            finally
            {
                ExitSync();
            }
        }
        catch (Exception x)
        {
            log.Warn("Could not save evaluation context variables", x);
        }
    }

    /// <summary>
    /// Evaluates the expressions of a placeholder value in a fresh evaluation
    /// context. Returns null when evaluation fails or leaves unevaluated expressions.
    /// </summary>
    private string? EvaluateValueExpressions(string joined, TypinatorCoreExpansion result)
    {
        try
        {
            if (!_coreLib.ContainsTypinatorLang(joined))
            {
                return joined;
            }

            var applicationId = string.IsNullOrWhiteSpace(result.ApplicationId)
                ? string.Empty
                : result.ApplicationId;
            var evaluationContext = _coreLib.CreateEvaluationContext(applicationId);
            if (evaluationContext == null)
            {
                return null;
            }

            evaluationContext.RuleId = result.RuleId;
            // The fresh context id is stored on the expansion, so a later PrepareEvaluationContext
            // for it reuses this context.
            result.EvaluationContextId = evaluationContext.Id;
            InjectPredefinedVariables(evaluationContext, result);

            var current = joined;
            for (var i = 0; i < MAX_EVALUATION_DEPTH; i++)
            {
                var previous = current;
                current = EvaluateLang(current, ref evaluationContext, result.ApplicationId);
                if (!_coreLib.ContainsTypinatorLang(current) || string.Equals(current, previous, StringComparison.Ordinal))
                {
                    break;
                }
            }

            return _coreLib.ContainsTypinatorLang(current) ? null : current;
        }
        catch (Exception x)
        {
            log.Warn("EvaluateValueExpressions failed: {}", x.Message);
            return null;
        }
    }

    private static bool ConvertHtmlWithMarkersToPlainText(TypinatorCoreExpansion result, ref string expanded)
    {
        // Either the declared type or the content can mark HTML, but conversion happens only if
        // delay, key, paste, clip or cursor markers are present.
        if ((result.IsHtmlExpansion || HtmlTextExtractor.LooksLikeHtml(expanded)) &&
            SpecialActionMarkers.IsMatch(expanded))
        {
            try
            {
                expanded = HtmlTextExtractor.ToPlainText(expanded);
                result.SetExpansionData(expanded);
                result.ExpansionType = TEXT_PLAIN;
                return true;
            }
            catch (Exception x)
            {
                // A failed conversion keeps the original HTML and reports false.
                log.Warn("Could not convert HTML expansion with special-action markers to plain text", x);
            }
        }

        return false;
    }

    /// <summary>
    /// Removes special expressions from the text and records their positions on the expansion.
    /// Matches are found on the text as it was when the loop started, while edits go into a new
    /// string, so macroshift tracks how far later positions moved. For "a{^}b{paste}c" the cursor
    /// lands at 1 and macroshift becomes -3; {paste}, originally at 5, is recorded at 2, giving
    /// "abc".
    /// </summary>
    public string ProcessTypinatorLangExpressions(TypinatorCoreExpansion result, string expanded)
    {
        var macroshift = 0;
        var evaluationPosCorrection = 0;

        ConvertHtmlWithMarkersToPlainText(result, ref expanded);

        // {input} is replaced only when there is typed input; rules expanded from the search path
        // keep the literal marker.
        if (!string.IsNullOrEmpty(result.Input) && expanded.Contains("{input}"))
        {
            expanded = expanded.Replace("{input}", result.Input);
        }

        // NextMatch keeps scanning the original string, which is why positions below use
        // expression.Index plus macroshift.
        for (var expression = Expressions.Match(expanded); expression.Success; expression = expression.NextMatch())
        {
            var replacement = string.Empty;
            var shouldReplaceExpression = false;
            var toBeReplaced = expression.Length;
            var expressionValue = expression.Value;

            // {clip}
            var match = Clip.Match(expressionValue);
            if (match.Success)
            {
                try
                {
                    // Records where the clipboard text starts; macroshift += match.Index adds 0
                    // because these patterns match from the start of the expression value.
                    result.ClipboardPosition = expression.Index + macroshift;
                    macroshift += match.Index;
                    toBeReplaced = match.Length;
                    // A pending restore of the caller's clipboard must not win
                    // the race against this read of the expansion clipboard.
                    ClipboardLibHelper.ForceRestorePendingClipboard("{clip} marker");
                    replacement = ClipboardLibHelper.GetClipboardContentAsText();
                }
                catch (Exception e)
                {
                    log.Error("Could not expand clipboard content", e);
                }

                // Even if reading the clipboard fails, the marker is still replaced, by empty
                // text.
                shouldReplaceExpression = true;
            }

            // {paste}
            if (!shouldReplaceExpression)
            {
                match = Paste.Match(expressionValue);
                if (match.Success)
                {
                    replacement = string.Empty;
                    var pastePosition = expression.Index + macroshift;
                    result.SpecialPositions.Add(SpecialAction.CreatePaste(pastePosition));
                    macroshift += match.Index;
                    toBeReplaced = match.Length;
                    shouldReplaceExpression = true;
                }
            }

            // {^}
            if (!shouldReplaceExpression)
            {
                match = CursorPos.Match(expressionValue);
                if (match.Success)
                {
                    replacement = string.Empty;
                    macroshift += match.Index;
                    toBeReplaced = match.Length;
                    // Key presses recorded before this point add their key counts, so the cursor
                    // position accounts for keys that run before it.
                    result.CursorPosition = expression.Index + macroshift + evaluationPosCorrection;
                    shouldReplaceExpression = true;
                }
            }

            // {key:x}
            if (!shouldReplaceExpression)
            {
                match = KeyPress.Match(expressionValue);
                if (match.Success)
                {
                    replacement = string.Empty;
                    macroshift += match.Index;
                    toBeReplaced = match.Length;
                    var keyPosition = expression.Index + macroshift;
                    var specialAction = SpecialAction.CreateKey(Unescape(match.Groups[1].Value), keyPosition);
                    // The key count is added to the cursor correction only, not to macroshift,
                    // because key markers occupy no characters in the final text.
                    evaluationPosCorrection += specialAction.GetKeyCount();
                    result.SpecialPositions.Add(specialAction);
                    shouldReplaceExpression = true;
                }
            }

            // {tab}, {return}, {enter}, {esc}, {left}, {right}, {up}, {down}
            if (!shouldReplaceExpression)
            {
                match = SpecialKeyPress.Match(expressionValue);
                if (match.Success)
                {
                    replacement = string.Empty;
                    macroshift += match.Index;
                    var keyPosition = expression.Index + macroshift;
                    var specialAction = SpecialAction.CreateKey(Unescape(match.Groups[1].Value), keyPosition);
                    evaluationPosCorrection += specialAction.GetKeyCount();
                    result.SpecialPositions.Add(specialAction);
                    shouldReplaceExpression = true;
                }
            }

            // {delay:seconds}
            if (!shouldReplaceExpression)
            {
                match = Delay.Match(expressionValue);
                if (match.Success)
                {
                    replacement = string.Empty;
                    macroshift += match.Index;
                    toBeReplaced = match.Length;
                    var delayPosition = expression.Index + macroshift;
                    // {delay:} holds seconds; values outside 0..60 are logged.
                    if (!double.TryParse(match.Groups[1].Value.Replace(",", "."),
                            NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var seconds))
                    {
                        log.Warn("{{delay:}} value is not a number - expansion cancelled (value length {})", match.Groups[1].Value.Length);
                        result.ExpansionCanceled = true;
                        return expanded;
                    }

                    // Negative, NaN or above-60 values are logged but still passed as parsed to
                    // CreateDelay.
                    if (double.IsNaN(seconds) || seconds < 0 || seconds > 60)
                    {
                        log.Warn("{{delay:}} of {} s is outside 0..{} s and is limited (is the unit seconds, not milliseconds?)",
                            seconds, 60d);
                    }

                    result.SpecialPositions.Add(SpecialAction.CreateDelay(seconds, delayPosition));
                    shouldReplaceExpression = true;
                }
            }

            // {/cmd} - not supported here
            if (!shouldReplaceExpression)
            {
                match = ScriptExpression.Match(expressionValue);
                if (match.Success)
                {
                    // Script and calculation expressions cancel the expansion and return the text
                    // processed so far.
                    log.Error("Script expressions are not supported here - expansion cancelled (expression length {})", match.Groups[1].Value.Length);
                    result.ExpansionCanceled = true;
                    return expanded;
                }
            }

            // {{#...}} - not supported here
            if (!shouldReplaceExpression)
            {
                match = CalcExpression.Match(expressionValue);
                if (match.Success)
                {
                    log.Error("Calculation expressions are not supported here - expansion cancelled (expression length {})", match.Groups[1].Value.Length);
                    result.ExpansionCanceled = true;
                    return expanded;
                }
            }

            if (shouldReplaceExpression)
            {
                // Removes the marker at its shifted position and inserts the replacement, then
                // adds the length change to macroshift for later matches: a 6-character {clip}
                // replaced by 10 characters adds 4.
                expanded = expanded
                    .Remove(expression.Index + macroshift, toBeReplaced)
                    .Insert(expression.Index + macroshift, replacement);
                macroshift += replacement.Length - toBeReplaced;
            }
        }

        return expanded;
    }

    /// <summary>
    /// Maps the brace escapes "{." and "\{" to "{", and ".}" and "\}" to "}"; any other key text is
    /// returned as it is.
    /// </summary>
    private string Unescape(string input)
    {
        if (input.Equals("{."))
        {
            return "{";
        }

        if (input.Equals(".}"))
        {
            return "}";
        }

        if (input.Equals(@"\}"))
        {
            return "}";
        }

        if (input.Equals(@"\{"))
        {
            return "{";
        }

        return input;
    }

    private bool ContainsInteractiveExpressions(string expanded, EvalContext evaluationContext)
    {
        // Count is set by the core library in EvaluateTypinatorLang.
        if (evaluationContext.UnevaluatedInteractiveCount > 0)
        {
            return true;
        }

        // but we might have added unevaluated variables locally
        if (expanded.Contains("{?*"))
        {
            return true;
        }

        if (expanded.Contains(@"{?_"))
        {
            return true;
        }

        return false;
    }

    private static long ElapsedMs(long startTimestamp)
    {
        return (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
    }

    /// <summary>
    /// Replaces Typinator lang special character sequences by their Windows equivalents.
    /// </summary>
    public static string ConvertSpecialUtfCharacters(string input)
    {
        return input
            .Replace(UTF_SHIFT + "", "")
            .Replace(UTF_WIN + "", "")
            .Replace(UTF_APPS + "", "")
            .Replace(UTF_ALT + "", "")
            .Replace(UTF_CTRL + "", "")
            .Replace(UTF_SPACE + "", " ")
            .Replace(UTF_TAB + "", "\t");
    }

    /// <summary>
    /// Fills the predefined Typinator_* variables into an evaluation context.
    /// </summary>
    private static void InjectPredefinedVariables(EvalContext ctx, TypinatorCoreExpansion result)
    {
        // Abbreviation and matching text are both the typed input, which is empty for rules
        // expanded without typing; date and time use local time formatted as yyyy-MM-dd and
        // HH:mm:ss.
        var p = ctx.UpdatedVariables.Predefined;
        p["Typinator_version"] = AppVersion;
        p["Typinator_abbreviation"] = result.Input ?? string.Empty;
        p["Typinator_matchingText"] = result.Input ?? string.Empty;
        p["Typinator_application"] = ExpansionSettings.ActiveProcessName;
        p["Typinator_date"] = DateTime.Now.ToString("yyyy-MM-dd");
        p["Typinator_time"] = DateTime.Now.ToString("HH:mm:ss");
        // Flags are "1" or "0" strings: rich text only for text/rtf or text/richtext exactly, and
        // HTML for any type containing "html".
        p["Typinator_formatted"] = IsRichText(result.ExpansionType) ? "1" : "0";
        p["Typinator_HTML"] = IsHtml(result.ExpansionType) ? "1" : "0";
    }
    public const string TEXT_PLAIN = "text/plain";
    private const string TEXT_RTF = "text/rtf";
    private const string TEXT_RICH = "text/richtext";
    public const string TEXT_HTML = "text/html";

    /// <summary>
    /// Exact, case-sensitive comparison, so "TEXT/RTF" or "text/rtfd" are not rich text here.
    /// </summary>
    public static bool IsRichText(string type) => type == TEXT_RTF || type == TEXT_RICH;

    public static bool IsPlainText(string type) =>
        type.Equals(TEXT_PLAIN, StringComparison.OrdinalIgnoreCase);

    public static bool IsAnyText(string type) => type.ToLower().StartsWith("text/");

    public static bool IsHtml(string mimeType)
    {
        if (mimeType.Equals(TEXT_HTML))
        {
            return true;
        }

        // Any type containing "html" in any case counts, so "application/xhtml+xml" also returns
        // true.
        if (mimeType.ToLower().Contains("html"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries to acquire the sync gate.
    /// See <see cref="SyncGate"/> for what the gate serialises.
    /// </summary>
    protected static bool TryEnterSync() => SyncGate.TryEnter();

    protected static void ExitSync() => SyncGate.Exit();

    /// <summary>
    /// Acquires the sync gate, waiting at most <see cref="EnterSyncTimeout"/>.
    /// </summary>
    protected static bool EnterSync() => SyncGate.Enter();

    /// <summary>
    /// Wait budget for <see cref="EnterSync"/>.
    /// </summary>
    protected static TimeSpan EnterSyncTimeout
    {
        get => SyncGate.EnterTimeout;
        set => SyncGate.EnterTimeout = value;
    }

    /// <summary>
    /// intializes TypinatorCore library and checks install state
    /// </summary>
    public bool AppInit()
    {
        log.Info("Using TypinatorCore library version " + _coreLib.ApiVersion);
        InitializeCoreLibDirectories();
        LoadLocalSettings();
        LoadLocalAppSettings();
        StartPeriodicSync();
        return _coreLib.IsInitialized;
    }

    private void StartPeriodicSync()
    {
        // Fires every 900000 ms, that is every 15 minutes; each AppInit call starts another timer.
        var syncTimer = new System.Timers.Timer(900000);
        syncTimer.Elapsed += (_, _) =>
        {
            try
            {
                // Skipped while expansion is paused or the license is invalid; otherwise a
                // non-forced sync runs, so the throttle and the update check apply.
                if (!ExpansionConfig.IsPaused && ExpansionConfig.IsLicenseValid)
                {
                    SyncModelIfUpdatesAvailable(false);
                }
            }
            catch (Exception e)
            {
                log.Warn("Error during periodic sync, no UI refresh will be triggered.", e);
            }
        };
        syncTimer.Enabled = true;
    }

    /// <summary>
    /// Returns true only when the core reports that the model was updated. It returns false when
    /// the gate is busy, the call is throttled, no update is available, or an error occurs.
    /// </summary>
    public bool SyncModelIfUpdatesAvailable(bool forceSync)
    {
        if (!TryEnterSync())
        {
            return false;
        }

        try
        {
            if (!forceSync)
            {
                // Throttle for non-forced calls: one made 3 seconds after the last sync returns
                // false, one made 6 seconds after continues.
                if (_lastSync.AddSeconds(5).Ticks > DateTime.UtcNow.Ticks)
                {
                    return false;
                }
            }

            // Forced syncs skip both the throttle and this update check.
            if (!forceSync && !_coreLib.IsModelUpdateAvailable)
            {
                return false;
            }

            var updated = _coreLib.UpdateTypinatorModel(forceSync);
            // The time is recorded even when nothing changed, so a no-op update still restarts the
            // 5-second throttle.
            _lastSync = DateTime.UtcNow;

            if (updated)
            {
                return true;
            }
        }
        catch (Exception x)
        {
            log.Warn("Error during model sync, no UI refresh will be triggered.", x);
        }
        finally
        {
            ExitSync();
        }

        return false;
    }

    /// <summary>
    /// Result of ApplyControlMarkers: Continue goes on to lang evaluation, Cancelled aborts the
    /// expansion, and Finished ends resolution with the current text as the result.
    /// </summary>
    private enum ControlMarkers
    {
        Continue,
        Cancelled,
        Finished
    }
}
