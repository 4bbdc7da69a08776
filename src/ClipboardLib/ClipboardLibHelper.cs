using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.External;
using TypinatorExpansion.Logging;
using Utils = TypinatorExpansion.Utils;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;

namespace TypinatorExpansion.ClipboardLib;

public static class ClipboardLibHelper
{
    internal static Log log = new();

    private static readonly ClipboardContentOptions _contentOptions = new() { IsAllowedInHistory = false, IsRoamable = false };
    public static volatile bool IsPasting = false;
    internal static volatile bool IsMonitoringClipboard = false;
    internal static volatile bool IsClipboardChanged;
    internal static volatile int Handle = -1;
    private static int _clipboardChangedCounter;
    internal static volatile bool Started = false;
    internal static readonly object Lock = new();
    private static IntPtr _clipboardChangedOwner = IntPtr.Zero;
    private static IntPtr _clipboardChangedOpenWindow = IntPtr.Zero;

    // Number of early restores that were requested but have not finished yet; the event is
    // set whenever that number drops back to zero.
    private static int _pendingEarlyRestores;
    private static readonly ManualResetEventSlim _earlyRestoreDone = new(initialState: true);

    // Never block a key event longer than this while an early restore finishes.
    private const int EarlyRestoreMaxKeyBlockMs = 250;

    // HRESULTs treated as a transiently busy clipboard.
    private const int ClipboardCantOpenHr = unchecked((int)0x800401D0);
    private const int UnspecifiedErrorHr = unchecked((int)0x80004005);

    private const int RestoreRetryAttempts = 10;
    private const int RestoreRetryIntervalMillis = 10;
    private const int FlushMaxAttempts = 15;
    private const int ClipboardSetBudgetMillis = 500;
    private const int SettleStableMillis = 3;
    private const int SettlePollThresholdMillis = 10;
    private const int SettlePollMillis = 1;

    // A restore postponed because an expansion arrived while it was waiting; re-scheduled
    // from the expansion queue's drain notification once the queue is empty.
    private static volatile bool _restoreDeferred;

    public static string Version => ClipboardLibWrapper.Version;

    public static bool Init()
    {
        try
        {
            ClipboardLibWrapper.Init();
            return true;
        }
        catch (Exception e)
        {
            log.Error("Failed to initialize native clipboard libs: " + e);
            return false;
        }
    }

    [STAThread]
    public static void WarmUp()
    {
        // Prime the native HTML converters too.
        HtmlTextExtractor.WarmUp();

        // Run the real save/set/flush/restore paths once during startup so the
        // first expansion after the expander starts is already at steady-state speed.
        // The warm-up only pays off with the native library loaded, so skip it otherwise.
        if (!ClipboardLibWrapper.IsInitialized)
        {
            return;
        }

        try
        {
            int handle;
            // The save goes under Lock so it cannot interleave with a restore of the pending
            // expansion handle.
            lock (Lock)
            {
                handle = ClipboardLibWrapper.SaveClipboard();
            }

            if (handle == -1)
            {
                return;
            }

            try
            {
                // Text plus a small bitmap, so both the text and the image paths are primed.
                DataPackage data = new() { RequestedOperation = DataPackageOperation.None };
                data.SetData(StandardDataFormats.Text, " ");
                RandomAccessStreamReference image = Expansion.ExpansionUtils.ConvertToRandomAccessImageStream(CreateWarmupPngBytes());
                if (image != null)
                {
                    data.SetData(StandardDataFormats.Bitmap, image);
                }

                var clipboardContentSet = false;
                int setAttempts = 0;
                // At most 10 attempts 1 ms apart; warm-up is optional, so it gives up quickly and
                // the finally still restores.
                while (!clipboardContentSet && setAttempts++ < 10)
                {
                    try
                    {
                        clipboardContentSet = Clipboard.SetContentWithOptions(data, _contentOptions);
                    }
                    catch (Exception)
                    {
                        // another process may be accessing the clipboard; retry
                    }

                    if (!clipboardContentSet)
                    {
                        PumpingSleep(1);
                    }
                }

                if (clipboardContentSet)
                {
                    TryFlushClipboard();
                }
            }
            finally
            {
                // Always restore the user's clipboard, even if setting the warm-up content failed.
                lock (Lock)
                {
                    // Warm-up uses a local handle instead of Handle, so it never conflicts with a
                    // pending expansion restore.
                    if (handle != -1 && ClipboardLibWrapper.IsInitialized
                        && !TryRestoreClipboard(handle, Math.Max(1, ExpansionSettings.GlobalWaitAfterPasteReady(false))))
                    {
                        log.Warn("Could not restore the user's clipboard after warm-up");
                    }
                }
            }
        }
        catch (Exception e)
        {
            log.Warn("Error during clipboard warm-up", e);
        }
    }

    private static byte[] CreateWarmupPngBytes()
    {
        using (var bitmap = new System.Drawing.Bitmap(1, 1))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }
    }

    [STAThread]
    public static void CopyViaClipboard(string text, string mimeType)
    {
        try
        {
            Started = true;
            StartMonitorClipboard();
            StoreClipboard();
            CopyViaWindowsClipboard(text, mimeType);
        }
        catch (Exception e)
        {
            // log and ignore
            log.Warn("Error copy text via clipboard", e);
        }
        finally
        {
            Started = false;
            StopMonitorClipboard();
        }
    }

    [STAThread]
    public static void PasteImageViaClipboard(byte[] image)
    {
        if (image == null)
        {
            return;
        }

        try
        {
            Started = true;
            StartMonitorClipboard();
            StoreClipboard();
            RandomAccessStreamReference imageStream;
            try
            {
                imageStream = Expansion.ExpansionUtils.ConvertToRandomAccessImageStream(image);
            }
            catch (Exception e)
            {
                log.Warn("Could not prepare the image for the clipboard", e);
                ExpansionConfig.NotifyExpansionFailed();
                return;
            }
            // Paste by message turns the lazy provider off, and the package is built fully up
            // front.
            var useLazy = ExpansionSettings.UseLazyClipboardProvider && !ExpansionSettings.PasteViaMessage;
            DataPackage dataPackage = useLazy
                ? LazyClipboardProvider.CreateLazyDataPackage(imageStream)
                : CreateBitmapDataPackage(imageStream);

            if (!SetClipboardContentAndSendPaste(dataPackage, bitmap: true, useLazy))
            {
                // Images have no typed form, so this always ends in the clipboard-unavailable
                // notice.
                FallBackAfterFailedClipboardWrite(text: null, mimeType: "image/png", bitmap: true);
            }
        }
        catch (Exception e)
        {
            // log and ignore
            log.Warn("Error copy text via clipboard", e);
        }
        finally
        {
            Started = false;
            StopMonitorClipboard();
            // The restore is scheduled even after a failed paste, since the user's clipboard was
            // saved before.
            RestoreClipboardAsync();
        }
    }


    public static string GetClipboardContentAsText(bool spaceIfImageContent = false)
    {
        // other processes can hold the clipboard open, which makes GetDataObject transiently
        // fail; retry a few times before giving up so text content is not silently treated as empty
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                System.Windows.IDataObject? data = System.Windows.Clipboard.GetDataObject();
                // A null data object is taken as an empty clipboard, not a failure, so it is not
                // retried.
                if (data == null)
                {
                    return string.Empty;
                }
                if (data.GetDataPresent(System.Windows.Forms.DataFormats.UnicodeText))
                {
                    // Unicode text wins over OEM and ANSI text, which can lose characters.
                    return (string) data.GetData(System.Windows.Forms.DataFormats.UnicodeText, true)! ?? string.Empty;
                }
                if (data.GetDataPresent(System.Windows.Forms.DataFormats.OemText))
                {
                    return (string) data.GetData(System.Windows.Forms.DataFormats.OemText, true)! ?? string.Empty;
                }
                if (data.GetDataPresent(System.Windows.Forms.DataFormats.Text))
                {
                    return (string) data.GetData(System.Windows.Forms.DataFormats.Text, true)! ?? string.Empty;
                }

                // A single space lets callers treat image-only content as non-empty without
                // reading the image.
                if (spaceIfImageContent
                    && (data.GetDataPresent(System.Windows.Forms.DataFormats.Bitmap)
                        || data.GetDataPresent(System.Windows.Forms.DataFormats.Tiff)
                        || data.GetDataPresent(System.Windows.Forms.DataFormats.Dib)))
                {
                    return " ";
                }

                return string.Empty;
            }
            catch (COMException e) when (attempt < 3)
            {
                log.Warn("Clipboard busy while reading text (attempt {}/{}), retrying", attempt, 3, e);
                PumpingSleep(10);
            }
            catch (Exception e)
            {
                log.Warn("Error getting clipboard content as text", e);
                return string.Empty;
            }
        }

        return string.Empty;
    }

    [STAThread]
    public static void CopyToClipboard(string text)
    {
        DataPackage dataPackage = new();
        dataPackage.SetText(text);
        int setAttempts = 1;

        while (true)
        {
            try
            {
                Clipboard.SetContent(dataPackage);
            }
            catch (COMException e) when (e.ErrorCode == ClipboardCantOpenHr && setAttempts < 3)
            {
                PumpingSleep(10);
                setAttempts++;
                continue;
            }
            break;
        }
        TryFlushClipboard();
    }

    public static string ExtractPlainText(string text, string mimeType)
    {
        if (CoreLibManager.IsHtml(mimeType))
        {
            text = HtmlTextExtractor.ToPlainText(text);
        }
        else if (CoreLibManager.IsRichText(mimeType))
        {
            text = ExpansionHandler.ExtractPlainTextFromRichText(text);
        }

        return ExpansionSettings.FormatPlainText(text);
    }

    internal static bool OnClipboardChanged()
    {
        try
        {
            if (!IsMonitoringClipboard)
            {
                return false;
            }
            if (IsPasting)
            {
                // Our own clipboard writes must not count as a "change by another process".
                IntPtr owner = WindowsNative.GetClipboardOwner();
                // Our own process shows up as owner right after our set; it is left out so only
                // foreign writes mark the clipboard as changed.
                if (IsOwnProcessWindow(owner))
                {
                    return false;
                }
                // Only the first foreign owner and open window of a paste are recorded; later
                // changes just increase the counter.
                if (_clipboardChangedOwner == IntPtr.Zero)
                {
                    _clipboardChangedOwner = owner;
                    _clipboardChangedOpenWindow = WindowsNative.GetOpenClipboardWindow();
                }
                _clipboardChangedCounter++;
                IsClipboardChanged = true;
                return true;
            }
        }
        catch (Exception e)
        {
            log.Warn("Error on clipboard change event handler", e);
        }
        return false;
    }

    private static bool IsOwnProcessWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }
        WindowsNative.GetWindowThreadProcessId(hwnd, out uint pid);
        // A pid of 0 means the lookup failed and is never treated as our own process.
        return pid != 0 && (int)pid == Environment.ProcessId;
    }

    internal static void StopMonitorClipboard()
    {
        IsMonitoringClipboard = false;
        Clipboard.ContentChanged -= ClipboardOnContentChanged;

        _clipboardChangedOwner = IntPtr.Zero;
    }

    internal static void StartMonitorClipboard()
    {
        // State is reset before subscribing, so a change event from the previous paste cannot leak
        // in.
        IsClipboardChanged = false;
        _clipboardChangedOwner = IntPtr.Zero;
        _clipboardChangedCounter = 0;
        IsMonitoringClipboard = true;
        Clipboard.ContentChanged += ClipboardOnContentChanged;
    }

    private static void ClipboardOnContentChanged(object? sender, object e)
        => OnClipboardChanged();

    public static void SendPasteAction()
    {
        SendPaste(false, () => !IsClipboardChanged);
    }

    [STAThread]
    private static void TryFlushClipboard()
    {
        try
        {
            Flush(Windows.ApplicationModel.DataTransfer.Clipboard.Flush);
        }
        catch (Exception e)
        {
            log.Warn("Error flushing clipboard", e);
        }
    }

    // wakeHandle: a handle signalled right when the target consumed the lazy data. The wait
    // loop sleeps until that signal instead of ticking in waitWhileTrue-sized steps.
    private static void SendPaste(bool isBitmap, Func<bool> waitWhileTrue, WaitHandle? wakeHandle = null, bool expectConsumption = false)
    {
        try
        {
            // Reset before pasting, so the consumed flag from an earlier paste cannot end this
            // wait early.
            LazyClipboardProvider.IsConsumed = false;
            IsPasting = true;
            long pasteStartTimestamp = Stopwatch.GetTimestamp();

            PasteAndWait(isBitmap, waitWhileTrue, wakeHandle);
            LogPasteOutcome(isBitmap, expectConsumption, pasteStartTimestamp);
        }
        catch (Exception e)
        {
            log.Warn("Error pasting via clipboard", e);
        }
        finally
        {
            // Cleared even when the paste throws, or later clipboard changes would be charged to a
            // paste that is over.
            IsPasting = false;
        }
    }

    // Logs when our data reached the clipboard but was never read, or when the foreground
    // window is no longer the window the expansion was triggered from (so the synthesised
    // paste keys went elsewhere). Runs after the wait, so its own cost is off the measured
    // paste latency.
    private static void LogPasteOutcome(bool isBitmap, bool expectConsumption, long pasteStartTimestamp)
    {
        try
        {
            int waitMillis = ExpansionSettings.GlobalWaitAfterPasteReady(isBitmap);
            // A wait cap of 0 means nothing was waited on, so no consumption is reported as
            // missed.
            bool notConsumed = expectConsumption && !LazyClipboardProvider.IsConsumed && waitMillis > 0;
            IntPtr target = ExpansionConfig.ActiveExpansionWindowHandle;
            IntPtr foreground = WindowsNative.GetForegroundWindow();
            bool focusMoved = target != foreground;
            if (!notConsumed && !focusMoved)
            {
                return;
            }
            log.Warn("Paste into '{}' [profile '{}'] target window 0x{} ({}), foreground 0x{}{}: {} after {}ms (wait cap {}ms, paste keys {})",
                ExpansionSettings.ActiveProcessName,
                ExpansionSettings.ActiveAppSettingKey,
                target.ToString("X"),
                DescribeWindowClass(target),
                foreground.ToString("X"),
                focusMoved ? " — NOT the target" : "",
                notConsumed ? "data NOT consumed" : "data consumed",
                Math.Round(Stopwatch.GetElapsedTime(pasteStartTimestamp).TotalMilliseconds),
                waitMillis,
                ExpansionSettings.PasteKeys ?? (ExpansionSettings.PasteViaMessage ? "WM_PASTE" : "Ctrl+V"));
        }
        catch (Exception e)
        {
            log.Warn("Error logging paste outcome", e);
        }
    }

    private static string DescribeWindowClass(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return "no window";
        }
        var sb = new System.Text.StringBuilder(128);
        return WindowsNative.GetClassName(hwnd, sb, sb.Capacity) != 0 ? sb.ToString() : "?";
    }

    private static string DescribeWindowOwner(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return "none";
        }
        try
        {
            WindowsNative.GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid != 0)
            {
                using Process process = Process.GetProcessById((int)pid);
                return $"0x{hwnd:X} ({process.ProcessName}, pid {pid})";
            }
        }
        catch
        {
            // process already exited or not accessible
        }
        return $"0x{hwnd:X}";
    }

    private static void PasteAndWait(bool isBitmap, Func<bool> waitWhileTrue, WaitHandle? wakeHandle)
    {
        try
        {
            if (ExpansionSettings.PasteKeys != null)
            {
                Interaction.KeyboardHandler.SendKeys(ExpansionSettings.PasteKeys, ExpansionConfig.ActiveExpansionWindowHandle, ExpansionSettings.WaitBetweenPasteKeyEvents);
            }
            else
            {
                Interaction.KeyboardHandler.TriggerPasteInWindow(ExpansionConfig.ActiveExpansionWindowHandle, isBitmap);
            }
            Wait(ExpansionSettings.GlobalWaitAfterPasteReady(isBitmap), "WaitAfterPasteReady", waitWhileTrue, 1, 10, wakeHandle);
        }
        catch (Exception e)
        {
            log.Warn("Error sending paste", e);
        }
    }


    private static void StoreClipboard()
    {
        if (ExpansionConfig.RestoreClipboardHistoryAfterExpansion)
        {
            lock (Lock)
            {
                try
                {
                    // An older save that has not been restored yet is kept; saving again would
                    // capture our own expansion content as if it were the user's.
                    if (Handle != -1)
                    {
                        return;
                    }

                    if (ClipboardLibWrapper.IsInitialized)
                    {
                        Handle = ClipboardLibWrapper.SaveClipboard();
                        // while another window still holds the clipboard open the save can
                        // transiently return -1 — give it a short grace period instead of
                        // silently losing the user's content from the restore.
                        for (int attempt = 1; Handle == -1 && attempt <= 3 && WindowsNative.GetOpenClipboardWindow() != IntPtr.Zero; attempt++)
                        {
                            PumpingSleep(5);
                            Handle = ClipboardLibWrapper.SaveClipboard();
                        }
                        if (Handle == -1)
                        {
                            // No formats and still -1 means the clipboard really was
                            // empty (nothing to restore); otherwise the save genuinely failed
                            // and the user's clipboard cannot be restored.
                            int formatCount = WindowsNative.CountClipboardFormats();
                            if (formatCount > 0)
                            {
                                log.Warn("Clipboard could not be saved ({} formats present, held open by {}): it will not be restored after the expansion",
                                         formatCount, DescribeWindowOwner(WindowsNative.GetOpenClipboardWindow()));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Warn("Error saving clipboard", e);
                }
            }
        }
        else
        {
            _ = Handle;
        }
    }

    public static void RestoreClipboardAsync()
    {
        if (Handle != -1)
        {
            ObserveFaults(RunAsync(() => DoRestoreClipboard()), "Clipboard restore");
        }
    }

    // Early restore, scheduled as soon as the expansion data has arrived: the restore then
    // runs without the pre-restore wait. The pending counter lets WaitForPendingEarlyRestore
    // hold key events back (bounded by EarlyRestoreMaxKeyBlockMs) while it is in flight.
    public static void TryEarlyRestore(string reason)
    {
        // No early restore while an expansion is being set up, pasted or run, because it would
        // overwrite content that has not been pasted yet.
        if (Handle == -1 || Started || IsPasting || ExpansionConfig.IsExpanding)
        {
            return;
        }

        // Only the 0-to-1 step resets the event, so overlapping early restores share one signal,
        // which is set again when the last one finishes.
        if (Interlocked.Increment(ref _pendingEarlyRestores) == 1)
        {
            _earlyRestoreDone.Reset();
        }

        int released = 0;
        void ReleasePendingRestore()
        {
            // Both the delegate's finally and the continuation call this; the exchange makes sure
            // only the first call decrements the counter.
            if (Interlocked.Exchange(ref released, 1) != 0)
            {
                return;
            }
            if (Interlocked.Decrement(ref _pendingEarlyRestores) == 0)
            {
                _earlyRestoreDone.Set();
            }
        }

        try
        {
            RunAsync(delegate {
                try
                {
                    DoRestoreClipboard(skipPreWait: true);
                }
                finally
                {
                    ReleasePendingRestore();
                }
            }).ContinueWith(t => {
                if (t.IsFaulted)
                {
                    log.Warn("Early clipboard restore failed: {}", t.Exception?.GetBaseException().Message);
                }
                // Covers a fault before the delegate ran, when its finally never ran and so never
                // released the count.
                ReleasePendingRestore();
            }, TaskScheduler.Default);
        }
        catch (Exception e)
        {
            // If queuing throws, no continuation will run, so the count is released here to keep
            // the gate from waiting on a restore that never starts.
            ReleasePendingRestore();
            log.Warn("Could not queue early clipboard restore", e);
        }
    }

    // Logs a scheduled task that faulted, so the fault is observed.
    private static void ObserveFaults(Task task, string what)
    {
        task.ContinueWith(t => log.Warn("{} failed: {}", what, t.Exception?.GetBaseException().Message),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    // Pre-paste gate: awaits an in-flight early restore, but never blocks longer
    // than EarlyRestoreMaxKeyBlockMs (keeps the hook responsive).
    public static void WaitForPendingEarlyRestore()
    {
        if (Volatile.Read(ref _pendingEarlyRestores) == 0)
        {
            return;
        }
        if (!ExpansionConfig.BlockKeysDuringEarlyRestore)
        {
            return;
        }

        // The deadline spans the whole loop: spurious wakeups must not reset the budget.
        long deadline = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency + EarlyRestoreMaxKeyBlockMs;
        while (Volatile.Read(ref _pendingEarlyRestores) > 0)
        {
            long left = deadline - Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
            if (left <= 0)
            {
                log.Warn("Early clipboard restore still running after {}ms — delivering the held key event to keep the keyboard hook responsive", EarlyRestoreMaxKeyBlockMs);
                return;
            }
            // The event is set while the counter is still nonzero, so it is stale; without the
            // reset, Wait would return at once and the loop would spin.
            if (_earlyRestoreDone.IsSet)
            {
                // a new early restore began between checks: re-arm and keep waiting
                _earlyRestoreDone.Reset();
                continue;
            }
            _earlyRestoreDone.Wait((int)left);
        }
    }

    // Attempts an immediate restore of any pending expansion clipboard without the pre-restore wait.
    // Returns true when nothing is pending anymore.
    public static bool ForceRestorePendingClipboard(string reason)
    {
        if (Handle == -1)
        {
            return true;
        }
        if (Started || IsPasting)
        {
            // an expansion is in flight: restoring now would corrupt it
            return false;
        }
        // The checks are repeated under the lock, because a concurrent restore may have cleared
        // Handle after the unlocked check.
        lock (Lock)
        {
            if (Handle == -1)
            {
                return true;
            }
            if (ClipboardLibWrapper.IsInitialized && TryRestoreClipboard(Handle, settleMillis: 0))
            {
                // Handle goes back to -1 only after a successful restore, so a failed one keeps it
                // for a retry.
                Handle = -1;
                return true;
            }
            log.Warn("Could not force-restore clipboard ({}) — keeping saved handle {} for a later retry", reason, Handle);
            return false;
        }
    }

    private static async Task RunAsync(Action action)
    {
        var op = Utils.ExpansionWorker.InvokeAsync(action);
        if (op != null)
        {
            await op.Task;
        }
    }

    // Reschedules a postponed restore once the expansion queue has drained.
    internal static void OnWorkItemFinished()
    {
        // Rescheduled only once the queue is empty, so each deferral waits for the last queued
        // expansion rather than firing between items.
        if (!_restoreDeferred || Utils.ExpansionWorker.HasQueuedWork)
        {
            return;
        }
        // Cleared before the restore is scheduled, so a deferral set by that restore is not lost.
        _restoreDeferred = false;
        RestoreClipboardAsync();
    }

    // Restore delay based on when the target consumed our data, not on a fixed delay:
    // only the part of the configured delay that has not yet elapsed since consumption.
    public static int ComputeRestoreDelay(int configuredDelayMs, long millisSinceConsumed)
    {
        // At least 1 ms, so a zero or negative setting still yields a positive delay.
        int configured = Math.Max(1, configuredDelayMs);
        if (millisSinceConsumed >= configured)
        {
            // long.MaxValue is taken as "never consumed", which gets the full configured delay;
            // any real age at or past the delay gets only 1 ms.
            return millisSinceConsumed == long.MaxValue ? configured : 1;
        }
        // Example: configured 200 ms, consumed 150 ms ago, gives a 50 ms delay; a negative age is
        // treated as 0, giving the full 200 ms.
        return (int)Math.Max(1, configured - Math.Max(0, millisSinceConsumed));
    }

    // skipPreWait: used by the early restore, which skips the pre-restore wait and the settle wait.
    private static void DoRestoreClipboard(bool skipPreWait = false)
    {
        // While an expansion is queued, postpone the restore: it is rescheduled once
        // the pending expansions are done.
        bool yieldToQueued = !skipPreWait && ExpansionConfig.SkipRestoreWhenExpansionQueued;
        lock (Lock)
        {
            try
            {
                if (yieldToQueued && Utils.ExpansionWorker.HasQueuedWork)
                {
                    DeferRestore("an expansion is already queued");
                    return;
                }
                if (!skipPreWait)
                {
                    Wait(
                        ComputeRestoreDelay(ExpansionSettings.WaitBeforeClipboardRestore + ExpansionSettings.GlobalWait, LazyClipboardProvider.MillisSinceConsumed),
                        "WaitBeforeRestoreClipboard",
                        () => !yieldToQueued || !Utils.ExpansionWorker.HasQueuedWork,
                        minWaitMillis: 1,
                        maxRetry: 10,
                        wakeHandle: yieldToQueued ? Utils.ExpansionWorker.QueuedWorkWaitHandle : null);
                    // Checked again after the wait, which returns early when work is queued, so
                    // the restore is deferred instead of running over the new expansion.
                    if (yieldToQueued && Utils.ExpansionWorker.HasQueuedWork)
                    {
                        DeferRestore("an expansion was queued while waiting to restore");
                        return;
                    }
                }
                // An expansion started during the wait; restoring now would overwrite its
                // clipboard content.
                if (Started)
                {
                    return;
                }
                if (Handle == -1)
                {
                    // restore was already done
                    return;
                }
                // Let the target app finish its own clipboard access before overwriting.
                int settleMillis = skipPreWait ? 0 : Math.Max(1, ExpansionSettings.GlobalWaitAfterPasteReady(false));
                // One wait that returns early only when an expansion queues.
                if (yieldToQueued)
                {
                    if (Utils.ExpansionWorker.QueuedWorkWaitHandle.WaitOne(settleMillis))
                    {
                        DeferRestore("an expansion was queued during the restore settle wait");
                        return;
                    }
                    settleMillis = 0;
                }
                if (ClipboardLibWrapper.IsInitialized)
                {
                    // On failure keep Handle so a later retry can still restore it.
                    if (TryRestoreClipboard(Handle, settleMillis))
                    {
                        Handle = -1;
                    }
                    else
                    {
                        log.Warn("Could not restore clipboard — keeping saved handle {} for a later retry", Handle);
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn("Error restoring clipboard", e);
            }
        }
    }

    // A restore postponed because an expansion is queued: the drain notification
    // (OnWorkItemFinished) reschedules it.
    private static void DeferRestore(string reason)
    {
        _restoreDeferred = true;
    }

    // The native restore can race the target app's own clipboard access, so it is retried
    // a fixed number of times with a short pause in between. Non-negative results count as
    // success; a negative result keeps the saved handle.
    private static bool TryRestoreClipboard(int handle, int settleMillis)
    {
        if (settleMillis > 0)
        {
            PumpingSleep(settleMillis);
        }
        int lastResult = -1;
        // Fixed at 10 attempts 10 ms apart, about 100 ms plus the settle time before it gives up.
        for (int attempt = 1; attempt <= RestoreRetryAttempts; attempt++)
        {
            lastResult = ClipboardLibWrapper.RestoreClipboard(handle, 0);
            if (lastResult >= 0)
            {
                if (attempt > 1)
                {
                    log.Info("Clipboard restore succeeded on attempt {}/{} (result {})", attempt, RestoreRetryAttempts, lastResult);
                }
                return true;
            }
            PumpingSleep(RestoreRetryIntervalMillis);
        }
        log.Warn("Clipboard restore gave up after {} attempts with result {}", RestoreRetryAttempts, lastResult);
        return false;
    }

    internal static void Flush(Action flush)
    {
        var successfullyFlushed = false;
        var attempt = 0;
        while (!successfullyFlushed && attempt < FlushMaxAttempts)
        {
            try
            {
                attempt++;
                flush.Invoke();
                successfullyFlushed = true;
            }
            catch (COMException e) when (e.ErrorCode == ClipboardCantOpenHr || e.ErrorCode == UnspecifiedErrorHr)
            {
                // Clipboard busy / open by another process; retry.
                var owner = WindowsNative.GetClipboardOwner();
                log.Warn("Clipboard busy on flush (hr={}, owner={}), retry {}/{}", e.ErrorCode, DescribeWindowOwner(owner), attempt, FlushMaxAttempts);
                // The backoff grows with the attempt: 1 ms, then 2 ms, up to 10 ms, over at most
                // 15 attempts.
                Wait(Math.Min(10, attempt), "Flush clipboard busy");
            }
            catch (Exception e)
            {
                log.Warn("Flushing clipboard failed with {}, retry {}/{}", e, attempt, FlushMaxAttempts);
                Wait(Math.Min(10, attempt), "Flush exception");
            }
        }
        if (!successfullyFlushed)
        {
            log.Warn("Could not flush clipboard within {} retries — out-of-process readers may not see the expansion, so a clipboard paste can insert nothing until the clipboard is free",
                     attempt);
        }
    }

    // millis is the max time to wait (Wait time * WaitRetries)
    // waitWhileTrue spares waiting when the function is already `false` at first call
    // minWaitMillis is the min time to wait (default 0)
    // maxRetry is the max retry number to call waitWhileTrue (default 10)
    // wakeHandle, when given, ends each sleep as soon as it is signalled; the condition is
    // still re-checked afterwards.
    // Default 10*100ms + ~100ms if repeat=10, delay=100ms and min=1
    public static void Wait(int millis, string action, Func<bool>? waitWhileTrue = null, int minWaitMillis = 0, int maxRetry = 10, WaitHandle? wakeHandle = null)
    {
        // A zero or negative budget means no wait at all, even when minWaitMillis is set.
        if (millis <= 0)
        {
            return;
        }

        // A zero or negative maxRetry would divide by zero below and skip the loop, so at least
        // one check always runs.
        maxRetry = Math.Max(1, maxRetry);
        int remainingMillis = millis;
        if (minWaitMillis > 0)
        {
            SleepOrWake(minWaitMillis, wakeHandle);
            remainingMillis -= minWaitMillis;
            // Clamped back up to minWaitMillis, so with millis 1 and minWaitMillis 1 one more
            // slice still follows instead of none.
            remainingMillis = Math.Max(minWaitMillis, remainingMillis);
        }
        if (waitWhileTrue == null)
        {
            if (remainingMillis > 0)
            {
                PumpingSleep(remainingMillis);
            }
        }
        else
        {
            // Each slice is the whole budget split across maxRetry checks: millis 100,
            // minWaitMillis 1, maxRetry 10 gives a 10 ms sleep between checks of waitWhileTrue.
            remainingMillis = Math.Max(1, Math.Max(minWaitMillis, remainingMillis) / maxRetry);
            int retries = 0;
            do
            {
                retries++;
                if (!waitWhileTrue())
                {
                    break;
                }
                if (remainingMillis > 0)
                {
                    SleepOrWake(remainingMillis, wakeHandle);
                }
                // Later slices are computed from the full millis rather than from what is left, so
                // the loop can run to about minWaitMillis plus millis in total.
                remainingMillis = Math.Max(1, Math.Max(minWaitMillis, millis) / maxRetry);
            } while (retries < maxRetry);
        }
    }

    // Single sleep primitive for all clipboard/paste waits.
    private static void PumpingSleep(int millis)
        => Utils.StaPump.Sleep(millis);

    // PumpingSleep, but wakes as soon as the given handle is signalled.
    private static void SleepOrWake(int millis, WaitHandle? wake)
    {
        if (wake == null)
        {
            // no wake source: plain pumping sleep
            PumpingSleep(millis);
            return;
        }
        // With a wake handle, a zero wait does nothing rather than pumping.
        if (millis > 0)
        {
            wake.WaitOne(millis);
        }
    }

    // Waits until the clipboard sequence number has moved past the value seen before the set,
    // the clipboard is no longer open elsewhere and the number has stayed stable briefly —
    // at most capMillis.
    private static void WaitForClipboardSettled(int capMillis, uint seqBeforeSet)
    {
        if (capMillis <= 0)
        {
            return;
        }
        // Fixed mode waits the full cap even when the set is already in.
        if (!ExpansionConfig.AdaptiveClipboardWaits)
        {
            // Fixed mode: one plain wait, the seq/open state is not sampled.
            Wait(capMillis, "WaitBeforePasteReady", minWaitMillis: 1);
            return;
        }
        // Loop on the QPC clock; falls out as soon as the set is known to be in.
        long start = Stopwatch.GetTimestamp();
        // Ticks per millisecond times the millisecond count; with a 10 MHz clock, 3 ms becomes
        // 30000 ticks.
        long stable = SettleStableMillis * (Stopwatch.Frequency / 1000);
        long cap = capMillis * (Stopwatch.Frequency / 1000);
        long pollThreshold = SettlePollThresholdMillis * (Stopwatch.Frequency / 1000);
        // Starts at 0, so the first new sequence number always counts as a change and starts the
        // stability timer instead of ending the wait at once.
        uint lastSeq = 0;
        long stableSince = -1;
        while (true)
        {
            long now = Stopwatch.GetTimestamp();
            long elapsed = now - start;
            if (elapsed >= cap)
            {
                return;
            }
            uint seq = WindowsNative.GetClipboardSequenceNumber();
            bool clipboardOpen = WindowsNative.GetOpenClipboardWindow() != IntPtr.Zero;
            // Before our set shows up, and while any window still holds the clipboard open, the
            // stability timer stays reset; leaving here needs a new sequence number seen unchanged
            // for SettleStableMillis.
            if (seq == seqBeforeSet || clipboardOpen)
            {
                lastSeq = seq;
                stableSince = -1;
            }
            else if (seq != lastSeq)
            {
                lastSeq = seq;
                stableSince = now;
            }
            else if (now - stableSince >= stable)
            {
                return;
            }
            // Precise sleeps at first, plain pumping sleeps once the poll threshold has passed.
            if (elapsed < pollThreshold)
            {
                Utils.StaPump.PreciseSleep(SettlePollMillis);
            }
            else
            {
                PumpingSleep(SettlePollMillis);
            }
        }
    }

    private static void CopyViaWindowsClipboard(string text, string mimeType)
    {
        var useLazy = ExpansionSettings.UseLazyClipboardProvider && !ExpansionSettings.PasteViaMessage;
        DataPackage dataPackage;
        try
        {
            // with the lazy provider the payload is rendered on the target's request only
            dataPackage = useLazy
                ? LazyClipboardProvider.CreateLazyDataPackage(text, mimeType)
                : CreateDataPackage(text, mimeType);
        }
        catch (Exception e)
        {
            // preparing the content failed: fall back instead of pasting nothing
            log.Warn("Could not prepare the clipboard content", e);
            FallBackAfterFailedClipboardWrite(text, mimeType, bitmap: false);
            return;
        }

        if (!SetClipboardContentAndSendPaste(dataPackage, bitmap: false, useLazy))
        {
            FallBackAfterFailedClipboardWrite(text, mimeType, bitmap: false);
        }
    }

    private static DataPackage CreateDataPackage(string text, string mimeType)
    {
        DataPackage dataPackage = new() { RequestedOperation = DataPackageOperation.None, Properties = { Title = "Direct Loaded Content", Description = "Content is provided directly to clipboard" } };
        // HTML is preferred over RTF when both are enabled; plain text is always added below, so
        // targets without rich formats still get content.
        if (CoreLibManager.IsHtml(mimeType) && ExpansionSettings.HtmlSupport)
        {
            dataPackage.SetData(StandardDataFormats.Html, HtmlFormatHelper.CreateHtmlFormat(text));
        }
        else if (CoreLibManager.IsHtml(mimeType) && ExpansionSettings.RtfSupport)
        {
            // Convert HTML to RTF
            string rtf = ExpansionHandler.ConvertHtmlToRtf(text);
            // An empty conversion adds no RTF format, and the plain text alone is left.
            if (!string.IsNullOrEmpty(rtf))
            {
                dataPackage.SetData(StandardDataFormats.Rtf, rtf);
            }
        }
        else if (CoreLibManager.IsRichText(mimeType) && ExpansionSettings.RtfSupport)
        {
            dataPackage.SetData(StandardDataFormats.Rtf, text);
        }
        dataPackage.SetData(StandardDataFormats.Text, ExtractPlainText(text, mimeType));
        return dataPackage;
    }

    private static DataPackage CreateBitmapDataPackage(RandomAccessStreamReference imageStream)
    {
        DataPackage dataPackage = new() { RequestedOperation = DataPackageOperation.None, Properties = { Title = "Direct Loaded Content", Description = "Bitmap is provided directly to clipboard" } };
        if (imageStream != null)
        {
            dataPackage.SetData(StandardDataFormats.Bitmap, imageStream);
        }
        return dataPackage;
    }


    private static bool SetClipboardContentAndSendPaste(DataPackage dataPackage, bool bitmap, bool useLazy)
    {
        // Set the content bounded by one time budget (10 ms between attempts): the owner
        // usually releases the clipboard milliseconds later, so retrying beats giving up.
        int attempts = 0;
        // Taken before the set, so the settle wait can tell our write apart from the state that
        // was already there.
        uint seqBeforeSet = WindowsNative.GetClipboardSequenceNumber();
        bool clipboardContentSet = ClipboardWriteRetry.TryWithin(() => {
            attempts++;
            try
            {
                return Clipboard.SetContentWithOptions(dataPackage, _contentOptions);
            }
            catch (Exception)
            {
                // another process may be accessing the clipboard; retry
                throw;
            }
        }, ClipboardSetBudgetMillis, 10, PumpingSleep,
        delegate() {
            // Timestamp turned into milliseconds; the multiply comes first so sub-millisecond
            // precision is not lost to integer division.
            return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;  // ms
        });
        if (!clipboardContentSet)
        {
            // Pasting anyway would repeat the last clipboard content — worse than giving up.
            log.Warn("Could not set clipboard content within {} ms ({} attempts) — not pasting, to avoid pasting stale clipboard content", ClipboardSetBudgetMillis, attempts);
            return false;
        }
        long waitStart = Stopwatch.GetTimestamp();
        // Let pending clipboard changes settle before pasting (target app may be busy)
        WaitForClipboardSettled(ExpansionSettings.GlobalWaitBeforePasteReady, seqBeforeSet);
        // The non-lazy package is flushed so the data is still there for other processes once it
        // is pasted.
        if (!useLazy)
        {
            TryFlushClipboard();
        }
        // The lazy provider renders the clipboard at paste time — no flush needed.

        // Optional extra paste-ready wait: only wait whatever remains of it since the set.
        int minWaitBeforePaste = ExpansionSettings.MinWaitBeforePaste;
        if (minWaitBeforePaste > 0)
        {
            // Counted from after the set, so the settle and flush time already spent counts toward
            // MinWaitBeforePaste.
            long waitElapsed = (Stopwatch.GetTimestamp() - waitStart) * 1000 / Stopwatch.Frequency;
            if (waitElapsed < minWaitBeforePaste)
            {
                PumpingSleep((int)(minWaitBeforePaste - waitElapsed));
            }
        }

        // With the lazy provider the wait after paste ends as soon as the target reads the data;
        // otherwise it runs the full wait.
        SendPaste(bitmap, () => {
            if (useLazy && LazyClipboardProvider.IsConsumed)
            {
                return false;
            }
            return true;
        }, useLazy ? LazyClipboardProvider.ConsumedWaitHandle : null, expectConsumption: useLazy);
        return true;
    }

    // The content could not be handed over to the clipboard: type it instead when the
    // content can be typed, otherwise report that the clipboard was unavailable.
    private static void FallBackAfterFailedClipboardWrite(string? text, string mimeType, bool bitmap)
    {
        // Only text that the fallback rule marks as typeable is typed; a null text, as for images,
        // always reports that the clipboard was unavailable.
        if (text != null && ClipboardWriteRetry.ChooseFallback(mimeType, bitmap) == ClipboardWriteRetry.Fallback.TypeAsText)
        {
            log.Warn("The clipboard stayed busy — typing the expansion instead ({} characters)", text.Length);
            Interaction.KeyboardHandler.SendText(text);
        }
        else
        {
            log.Warn("The clipboard stayed busy and this content cannot be typed — nothing was inserted");
            ExpansionConfig.NotifyClipboardUnavailable();
        }
    }

}
