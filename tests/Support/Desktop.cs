using System.Runtime.InteropServices;

namespace ExpansionEngine.Tests;

/// <summary>The desktop of the Windows stand-in (stubs/native/winstub.c): its text field, keyboard and clipboard.</summary>
public static class Desktop
{
    const string Lib = "libwinstub.so";

    [DllImport(Lib)] static extern void winstub_reset();
    [DllImport(Lib, CharSet = CharSet.Unicode)] static extern void winstub_set_field(string text, int caret);
    [DllImport(Lib, CharSet = CharSet.Unicode)] static extern int winstub_get_field([Out] char[]? buffer, int capacity);
    [DllImport(Lib)] static extern int winstub_get_caret();
    [DllImport(Lib, CharSet = CharSet.Unicode)] static extern void winstub_type(string text);
    [DllImport(Lib)] static extern void winstub_key(int virtualKey, int down);
    [DllImport(Lib)] static extern int winstub_wait_idle(int timeoutMs);
    [DllImport(Lib, CharSet = CharSet.Unicode)] static extern int winstub_get_clipboard_text([Out] char[]? buffer, int capacity);
    [DllImport(Lib, CharSet = CharSet.Unicode)] static extern void winstub_set_clipboard_text(string? text);
    [DllImport(Lib, CharSet = CharSet.Unicode)] static extern void winstub_set_foreground(string windowClass, string processName);

    /// <summary>user32's OpenClipboard/CloseClipboard as another window calls them.</summary>
    [DllImport(Lib)] public static extern bool OpenClipboard(IntPtr owner);
    [DllImport(Lib)] public static extern bool CloseClipboard();

    /// <summary>Empty field and clipboard, no queued input, no keys down, the default foreground window (Edit, notepad.exe).</summary>
    public static void Reset() => winstub_reset();

    public static void SetField(string text, int caret = -1) => winstub_set_field(text, caret);

    public static string Field => Read(winstub_get_field)!;

    public static int Caret => winstub_get_caret();

    /// <summary>Types as a user: each character as key down/up through the hooks, then into the field.</summary>
    public static void Type(string text) => winstub_type(text);

    public static void Key(int virtualKey, bool down) => winstub_key(virtualKey, down ? 1 : 0);

    public static bool WaitIdle(int timeoutMs = 2000) => winstub_wait_idle(timeoutMs) != 0;

    public static string? ClipboardText
    {
        get => Read(winstub_get_clipboard_text);
        set => winstub_set_clipboard_text(value);
    }

    public static void SetForeground(string windowClass, string processName) => winstub_set_foreground(windowClass, processName);

    // The native side copies up to the capacity and returns the full length (-1: none); retried if it grew meanwhile.
    static string? Read(Func<char[]?, int, int> get)
    {
        var buffer = new char[256];
        for (;;)
        {
            int length = get(buffer, buffer.Length);
            if (length < 0) return null;
            if (length <= buffer.Length) return new string(buffer, 0, length);
            buffer = new char[length * 2];
        }
    }
}
