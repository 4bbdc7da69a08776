using System.Runtime.InteropServices;
using System.Text;
using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Diagnostics;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.External;
using TypinatorExpansion.Utils;
using static TypinatorExpansion.Interaction.InterceptKeys;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// The input listener: keeps what the user types in the foreground window, asks the core on every typed character
/// whether it ends an abbreviation, queues keys while an expansion runs and follows the foreground window.
/// Runs on the hook thread.
/// </summary>
public static class TypinatorInputListener
{
    const int VK_BACK = 0x08;
    const uint ToUnicodeKeepKeyboardState = 0x4;
    const uint ProcessQueryLimitedInformation = 0x1000;
    const uint TokenQuery = 0x0008;
    const int TokenElevation = 20;

    static readonly StringBuilder Input = new();
    static readonly byte[] KeyStates = new byte[256];
    static readonly char[] Chars = new char[8];
    static CoreLibManager? _core;
    static KeyboardListener? _listener;
    static IntPtr _foreground;
    static IntPtr _layout;

    /// <summary>Installs the hook (see <see cref="KeyboardListener"/>) and sends typed input to <paramref name="core"/>.</summary>
    public static void Start(CoreLibManager core)
    {
        _core = core;
        if (_listener != null)
            return;
        _foreground = IntPtr.Zero;
        _listener = new KeyboardListener(OnKey);
        _listener.Start();
    }

    public static void Stop()
    {
        _listener?.Dispose();
        _listener = null;
        _core = null;
        ClearInput("listener stopped");
    }

    static bool OnKey(KeyEvent keyEvent, KeyboardHookStruct key)
    {
        int vk = (int)key.VkCode;
        bool isDown = keyEvent is KeyEvent.KeyDown or KeyEvent.SysKeyDown;
        var modifiers = KeyboardHandler.Modifiers;
        // True marks our own synthetic modifier (e.g. the Ctrl of Ctrl+V): the window must still get it.
        if (modifiers.OnLowLevelKeyboardEvent(vk, isDown ? KeyState.Down : KeyState.Up, key.IsInjected))
            return false;

        // Our own output and replayed keys pass untracked; replayed text comes back through PendingBufferSeed.
        // Keys injected by other programs count as typed.
        var core = _core;
        if ((key.IsInjected && KeyboardSender.IsSendingKeys) || core == null)
            return false;

        if (isDown)
            WatchForeground();

        if (ExpansionConfig.IsTypinatorHotkeyPressed(vk, keyEvent))
        {
            ClearInput("hotkey");
            return true;
        }

        // The input-field dialog of a running expansion gets the user's keys.
        if (ExpansionConfig.IsInputVariablesWindowOpen)
            return false;

        bool replayEnqueue = false;
        if (ExpansionConfig.IsExpanding || (replayEnqueue = BlockedKeyQueue.TryBeginReplayEnqueue()))
        {
            try
            {
                BlockedKeyQueue.Enqueue(vk, (int)key.ScanCode, isDown, key.IsExtended,
                    isDown ? ToText(key) ?? string.Empty : string.Empty);
            }
            finally
            {
                if (replayEnqueue)
                    BlockedKeyQueue.EndReplayEnqueue();
            }
            return true;
        }

        // Paused by the user or automatically (password field, IME, elevated window), or blocked by the licence.
        if (ExpansionConfig.BlockExpansions || TypinatorStateHolder.State != TypinatorState.Running)
        {
            ClearInput("expansions paused or blocked");
            return false;
        }

        if (!isDown || ModifierVirtualKeys.IsModifier(vk) || ModifierVirtualKeys.HasTapMarker(vk))
            return false;

        Input.Append(PendingBufferSeed.Take());
        if (modifiers.IsAltOrCtrlOrWinDownExceptRightAlt())
        {
            ClearInput("shortcut");
            return false;
        }

        if (vk == VK_BACK)
        {
            if (Input.Length > 0)
                Input.Length -= Input.Length > 1 && char.IsLowSurrogate(Input[Input.Length - 1]) ? 2 : 1;
            return false;
        }

        var text = ToText(key);
        if (text == null)
            return false; // a dead key: the next key gives the character
        if (text.Length == 0 || (char.IsControl(text[0]) && text[0] is not ('\r' or '\t')))
        {
            ClearInput("non-text key");
            return false;
        }

        Input.Append(text);
        DiagnosticHooks.NotifyCharacterAppended(text);
        int max = ExpansionConfig.MaxInputTextLength;
        if (Input.Length > max)
            Input.Remove(0, Input.Length - max);

        // Not inline: the expansion's keys reach the window only after the hook has returned.
        var decision = core.DoExpansion(new ExpansionRequest(Input.ToString(), RequiresDeletion: true, AllowInline: false,
            TriggerChars: text));
        if (decision.Started)
            ClearInput("expansion started");
        return decision.SwallowTrigger;
    }

    /// <summary>The text the key types with the tracked modifiers; "" for none, null for a dead key.</summary>
    static string? ToText(KeyboardHookStruct key)
    {
        KeyboardHandler.Modifiers.FillToUnicodeKeyState(KeyStates);
        int n = ToUnicodeEx(key.VkCode, key.ScanCode, KeyStates, Chars, Chars.Length, ToUnicodeKeepKeyboardState, _layout);
        return n < 0 ? null : new string(Chars, 0, Math.Min(n, Chars.Length));
    }

    static void ClearInput(string reason)
    {
        if (Input.Length == 0)
            return;
        Input.Clear();
        DiagnosticHooks.NotifyInputCleared(reason);
    }

    /// <summary>
    /// The foreground watcher: on a new foreground window, starts a fresh input and applies the settings of the
    /// window's process and its keyboard layout.
    /// </summary>
    static void WatchForeground()
    {
        var hwnd = WindowsNative.GetForegroundWindow();
        if (hwnd == _foreground)
            return;
        _foreground = hwnd;
        ClearInput("foreground window changed");
        PendingBufferSeed.Take();

        uint threadId = WindowsNative.GetWindowThreadProcessId(hwnd, out uint processId);
        _layout = GetKeyboardLayout(threadId);
        var process = processId == 0 ? null : ActiveProcessInfo.Resolve(processId);
        ExpansionSettings.UpdateActiveProcess(process?.ProcessName ?? string.Empty,
            ChromiumWindowDetector.IsChromiumWindow(hwnd));
        // Keys cannot be sent into an elevated window from a process that is not elevated.
        ExpansionConfig.SetElevatedWindow(processId != 0 && IsElevatedProcess(processId) && !UserUtils.IsElevated);
    }

    static bool IsElevatedProcess(uint processId)
    {
        nint process = WindowsNative.OpenProcess(ProcessQueryLimitedInformation, bInheritHandle: false, processId);
        if (process == IntPtr.Zero)
            return false;
        try
        {
            if (!WindowsNative.OpenProcessToken(process, TokenQuery, out var token))
                return false;
            try
            {
                return WindowsNative.GetTokenInformation(token, TokenElevation, out int elevated, sizeof(int), out _) && elevated != 0;
            }
            finally
            {
                WindowsNative.CloseHandle(token);
            }
        }
        finally
        {
            WindowsNative.CloseHandle(process);
        }
    }
}
