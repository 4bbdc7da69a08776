/*
 * P/Invoke signatures for user32, kernel32 and advapi32, plus the native struct layouts they
 * marshal: INPUT with its mouse/keyboard union, GUITHREADINFO and MODULEINFO. Every member except
 * EnsureForegroundWindow is a bare declaration, so callers must follow the Win32 contracts, such
 * as sizes, handle closing and return codes. EnsureForegroundWindow chains GetForegroundWindow,
 * GetWindowThreadProcessId, AttachThreadInput and SetForegroundWindow. It joins the input queue of
 * the current foreground thread only for the duration of the switch and detaches again afterwards.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TypinatorExpansion.External;

/// <summary>Win32 (user32/kernel32) P/Invoke declarations and the few helpers built on them.</summary>
public static class WindowsNative
{
    /// <summary>LPTOP_LEVEL_EXCEPTION_FILTER.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate int TopLevelExceptionFilter(IntPtr exceptionPointers);

    /// <summary>
    /// Mirrors the native MODULEINFO field for field; K32GetModuleInformation fills it by value, so
    /// the fields must keep this order and these types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MODULEINFO
    {
        public IntPtr lpBaseOfDll;
        public uint SizeOfImage;
        public IntPtr EntryPoint;
    }

    // user32: windows and messages
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Windows may refuse a foreground change from a process that is not in the foreground; the
    /// call then returns false without throwing.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Attaching shares key state and focus between two threads; each attach with true needs a
    /// matching call with false, as EnsureForegroundWindow does in its finally block.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);

    /// <summary>
    /// Returns the id of the window's creating thread, or 0 when the handle is invalid; the process
    /// id comes out through lpdwProcessId.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    /// <summary>
    /// nMaxCount is the StringBuilder's capacity in characters, including the terminator; the
    /// result is the copied length, or 0 on failure.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string? lpszClass, string? lpszWindow);

    /// <summary>
    /// Returns zero on failure or timeout; only a non-zero return makes lpdwResult meaningful.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, int fuFlags,
        int uTimeout, out IntPtr lpdwResult);

    /// <summary>
    /// lpgui.cbSize must be set to the struct's size before the call, or it fails; idThread 0 means
    /// the foreground thread.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetGUIThreadInfo(uint idThread, ref GuiThreadInfo lpgui);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool InSendMessage();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReplyMessage(IntPtr lResult);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsHungAppWindow(IntPtr hwnd);

    // user32: keyboard input
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);

    /// <summary>
    /// The high bit (0x8000) means the key is down. GetKeyState reports the state as this thread's
    /// message queue last saw it, while GetAsyncKeyState reports the physical state at the moment
    /// of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetKeyState(int nVirtKey);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    public static extern uint MapVirtualKey(uint uCode, uint uMapType);

    // user32: clipboard
    [DllImport("user32.dll")]
    public static extern IntPtr GetOpenClipboardWindow();

    [DllImport("user32.dll")]
    public static extern IntPtr GetClipboardOwner();

    /// <summary>
    /// The number changes on every clipboard change, so two differing reads prove that the
    /// clipboard was written in between.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern int CountClipboardFormats();

    // kernel32
    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    /// <summary>
    /// Returns zero on failure; any other handle must be released with CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle,
        uint dwProcessId);

    /// <summary>
    /// lpdwSize goes in as the buffer capacity in characters and comes back as the number written,
    /// without the terminator.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName,
        ref uint lpdwSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(IntPtr hObject);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    /// <summary>
    /// The out int form only fits information classes whose data is one 4-byte value, such as
    /// TokenElevation; the length passed must then be sizeof(int).
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out int tokenInformation,
        int tokenInformationLength, out int returnLength);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsDebuggerPresent();

    /// <summary>
    /// Native code keeps only a function pointer, so the delegate must stay referenced while it is
    /// installed; the previous filter is returned.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern IntPtr SetUnhandledExceptionFilter(TopLevelExceptionFilter lpTopLevelExceptionFilter);

    /// <summary>
    /// A null name returns the handle of the executable's own module.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr GetModuleHandleW(string? lpModuleName);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// cb must be the marshalled size of MODULEINFO.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool K32GetModuleInformation(IntPtr hProcess, IntPtr hModule, out MODULEINFO lpmodinfo, uint cb);

    /// <summary>
    /// Brings hWnd to the front unless it already is; the input of the current foreground thread is attached
    /// for the call so that the switch is allowed. A zero handle does nothing; reason only names the caller.
    /// </summary>
    public static bool EnsureForegroundWindow(IntPtr hWnd, string? reason = null)
    {
        if (hWnd == IntPtr.Zero) return false;
        IntPtr foreground = GetForegroundWindow();
        // Returning early here skips the attach and detach when no switch is needed.
        if (foreground == hWnd) return true;

        uint ownThread = GetCurrentThreadId();
        // A zero foreground window gives thread 0, which rules out any attach on the next line.
        uint foregroundThread = foreground == IntPtr.Zero ? 0 : GetWindowThreadProcessId(foreground, out _);
        // Attaching a thread to itself fails, so the call is skipped for the own thread; for
        // example, with own thread 100 and foreground thread 200, the code attaches (100, 200,
        // true), switches and then detaches (100, 200, false).
        bool attached = foregroundThread != 0 && foregroundThread != ownThread
                        && AttachThreadInput(ownThread, foregroundThread, true);
        try
        {
            return SetForegroundWindow(hWnd);
        }
        finally
        {
            // The detach sits in finally so the two threads are never left sharing input, even if
            // the switch throws.
            if (attached) AttachThreadInput(ownThread, foregroundThread, false);
        }
    }
}

/// <summary>INPUT.type values.</summary>
public enum InputType
{
    /// <summary>
    /// These match INPUT_MOUSE, INPUT_KEYBOARD and INPUT_HARDWARE and are stored as an int in
    /// Input.Type.
    /// </summary>
    Mouse = 0,
    Keyboard = 1,
    Hardware = 2
}

/// <summary>INPUT.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Input
{
    /// <summary>
    /// Type tells SendInput which member of the union to read.
    /// </summary>
    public int Type;
    public InputUnion In;
}

/// <summary>The union inside INPUT; the mouse member is the largest and sets its size.</summary>
[StructLayout(LayoutKind.Explicit)]
public struct InputUnion
{
    /// <summary>
    /// Both members overlay at offset 0; the larger MouseInput fixes the union's size, which keeps
    /// the marshalled size of Input equal to the native INPUT on both 32-bit and 64-bit builds.
    /// </summary>
    [FieldOffset(0)] public MouseInput Mi;
    [FieldOffset(0)] public KeyboardInput Ki;
}

/// <summary>MOUSEINPUT.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MouseInput
{
    public int Dx;
    public int Dy;
    public uint MouseData;
    public uint DwFlags;
    public uint Time;
    public IntPtr DwExtraInfo;
}

/// <summary>KEYBDINPUT.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct KeyboardInput
{
    /// <summary>
    /// DwFlags decides whether SendInput uses WVk or WScan to identify the key.
    /// </summary>
    public ushort WVk;
    public ushort WScan;
    public uint DwFlags;
    public uint Time;
    public IntPtr DwExtraInfo;
}

/// <summary>GUITHREADINFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct GuiThreadInfo
{
    /// <summary>
    /// Must hold the struct's size before GetGUIThreadInfo is called.
    /// </summary>
    public uint cbSize;
    public uint flags;
    public IntPtr hwndActive;
    public IntPtr hwndFocus;
    public IntPtr hwndCapture;
    public IntPtr hwndMenuOwner;
    public IntPtr hwndMoveSize;
    public IntPtr hwndCaret;
    public Rect rcCaret;
}
