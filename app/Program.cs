using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Windows.Threading;
using TypinatorExpansion.ClipboardLib;
using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Licensing;
using TypinatorExpansion.Logging;
using TypinatorExpansion.NetworkSecurity;
using TypinatorExpansion.Sentry;

namespace ExpanderApp;

/// <summary>
/// The start: joins the engine's classes and runs them until the user quits from the tray icon.
/// Arguments: the logging options of Log.ParseCommandArguments, and --basedir=PATH for the data folder
/// (default: the user's local application data folder + "ExpanderApp").
/// </summary>
public static class Program
{
    const string BaseDirArgument = "--basedir=";

    [STAThread]
    public static void Main(string[] args)
    {
        var app = Start(args);
        try
        {
            Application.Run();
        }
        finally
        {
            app.Stop();
        }
    }

    /// <summary>Everything Main starts, in order, without the message loop; Stop ends it.</summary>
    public static RunningApp Start(string[] args)
    {
        Log.ParseCommandArguments(args);

        var asm = Assembly.GetEntryAssembly() ?? typeof(Program).Assembly;
        ExpansionConfig.ASM = asm;
        ExpansionConfig.ASM_PRODUCT = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? asm.GetName().Name;
        ExpansionConfig.ASM_COMPANY = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;
        var version = asm.GetName().Version?.ToString() ?? "1.0";
        CoreLibManager.AppVersion = version;
        ExpansionConfig.LocalAppBasePath = args.LastOrDefault(a => a.StartsWith(BaseDirArgument, StringComparison.OrdinalIgnoreCase))
            ?.Substring(BaseDirArgument.Length)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExpanderApp");

        SentryHandler.InitSentry(StableUserId(), version, () =>
            $"version {version}, state {TypinatorStateHolder.State}, licence valid {ExpansionConfig.IsLicenseValid}, blocked {ExpansionConfig.BlockExpansions}");
        CertificatePinning.Install();
        var previous = SessionSentinel.BeginSession(ExpansionConfig.LocalAppBasePath, version);
        if (previous != null)
        {
            PreviousSessionCrash? crash = null;
            try
            {
                crash = PreviousSessionCrashLookup.Find(previous);
            }
            catch (TypeLoadException)
            {
                // Mono has no event log reader.
            }

            if (crash != null)
                SentryHandler.ReportPreviousSessionCrash(crash);
        }

        var tray = new TrayIcon();
        ExpansionConfig.Init(Dispatcher.CurrentDispatcher, tray);

        var core = new AppCoreLibManager();
        core.AppInit();
        ExpansionHandler.Init(new ExpansionHelper(core));

        var license = new CymedorLicense(tray);
        license.Initialize();
        _ = license.RefreshInBackground();

        // The user's clipboard is saved before a paste and restored after it.
        ExpansionConfig.RestoreClipboardHistoryAfterExpansion = true;
        var clipboard = new ClipboardBackgroundService();
        ClipboardLibHelper.WarmUp();

        // The hook gets its own thread with a message loop; input fields are asked for on the expansion worker,
        // not on the hook thread.
        ExpansionConfig.DedicatedHookThread = true;
        ExpansionConfig.ResolveOnWorker = true;
        TypinatorInputListener.Start(core);
        HotPathWarmup.Start();

        tray.OnLicenseStateChanged(license.CurrentState());
        return new RunningApp(tray, core, license, clipboard);
    }

    /// <summary>A per machine and user id that names no one.</summary>
    static string StableUserId()
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
        return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
    }
}

/// <summary>What Start started.</summary>
public sealed class RunningApp(TrayIcon tray, AppCoreLibManager core, CymedorLicense license, ClipboardBackgroundService clipboard)
{
    public TrayIcon Tray => tray;
    public AppCoreLibManager Core => core;
    public CymedorLicense License => license;

    /// <summary>Ends the session, removes the hook and disposes what Start created.</summary>
    public void Stop()
    {
        SessionSentinel.EndSession();
        TypinatorInputListener.Stop();
        clipboard.Dispose();
        license.Dispose();
        core.Dispose();
        ExpansionConfig.Init(null, null);
        tray.Dispose();
    }
}
