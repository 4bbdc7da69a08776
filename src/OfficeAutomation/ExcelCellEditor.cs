using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using TypinatorExpansion.External;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.OfficeAutomation;

/// <summary>
/// Detects and edits Excel's interior cell editor — the native text box shown while a cell is
/// being edited in place.
///
/// <para>The editor is reached over UI Automation: the current selection is collapsed to its
/// start, both endpoints are moved by character, and the result is applied with Select().
/// </para>
/// </summary>
internal static class ExcelCellEditor
{
    private static readonly Log log = new();

    private const string CellEditorWindowClass = "EXCEL6";

    /// <summary>
    /// Upper bound on the cross-process caret move, so a slow or wedged Excel target cannot hold
    /// the calling thread indefinitely.
    /// </summary>
    private const int CaretMoveTimeoutMs = 800;

    /// <summary>Shared between the caller and the worker so that exactly one side wins.</summary>
    private sealed class CaretMoveGate
    {
        /// <summary>
        /// 0 means undecided, 1 means committed by the worker, 2 means abandoned by the caller.
        /// Once it leaves 0 it never changes again.
        /// </summary>
        private int _state;

        /// <summary>Worker side: commit to moving, blocking an abandon. False if already abandoned.</summary>
        public bool TryCommit() => Interlocked.CompareExchange(ref _state, 1, 0) == 0;

        /// <summary>Caller side: give up, blocking a commit. False if already committed.</summary>
        public bool TryAbandon() => Interlocked.CompareExchange(ref _state, 2, 0) == 0;
    }

    /// <summary>
    /// AutomationId of the interior cell editor's text box.
    /// </summary>
    private const string CellEditAutomationId = "CellEdit";

    /// <summary>
    /// True when the focused window of the foreground window's thread has the cell editor's
    /// window class, meaning the user is typing into a cell.
    /// </summary>
    internal static bool IsFocused()
    {
        try
        {
            IntPtr foreground = WindowsNative.GetForegroundWindow();
            if (foreground == IntPtr.Zero)
                return false;

            // Zero means the window handle went stale between the two calls.
            uint threadId = WindowsNative.GetWindowThreadProcessId(foreground, out _);
            if (threadId == 0)
                return false;

            // cbSize must be set before the call, or GetGUIThreadInfo fails.
            var info = new GuiThreadInfo { cbSize = (uint)Marshal.SizeOf<GuiThreadInfo>() };
            if (!WindowsNative.GetGUIThreadInfo(threadId, ref info) || info.hwndFocus == IntPtr.Zero)
                return false;

            var className = new StringBuilder(64);
            // Class names longer than 63 characters are truncated and so never match; the one
            // compared here is shorter.
            WindowsNative.GetClassName(info.hwndFocus, className, className.Capacity);

            return string.Equals(className.ToString(), CellEditorWindowClass, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Moves the cell editor's caret left by <paramref name="count"/> characters, returning false
    /// when the editor cannot be reached, so the caller can fall back to synthetic key presses.
    /// </summary>
    /// <remarks>
    /// Takes the current selection, clones it, collapses it to its start, moves both endpoints
    /// left, then applies it with Select().
    ///
    /// <para>The whole thing runs under <see cref="CaretMoveTimeoutMs"/>, because it is a live
    /// cross-process round trip. On timeout this returns false only after winning the gate
    /// against the worker, so no straggler can still act afterwards; if the worker already
    /// committed, this waits for it instead.</para>
    /// </remarks>
    internal static bool TryMoveCaretLeft(int count)
    {
        // A zero or negative count is refused rather than treated as a no-op success, so the
        // caller falls back.
        if (count <= 0)
            return false;
        try
        {
            // Captured on the calling thread before the hop, so the worker searches the window
            // that was in front when called.
            IntPtr foreground = WindowsNative.GetForegroundWindow();
            if (foreground == IntPtr.Zero)
                return false;

            var gate = new CaretMoveGate();
            var task = System.Threading.Tasks.Task.Run(() => MoveCaretLeftCore(foreground, count, gate));
            // A timeout alone is not final: the worker may be mid-flight and about to Select().
            if (!task.Wait(CaretMoveTimeoutMs))
            {
                // Winning here guarantees the worker's TryCommit fails, so no caret move happens
                // after false is returned.
                if (gate.TryAbandon())
                    return false;

                // The worker won the gate, so it is exactly one Select() from done; it is waited for
                // without a limit, as a false would let the caller move the caret a second time.
                task.Wait();
            }
            // Result is read only after Wait returned true; worker exceptions are caught below as
            // false.
            return task.Result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool MoveCaretLeftCore(IntPtr window, int count, CaretMoveGate gate)
    {
        AutomationElement? editor = FindEditor(window);
        if (editor is null || !editor.TryGetCurrentPattern(TextPattern.Pattern, out object pattern))
            return false;

        TextPatternRange[] selection = ((TextPattern)pattern).GetSelection();
        // Zero ranges (no caret) or several ranges leave the caret position ambiguous, so the call
        // gives up.
        if (selection.Length != 1)
            return false;

        // Clone so the collapse and moves do not alter the live selection range.
        TextPatternRange caret = selection[0].Clone();
        // Collapses to the start: a selected block then moves left from its left edge, not its
        // right.
        caret.MoveEndpointByRange(TextPatternRangeEndpoint.End, caret, TextPatternRangeEndpoint.Start);
        // Both endpoints move by the same count, keeping the range empty. At the text start each
        // endpoint stops at offset 0.
        caret.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -count);
        caret.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, -count);

        // The one place this worker can still alter user state. Checked at the last instruction
        // rather than at method entry: the calls before it are cross-process round trips during
        // which a timeout decision can land.
        if (!gate.TryCommit())
            return false;

        caret.Select();
        return true;
    }

    /// <summary>
    /// The cell editor's text box. Searched below the parent of the focused element first, with a
    /// window-wide fallback.
    /// </summary>
    private static AutomationElement? FindEditor(IntPtr window)
    {
        var byId = new System.Windows.Automation.PropertyCondition(
            AutomationElement.AutomationIdProperty, CellEditAutomationId);

        AutomationElement? editor = null;

        // Read once: FocusedElement is live per access, so it can change between two reads, and a
        // re-read could hand GetParent null.
        AutomationElement? focused = AutomationElement.FocusedElement;
        // Parent, not focused: the focused element may itself be the editor or a sibling of it.
        AutomationElement? parent = focused is null ? null : TreeWalker.ControlViewWalker.GetParent(focused);
        if (parent is not null)
            editor = parent.FindFirst(TreeScope.Descendants, byId);

        // Also reached when the parent search found nothing. FromHandle throws for a dead window,
        // and the caller's catch turns that into false.
        return editor ?? AutomationElement.FromHandle(window)
            .FindFirst(TreeScope.Descendants, byId);
    }
}
