using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Windows.Threading;
using LicenseSpring;
using Microsoft.Win32;
using TypinatorExpansion.Logging;
using TypinatorExpansion.Interfaces;
using TypinatorExpansion.External;
using TypinatorExpansion.Interaction;

namespace TypinatorExpansion.Expansion;

/// <summary>
/// Static settings and state shared by the expansion path. Members that go through the tray icon do
/// nothing, or return false, until Init has supplied it.
/// </summary>
public class ExpansionConfig
{
    static Log log = new();

    public static Dispatcher AppDispatcher { get; private set; }

    public static bool IsPaused =>
        TypinatorStateHolder.State == TypinatorState.Paused;

    public static bool IsInputVariablesWindowOpen
    {
        get => _isInputVariablesWindowOpen;
        set => _isInputVariablesWindowOpen = value;
    }

    /// <summary>
    /// Guards against overlapping expansions.
    /// </summary>
    public static bool IsExpanding
    {
        get => _isExpanding;
        // The start time is only refreshed on true, so ExpandingSinceMs keeps the start of the
        // last expansion after the flag is cleared.
        set
        {
            if (value)
                ExpandingSinceMs = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
            _isExpanding = value;
        }
    }

    /// <summary>When the current expansion was last marked as expanding.</summary>
    public static long ExpandingSinceMs { get; private set; }

    /// <summary>Raised when an expansion has finished.</summary>
    public static event Action ExpansionFinished;

    public static void NotifyExpansionFinished()
    {
        // A throwing handler is logged instead of propagated, so the caller's finish path
        // continues. Handlers later in the invocation list are not called once one throws.
        try { ExpansionFinished?.Invoke(); }
        catch (Exception e) { log.Warn("ExpansionFinished handler failed", e); }
    }
    
    /// <summary>
    /// Window handle of the app we are about to expand into.
    /// </summary>
    public static IntPtr ActiveExpansionWindowHandle { get; set; }

    public static bool RestoreClipboardHistoryAfterExpansion { get; set; }

    public static bool ReplayBlockedKeys { get; set; }

    public static bool BlockKeysDuringEarlyRestore { get; set; }

    public static bool AdaptiveClipboardWaits { get; set; }

    public static bool WaitForFreeClipboardBeforePasteMessage { get; set; }

    public static bool SkipRestoreWhenExpansionQueued { get; set; }

    public static bool ResolveOnWorker { get; set; }

    /// <summary>
    /// Skip a wait-before-deletion of at most 1ms when the trigger key was swallowed.
    /// </summary>
    public static bool SkipPreDeletionWaitWhenTriggerSwallowed { get; set; }

    public static bool BatchDeleteAndType { get; set; }
    public static bool ExcelCaretViaUiAutomation { get; set; }
    public static bool BatchCursorJumps { get; set; }

    public static bool HotPathWarmupEnabled { get; set; }
    
    public static bool DedicatedHookThread { get; set; }
    
    /// <summary>True while a context menu of our app is present.</summary>
    public static bool IsContextMenuOpen => _updateTrayIcon?.IsContextMenuOpen() == true;

    /// <summary>True while the Typinator search window is open.</summary>
    public static bool IsSearchWindowOpen => _updateTrayIcon?.IsSearchWindowOpen() == true;

    /// <summary>
    /// Longest abbreviation the core may ask about, in UTF-16 chars.
    /// </summary>
    public static int MaxInputTextLength { get; set; } = ResolveMaxInputTextLength();

    /// <summary>
    /// Only an integer from 4 to 1024 is accepted. For example "2000" or "abc" falls back to 20
    /// under HotPathBaseline, else 128.
    /// </summary>
    static int ResolveMaxInputTextLength()
    {
        if (int.TryParse(Environment.GetEnvironmentVariable("TYPINATOR_MAX_INPUT_LENGTH"), out var n)
            && n is >= 4 and <= 1024)
        {
            return n;
        }

        return HotPathBaseline ? 20 : 128;
    }
    
    public static int ModifierTapThresholdMs { get; set; }
    
    public static bool NotifyOnExpansion { get; set; }
    
    public static bool SendExceptionsToSentry { get; set; }
        
    public static bool AllowAssetsFolder { get; set; }

    public static bool AllowUrlMarker { get; set; }

    public static bool AllowInlineScripts { get; set; }

    public static HashSet<string> AllowedInlineScriptTypes { get; set; }

    public static string LocalAppBasePath { get; set; }

    public static string LocalLicensePath => Path.Combine(LocalAppBasePath, "License");
    public static string AssetsIncludePath => Path.Combine(LocalAppBasePath, "Includes");
    
    static string APP_PATH_REGISTRY_KEY;
    const string APP_PATH_REGISTRY_NAME = "AppBasePath";


    public static Assembly ASM;
    public static string ASM_PRODUCT;
    public static string ASM_COMPANY;
    
    static IUpdateTrayIcon _updateTrayIcon;

    static volatile bool _isInputVariablesWindowOpen;
    static volatile bool _isExpanding;

    static readonly bool HotPathBaseline;

    static volatile bool _isLicenseValid;
    static volatile bool _blockExpansions;
    static bool _isSyncing;

    /// <summary>True when the loaded license allows using Typinator.</summary>
    public static bool IsLicenseValid => _isLicenseValid;

    public static void PublishLicenseValidity(bool isValid) => _isLicenseValid = isValid;

    /// <summary>
    /// Whether expansions are blocked: by the user's choice, or by an invalid
    /// license once the tray icon has been set up.
    /// </summary>
    public static bool BlockExpansions
    {
        // The license only counts once the tray icon is set. Before Init, the default false of
        // _isLicenseValid does not block expansions.
        get => (_updateTrayIcon != null && !_isLicenseValid) || _blockExpansions;
        set
        {
            // An unchanged value returns early, so the tray icon is not redrawn without a change.
            if (_blockExpansions == value)
                return;

            _blockExpansions = value;
            _updateTrayIcon?.UpdateTrayIcon();
        }
    }

    public static bool IsSyncing
    {
        get => _isSyncing;
        set
        {
            if (_isSyncing == value)
                return;

            _isSyncing = value;
            _updateTrayIcon?.UpdateTrayIcon();
        }
    }

    /// <summary>
    /// Writes the local app base path into the registry.
    /// </summary>
    public static void PersistLocalAppBasePathToRegistry()
    {
        // Best effort: a failing registry write is logged and swallowed. If the key is missing it
        // is created.
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(APP_PATH_REGISTRY_KEY, writable: true)
                ?? Registry.CurrentUser.CreateSubKey(APP_PATH_REGISTRY_KEY);
            key.SetValue(APP_PATH_REGISTRY_NAME, LocalAppBasePath, RegistryValueKind.String);
            log.Info("Persisted local app base path to registry: {}", LocalAppBasePath);
        }
        catch (Exception ex)
        {
            log.Error("Failed to persist local app base path to registry", ex);
        }
    }

    public static void Init(
        Dispatcher appDispatcher,
        IUpdateTrayIcon updateTrayIcon)
    {
        AppDispatcher = appDispatcher;
        _updateTrayIcon = updateTrayIcon;
    }
    
    public static void UpdateTrayIcon()
    {
        _updateTrayIcon?.UpdateTrayIcon();
    }
    
    public static void ShowNotification(string message, int timeout = 3000, ToolTipIcon icon = ToolTipIcon.Info)
    {
        _updateTrayIcon?.ShowNotification(message, timeout, icon);
    }

    public static void NotifyImageExpansionIsNotSupported()
    {
        _updateTrayIcon?.NotifyImageExpansionIsNotSupported();
    }

    public static void NotifyUnsupportedExpansionType(string expansionType)
    {
        _updateTrayIcon?.NotifyUnsupportedExpansionType(expansionType);
    }

    public static void NotifyClipboardUnavailable()
    {
        _updateTrayIcon?.NotifyClipboardUnavailable();
    }

    public static void NotifyExpansionFailed()
    {
        _updateTrayIcon?.NotifyExpansionFailed();
    }

    static bool _inPasswordInput;
    static bool _inIme;
    static bool _elevatedWindow;
    static readonly object AutoPauseLock = new();

    /// <summary>
    /// All auto-pause setters and TryChangeState share AutoPauseLock, so a flag and the state
    /// derived from it change together.
    /// </summary>
    public static void SetInPasswordInput(bool inPasswordInput)
    {
        lock (AutoPauseLock)
        {
            _inPasswordInput = inPasswordInput;
            ApplyAutoPause();
        }
    }
    public static void SetInIme(bool inIme)
    {
        lock (AutoPauseLock)
        {
            _inIme = inIme;
            ApplyAutoPause();
        }
    }

    /// <summary>Called by the foreground watcher on every window change.</summary>
    public static void SetElevatedWindow(bool isElevated)
    {
        lock (AutoPauseLock)
        {
            _elevatedWindow = isElevated;
            ApplyAutoPause();
        }
    }

    /// <summary>Changes the state only if it still equals the expected one.</summary>
    public static bool TryChangeState(TypinatorState expected, TypinatorState next)
    {
        lock (AutoPauseLock)
        {
            // Compare-and-set: returns false without touching anything when the state has already
            // moved away from expected.
            if (!TypinatorStateHolder.TrySetState(expected, next))
                return false;

            // An auto-pause condition that outlived a manual pause takes
            // effect the moment the pause is lifted.
            if (next == TypinatorState.Running)
                ApplyAutoPause();
            return true;
        }
    }

    /// <summary>
    /// The caller must hold AutoPauseLock. Only Running and the auto-pause states are touched; a
    /// manual pause or any other state is left as is. The priority is elevated, then password, then
    /// IME. For example, a password field in an elevated window gives IsAdmin; leaving that window
    /// while the password flag stays set gives IsInputPassword.
    /// </summary>
    static void ApplyAutoPause()
    {
        var state = TypinatorStateHolder.State;
        if (state is not (TypinatorState.Running
            or TypinatorState.IsInputPassword or TypinatorState.IsInputIme or TypinatorState.IsAdmin))
        {
            return;
        }

        var target = _elevatedWindow ? TypinatorState.IsAdmin
            : _inPasswordInput ? TypinatorState.IsInputPassword
            : _inIme ? TypinatorState.IsInputIme
            : TypinatorState.Running;

        // No state write and no tray redraw when the target already holds.
        if (target == state)
            return;

        TypinatorStateHolder.State = target;
        _updateTrayIcon?.UpdateTrayIcon();
    }
    public static bool IsTypinatorHotkeyPressed(int virtualKeyCode, InterceptKeys.KeyEvent keyEvent)
    {
        return _updateTrayIcon?.IsTypinatorHotkeyPressed(virtualKeyCode, keyEvent) == true;
    }
    public static void CloseContextMenu()
    {
        _updateTrayIcon?.CloseContextMenu();
    }

}
