/*
 * Tests expansions that paste their text through the clipboard, and check what the user's
 * clipboard holds afterwards. Each test starts an expansion core with a few rules, fills the test
 * desktop's field and clipboard, and expands. It then waits for the work to settle and checks the
 * resulting field text and clipboard. The constructor and Dispose save and restore the
 * clipboard-restore setting and reset the desktop, so each test starts the same way. The last two
 * tests call the clipboard helper's delay calculation and wait loop directly.
 */
using System;
using System.Diagnostics;
using System.Threading;
using TypinatorExpansion.ClipboardLib;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.External;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Utils;
using Xunit;

namespace ExpansionEngine.Tests;

/// <summary>Expansions that are pasted through the clipboard, and the user's clipboard around them.</summary>
public class ClipboardTests : IDisposable
{
    /// <summary>
    /// The setting is captured when the instance is created and written back in Dispose, so later
    /// tests see the value they started with.
    /// </summary>
    private readonly bool _restoreBefore = ExpansionConfig.RestoreClipboardHistoryAfterExpansion;

    public ClipboardTests()
    {
        Desktop.Reset();
        // As the program's start does: the native clipboard library is loaded, and the user's clipboard is restored after a paste.
        ExpansionHandler.Init(null!);
        ExpansionConfig.RestoreClipboardHistoryAfterExpansion = true;
    }

    public void Dispose()
    {
        // Completes any clipboard restore still pending, so it cannot change the clipboard during
        // the next test.
        ClipboardLibHelper.ForceRestorePendingClipboard("test end");
        ExpansionConfig.RestoreClipboardHistoryAfterExpansion = _restoreBefore;
        Desktop.Reset();
    }

    /// <summary>Waits (bounded) until the clipboard holds the text again; returns what it holds.</summary>
    private static string? WaitForClipboard(string expected)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 10 ms for up to 3 s. On timeout it returns the current content, so the
        // assertion shows what was found.
        while (Desktop.ClipboardText != expected && watch.ElapsedMilliseconds < 3000)
            Thread.Sleep(10);
        return Desktop.ClipboardText;
    }

    [Fact]
    public void LongPlainTextIsPastedAndTheUsersClipboardComesBack()
    {
        // Builds 121 characters: 60 'a', a space and 60 'b'.
        string text = string.Join(" ", new string('a', 60), new string('b', 60));
        using var core = TestCore.Start(TestCore.Rule("xlong", text));
        Desktop.ClipboardText = "user's text";
        Desktop.SetField("see xlong");
        uint sequenceBefore = WindowsNative.GetClipboardSequenceNumber();

        Assert.True(core.Expand("see xlong"));
        TestCore.Settle();

        Assert.Equal("see " + text, Desktop.Field);
        // Written by the paste and by the restore.
        Assert.True(WindowsNative.GetClipboardSequenceNumber() - sequenceBefore >= 2);
        Assert.Equal("user's text", WaitForClipboard("user's text"));
    }

    [Fact]
    public void HtmlExpansionIsPastedAsItsPlainText()
    {
        using var core = TestCore.Start(TestCore.Rule("xhtml", "<p>Hello <b>bold</b> world</p>", "html"));
        Desktop.ClipboardText = "before";
        Desktop.SetField("xhtml");

        Assert.True(core.Expand("xhtml"));
        TestCore.Settle();

        // Only the plain text of the HTML is expected, with tags removed. A trailing line break is
        // allowed.
        Assert.Equal("Hello bold world", Desktop.Field.TrimEnd('\r', '\n'));
        Assert.Equal("before", WaitForClipboard("before"));
    }

    [Fact]
    public void RtfExpansionIsPastedAsItsText()
    {
        const string rtf = @"{\rtf1\ansi{\fonttbl\f0\fswiss Helvetica;}\f0\pard Rich {\b text} here\par}";
        // The second rule holds the same document declared as plain text, as rich snippets are saved by some editors.
        using var core = TestCore.Start(TestCore.Rule("xrtf", rtf, "rtf"), TestCore.Rule("xrtp", rtf));
        // Both abbreviations must produce the same text, whichever type the rule declares.
        foreach (var abbreviation in new[] { "xrtf", "xrtp" })
        {
            Desktop.SetField(abbreviation);

            Assert.True(core.Expand(abbreviation));
            TestCore.Settle();

            Assert.Equal("Rich text here", Desktop.Field.TrimEnd('\r', '\n'));
        }
    }

    [Fact]
    public void PasteMarkerPastesTheClipboardAtItsPlace()
    {
        // Nothing follows the marker: after the paste, its length is read through WPF, which does not run here.
        using var core = TestCore.Start(TestCore.Rule("xp", "Dear {paste}"));
        Desktop.ClipboardText = "Ann";
        Desktop.SetField("to xp");

        Assert.True(core.Expand("to xp"));
        TestCore.Settle();

        Assert.Equal("to Dear Ann", Desktop.Field);
        // The clipboard still holds the inserted text after the expansion.
        Assert.Equal("Ann", Desktop.ClipboardText);
    }

    [Fact]
    public void PlainTextIsTypedWhenTheClipboardStaysBusy()
    {
        string text = new string('c', 120);
        using var core = TestCore.Start(TestCore.Rule("xbusy", text));
        Desktop.ClipboardText = "kept";
        Desktop.SetField("xbusy");
        using var opened = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // Another window holds the clipboard open for longer than the write budget.
        var holder = new Thread(() =>
        {
            // Opening the clipboard on this thread keeps it busy until release is signalled, or
            // for at most 5 s.
            Desktop.OpenClipboard(IntPtr.Zero);
            opened.Set();
            release.Wait(5000);
            Desktop.CloseClipboard();
        }) { IsBackground = true };
        holder.Start();
        try
        {
            Assert.True(opened.Wait(2000));
            Assert.True(core.Expand("xbusy"));
            TestCore.Settle();
        }
        finally
        {
            // The holder is released even when an assertion fails, so the clipboard is closed
            // before the next test. Join is bounded to 2 s.
            release.Set();
            holder.Join(2000);
        }

        // The whole 120-character text arrives in the field, and the user's clipboard is left
        // untouched.
        Assert.Equal(text, Desktop.Field);
        Assert.Equal("kept", Desktop.ClipboardText);
    }

    [Fact]
    public void RestoreWaitsOnlyWhatIsLeftOfTheDelaySinceTheTargetReadTheData()
    {
        // 200 and 150 give 50, the 200 left over after 150 have passed. long.MaxValue gives the
        // full 200. 500 exceeds 200, so only the minimum of 1 remains. A delay of 0 also gives 1.
        Assert.Equal(50, ClipboardLibHelper.ComputeRestoreDelay(200, 150));
        Assert.Equal(200, ClipboardLibHelper.ComputeRestoreDelay(200, long.MaxValue));
        Assert.Equal(1, ClipboardLibHelper.ComputeRestoreDelay(200, 500));
        Assert.Equal(1, ClipboardLibHelper.ComputeRestoreDelay(0, 0));
    }

    [Fact]
    public void WaitEndsWhenTheConditionIsMetOrTheWakeHandleIsSignalled()
    {
        var watch = Stopwatch.StartNew();
        // The condition is never met. The test relies on maxRetry: 3 and minWaitMillis: 1 to end
        // this call long before its 3000 ms limit.
        ClipboardLibHelper.Wait(3000, "test", () => false, minWaitMillis: 1, maxRetry: 3);
        using var woken = new ManualResetEvent(true);
        // The condition is met and the wake handle is already signalled, so this call should also
        // return at once.
        ClipboardLibHelper.Wait(3000, "test", () => true, minWaitMillis: 1, maxRetry: 3, wakeHandle: woken);

        Assert.True(watch.ElapsedMilliseconds < 1000, $"waited {watch.ElapsedMilliseconds} ms");
    }
}
