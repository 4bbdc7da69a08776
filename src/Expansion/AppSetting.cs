/*
 * Holds the delivery tuning for one application, one entry of the Applications list in
 * app-settings.json; properties absent from an entry keep the initialisers shown here.
 */
using System.Collections.Generic;

namespace TypinatorExpansion.Expansion;

/// <summary>Expansion settings for one application (or "*" for all others), loaded from app-settings.json.</summary>
public class AppSetting
{
    /// <summary>Process names this setting applies to.</summary>
    public List<string> Identifier { get; set; } = new();

    public int WaitAfterPasteReady { get; set; } = 50;
    /// <summary>
    /// The bitmap default is four times the text default, 200 against 50.
    /// </summary>
    public int WaitAfterPasteBitmapReady { get; set; } = 200;
    public int WaitBeforePasteReady { get; set; }
    public int MinWaitBeforePaste { get; set; }
    public int WaitBeforeDeletion { get; set; }
    public int WaitAfterDeletion { get; set; }
    /// <summary>
    /// Where passed as waitBeforeCursorPositioning, cursor jumps can be batched with the text only
    /// while this is 0 or 1.
    /// </summary>
    public int WaitBeforeCursorPositioning { get; set; }
    public int ReplayKeyDelayMs { get; set; }
    public int WaitBetweenKeyEvents { get; set; }
    public int WaitBetweenPasteKeyEvents { get; set; }
    /// <summary>
    /// Where passed as skipCharJumpsLimit the limit is inclusive: 1000 Left jumps may be batched,
    /// 1001 may not.
    /// </summary>
    public int SkipCharJumpsLimit { get; set; } = 1000;
    public int WaitBeforeClipboardRestore { get; set; } = 100;
    /// <summary>Plain text up to this length is typed directly.</summary>
    public int DirectExpansionLength { get; set; } = 100;
    public ExpansionHandler.TextJumpLevels JumpLevel { get; set; } = ExpansionHandler.TextJumpLevels.Level1;

    public bool DeleteViaBackspace { get; set; } = true;
    public bool PasteViaMessage { get; set; }
    public bool PasteOnReturn { get; set; }
    public bool PasteOnTab { get; set; }
    public bool RtfSupport { get; set; } = true;
    public bool HtmlSupport { get; set; } = true;
    public bool ImageSupport { get; set; } = true;
    public bool PasteSupport { get; set; } = true;
    public bool UseLazyClipboardProvider { get; set; }
    public bool UseCtrlLeftOnReturn { get; set; }
    public bool ReplayBlockedKeys { get; set; } = true;
    public bool DisableGraphemeCount { get; set; }
    public bool UseForChromiumApps { get; set; }

    /// <summary>Keys sent to paste; null means Ctrl+V.</summary>
    public string PasteKeys { get; set; } = null!;
}
