using System.Windows.Forms;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.LicenseSpring;

namespace TypinatorExpansion.Interfaces;

/// <summary>The tray icon as the engine sees it: state display, notifications and the hotkey check.</summary>
public interface IUpdateTrayIcon
{
    void UpdateTrayIcon();
    void OnLicenseStateChanged(LicenseState state);
    void ShowNotification(string message, int timeout, ToolTipIcon icon);
    void NotifyImageExpansionIsNotSupported();
    void NotifyUnsupportedExpansionType(string expansionType);
    void NotifyClipboardUnavailable();
    void NotifyExpansionFailed();
    bool IsContextMenuOpen();
    bool IsSearchWindowOpen();
    void CloseContextMenu();
    bool IsTypinatorHotkeyPressed(int virtualKeyCode, InterceptKeys.KeyEvent keyEvent);
}
