/*
 * Tells whether a window belongs to a Chromium-based app by reading its window class name through
 * the native API and comparing it, character by character, with a fixed prefix; any failure counts
 * as not Chromium.
 */
using System.Text;
using TypinatorExpansion.External;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Interaction;

public static class ChromiumWindowDetector
{
    private static readonly Log log = new();

    private const string ChromiumWindowClassPrefix = "Chrome_WidgetWin_";

    /// <summary>
    /// Returns true when <paramref name="hwnd"/>'s window class starts with the Chromium widget
    /// prefix (Chrome, Edge and Electron-based apps).
    /// </summary>
    public static bool IsChromiumWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return false;

        try
        {
            StringBuilder builder = new(64);
            // A zero return means the class name could not be read, so the window is treated as
            // not Chromium.
            if (WindowsNative.GetClassName(hwnd, builder, builder.Capacity) == 0)
                return false;

            // The class name must be strictly longer than the prefix, so the bare prefix alone
            // does not match and StartsWithPrefix can index every prefix character.
            return builder.Length > ChromiumWindowClassPrefix.Length &&
                StartsWithPrefix(builder, ChromiumWindowClassPrefix);
        }
        catch (Exception e)
        {
            log.Warn("Error detecting Chromium window class", e);
            return false;
        }
    }

    private static bool StartsWithPrefix(StringBuilder value, string prefix)
    {
        // Comparison is exact and case-sensitive; the caller must ensure value is at least as long
        // as prefix.
        for (int i = 0; i < prefix.Length; i++)
        {
            if (value[i] != prefix[i])
                return false;
        }
        return true;
    }
}
