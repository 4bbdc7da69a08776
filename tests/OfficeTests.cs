using TypinatorExpansion.Expansion;
using TypinatorExpansion.External;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.OfficeAutomation;
using Xunit;

namespace ExpansionEngine.Tests;

public class OfficeTests : IDisposable
{
    public OfficeTests() => Desktop.Reset();

    public void Dispose()
    {
        ExpansionSettings.UpdateActiveProcess("");
        Desktop.Reset();
    }

    // What the foreground watcher does on a window change: the window's process selects the per-app settings.
    static void Foreground(string windowClass, string processName)
    {
        Desktop.SetForeground(windowClass, processName);
        WindowsNative.GetWindowThreadProcessId(WindowsNative.GetForegroundWindow(), out uint pid);
        ExpansionSettings.UpdateActiveProcess(ActiveProcessInfo.Resolve(pid)!.ProcessName);
    }

    [Fact]
    public void AnExpansionInWordWithoutWordRunningFallsBackToKeys()
    {
        using var core = TestCore.Start(TestCore.Rule("teh", "the"));
        // _WwG is Word's editing surface, so the Word automation is tried first and finds no Word.
        Foreground("_WwG", "WINWORD.EXE");
        Assert.True(ExpansionSettings.IsWinword);
        Desktop.SetField("see teh");

        Assert.True(core.Expand("see teh"));
        Desktop.WaitIdle();

        Assert.Equal("see the", Desktop.Field);
    }

    [Theory]
    [InlineData("EXCEL6", "EXCEL.EXE", true)]
    [InlineData("XLMAIN", "EXCEL.EXE", false)]
    [InlineData("EXCEL6", "notepad.exe", false)]
    public void ExcelCellEditorIsChosenByProcessAndFocusedWindowClass(string windowClass, string process, bool chosen)
    {
        Foreground(windowClass, process);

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
        Foreground(windowClass, process);
        bool viaUiAutomation = ExpansionConfig.ExcelCaretViaUiAutomation;
        ExpansionConfig.ExcelCaretViaUiAutomation = true;
        try
        {
            Assert.False(OfficeAutomationManager.SendDelete(4));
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

    [Theory]
    [InlineData(7, 3, 4)]
    [InlineData(7, 7, 7)]
    [InlineData(7, 0, 7)]
    public void OnlyThePartOfAPartialDeleteThatIsLeftIsDeletedAgain(int count, int partiallyDeleted, int remaining)
    {
        Assert.Equal(remaining, OfficeAutomationManager.RemainingAfterPartialDelete(count, partiallyDeleted));
    }
}
