using System.Diagnostics;
using TypinatorExpansion.External;
using TypinatorExpansion.Utils;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// Waits until no other process has the clipboard open before a paste, and decides whether a
/// paste that committed nothing is worth a second attempt.
/// </summary>
public static class ClipboardHolderWait
{
    /// <summary>Wait budget before the first paste attempt.</summary>
    public const int DefaultMaxMillis = 150;

    /// <summary>
    /// Wait budget before a second paste attempt.
    /// </summary>
    public const int RetryMaxMillis = 300;

    /// <summary>Clipboard-free time required before pasting.</summary>
    public const int DefaultQuietMillis = 2;

    /// <summary>Below this much waiting, pause via PreciseSleep(1); above it, Sleep(1).</summary>
    private const int SpinPhaseMillis = 10;

    /// <summary>
    /// Whether a paste that committed nothing (length unchanged) while no text was selected is
    /// worth a second attempt. <paramref name="lengthBefore"/>/<paramref name="lengthAfter"/>
    /// of -1 mean the length could not be read.
    /// </summary>
    public static bool ShouldRetryPaste(int lengthBefore, int lengthAfter, bool hadNoSelection, bool isBitmap)
        => !isBitmap && hadNoSelection && lengthBefore >= 0 && lengthAfter >= 0 && lengthBefore == lengthAfter;

    /// <summary>
    /// Blocks until no process has the clipboard open for <paramref name="quietMillis"/>
    /// consecutive ms, capped at <paramref name="maxMillis"/>.
    ///
    /// Returns true if the clipboard became free within the budget, false if a holder persisted
    /// for the whole wait.
    /// </summary>
    public static bool WaitUntilFree(int maxMillis, int quietMillis, out int waitedMillis, out nint holder)
    {
        var sw = Stopwatch.StartNew();
        return WaitUntilFree(
            // A clipboard held open by a window of this process is not waited for.
            () => { var h = WindowsNative.GetOpenClipboardWindow(); return h != IntPtr.Zero && IsOwnProcessWindow(h) ? 0 : h; },
            () => sw.ElapsedMilliseconds,
            elapsedMillis =>
            {
                // Precise sleeps for the first 10 ms give quick reaction to a short hold; after
                // that, Sleep(1) lowers CPU use for longer waits.
                if (elapsedMillis < SpinPhaseMillis)
                    StaPump.PreciseSleep(1);
                else
                    StaPump.Sleep(1);
            },
            maxMillis, quietMillis, out waitedMillis, out holder);
    }

    /// <summary>
    /// True when <paramref name="hwnd"/>'s window belongs to this process.
    /// </summary>
    private static bool IsOwnProcessWindow(nint hwnd)
    {
        WindowsNative.GetWindowThreadProcessId(hwnd, out uint processId);
        // If the call fails, processId stays 0 and cannot match this process, so the holder is
        // waited for.
        return processId == Environment.ProcessId;
    }

    /// <summary>
    /// Describes the process owning the window that has the clipboard open, as its name and
    /// pid, or only the pid when the process cannot be opened.
    /// </summary>
    public static string DescribeHolder(nint holder)
    {
        WindowsNative.GetWindowThreadProcessId(holder, out uint pid);
        try
        {
            // The pid may already have exited or be inaccessible; the catch falls back to the pid
            // alone.
            using var process = Process.GetProcessById((int)pid);
            return $"{process.ProcessName} (pid {pid})";
        }
        catch (Exception)
        {
            return $"pid {pid}";
        }
    }

    /// <summary>Injectable core for tests; <paramref name="openClipboardWindow"/> returns <see cref="nint.Zero"/> when free.</summary>
    public static bool WaitUntilFree(
        Func<nint> openClipboardWindow,
        Func<long> elapsedMillis,
        Action<long> pause,
        int maxMillis,
        int quietMillis,
        out int waitedMillis,
        out nint holder)
    {
        holder = IntPtr.Zero;
        waitedMillis = 0;
        // A zero or negative budget skips the check entirely and reports the clipboard as free.
        if (maxMillis <= 0)
            return true;

        long start = elapsedMillis();
        // -1 means no free streak is currently running.
        long quietStart = -1;

        while (true)
        {
            long now = elapsedMillis();
            waitedMillis = (int)(now - start);

            holder = openClipboardWindow();
            if (holder == IntPtr.Zero)
            {
                if (quietStart < 0)
                    quietStart = now;

                // With quietMillis 2: free at 5 and 6 ms is not enough, free again at 7 ms returns
                // true; any held sample in between restarts the streak.
                if (now - quietStart >= quietMillis)
                    return true;
            }
            else
            {
                quietStart = -1;
            }

            // Checked after the free test, so a clipboard that becomes quiet exactly at the budget
            // still counts as free.
            if (now - start >= maxMillis)
                return false;

            pause(now - start);
        }
    }
}
