/*
 * Checks how the Office automation picks its target and how it behaves when no Office program is
 * running. Keys are typed through Desktop into the hook from TestCore. The window class and
 * process set as foreground on Desktop decide the target, and the typing lets the hook learn them
 * before each check. With no program running, every automation call declines by returning false,
 * and the text still arrives through keys. The constructor and Dispose reset Desktop around a new
 * core for each test.
 */
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.OfficeAutomation;
using Xunit;

namespace ExpansionEngine.Tests;

/// <summary>The foreground window's process is learnt by the hook's foreground watcher as the user types.</summary>
public class OfficeTests : IDisposable
{
    readonly TestCore _core;

    public OfficeTests()
    {
        Desktop.Reset();
        _core = TestCore.Start(TestCore.Rule("teh", "the"));
        _core.StartHook();
    }

    public void Dispose()
    {
        try
        {
            _core.Dispose();
        }
        finally
        {
            Desktop.Reset();
        }
    }

    [Fact]
    public void AnExpansionInWordWithoutWordRunningFallsBackToKeys()
    {
        // _WwG is Word's editing surface, so the Word automation is tried first and finds no Word.
        Desktop.SetForeground("_WwG", "WINWORD.EXE");
        Desktop.Type("see teh ");
        TestCore.Settle();

        // IsWinword is set from the foreground process even though the text ended up arriving as
        // keys.
        Assert.True(ExpansionSettings.IsWinword);
        Assert.Equal("see the ", Desktop.Field);
    }

    /// <summary>
    /// Only the EXCEL6 class inside EXCEL.EXE counts: another class in that process, or the same
    /// class in another process, does not.
    /// </summary>
    [Theory]
    [InlineData("EXCEL6", "EXCEL.EXE", true)]
    [InlineData("XLMAIN", "EXCEL.EXE", false)]
    [InlineData("EXCEL6", "notepad.exe", false)]
    public void ExcelCellEditorIsChosenByProcessAndFocusedWindowClass(string windowClass, string process, bool chosen)
    {
        Desktop.SetForeground(windowClass, process);
        Desktop.Type("see");
        TestCore.Settle();

        Assert.Equal(chosen, OfficeAutomationManager.IsExcelCellEditorFocused());
    }

    [Theory]
    [InlineData("_WwG", "WINWORD.EXE")]
    [InlineData("_WwG", "OUTLOOK.EXE")]
    [InlineData("paneClassDC", "POWERPNT.EXE")]
    [InlineData("Framework::CFrame", "ONENOTE.EXE")]
    [InlineData("EXCEL6", "EXCEL.EXE")]
    public void WithoutAnOfficeProgramRunningEveryOfficeCallDeclines(string windowClass, string process)
    {
        Desktop.SetForeground(windowClass, process);
        Desktop.Type("see");
        TestCore.Settle();
        // The UI Automation flag is static, so it is turned on for the calls below and restored in
        // finally.
        bool viaUiAutomation = ExpansionConfig.ExcelCaretViaUiAutomation;
        ExpansionConfig.ExcelCaretViaUiAutomation = true;
        try
        {
            Assert.False(OfficeAutomationManager.SendDelete(4));
            // A declined delete leaves no partial count behind.
            Assert.Equal(0, GenericOfficeAutomation.PartiallyDeletedCount);
            Assert.False(OfficeAutomationManager.SendText("the"));
            Assert.False(OfficeAutomationManager.Paste(false));
            Assert.False(OfficeAutomationManager.Paste(true));
            Assert.False(OfficeAutomationManager.SendLeft(2));
            Assert.False(OfficeAutomationManager.SendRight(2));
            Assert.False(OfficeAutomationManager.SendLineJumps(1));
            Assert.False(OfficeAutomationManager.TryMoveExcelCaretLeft(2));
        }
        finally
        {
            ExpansionConfig.ExcelCaretViaUiAutomation = viaUiAutomation;
        }
    }

    /// <summary>
    /// With 3 of 7 already deleted, 7 - 3 = 4 remain. When the partial count reaches the full
    /// count, as in 7 and 7, the whole 7 is returned and the delete is repeated in full.
    /// </summary>
    [Theory]
    [InlineData(7, 3, 4)]
    [InlineData(7, 7, 7)]
    public void OnlyThePartOfAPartialDeleteThatIsLeftIsDeletedAgain(int count, int partiallyDeleted, int remaining)
    {
        Assert.Equal(remaining, OfficeAutomationManager.RemainingAfterPartialDelete(count, partiallyDeleted));
    }
}
