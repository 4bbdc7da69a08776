/*
 * Runs expansions end to end on the desktop field. Each test starts a TestCore with its rules and
 * sets the field text and caret. It then triggers the expansion through DoExpansion, Expand,
 * ExpandRule or typed keys, waits with Settle, and compares the field and caret. The constructor
 * and Dispose reset the desktop, so field, clipboard and keys do not carry over between tests. The
 * last tests call the key-expression, HTML and RTF converters directly, without the desktop.
 */
using System;
using System.Diagnostics;
using System.Threading;
using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.External;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Utils;
using Xunit;

namespace ExpansionEngine.Tests;

/// <summary>Expansions that are typed into the desktop's field as key input.</summary>
public class TypingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts and ends on a reset
    /// desktop.
    /// </summary>
    public TypingTests() => Desktop.Reset();

    public void Dispose() => Desktop.Reset();

    [Fact]
    public void TypedAbbreviationIsReplacedByItsText()
    {
        using var core = TestCore.Start(TestCore.Rule("teh", "the"));
        Desktop.SetField("see teh");

        // The abbreviation is erased and the text typed, so "see teh" becomes "see the" with the
        // caret at 7, its end.
        Assert.True(core.Expand("see teh"));
        TestCore.Settle();

        Assert.Equal("see the", Desktop.Field);
        Assert.Equal(7, Desktop.Caret);
    }

    [Fact]
    public void SwallowedLastKeyOfTheAbbreviationIsNotDeleted()
    {
        using var core = TestCore.Start(TestCore.Rule("teh", "the"));
        // The hook asks on the "h" key-down: the key is swallowed and never reaches the field.
        Desktop.SetField("see te");

        // TriggerChars "h" says the last character never reached the field, so only "te" has to be
        // erased before "the" is typed.
        var decision = core.Manager.DoExpansion(new ExpansionRequest("see teh", true, TriggerChars: "h"));
        TestCore.Settle();

        // The decision asks for the key to be swallowed, and the result holds no stray "h".
        Assert.True(decision.SwallowTrigger);
        Assert.Equal("see the", Desktop.Field);
    }

    [Fact]
    public void KeysAndDelaysRunAtTheirPlaceInTheText()
    {
        // {tab}, {key:left} and {delay:0.1} act as keys and a pause at their place in the text,
        // not as typed characters.
        using var core = TestCore.Start(TestCore.Rule("kd", "1{tab}2{key:left}3{delay:0.1}4"));
        Desktop.SetField("x kd");

        Assert.True(core.Expand("x kd"));
        TestCore.Settle();

        // {left} goes back over the 2, so 3 and 4 land before it.
        Assert.Equal("x 1\t342", Desktop.Field);
    }

    [Fact]
    public void CursorMarkerLeavesTheCaretWhereItStood()
    {
        // {^} is not typed, and the caret ends where it stood: after "a Hello ", which is 8
        // characters.
        using var core = TestCore.Start(TestCore.Rule("hw", "Hello {^}world"));
        Desktop.SetField("a hw");

        Assert.True(core.Expand("a hw"));
        TestCore.Settle();

        Assert.Equal("a Hello world", Desktop.Field);
        Assert.Equal("a Hello ".Length, Desktop.Caret);
    }

    [Fact]
    public void KeyTypedWhileTheExpansionRunsIsReplayedAfterIt()
    {
        // The 0.4 s delay holds the expansion after "A", which leaves time for the test to type.
        using var core = TestCore.Start(TestCore.Rule("dl", "A{delay:0.4}B"));
        // The hook must be running so that the typed "x" passes through it and is held back.
        core.StartHook();
        Desktop.SetField("see dl");
        Assert.True(core.Manager.DoExpansion(new ExpansionRequest("see dl", true)).Started);

        // The delay holds the expansion after "A": the user types meanwhile.
        var watch = Stopwatch.StartNew();
        // Polled, for at most 2 s, until "A" has reached the field.
        while (Desktop.Field != "see A" && watch.ElapsedMilliseconds < 2000)
            Thread.Sleep(5);
        Assert.Equal("see A", Desktop.Field);
        Desktop.Type("x");
        TestCore.Settle();

        // The held "x" is replayed after "B", not between "A" and "B".
        Assert.Equal("see ABx", Desktop.Field);
    }

    [Fact]
    public void ExpandRuleTypesTheSavedRuleAtTheCaret()
    {
        var rule = TestCore.Rule("teh", "the");
        using var core = TestCore.Start(rule);
        // Caret 1 splits "ab", and the rule's text goes in at the caret with nothing erased:
        // "atheb", caret 1 + 3 = 4.
        Desktop.SetField("ab", 1);
        var previousWindow = ExpansionHandler.LastActiveWindowBeforeKeypress;
        // The window the user typed in, as the hook records it.
        ExpansionHandler.LastActiveWindowBeforeKeypress = WindowsNative.GetForegroundWindow();
        try
        {
            core.Manager.ExpandRule(rule.Id);
            TestCore.Settle();

            Assert.Equal("atheb", Desktop.Field);
            Assert.Equal(4, Desktop.Caret);
        }
        finally
        {
            ExpansionHandler.LastActiveWindowBeforeKeypress = previousWindow;
        }
    }

    [Fact]
    public void WithSelectionDeletionAKeyBeforeTheTextStillErasesTheAbbreviation()
    {
        using var core = TestCore.Start(TestCore.Rule("teh", "the"), TestCore.Rule("kl", "{key:left}X"));
        // The "*" identifier applies DeleteViaBackspace = false to any application, and
        // UpdateActiveProcess makes the current process pick it up.
        ExpansionSettings.LoadAppSettingsFromJson("""{ "Applications": [ { "Identifier": ["*"], "DeleteViaBackspace": false } ] }""");
        ExpansionSettings.UpdateActiveProcess("");
        try
        {
            // The typed text replaces the selected abbreviation.
            Desktop.SetField("see teh");
            Assert.True(core.Expand("see teh"));
            TestCore.Settle();
            Assert.Equal("see the", Desktop.Field);

            // {left} first would only collapse a selection: the abbreviation is erased by backspaces instead.
            Desktop.SetField("a kl");
            Assert.True(core.Expand("a kl"));
            TestCore.Settle();
            // "kl" is erased by backspaces, leaving "a " with the caret at 2; {key:left} moves the
            // caret before the space, and "X" is typed there, giving "aX ".
            Assert.Equal("aX ", Desktop.Field);
        }
        finally
        {
            // Empty settings and a refresh of the active process undo the override for later
            // tests.
            ExpansionSettings.LoadAppSettingsFromJson("{}");
            ExpansionSettings.UpdateActiveProcess("");
        }
    }

    /// <summary>
    /// Word, dash and symbol notations normalise to the same SendKeys tokens, with the modifiers
    /// first in the order shown.
    /// </summary>
    [Theory]
    [InlineData("c-s-left", "{SHIFT}{CTRL}{LEFT}")]
    [InlineData("⇧↩", "{SHIFT}{ENTER}")]
    [InlineData("⌥+x", "{ALT}+x")]
    [InlineData("tab", "{TAB}")]
    public void KeyExpressionsBecomeSendKeysTokens(string expression, string tokens)
    {
        var normalized = SpecialKeyTranslator.NormalizeTypinatorKeyExpression(expression);
        Assert.Equal(tokens, SpecialKeyTranslator.Translate(normalized));
    }

    [Fact]
    public void HtmlBecomesItsVisibleTextWithLineBreaks()
    {
        // Head content is dropped and entities decoded; the paragraph ends with a blank line, and
        // each list item becomes one line.
        const string html = "<html><head><title>T</title><style>p{color:red}</style></head>" +
                            "<body><p>a &amp; b</p>\n   <ul><li>one</li><li>two</li></ul></body></html>";

        Assert.True(HtmlTextExtractor.LooksLikeHtml(html));
        // A lone "<" is not taken as markup.
        Assert.False(HtmlTextExtractor.LooksLikeHtml("a < b"));
        Assert.Equal("a & b\n\none\ntwo", HtmlTextExtractor.ToPlainText(html));
    }

    [Fact]
    public void RtfDocumentWithTwoParagraphsBecomesTwoLines()
    {
        // The font and colour tables, font size and bold switches are dropped; each \par becomes a
        // newline and \'e9 becomes é.
        const string rtf = @"{\rtf1\ansi\deff0{\fonttbl{\f0\fswiss Helvetica;}}{\colortbl;\red255\green0\blue0;}" +
                           @"\f0\fs24 First \b bold\b0  paragraph.\par Second caf\'e9 paragraph.\par}";

        Assert.True(RtfTextExtractor.IsRtf(rtf));
        Assert.Equal("First bold paragraph.\nSecond café paragraph.\n", RtfTextExtractor.ToPlainText(rtf));
    }

    [Fact]
    public void RtfPlaceholderValueKeepsTheGroupsAndTheUnicodeFallbackOfItsPlace()
    {
        // The placeholder starts inside a bold group: the group's closing brace stays.
        Assert.True(RtfPlaceholderEvaluator.TryEvaluate(@"{\rtf1\ansi {\b \{da}te\} end}", _ => "X", out var bold));
        Assert.Equal(@"{\rtf1\ansi {\b X} end}", bold);

        // No fallback characters are read after \u here (\uc0), and U+FF01 is past the signed 16-bit range.
        Assert.True(RtfPlaceholderEvaluator.TryEvaluate(@"{\rtf1\ansi\uc0 \{v\}}", _ => "é\uFF01", out var unicode));
        Assert.Equal(@"{\rtf1\ansi\uc0 {\uc1\u233?}{\uc1\u-255?}}", unicode);
        // The extractor reads both characters back from the escaped form.
        Assert.Equal("é\uFF01", RtfTextExtractor.ToPlainText(unicode));
    }
}
