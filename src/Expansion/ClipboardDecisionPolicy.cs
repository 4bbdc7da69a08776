using TypinatorExpansion.CoreLib;
using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.Expansion;

/// <summary>Decides between pasting through the clipboard and typing key by key.</summary>
public static class ClipboardDecisionPolicy
{
    /// <summary>Anything but plain text, and plain text too long to type, goes through the clipboard.</summary>
    public static bool MustUseClipboard(TypinatorCoreExpansion expansion) =>
        !CoreLibManager.IsPlainText(expansion.ExpansionType) || ShouldPasteTextSegment(expansion.ExpansionDataAsText);

    /// <summary>A text segment longer than the direct expansion length is pasted when the app allows pasting.</summary>
    public static bool ShouldPasteTextSegment(string text) =>
        ExpansionSettings.PasteSupport && text.Length > ExpansionSettings.DirectExpansionLength;
}
