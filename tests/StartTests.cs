/*
 * Starts the whole program through Program.Start on a temporary base directory, types into the
 * simulated desktop field, and checks that the program's parts are joined and behave as expected.
 * The first test captures every process-wide setting it disturbs. It then types while unlicensed
 * and while an expansion is marked as running, and puts everything back in its finally block. The
 * second joins a TestCore's manager to ExpansionHandler and the hook as Program.Start does. It
 * answers the expansion's input dialog from the test thread through Answer, which polls the open
 * forms.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using ExpanderApp;
using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.LicenseSpring;
using TypinatorExpansion.Utils;
using Xunit;

namespace ExpansionEngine.Tests;

/// <summary>The program's start (app/Program.cs) and its input-field dialog.</summary>
public class StartTests
{
    [Fact]
    public void StartJoinsTheProgramAndWithoutALicenceBlocksExpansions()
    {
        // A unique directory per run keeps files left by earlier runs out of the assertions.
        var dir = Path.Combine(Path.GetTempPath(), "expander-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var ruleId = Guid.NewGuid();
        // One rule with a known Id, so GetRule can prove that the model was loaded from the
        // --basedir passed below.
        File.WriteAllText(Path.Combine(dir, "model.json"),
            $$"""{ "Sets": [ { "Name": "rules", "Rules": [ { "Id": "{{ruleId}}", "Abbreviation": "teh", "Expansion": "the", "ExpansionType": "text/plain", "ExpansionEncoding": "text" } ] } ] }""");
        // These process-wide values are captured before Start runs and restored in the finally
        // block, so later tests see the configuration they had.
        var previousBase = ExpansionConfig.LocalAppBasePath;
        var previousVersion = CoreLibManager.AppVersion;
        var previousGlobalWait = ExpansionSettings.GlobalWait;
        var previousRestoreClipboard = ExpansionConfig.RestoreClipboardHistoryAfterExpansion;
        var previousDedicatedHookThread = ExpansionConfig.DedicatedHookThread;
        var previousResolveOnWorker = ExpansionConfig.ResolveOnWorker;
        Desktop.Reset();
        var app = Program.Start(["--basedir=" + dir]);
        try
        {
            Assert.Equal(dir, ExpansionConfig.LocalAppBasePath);
            // Start writes a host-id file into the base directory, and the core's HostUuid must
            // match its text.
            Assert.Equal(File.ReadAllText(Path.Combine(dir, "host-id")), app.Core.HostUuid.ToString());
            Assert.Equal("the", app.Core.GetRule(ruleId)?.Expansion);

            Assert.Equal(LicenseState.NotRegistered, app.License.CurrentState());
            Assert.True(ExpansionConfig.BlockExpansions);
            Assert.Contains("blocked, licence NotRegistered", app.Tray.Text);

            // Typing still goes through the hooks, but with expansions blocked "teh " stays
            // exactly as typed.
            Desktop.Type("see teh ");
            Assert.True(Desktop.WaitIdle());
            Assert.Equal("see teh ", Desktop.Field);

            // The hook holds the user's keys back while an expansion runs.
            ExpansionConfig.IsExpanding = true;
            try
            {
                // While IsExpanding is set, the key is queued instead of entering the field, so
                // the field is unchanged and the queue is not empty.
                Desktop.Type("x");
                Assert.True(Desktop.WaitIdle());
                Assert.Equal("see teh ", Desktop.Field);
                Assert.True(BlockedKeyQueue.PendingCount > 0);
            }
            finally
            {
                // Clearing the flag and discarding the queue keeps the held "x" from being
                // replayed into later tests.
                ExpansionConfig.IsExpanding = false;
                BlockedKeyQueue.Discard("test");
            }
        }
        finally
        {
            app.Stop();
            ExpansionConfig.RestoreClipboardHistoryAfterExpansion = previousRestoreClipboard;
            ExpansionConfig.DedicatedHookThread = previousDedicatedHookThread;
            ExpansionConfig.ResolveOnWorker = previousResolveOnWorker;
            // Init(null!) detaches the handler joined during the run before the saved settings are
            // restored.
            ExpansionHandler.Init(null!);
            ExpansionConfig.LocalAppBasePath = previousBase!;
            CoreLibManager.AppVersion = previousVersion;
            ExpansionSettings.GlobalWait = previousGlobalWait;
            Desktop.Reset();
            // Only an IOException is ignored, in which case the temporary directory is left
            // behind.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void AnInputFieldIsAskedForAndTypedAndCancelCancelsTheExpansion()
    {
        Desktop.Reset();
        // The {{name?...}} field makes the expansion open a dialog with a control named name,
        // which Answer looks for.
        using var core = TestCore.Start(TestCore.Rule("sig", "Hello {{name?Your name}}!"));
        // As Program.Start joins them.
        ExpansionHandler.Init(new ExpansionHelper(core.Manager));
        ExpansionConfig.ResolveOnWorker = true;
        core.StartHook();
        try
        {
            // With "Bob" entered and OK clicked, the field becomes "Hello Bob! ", with the space
            // typed after the abbreviation kept after the text.
            Desktop.Type("sig ");
            Answer("Bob");
            TestCore.Settle();
            Assert.Equal("Hello Bob! ", Desktop.Field);

            // Cleared, so that the cancel case starts from an empty field.
            Desktop.SetField("");
            Desktop.Type("sig ");
            Answer(null);
            TestCore.Settle();
            // The abbreviation's last key started the expansion and was swallowed; nothing is expanded.
            Assert.DoesNotContain("Hello", Desktop.Field);
            // StartsWith allows for whatever the field holds after "si" once the expansion is
            // cancelled.
            Assert.StartsWith("si", Desktop.Field);
        }
        finally
        {
            ExpansionConfig.ResolveOnWorker = false;
            ExpansionHandler.Init(null!);
            Desktop.Reset();
        }
    }

    /// <summary>Finds the open input dialog (bounded wait), then types the value and clicks OK, or clicks Cancel for null.</summary>
    static void Answer(string? value)
    {
        // The dialog opens on its own schedule, so the open forms are polled every 20 ms for up to
        // 10 s for one holding a control named name.
        var watch = Stopwatch.StartNew();
        Form? dialog;
        while ((dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.Find("name", true).Length > 0)) == null)
        {
            Assert.True(watch.ElapsedMilliseconds < 10000, "no input dialog");
            Thread.Sleep(20);
        }

        // The engine's flag must agree with the form that was found.
        Assert.True(ExpansionConfig.IsInputVariablesWindowOpen);
        // The dialog's controls belong to its UI thread, so the text change and the click are run
        // there through Invoke.
        dialog.Invoke((MethodInvoker)(() =>
        {
            // A null value means Cancel; otherwise the value is written into the field and the
            // AcceptButton is clicked.
            if (value == null)
            {
                ((Button)dialog.CancelButton).PerformClick();
                return;
            }

            dialog.Controls.Find("name", true)[0].Text = value;
            ((Button)dialog.AcceptButton).PerformClick();
        }));
    }
}
