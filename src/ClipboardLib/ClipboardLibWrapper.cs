using System.Runtime.InteropServices;

namespace TypinatorExpansion.ClipboardLib;

/// <summary>P/Invoke wrapper over the native clipboard library, which saves the whole clipboard and restores it by handle.</summary>
public static class ClipboardLibWrapper
{
    private const string NativeLib = "ClipboardLib.dll";

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ClipboardLib_Init();

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ClipboardLib_Version();

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ClipboardLib_SaveClipboard();

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ClipboardLib_RestoreClipboard(int handle, int flags);

    public static bool IsInitialized { get; private set; }

    public static string Version => Marshal.PtrToStringAnsi(ClipboardLib_Version()) ?? string.Empty;

    /// <summary>Loads and initialises the native library; throws when it cannot be loaded or fails.</summary>
    public static void Init()
    {
        int result = ClipboardLib_Init();
        if (result != 0)
        {
            throw new InvalidOperationException("Native clipboard library init failed with " + result);
        }
        IsInitialized = true;
    }

    /// <summary>Saves the current clipboard; returns its handle, or -1 when it failed or the clipboard is empty.</summary>
    public static int SaveClipboard() => ClipboardLib_SaveClipboard();

    /// <summary>Puts a saved clipboard back; a result of 0 or more is success.</summary>
    public static int RestoreClipboard(int handle, int flags) => ClipboardLib_RestoreClipboard(handle, flags);
}
