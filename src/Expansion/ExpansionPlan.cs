using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.Expansion;

/// <summary>How one expansion is delivered: what is deleted, whether it is pasted, and its special actions.</summary>
internal sealed class ExpansionPlan
{
    public int TotalExpansionLength { get; init; }
    public bool UseClipboard { get; init; }
    public string MimeType { get; init; } = "";
    /// <summary>Characters (graphemes) of the abbreviation to remove before writing.</summary>
    public int DeletionCount { get; init; }
    /// <summary>True when the first thing written replaces a selection, so the abbreviation may be selected instead of erased.</summary>
    public bool WriteReplacesSelection { get; init; }
    /// <summary>The expansion's special actions in position order (its <c>SpecialPositions</c> list itself).</summary>
    public IList<SpecialAction> SpecialActions { get; init; } = [];
    public bool HasSpecialActions => SpecialActions.Count > 0;
}
