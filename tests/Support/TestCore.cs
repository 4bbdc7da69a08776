using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Utils;
using TypinatorWrapper.Shared.Model;

namespace ExpansionEngine.Tests;

/// <summary>
/// The program's CoreLibManager on a fresh temporary base directory, holding one saved set with the given rules.
/// </summary>
public sealed class TestCore : IDisposable
{
    private readonly string? _previousBasePath;
    private readonly int _previousGlobalWait;
    private bool? _previousDedicatedHookThread;

    private TestCore(string baseDir)
    {
        BaseDir = baseDir;
        _previousBasePath = ExpansionConfig.LocalAppBasePath;
        _previousGlobalWait = ExpansionSettings.GlobalWait;
        ExpansionConfig.LocalAppBasePath = baseDir;
        Manager = new AppCoreLibManager();
    }

    public AppCoreLibManager Manager { get; }
    public string BaseDir { get; }

    /// <summary>New temp base dir, AppInit, then one saved set holding the rules (none: nothing saved).</summary>
    public static TestCore Start(params TypinatorRule[] rules)
    {
        var dir = Path.Combine(Path.GetTempPath(), "expansion-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var core = new TestCore(dir);
        try
        {
            core.Manager.AppInit();
            if (rules.Length > 0)
            {
                var set = new TypinatorSet { Id = Guid.NewGuid(), Name = "test", Rules = rules.ToList(), RulesCount = rules.Length };
                core.Manager.SaveTypinatorModel(new TypinatorModel { Sets = new[] { set }.ToList() });
            }
        }
        catch
        {
            core.Dispose();
            throw;
        }

        return core;
    }

    /// <summary>
    /// A rule. expansionType: "text" (text/plain), "html" (text/html), "rtf" (text/rtf), or a MIME type as is
    /// (e.g. "image/png"). For text types the expansion is the text itself; for any other type it is the base64 of the data.
    /// </summary>
    public static TypinatorRule Rule(string abbreviation, string expansion, string expansionType = "text")
    {
        var mime = expansionType switch
        {
            "text" => "text/plain",
            "html" => "text/html",
            "rtf" => "text/rtf",
            _ => expansionType
        };
        return new TypinatorRule
        {
            Id = Guid.NewGuid(),
            Abbreviation = abbreviation,
            Expansion = expansion,
            ExpansionType = mime,
            ExpansionEncoding = mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ? "text" : "base64"
        };
    }

    /// <summary>
    /// Waits (bounded) until the expansion, its replayed keys and the desktop's input queue are done.
    /// </summary>
    public static void Settle()
    {
        var watch = Stopwatch.StartNew();
        do
        {
            Desktop.WaitIdle();
            // The worker runs one item at a time: this one ends after the expansion and its replay.
            ExpansionWorker.InvokeAsync(() => { }).Task.Wait(5000);
            if (!ExpansionConfig.IsExpanding && !ExpansionWorker.HasQueuedWork && BlockedKeyQueue.PendingCount == 0 &&
                !ExpansionConfig.IsInputVariablesWindowOpen)
                break;
            Thread.Sleep(10);
        } while (watch.ElapsedMilliseconds < 5000);

        Desktop.WaitIdle();
    }

    /// <summary>
    /// DoExpansion(new ExpansionRequest(input, requiresDeletion)); when started, waits (bounded) until the
    /// expansion and all worker items queued so far have finished. Returns Started.
    /// Keys the expansion sent may still sit in the desktop's input queue (Desktop.WaitIdle drains it).
    /// </summary>
    public bool Expand(string input, bool requiresDeletion = true, int timeoutMs = 5000)
    {
        var decision = Manager.DoExpansion(new ExpansionRequest(input, requiresDeletion));
        if (!decision.Started)
        {
            return false;
        }

        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            var remaining = (int)Math.Max(1, timeoutMs - watch.ElapsedMilliseconds);
            ExpansionWorker.InvokeAsync(() => { }).Task.Wait(remaining);
            if (!ExpansionConfig.IsExpanding && !ExpansionWorker.HasQueuedWork)
            {
                break;
            }

            Thread.Sleep(10);
        }

        return true;
    }

    /// <summary>Starts the keyboard hook on its own thread over this core, as the program does; Dispose stops it.</summary>
    public void StartHook()
    {
        _previousDedicatedHookThread = ExpansionConfig.DedicatedHookThread;
        ExpansionConfig.DedicatedHookThread = true;
        TypinatorInputListener.Start(Manager);
    }

    public void Dispose()
    {
        try
        {
            if (_previousDedicatedHookThread is { } dedicatedHookThread)
            {
                TypinatorInputListener.Stop();
                ExpansionConfig.DedicatedHookThread = dedicatedHookThread;
                ExpansionSettings.UpdateActiveProcess("");
            }
            Manager.Dispose();
        }
        finally
        {
            ExpansionConfig.LocalAppBasePath = _previousBasePath!;
            ExpansionSettings.GlobalWait = _previousGlobalWait;
            try
            {
                Directory.Delete(BaseDir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
