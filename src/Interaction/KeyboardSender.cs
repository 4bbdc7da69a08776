using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TypinatorExpansion.Diagnostics;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.External;
using TypinatorExpansion.Logging;
using TypinatorExpansion.OfficeAutomation;
using TypinatorExpansion.Utils;

namespace TypinatorExpansion.Interaction;

internal static class KeyboardSender
{
    private static readonly Log log = new Log();

    /// <summary>
    /// Set by each delete call to the path that handled it, so the next call reads the mode of the
    /// most recent delete.
    /// </summary>
    internal static string LastDeleteMode { get; private set; } = "none";

    /// <summary>
    /// True while <see cref="SendInput"/> is dispatching synthesized keystrokes into
    /// the focused window. The low-level keyboard hook reads this (lock-free).
    /// </summary>
    internal static bool IsSendingKeys => Volatile.Read(ref _sendInputDepth) > 0;

    // Ref-counted nested send windows.
    private static int _sendInputDepth;

    // Waits up to this long are spun instead of slept.
    const int PreciseWaitMaxMillis = 10;

    // Pause between the segments that hold the two UTF-16 code-unit events of an astral
    // character (emoji), so the target control commits the high half before the low half
    // arrives. Legacy native edit controls otherwise drop the pair.
    const int AstralCharPauseMs = 10;

    /// <summary>
    /// Await a calibrated delay. ≤10ms is a high-resolution spin for code that genuinely
    /// needs sub-frame spacing; anything longer uses <see cref="StaPump.Sleep"/>.
    /// </summary>
    public static void WaitMillis(int millis)
    {
        if (millis <= 0) return;
        if (millis <= PreciseWaitMaxMillis)
            PreciseWait(millis);
        else
            StaPump.Sleep(millis);
    }

    private static void PreciseWait(int millis)
    {
        // Converts milliseconds to Stopwatch ticks; at a 10 MHz frequency a 5 ms wait is 5 *
        // 10,000 = 50,000 ticks. Only waits of at most PreciseWaitMaxMillis get here, so the
        // product stays far inside long range.
        long ticks = millis * (Stopwatch.Frequency / 1000);
        Stopwatch sw = Stopwatch.StartNew();
        // Thread.Yield returns false when no other thread is ready to run; only then does the loop
        // spin briefly instead of giving up the slice.
        while (sw.ElapsedTicks < ticks)
        {
            // Hand the timeslice away rather than burning it — avoids starving
            // the injector's worker thread or the keyboard/mouse hook callbacks.
            if (!Thread.Yield())
                Thread.SpinWait(100);
        }
    }

    /// <summary>
    /// Sends a key code with additional flags through SendInput API with an optional wait time
    /// </summary>
    /// <param name="keyCode">Key code to send</param>
    /// <param name="flags">Flags for key</param>
    /// <param name="waitBetweenEvents"></param>
    internal static void SendKeyInternal(int keyCode, KeyEvents flags, int waitBetweenEvents = 0)
    {
        Input[] input = [CreateKeyEvent(keyCode, 0, flags)];
        SendInput(input, waitBetweenEvents);
    }

    /// <summary>
    /// -1 is never a real owner handle, so the first call always performs the lookup.
    /// </summary>
    private static IntPtr _scintillaCacheOwner = new IntPtr(-1);
    private static IntPtr _scintillaChild = IntPtr.Zero;

    // Characters that are sent as virtual keys instead of Unicode events.
    private static readonly char[] VkSentChars = ['\r', '\n', '\t', '\b', '↩'];

    const int WM_GETTEXTLENGTH = 0x000E;
    const int EM_GETSEL = 0x00B0;
    const int WM_KEYDOWN = 0x0100;
    const int WM_KEYUP = 0x0101;
    const int WM_PASTE = 0x0302;
    const int SCI_DELETEBACK = 2326;
    const int SMTO_ABORTIFHUNG = 2;
    const int SEND_MESSAGE_TIMEOUT_MS = 1000;

    // Window classes that accept WM_PASTE.
    private static readonly string[] PasteCapableClasses =
    [
        "RichEditD2DPT", // Direct2D rich edit
        "RICHEDIT50W", // RichEdit 5.0
        "RICHEDIT60W", // RichEdit 6.0
        "RichEdit20W", // RichEdit 2.0
        "RichEdit20A", // RichEdit 2.0 ANSI
        "Edit", // Win32 plain edit
        "RichEdit20WPT"
    ];

    /// <summary>
    /// Deletes <paramref name="count" /> characters before the cursor, using the first delete method that applies
    /// </summary>
    public static bool SendDelete(int count, ModifierStateTracker modifiers, int waitBetweenEvents = 0,
        bool forceBackspace = false)
    {
        LastDeleteMode = "none";
        // A zero count succeeds at once and leaves LastDeleteMode as "none".
        if (count == 0) return true;

        if (OfficeAutomationManager.SendDelete(count))
        {
            LastDeleteMode = "office-automation";
            return true;
        }

        // Only delete what a partial Office delete left over.
        count = OfficeAutomationManager.RemainingAfterPartialDelete(
            count, GenericOfficeAutomation.PartiallyDeletedCount);

        if (SendDeleteToScintilla(count))
        {
            LastDeleteMode = "scintilla";
            return true;
        }

        if (ExpansionSettings.PasteViaMessage && SendDeleteViaMessage(count))
        {
            LastDeleteMode = "message";
            return true;
        }

        // Shift+Left selection is default for paste — faster, fewer user-visible effects
        bool ok;
        // Shift+Left selects the abbreviation instead of erasing it, which relies on the typed or
        // pasted text that follows replacing the selection.
        if (!forceBackspace && !ExpansionSettings.DeleteViaBackspace)
        {
            LastDeleteMode = "shift-left selection";
            ok = SendInputs(count: count, virtualKeyCode: (int)VirtualKeyCodes.Left,
                modifiers, modifierDown: VirtualKeyCodes.LeftShift, withUp: true,
                waitBetweenEvents: waitBetweenEvents);
        }
        else
        {
            LastDeleteMode = "backspace";
            ok = SendInputs(count: count, virtualKeyCode: (int)VirtualKeyCodes.Back,
                modifiers, withUp: true, waitBetweenEvents: waitBetweenEvents);
        }

        // Teams gets an extra wait scaled by count after the key burst is sent.
        if (ExpansionSettings.IsTeams)
            TeamsOfficeAutomation.WaitAfterKeydown(count);

        return ok;
    }

    // Finds the Scintilla editor child of the expansion window, if there is one.
    private static IntPtr GetScintillaChild(IntPtr owner)
    {
        // The child HWND is stable for a window's lifetime, so repeated deletes
        // avoid looking it up again.
        if (owner != _scintillaCacheOwner)
        {
            _scintillaChild = owner == IntPtr.Zero ? IntPtr.Zero
                : WindowsNative.FindWindowEx(owner, IntPtr.Zero, "Scintilla", null);
            _scintillaCacheOwner = owner;
        }
        return _scintillaChild;
    }

    private static bool SendDeleteToScintilla(int count)
    {
        IntPtr child = GetScintillaChild(ExpansionConfig.ActiveExpansionWindowHandle);
        if (child == IntPtr.Zero) return false;

        // Each SCI_DELETEBACK removes one character. A message that times out is not checked, yet
        // the method still reports success.
        for (int i = 0; i < count; i++)
            WindowsNative.SendMessageTimeout(child, SCI_DELETEBACK, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, SEND_MESSAGE_TIMEOUT_MS, out _);
        return true;
    }

    private static bool SendDeleteViaMessage(int count)
    {
        IntPtr owner = ExpansionConfig.ActiveExpansionWindowHandle;
        IntPtr hwnd = FindPasteCapableControl(owner);
        if (hwnd == IntPtr.Zero) return false;

        // The Backspace virtual key travels in wParam. lParam stays zero, so the control sees no
        // scan code or repeat count.
        IntPtr vkBack = (IntPtr)(int)VirtualKeyCodes.Back;
        for (int i = 0; i < count; i++)
        {
            // WM_KEYDOWN/WM_KEYUP directly to the control — no foreground or focus dependency.
            WindowsNative.SendMessageTimeout(hwnd, WM_KEYDOWN, vkBack, IntPtr.Zero, SMTO_ABORTIFHUNG, SEND_MESSAGE_TIMEOUT_MS, out _);
            WindowsNative.SendMessageTimeout(hwnd, WM_KEYUP, vkBack, IntPtr.Zero, SMTO_ABORTIFHUNG, SEND_MESSAGE_TIMEOUT_MS, out _);
        }

        return true;
    }

    /// <summary>
    /// Types text through simulated key events, instead of using clipboard text paste option
    /// </summary>
    /// <param name="text"></param>
    /// <param name="modifiers">current keyboard hook state for modifiers</param>
    /// <param name="waitBetweenEvents">Milliseconds to wait between key sends</param>
    public static void SendText(string text, ModifierStateTracker modifiers, int waitBetweenEvents = 0)
    {
        // Prefer Office's native typing path: the text lands as ordinary document text
        // and inherits the surrounding formatting, with no input events to lose.
        if (OfficeAutomationManager.SendText(text)) return;

        // Adds 8 spare slots on top of two events per character to leave room for the modifier
        // releases added before the text.
        List<Input> input = new(text.Length * 2 + 8); // each char = keydown + up

        // '\r'/'\n'/'\t'/'\b' route through the virtual-key path, which would pick up
        // modifiers the user is still holding, so those are released first.
        if (HasVkSpecialChars(text))
            KeyboardInputComposer.AppendNeutralizedModifiers(input, modifiers,
                KeyboardInputComposer.GetActiveInterferingModifiers(VirtualKeyCodes.None));

        // Break positions around each surrogate pair, for the per-segment pause below.
        List<int> breaks = [];
        AppendTextInputs(input, text, breaks);

        SendInputInSegments(input.ToArray(), breaks, waitBetweenEvents);
    }

    // Sends inputs, pausing AstralCharPauseMs between segments at
    // each break so queued surrogate halves are handled separately (see
    // AppendTextInputs). A whole SendInput batch is one message burst with no
    // intervening ticks, so the pause is what makes every target act on
    // the pair. Returns whether every segment succeeded.
    private static bool SendInputInSegments(Input[] inputs, List<int> breaks, int waitBetweenEvents = 0)
    {
        if (breaks.Count == 0)
            return SendInput(inputs, waitBetweenEvents); // common non-emoji case: zero overhead

        bool allSucceeded = true;
        int start = 0;
        // Adding inputs.Length as the final break sends the tail after the last emoji. For "a😀b"
        // the breaks are [2, 4, 6], giving the segments [0..2], [2..4], [4..6] and [6..8].
        foreach (int end in breaks.Append(inputs.Length))
        {
            // Skips empty segments. These occur when an emoji is first, giving a break at 0, or
            // when two emoji are adjacent and the same index is added twice.
            if (end <= start) continue;
            // There is no pause before the first segment, so the pause only ever separates one
            // segment from the one before it.
            if (start > 0) WaitMillis(AstralCharPauseMs);
            allSucceeded &= SendInput(inputs.AsSpan(start, end - start).ToArray(), waitBetweenEvents);
            start = end;
        }

        return allSucceeded;
    }

    // Whether the text holds characters that are sent as virtual keys.
    internal static bool HasVkSpecialChars(string text) => text.IndexOfAny(VkSentChars) >= 0;

    // Appends keydown + keyup per character: Enter for '\n', '\r' and '↩', Tab for '\t',
    // Backspace for '\b', and Unicode events for everything else.
    //
    // A surrogate pair (emoji) becomes two code-unit events, each half placed in a segment of
    // its own so the sender can pause between and around them.
    internal static void AppendTextInputs(List<Input> input, string text, List<int>? breaks = null)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char character = text[i];
            // Only a well-formed pair is handled here. A lone or unpaired surrogate drops through
            // to the plain Unicode path and is sent as one code unit.
            if (char.IsHighSurrogate(character) && i + 1 < text.Length &&
                char.IsLowSurrogate(text[i + 1]))
            {
                var low = text[++i];
                // Records the index where this emoji's four events start, where its low half starts
                // and where they end, so each half sits in a segment of its own.
                breaks?.Add(input.Count); // segment end: pause here so the target handles each half separately
                input.Add(CreateKeyEvent(0, character, KeyEvents.Unicode));
                input.Add(CreateKeyEvent(0, character, KeyEvents.KeyUp | KeyEvents.Unicode));
                breaks?.Add(input.Count);
                input.Add(CreateKeyEvent(0, low, KeyEvents.Unicode));
                input.Add(CreateKeyEvent(0, low, KeyEvents.KeyUp | KeyEvents.Unicode));
                breaks?.Add(input.Count);
                continue;
            }

            // '\r', '\n' and '↩' each become one Enter press, so a "\r\n" sequence produces two
            // Enter presses.
            if (character is '\n' or '\r' or '↩')
            {
                input.Add(CreateKeyEvent((int)VirtualKeyCodes.Return));
                input.Add(CreateKeyEvent((int)VirtualKeyCodes.Return, 0, KeyEvents.KeyUp));
                continue;
            }

            if (character == '\t')
            {
                input.Add(CreateKeyEvent((int)VirtualKeyCodes.Tab));
                input.Add(CreateKeyEvent((int)VirtualKeyCodes.Tab, 0, KeyEvents.KeyUp));
                continue;
            }

            if (character == '\b')
            {
                input.Add(CreateKeyEvent((int)VirtualKeyCodes.Back));
                input.Add(CreateKeyEvent((int)VirtualKeyCodes.Back, 0, KeyEvents.KeyUp));
                continue;
            }

            input.Add(CreateKeyEvent(0, character, KeyEvents.Unicode));
            input.Add(CreateKeyEvent(0, character, KeyEvents.KeyUp | KeyEvents.Unicode));
        }
    }

    // Whether deletes and typing can share one SendInput call: not for Scintilla targets
    // (deletes go by message), not when pasting via message, and not when a wait between
    // key events is configured, since one SendInput call has no gap to insert it.
    internal static bool CanBatchDeleteAndType()
    {
        // All four conditions must hold. Scintilla targets are excluded because their deletes are
        // sent by message and could not be part of one SendInput batch with the typing.
        return ExpansionSettings.IsOtherApp &&
               !ExpansionSettings.PasteViaMessage &&
               ExpansionSettings.WaitBetweenKeyEvents == 0 &&
               GetScintillaChild(ExpansionConfig.ActiveExpansionWindowHandle) == IntPtr.Zero;
    }

    /// <summary>
    /// Sends the delete keystrokes, the typed text and optional trailing Left presses in one
    /// <c>SendInput</c> batch, so they can't drift apart. Declined (returns false) when there is nothing
    /// to delete or type, when the text holds virtual-key characters, or when
    /// <see cref="CanBatchDeleteAndType"/> says no.
    /// </summary>
    public static bool TrySendDeleteAndType(int deleteCount, string text, ModifierStateTracker modifiers,
        bool forceBackspace, int trailingLeftPresses = 0)
    {
        // A call with nothing to delete or nothing to type declines, and the caller uses the
        // separate delete and type paths.
        if (deleteCount <= 0 || text.Length == 0) return false;
        // Text with Enter, Tab or Backspace is refused because it would need the modifier release
        // that SendText performs first.
        if (HasVkSpecialChars(text)) return false;
        if (!CanBatchDeleteAndType()) return false;

        bool useBackspace = forceBackspace || ExpansionSettings.DeleteViaBackspace;
        LastDeleteMode = useBackspace ? "batched backspace" : "batched shift-left selection";

        List<Input> input = useBackspace
            ? BuildKeyInputs(deleteCount, (int)VirtualKeyCodes.Back, modifiers,
                VirtualKeyCodes.None, withUp: true, extraCapacity: text.Length * 2 + trailingLeftPresses * 2)
            : BuildKeyInputs(deleteCount, (int)VirtualKeyCodes.Left, modifiers,
                modifierDown: VirtualKeyCodes.LeftShift, withUp: true,
                extraCapacity: text.Length * 2 + trailingLeftPresses * 2);
        List<int> breaks = [];
        AppendTextInputs(input, text, breaks);
        // The trailing Left presses go right behind the typed text in the same batch.
        for (int i = 0; i < trailingLeftPresses; i++)
        {
            input.Add(CreateKeyEvent((int)VirtualKeyCodes.Left));
            input.Add(CreateKeyEvent((int)VirtualKeyCodes.Left, 0, KeyEvents.KeyUp));
        }

        // The result is ignored, so true means the batch was built and sent, not that every event
        // was delivered.
        SendInputInSegments(input.ToArray(), breaks);
        return true;
    }

    /// <summary>
    /// Sends a paste key to a specific window, which makes sense if we don't want to change the user's current focus
    /// </summary>
    /// <param name="windowHandle">Window handle</param>
    /// <param name="isBitmap">True if bitmaps are copied</param>
    /// <param name="modifiers"></param>
    public static void SendPasteKeyToWindow(nint windowHandle, bool isBitmap, ModifierStateTracker modifiers)
    {
        // The paths are tried in order: Office automation, then WM_PASTE, then foreground Ctrl+V
        // as the last resort.
        if (OfficeAutomationManager.Paste(isBitmap)) return;

        if (ExpansionSettings.PasteViaMessage && TryPasteViaMessage(windowHandle, isBitmap))
            return;

        WindowsNative.EnsureForegroundWindow(windowHandle);
        SendKeyWithCtrlDown((int)VirtualKeyCodes.V, modifiers, ExpansionSettings.WaitBetweenPasteKeyEvents);
    }

    // Pastes by sending WM_PASTE to the focused edit control. Returns false on any failure
    // so the caller falls back to Ctrl+V. When the clipboard-holder wait is enabled, a
    // paste that inserted nothing is retried once after the clipboard is free again.
    private static bool TryPasteViaMessage(nint windowHandle, bool isBitmap)
    {
        if (windowHandle == IntPtr.Zero) return false;

        IntPtr hwnd = FindPasteCapableControl(windowHandle);
        if (hwnd == IntPtr.Zero) return false;

        var sw = Stopwatch.StartNew();

        bool clipboardWasBusy = false;
        if (ExpansionConfig.WaitForFreeClipboardBeforePasteMessage)
        {
            // Another process can hold the clipboard open exactly when WM_PASTE is sent —
            // the target then reads nothing. Wait for it to be free first.
            if (!ClipboardHolderWait.WaitUntilFree(ClipboardHolderWait.DefaultMaxMillis, ClipboardHolderWait.DefaultQuietMillis, out int waited, out IntPtr holder))
            {
                clipboardWasBusy = true;
                log.Warn("Clipboard still held open by {} after {}ms — sending WM_PASTE anyway",
                    ClipboardHolderWait.DescribeHolder(holder), waited);
            }
        }

        // The baseline length and selection state are read only when the retry logic is enabled,
        // because ShouldRetryPaste is their only reader.
        int baseline = 0;
        bool selectionEmpty = false;
        if (ExpansionConfig.WaitForFreeClipboardBeforePasteMessage)
        {
            baseline = GetTextLength(hwnd);
            selectionEmpty = HasNoSelection(hwnd);
        }

        if (SendPasteMessage(hwnd) != IntPtr.Zero)
        {
            if (ExpansionConfig.WaitForFreeClipboardBeforePasteMessage)
            {
                int after = GetTextLength(hwnd);
                bool suspectNotReady = ClipboardHolderWait.ShouldRetryPaste(baseline, after, selectionEmpty, isBitmap);
                if (suspectNotReady)
                {
                    // The retry wait uses whatever remains of a 300 ms budget counted from the
                    // start of this method. If 220 ms have already passed, it waits at most 80 ms,
                    // and never a negative amount.
                    ClipboardHolderWait.WaitUntilFree(Math.Max(0, ClipboardHolderWait.RetryMaxMillis - (int)sw.ElapsedMilliseconds), ClipboardHolderWait.DefaultQuietMillis, out int waitedMs, out _);
                    log.Warn("WM_PASTE inserted nothing (text length stayed {}; clipboard held at send: {}) — retrying once after {}ms", baseline,
                        clipboardWasBusy, waitedMs);
                    if (SendPasteMessage(hwnd) == IntPtr.Zero)
                    {
                        log.Warn("WM_PASTE retry to control {} timed out or failed — falling back to Ctrl+V", hwnd);
                        return false;
                    }
                    // A second empty paste is logged but still counts as success, so no Ctrl+V
                    // follows it and nothing is pasted twice.
                    if (GetTextLength(hwnd) == baseline)
                        log.Warn("WM_PASTE retry inserted nothing either", []);
                }
            }
            return true;
        }

        log.Warn("WM_PASTE to control {} timed out or failed — falling back to Ctrl+V", hwnd);
        return false;
    }

    private static IntPtr SendPasteMessage(IntPtr target) =>
        WindowsNative.SendMessageTimeout(target, WM_PASTE, IntPtr.Zero, IntPtr.Zero,
            SMTO_ABORTIFHUNG, SEND_MESSAGE_TIMEOUT_MS, out _);

    // Best-effort, like GetTextLength below: if EM_GETSEL can't answer, report a selection.
    private static bool HasNoSelection(IntPtr control)
    {
        // A timeout or failure reports "selection present", which makes the retry check less
        // likely to fire.
        if (WindowsNative.SendMessageTimeout(control, EM_GETSEL, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 200, out var packed) == IntPtr.Zero)
            return false;
        // EM_GETSEL packs the start into the low word and the end into the high word. For example,
        // 0x00050005 means start 5 and end 5, so there is no selection.
        long value = packed.ToInt64() & 0xFFFFFFFFL;
        if (value == 0xFFFFFFFFL) return false; // EM_GETSEL failure marker
        return (value & 0xFFFF) == (value >> 16); // start == end
    }

    private static int GetTextLength(IntPtr control)
    {
        if (WindowsNative.SendMessageTimeout(control, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 200, out var length) == IntPtr.Zero)
            return -1; // query failed; treat as unknown
        return (int)length;
    }

    // The paste-capable control is the focused control of the window's thread
    // (GUITHREADINFO.hwndFocus), provided it is one of the known edit classes.
    private static IntPtr FindPasteCapableControl(IntPtr owner)
    {
        var threadId = WindowsNative.GetWindowThreadProcessId(owner, out _);
        if (threadId == 0) return IntPtr.Zero;

        // GetGUIThreadInfo fails unless cbSize is set to the size of the structure.
        var info = new GuiThreadInfo { cbSize = (uint)Marshal.SizeOf<GuiThreadInfo>() };
        if (WindowsNative.GetGUIThreadInfo(threadId, ref info) &&
            info.hwndFocus != IntPtr.Zero && IsPasteCapableClass(info.hwndFocus))
        {
            return info.hwndFocus;
        }

        return IntPtr.Zero;
    }

    private static bool IsPasteCapableClass(IntPtr hWnd, StringBuilder? buffer = null)
    {
        // A capacity of 64 is enough for every listed class name. Longer names are cut off and
        // then fail the ordinal match.
        buffer ??= new StringBuilder(64);
        buffer.Clear();
        WindowsNative.GetClassName(hWnd, buffer, buffer.Capacity);
        string className = buffer.ToString();
        for (int i = 0; i < PasteCapableClasses.Length; i++)
            if (string.Equals(className, PasteCapableClasses[i], StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Sends ctrl down, whatever key desired, then ctrl up to a window - needed for pasting in a specific window
    /// </summary>
    /// <param name="keyCode">Inner key to be pressed, should be modified to be pressed while ctrl is down</param>
    /// <param name="modifiers">current keyboard hook state for modifiers</param>
    /// <param name="waitBetweenEvents">Milliseconds to wait between key sends</param>
    private static void SendKeyWithCtrlDown(int keyCode, ModifierStateTracker modifiers, int waitBetweenEvents)
    {
        Input[] inputs =
        [
            CreateKeyEvent((int)VirtualKeyCodes.LeftCtrl),
            CreateKeyEvent(keyCode),
            CreateKeyEvent(keyCode, 0, KeyEvents.KeyUp),
            CreateKeyEvent((int)VirtualKeyCodes.LeftCtrl, 0, KeyEvents.KeyUp)
        ];

        // Tells the tracker to ignore one LeftCtrl down and one LeftCtrl up. Without this, the
        // hook would count these synthetic events as the user pressing Ctrl.
        modifiers.SetIgnoreDown((int)VirtualKeyCodes.LeftCtrl, 1);
        modifiers.SetIgnoreUp((int)VirtualKeyCodes.LeftCtrl, 1);

        SendInput(inputs, waitBetweenEvents);
    }

    /// <summary>
    /// Sends alt-enter key press, which is used in Outlook to create a new line without accidentally sending a message.
    /// Still need to track modifiers, even if it's hard-coded with values to undo
    /// </summary>
    /// <param name="modifiers"></param>
    /// <param name="waitBetweenEvents">Milliseconds to wait between key sends</param>
    public static void SendAltEnter(ModifierStateTracker modifiers, int waitBetweenEvents = 0)
    {
        Input[] input =
        [
            KeyboardSender.CreateKeyEvent((int)VirtualKeyCodes.LeftAlt),
            KeyboardSender.CreateKeyEvent((int)VirtualKeyCodes.Return),
            KeyboardSender.CreateKeyEvent((int)VirtualKeyCodes.Return, 0, KeyEvents.KeyUp),
            KeyboardSender.CreateKeyEvent((int)VirtualKeyCodes.LeftAlt, 0, KeyEvents.KeyUp)
        ];

        // Same as above for Alt: the synthetic Alt down and up are marked to be ignored, so the
        // user's modifier state stays correct.
        modifiers.SetIgnoreDown((int)VirtualKeyCodes.LeftAlt, 1);
        modifiers.SetIgnoreUp((int)VirtualKeyCodes.LeftAlt, 1);

        SendInput(input, waitBetweenEvents);
    }

    /// <summary>
    /// Sends count amount of Left key, with optional ctrl modifier down
    /// </summary>
    /// <param name="count">Amount of keys to send - both up and down</param>
    /// <param name="modifiers">current keyboard hook state for modifiers</param>
    /// <param name="ctrlDown">Ctrl down for each key press or not</param>
    public static void SendLeftKey(int count, ModifierStateTracker modifiers, bool ctrlDown = false)
    {
        if (count == 0) return;

        if (OfficeAutomationManager.SendLeft(count)) return;

        SendKeyMultipleTimes(count, (int)VirtualKeyCodes.Left, modifiers, withCtrl: ctrlDown, waitBetweenEvents: ExpansionSettings.WaitBetweenKeyEvents);

        if (ExpansionSettings.IsTeams)
            TeamsOfficeAutomation.WaitAfterKeydown(count);
    }

    /// <summary>
    /// Sends count amount of Right key, with optional ctrl modifier down
    /// </summary>
    /// <param name="count">Amount of keys to send - both up and down</param>
    /// <param name="modifiers">current keyboard hook state for modifiers</param>
    /// <param name="ctrlDown">Ctrl down when key pressed or not</param>
    /// <returns></returns>
    public static void SendRightKey(int count, ModifierStateTracker modifiers, bool ctrlDown = false)
    {
        if (count == 0) return;

        if (OfficeAutomationManager.SendRight(count)) return;

        SendKeyMultipleTimes(count, (int)VirtualKeyCodes.Right, modifiers, withCtrl: ctrlDown, waitBetweenEvents: ExpansionSettings.WaitBetweenKeyEvents);

        if (ExpansionSettings.IsTeams)
            TeamsOfficeAutomation.WaitAfterKeydown(count);
    }

    /// <summary>
    /// Sends count amount of Up keys, then End, to jump to the right line when there's jumps
    /// </summary>
    /// <param name="count">Amount of lines to jump up, zero for none</param>
    /// <param name="modifiers">current keyboard hook state for modifiers</param>
    /// <param name="waitBetweenEvents">Milliseconds to wait between key sends</param>
    public static void SendLineJumps(int count, ModifierStateTracker modifiers, int waitBetweenEvents = 0)
    {
        if (count == 0) return;

        if (OfficeAutomationManager.SendLineJumps(count)) return;

        // Move up the lines, then to the end of the line
        SendKeyMultipleTimes(count, (int)VirtualKeyCodes.Up, modifiers, false, waitBetweenEvents);
        SendKeyMultipleTimes(1, (int)VirtualKeyCodes.End, modifiers, false, waitBetweenEvents);
    }

    public static void SendCharJumps(int count, ModifierStateTracker modifiers, int waitBetweenEvents = 0)
    {
        if (count == 0) return;

        // With NoJump the method returns before the limit check, so no warning is logged.
        if (ExpansionSettings.JumpLevel == JumpMode.NoJump) return;

        // The limit is compared with the signed count, so a large negative count, meaning a
        // rightward jump, is never caught here.
        if (count > ExpansionSettings.SkipCharJumpsLimit)
        {
            log.Warn("Skipping char jumps to cursor position due to count > {} ({})",
                ExpansionSettings.SkipCharJumpsLimit, count);
            return;
        }

        // A positive count moves the cursor left and a negative count moves it right by -count.
        if (count > 0 ? OfficeAutomationManager.SendLeft(count) : OfficeAutomationManager.SendRight(-count)) return;

        if (count > 0)
            SendKeyMultipleTimes(count, (int)VirtualKeyCodes.Left, modifiers, false, waitBetweenEvents);
        else
            SendKeyMultipleTimes(-count, (int)VirtualKeyCodes.Right, modifiers, false, waitBetweenEvents);
    }

    /// <summary>
    /// Sends keys to a specific window that don't perform any modifications of keyboard state
    /// </summary>
    /// <param name="keys">Key sequence to send</param>
    /// <param name="windowHandle">Window handle to force foreground before sending</param>
    /// <param name="waitBetweenPasteKeyEvents">Milliseconds to wait between key sends</param>
    public static void SendKeys(string keys, nint windowHandle, int waitBetweenPasteKeyEvents = 0)
    {
        WindowsNative.EnsureForegroundWindow(windowHandle);
        Utils.BetterSendKeys.SendWait(keys, waitBetweenPasteKeyEvents);
    }

    /// <summary>
    /// Send a key a particular amount of times by calling SendInput once with many events - only use keys that work in batches
    /// </summary>
    /// <param name="count">Amount of times to repeat key</param>
    /// <param name="virtualKeyCode">Key to send - must work in batches</param>
    /// <param name="modifiers">current keyboard hook state for modifiers</param>
    /// <param name="withCtrl">Holds the left control key down while the keys are sent</param>
    /// <param name="waitBetweenEvents">Milliseconds to wait between key sends</param>
    /// <param name="withUp">Also send the key up event</param>
    private static void SendKeyMultipleTimes(int count, int virtualKeyCode, ModifierStateTracker modifiers, bool withCtrl = false, int waitBetweenEvents = 0, bool withUp = true)
    {
        // Caps every burst at 1000 key presses; extra presses are dropped, not sent later.
        if (count > 1000)
        {
            log.Warn("Prohibit sending more than 1000 key events");
            count = 1000;
        }

        if (count <= 0) return;

        SendInputs(count: count, virtualKeyCode: virtualKeyCode, modifiers: modifiers,
            modifierDown: withCtrl ? VirtualKeyCodes.LeftCtrl : VirtualKeyCodes.None, withUp: withUp,
            waitBetweenEvents: waitBetweenEvents);
    }

    /// <summary>
    /// Sends a key several times using SendInput API, with an optional modifier held down
    /// </summary>
    /// <param name="count">Amount of times to repeat key</param>
    /// <param name="virtualKeyCode">Key to send - must work in batches</param>
    /// <param name="modifiers">current keyboard hook state for modifiers</param>
    /// <param name="modifierDown">first key to press down</param>
    /// <param name="withUp">Also send the key up event</param>
    /// <param name="waitBetweenEvents">Milliseconds to wait between key sends</param>
    private static bool SendInputs(int count, int virtualKeyCode, ModifierStateTracker modifiers,
        VirtualKeyCodes modifierDown = VirtualKeyCodes.None, bool withUp = true, int waitBetweenEvents = 0) =>
        SendInput(BuildKeyInputs(count, virtualKeyCode, modifiers, modifierDown, withUp).ToArray(), waitBetweenEvents);

    private static List<Input> BuildKeyInputs(int count, int virtualKeyCode, ModifierStateTracker modifiers,
        VirtualKeyCodes modifierDown, bool withUp, int extraCapacity = 0)
    {
        // The returned count is used both as the number of modifier-release events to reserve and
        // as the argument to AppendNeutralizedModifiers.
        int interferingModifierCount = KeyboardInputComposer.GetActiveInterferingModifiers(modifierDown);
        bool hasModifierDown = modifierDown != VirtualKeyCodes.None;
        // The capacity is the neutralized modifiers, the optional modifier down, count presses of
        // one or two events each, the modifier up, and extraCapacity. For 3 Left presses with
        // Shift and no other modifiers that is 0 + 1 + 6 + 1 = 8.
        List<Input> input = new(interferingModifierCount + (hasModifierDown ? 1 : 0) + count * (withUp ? 2 : 1) + (hasModifierDown ? 1 : 0) + extraCapacity);

        KeyboardInputComposer.AppendNeutralizedModifiers(input, modifiers, interferingModifierCount);

        // Hold the optional modifier across the key sends so apps that listen for
        // modified combos see the held state.
        if (hasModifierDown)
        {
            input.Add(CreateKeyEvent((int)modifierDown));
            // Each synthetic modifier down and up gets one ignore, matching the single press that
            // wraps the whole run.
            modifiers.SetIgnoreDown((int)modifierDown, 1);
        }

        for (int i = 0; i < count; i++)
        {
            input.Add(KeyboardSender.CreateKeyEvent(virtualKeyCode));

            if (withUp)
                input.Add(KeyboardSender.CreateKeyEvent(virtualKeyCode, 0, KeyEvents.KeyUp));
        }

        if (hasModifierDown)
        {
            input.Add(CreateKeyEvent((int)modifierDown, 0, KeyEvents.KeyUp));
            modifiers.SetIgnoreUp((int)modifierDown, 1);
        }

        return input;
    }

    /// <summary>
    /// Actually sends the key inputs to SendInput
    /// </summary>
    /// <param name="inputs">Inputs to send</param>
    /// <param name="waitBetweenEvents">Milliseconds to wait between key sends</param>
    private static bool SendInput(Input[] inputs, int waitBetweenEvents = 0)
    {
        WindowsNative.EnsureForegroundWindow(ExpansionConfig.ActiveExpansionWindowHandle);

        long sendInputTicks = 0;
        int keyEventCount = 0;

        bool allSucceeded = true;
        // Raised before the first SendInput call and lowered in finally, so IsSendingKeys is true
        // for the whole dispatch even when a send throws. Nested calls only add to the count and
        // never clear it early.
        Interlocked.Increment(ref _sendInputDepth);
        try
        {
            if (waitBetweenEvents == 0)
            {
                var t0 = Stopwatch.GetTimestamp();
                var resultCount = WindowsNative.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input)));
                sendInputTicks += Stopwatch.GetTimestamp() - t0;
                keyEventCount += inputs.Length;

                if (resultCount != inputs.Length)
                {
                    allSucceeded = false;
                    log.Warn("Could not send all key input events {}!={}", resultCount, inputs.Length);
                }
            }
            else if (inputs.Length > 2)
            {
                Input[] individualInput = new Input[2];
                // Sends the events two at a time with a wait before each pair, so a keydown and
                // its keyup stay together. With 5 events the pairs are 0-1 and 2-3, then event 4
                // goes alone with length 1.
                for (int i = 0; i < inputs.Length; i += 2)
                {
                    uint length = (uint)Math.Min(2, inputs.Length - i);
                    individualInput[0] = inputs[i];

                    // On a lone trailing event slot 1 keeps the previous event, but passing length
                    // 1 means SendInput reads only slot 0.
                    if (length == 2)
                        individualInput[1] = inputs[i + 1];

                    WaitMillis(waitBetweenEvents);
                    {
                        var t0 = Stopwatch.GetTimestamp();
                        var resultCount = WindowsNative.SendInput(length, individualInput, Marshal.SizeOf(typeof(Input)));
                        sendInputTicks += Stopwatch.GetTimestamp() - t0;
                        keyEventCount += (int)length;

                        if (resultCount != length)
                        {
                            allSucceeded = false;
                            log.Warn("Could not send all key input events {}!={}", resultCount, length);
                        }
                    }
                }
            }
            else
            {
                // With two or fewer events there is one pause followed by one call, so a single
                // key press still honours the configured wait.
                WaitMillis(waitBetweenEvents);
                var t0 = Stopwatch.GetTimestamp();
                var resultCount = WindowsNative.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input)));
                sendInputTicks += Stopwatch.GetTimestamp() - t0;
                keyEventCount += inputs.Length;

                if (resultCount != inputs.Length)
                {
                    allSucceeded = false;
                    log.Warn("Could not send all key input events {}!={}", resultCount, inputs.Length);
                }
            }

            return allSucceeded;
        }
        finally
        {
            Interlocked.Decrement(ref _sendInputDepth);
            // Timing is recorded even when a send failed or threw, so the statistics include
            // partial batches.
            ExpansionTiming.RecordInjection(sendInputTicks, keyEventCount);
        }
    }

    /// <summary>
    /// Replays a key the user pressed while a replacement held the input — sent
    /// with the scan code and extended flag the original event carried.
    /// </summary>
    internal static void ReplayKey(in BlockedKeyQueue.BlockedKey key)
    {
        // The original scan code and extended flag are kept, so a replayed right-hand or numpad
        // key arrives as the same key the user pressed.
        var flags = key.IsKeyDown ? KeyEvents.KeyDown : KeyEvents.KeyUp;
        if (key.IsExtended) flags |= KeyEvents.ExtendedKey;
        Input[] input =
        [
            new Input
            {
                Type = (int)InputType.Keyboard,
                In = new InputUnion
                {
                    Ki = new KeyboardInput { WVk = key.Vk, WScan = key.Scan, DwFlags = (uint)flags }
                }
            }
        ];
        SendInput(input);
    }

    // Interop Input structure for native SendInput function
    private static Input CreateKeyEvent(int keyCode, ushort scan = 0, KeyEvents flags = KeyEvents.KeyDown)
    {
        // Virtual-key events get the extended-key flag where the key needs it and a scan code
        // when none was given. Unicode events keep wVk 0 and carry the UTF-16 code unit in wScan.
        if ((flags & KeyEvents.Unicode) == 0)
        {
            if (ExtendedKeyDetector.IsExtended(keyCode)) flags |= KeyEvents.ExtendedKey;
            // A caller's scan code is kept. Key code 0 is left with no scan code.
            if (scan == 0 && keyCode != 0) scan = VirtualKeyScanCache.GetScan(keyCode);
        }

        return new(){Type = (int)InputType.Keyboard,In = new InputUnion{Ki = new KeyboardInput{WVk = (ushort)keyCode, WScan = scan, DwFlags = (uint) flags}}};
    }
}
