/*
 * Low-level keyboard hook plumbing. SetHook installs the callback with thread id 0 and the
 * executable's module handle. Windows then runs the callback on the installing thread while that
 * thread pulls messages through GetMessage. Posting WM_QUIT with PostThreadMessage ends that loop,
 * and UnhookWindowsHookEx then removes the hook. Each callback's lParam points to a
 * KeyboardHookStruct.
 */
using System.Runtime.InteropServices;
using TypinatorExpansion.External;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// The low-level keyboard hook (WH_KEYBOARD_LL): its message and event layout, and the user32 calls that install it,
/// pump the hook thread and turn key events into text.
/// </summary>
public class InterceptKeys
{
    /// <summary>The window messages a low-level keyboard hook receives.</summary>
    public enum KeyEvent
    {
        /// <summary>
        /// These arrive as wParam of the callback; the Sys variants come while Alt is held.
        /// </summary>
        KeyDown = 0x0100,
        KeyUp = 0x0101,
        SysKeyDown = 0x0104,
        SysKeyUp = 0x0105,
    }

    /// <summary>KBDLLHOOKSTRUCT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr DwExtraInfo;

        /// <summary>
        /// The extended flag is bit 0 and the injected flag is bit 4; for example, Flags 0x11 makes
        /// both properties true.
        /// </summary>
        public bool IsExtended => (Flags & LLKHF_EXTENDED) != 0;
        public bool IsInjected => (Flags & LLKHF_INJECTED) != 0;

        public override string ToString() =>
            $"vk=0x{VkCode:X2} scan=0x{ScanCode:X2} flags=0x{Flags:X2} time={Time}";
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Msg
    {
        public IntPtr Hwnd;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int PtX;
        public int PtY;
    }

    /// <summary>
    /// The delegate passed to SetHook must stay referenced for as long as the hook is installed.
    /// </summary>
    public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    public const uint LLKHF_EXTENDED = 0x01;
    public const uint LLKHF_INJECTED = 0x10;
    internal const int WH_KEYBOARD_LL = 13;
    internal const uint WM_QUIT = 0x0012;

    /// <summary>Installs the hook for the calling thread's message loop; returns its handle (0 on failure).</summary>
    public static IntPtr SetHook(LowLevelKeyboardProc proc) =>
        SetWindowsHookEx(WH_KEYBOARD_LL, proc, WindowsNative.GetModuleHandleW(null), 0);

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    internal static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

    /// <summary>
    /// Passes the event on; a hook that returns non-zero instead of calling this swallows the key.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Returns 0 after WM_QUIT and -1 on error, so loops test for a result greater than 0.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    internal static extern int GetMessage(out Msg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    internal static extern bool PostThreadMessage(uint idThread, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The result is negative for a dead key, 0 for no character, or else the number of characters
    /// written; wFlags 0x4 leaves the kernel's dead-key state untouched.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
        [Out] char[] pwszBuff, int cchBuff, uint wFlags, IntPtr dwhkl);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetKeyboardLayout(uint idThread);
}
