using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.Expansion;

/// <summary>Checks that reject an expansion before anything is typed.</summary>
public static class ExpansionPreflight
{
    public static bool AppSupportsImages => ExpansionSettings.ImageSupport;

    public static bool IsImageRejectedByApp(TypinatorCoreExpansion expansion) =>
        expansion.IsBitmapExpansion && !AppSupportsImages;

    /// <summary>Only text and image expansions can be inserted.</summary>
    public static bool IsExpansionTypeUnsupported(TypinatorCoreExpansion expansion) =>
        !expansion.IsTextExpansion && !expansion.IsBitmapExpansion;

    /// <summary>Checked again once the target has focus: its app setting may differ from the one at match time.</summary>
    public static bool IsImageRejectedAtFocus(TypinatorCoreExpansion expansion) => IsImageRejectedByApp(expansion);
}
