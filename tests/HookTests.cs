/*
 * Drives the keyboard hook end to end: text is typed through Desktop, the hook started by
 * TestCore.StartHook sees it, and the field's final text shows whether an expansion happened. Each
 * test gets a freshly reset Desktop and a new core from the constructor. Dispose restores the
 * static MaxInputTextLength and app settings before disposing the core. The tests cover the
 * trigger, pausing, licence blocking, per-process app settings, backspace and caret moves, and the
 * input length limit.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using ExpanderApp;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Interfaces;
using TypinatorExpansion.LicenseSpring;
using TypinatorExpansion.Utils;
using Xunit;

namespace ExpansionEngine.Tests;

/// <summary>Typing through the desktop's keyboard into the hook on its own thread.</summary>
public class HookTests : IDisposable
{
    const int VK_BACK = 0x08;
    const int VK_LEFT = 0x25;
    const int VK_RIGHT = 0x27;

    readonly TestCore _core;
    /// <summary>
    /// This is captured at construction so that Dispose can put it back after a test lowers it.
    /// </summary>
    readonly int _maxInput = ExpansionConfig.MaxInputTextLength;

    public HookTests()
    {
        Desktop.Reset();
        _core = TestCore.Start(TestCore.Rule("teh", "the"));
        _core.StartHook();
    }

    public void Dispose()
    {
        try
        {
            ExpansionConfig.MaxInputTextLength = _maxInput;
            // "{}" resets the app settings after the test that loads per-process settings.
            ExpansionSettings.LoadAppSettingsFromJson("{}");
        }
        finally
        {
            // In a finally block, so the core is disposed and Desktop reset even if restoring the
            // settings throws.
            _core.Dispose();
            Desktop.Reset();
        }
    }

    /// <summary>Types as the user, then waits (bounded) until the hook, the expansion and its replay are done.</summary>
    static string Type(string text)
    {
        Desktop.Type(text);
        TestCore.Settle();
        return Desktop.Field;
    }

    static void Press(int virtualKey)
    {
        // A press is a key-down followed by a key-up, which is the pair the hook sees for a real
        // keystroke.
        Desktop.Key(virtualKey, true);
        Desktop.Key(virtualKey, false);
    }

    [Fact]
    public void TypingAnAbbreviationAndATriggerExpandsIt()
    {
        // The trailing space is the trigger: "teh" before it becomes "the", and the space stays.
        Assert.Equal("see the ", Type("see teh "));
    }

    [Fact]
    public void WhilePausedTypingStaysAsTyped()
    {
        // TryChangeState succeeds only from the stated state, so the assert also proves the engine
        // was Running.
        Assert.True(ExpansionConfig.TryChangeState(TypinatorState.Running, TypinatorState.Paused));
        try
        {
            Assert.Equal("see teh ", Type("see teh "));
        }
        finally
        {
            ExpansionConfig.TryChangeState(TypinatorState.Paused, TypinatorState.Running);
        }
    }

    [Fact]
    public void WithATrayIconAndNoValidLicenceTypingStaysAsTyped()
    {
        using var tray = new TrayIcon();
        ExpansionConfig.PublishLicenseValidity(false);
        // After invalid validity is published, Init with a tray icon makes BlockExpansions true.
        ExpansionConfig.Init(null!, tray);
        try
        {
            Assert.True(ExpansionConfig.BlockExpansions);
            Assert.Equal("see teh ", Type("see teh "));
        }
        finally
        {
            // Init runs again without a tray, so later tests are not blocked.
            ExpansionConfig.Init(null!, null!);
        }
    }

    [Fact]
    public void SettingsOfTheForegroundProcessApply()
    {
        // Only "wordpad" gets its own entry, with WaitBetweenKeyEvents 3 and DirectExpansionLength
        // 0; AppInit reads it from the core's base directory.
        File.WriteAllText(Path.Combine(_core.BaseDir, TypinatorExpansion.CoreLib.CoreLibManager.LOCAL_APP_SETTINGS_FILENAME),
            """{ "Applications": [ { "Identifier": ["wordpad"], "WaitBetweenKeyEvents": 3, "DirectExpansionLength": 0 } ] }""");
        _core.Manager.AppInit();

        // With "wordpad.exe" in the foreground, the "wordpad" entry becomes the active app
        // setting.
        Desktop.SetForeground("RICHEDIT50W", "wordpad.exe");
        Assert.Equal("see the ", Type("see teh "));
        Assert.Equal("wordpad", ExpansionSettings.ActiveAppSettingKey);
        Assert.Equal(3, ExpansionSettings.WaitBetweenKeyEvents);

        // A process with no entry falls back to "*". The field is cleared so the second result is
        // compared on its own.
        Desktop.SetForeground("Edit", "notepad.exe");
        Desktop.SetField("");
        Assert.Equal("see the ", Type("see teh "));
        Assert.Equal("*", ExpansionSettings.ActiveAppSettingKey);
    }

    [Fact]
    public void BackspaceEditsTheTypedInput()
    {
        Desktop.Type("see tex");
        // Backspace removes "x" from the tracked input as well as from the field, so typing "h "
        // then completes "teh".
        Press(VK_BACK);
        Assert.Equal("see the ", Type("h "));
    }

    [Fact]
    public void MovingTheCaretStartsANewInput()
    {
        Desktop.Type("see te");
        // Left and then right leave the caret where it was, yet the input so far is dropped, so
        // "te" plus "h" is not seen as "teh".
        Press(VK_LEFT);
        Press(VK_RIGHT);
        Assert.Equal("see teh ", Type("h "));
    }

    [Fact]
    public void OnlyTheLastMaxInputTextLengthCharactersAreAskedAbout()
    {
        // "teh" needs three characters.
        ExpansionConfig.MaxInputTextLength = 2;
        Assert.Equal("see teh ", Type("see teh "));

        ExpansionConfig.MaxInputTextLength = 3;
        // The field still holds the first, unexpanded text, so the new typing is appended and only
        // its "teh" expands.
        Assert.Equal("see teh see the ", Type("see teh "));
    }
}
