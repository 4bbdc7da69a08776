using System.Windows.Forms;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Interfaces;
using TypinatorExpansion.LicenseSpring;

namespace ExpansionEngine.Tests;

/// <summary>A tray icon that shows nothing: with it set, an invalid licence blocks expansions.</summary>
public sealed class TestTray : IUpdateTrayIcon
{
    public void UpdateTrayIcon() { }
    public void OnLicenseStateChanged(LicenseState state) { }
    public void ShowNotification(string message, int timeout, ToolTipIcon icon) { }
    public void NotifyImageExpansionIsNotSupported() { }
    public void NotifyUnsupportedExpansionType(string expansionType) { }
    public void NotifyClipboardUnavailable() { }
    public void NotifyExpansionFailed() { }
    public bool IsContextMenuOpen() => false;
    public bool IsSearchWindowOpen() => false;
    public void CloseContextMenu() { }
    public bool IsTypinatorHotkeyPressed(int virtualKeyCode, InterceptKeys.KeyEvent keyEvent) => false;
}
