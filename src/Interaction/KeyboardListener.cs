using System.Runtime.InteropServices;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.External;
using TypinatorExpansion.Logging;
using static TypinatorExpansion.Interaction.InterceptKeys;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// Owns the low-level keyboard hook: installs it on a dedicated thread with its own message loop (when
/// <see cref="ExpansionConfig.DedicatedHookThread"/> is set) or on the calling thread, and hands each event to a
/// handler that returns true to swallow it.
/// </summary>
public sealed class KeyboardListener : IDisposable
{
    static Log log = new();

    public delegate bool KeyHandler(KeyEvent keyEvent, KeyboardHookStruct key);

    readonly KeyHandler _handler;
    // Kept in a field so the delegate handed to native code is not collected.
    readonly LowLevelKeyboardProc _proc;
    IntPtr _hook;
    Thread? _thread;
    uint _nativeThreadId;

    public KeyboardListener(KeyHandler handler)
    {
        _handler = handler;
        _proc = HookCallback;
    }

    public void Start()
    {
        if (!ExpansionConfig.DedicatedHookThread)
        {
            // The caller's message loop (the UI thread) pumps the hook.
            Install();
            return;
        }

        using var installed = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            try
            {
                Install();
            }
            finally
            {
                installed.Set();
            }
            RunMessageLoop();
        }) { IsBackground = true, Name = "KeyboardHook", Priority = ThreadPriority.Highest };
        _thread.Start();
        installed.Wait();
    }

    void Install()
    {
        HookThread.Mark();
        _nativeThreadId = WindowsNative.GetCurrentThreadId();
        _hook = SetHook(_proc);
        if (_hook == IntPtr.Zero)
            log.Error("Could not install the keyboard hook (error {})", Marshal.GetLastWin32Error());
    }

    void RunMessageLoop()
    {
        // The thread owns no window, so messages only need to be pulled; GetMessage calls the hook.
        while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0)
        {
        }

        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_thread == null)
        {
            if (_hook != IntPtr.Zero)
                UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            return;
        }

        PostThreadMessage(_nativeThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        if (!_thread.Join(2000))
            log.Warn("Keyboard hook thread did not end");
        _thread = null;
    }

    IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            try
            {
                var key = Marshal.PtrToStructure<KeyboardHookStruct>(lParam);
                if (_handler((KeyEvent)(int)wParam, key))
                    return (IntPtr)1;
            }
            catch (Exception e)
            {
                log.Error("Error in keyboard hook", e);
            }
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
