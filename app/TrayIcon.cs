/*
 * Shows the engine state and the licence state in a notification-area icon, offers Pause/Resume
 * and Quit, and shows balloon messages for the expansion path. Every change to the icon or menu
 * goes through OnUi, which runs it at once on the creating thread and otherwise posts it to a
 * hidden control made on that thread. The licence text is written from any thread and read
 * whenever the tooltip is rebuilt.
 */
using System.Drawing;
using System.Windows.Forms;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Interfaces;
using TypinatorExpansion.LicenseSpring;

namespace ExpanderApp;

/// <summary>The tray icon: shows the state and the licence, tells the user in balloon tips, offers pause/resume and quit.</summary>
public sealed class TrayIcon : IUpdateTrayIcon, IDisposable
{
    readonly NotifyIcon _icon = new();
    readonly ContextMenuStrip _menu = new();
    readonly ToolStripMenuItem _pause;
    // Created on the UI thread: calls from other threads are handed to it.
    readonly Control _ui = new();
    /// <summary>
    /// Stays "unknown" until OnLicenseStateChanged runs; volatile because it is set off the UI
    /// thread.
    /// </summary>
    volatile string _license = "unknown";

    public TrayIcon()
    {
        // Reading Handle creates the window handle now, on the constructing thread, so
        // InvokeRequired and BeginInvoke work for later calls from other threads.
        _ = _ui.Handle;
        _pause = new ToolStripMenuItem("Pause", null, (_, _) => TogglePause());
        _menu.Items.Add(_pause);
        // ExitThread ends the message loop that Main runs, after which RunningApp.Stop tears
        // everything down.
        _menu.Items.Add(new ToolStripMenuItem("Quit", null, (_, _) => Application.ExitThread()));
        _icon.ContextMenuStrip = _menu;
        UpdateTrayIcon();
        _icon.Visible = true;
    }

    public string Text => _icon.Text;
    public Icon Icon => _icon.Icon;

    void TogglePause()
    {
        // The second change is tried only when the first reports failure; the icon is refreshed
        // either way.
        if (!ExpansionConfig.TryChangeState(TypinatorState.Paused, TypinatorState.Running))
            ExpansionConfig.TryChangeState(TypinatorState.Running, TypinatorState.Paused);
        UpdateTrayIcon();
    }

    void OnUi(Action action)
    {
        // From another thread the action is posted, not awaited, and is silently dropped when the
        // control has no handle or is already disposed.
        if (!_ui.InvokeRequired)
            action();
        else if (_ui.IsHandleCreated && !_ui.IsDisposed)
            _ui.BeginInvoke(action);
    }

    public void UpdateTrayIcon() => OnUi(() =>
    {
        var state = TypinatorStateHolder.State;
        // Blocked wins over any state; a state other than Running or Paused shows the warning icon
        // as "paused (X)" with X the state's name.
        var (icon, text) = ExpansionConfig.BlockExpansions ? (SystemIcons.Error, "blocked")
            : state == TypinatorState.Running ? (SystemIcons.Application, "running")
            : (SystemIcons.Warning, state == TypinatorState.Paused ? "paused" : $"paused ({state})");
        var tip = $"{ExpansionConfig.ASM_PRODUCT}: {text}, licence {_license}";
        _icon.Icon = icon;
        // A 70-character tip keeps only its first 63 characters.
        _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        // The label names the action a click would take.
        _pause.Text = state == TypinatorState.Paused ? "Resume" : "Pause";
    });

    public void OnLicenseStateChanged(LicenseState state)
    {
        _license = state.ToString();
        UpdateTrayIcon();
    }

    public void ShowNotification(string message, int timeout, ToolTipIcon icon) =>
        OnUi(() => _icon.ShowBalloonTip(timeout, ExpansionConfig.ASM_PRODUCT, message, icon));

    public void NotifyImageExpansionIsNotSupported() =>
        ShowNotification("Images cannot be expanded in this application.", 3000, ToolTipIcon.Warning);

    public void NotifyUnsupportedExpansionType(string expansionType) =>
        ShowNotification($"Expansions of type {expansionType} are not supported here.", 3000, ToolTipIcon.Warning);

    public void NotifyClipboardUnavailable() =>
        ShowNotification("The clipboard is in use by another program; the expansion was not pasted.", 3000, ToolTipIcon.Warning);

    public void NotifyExpansionFailed() =>
        ShowNotification("The expansion failed.", 3000, ToolTipIcon.Error);

    public bool IsContextMenuOpen() => _menu.Visible;

    /// <summary>
    /// There is no search window or hotkey here, so this check and IsTypinatorHotkeyPressed always
    /// answer false.
    /// </summary>
    public bool IsSearchWindowOpen() => false;

    public void CloseContextMenu() => OnUi(() => _menu.Close());

    public bool IsTypinatorHotkeyPressed(int virtualKeyCode, InterceptKeys.KeyEvent keyEvent) => false;

    public void Dispose()
    {
        // Hidden first so the icon leaves the notification area before it is disposed.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _ui.Dispose();
    }
}
