using System.Collections.Generic;
using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.Expansion;

/// <summary>
/// Per-expansion data handed from the planner through the handler's steps.
/// </summary>
internal sealed class ExpansionExecutionContext
{
    public required TypinatorCoreExpansion Expansion { get; init; }
    public required bool RequiresDeletion { get; init; }
    public required List<int> RestoredModifiers { get; init; }
    public required ExpansionPlan Plan { get; init; }
    /// <summary>
    /// -1 means the expansion carries no cursor position; jumps are only computed when it is above
    /// -1.
    /// </summary>
    public int CursorPosition { get; set; } = -1;
    /// <summary>
    /// Number of chars after the abbreviation that the caret is moved past; 0 or less means no
    /// suffix jump.
    /// </summary>
    public int OldCursorPos { get; init; } = 0;

    /// <summary>
    /// Offset between the cursor position the expansion carries and the one
    /// the output leaves the caret at; added to the char jumps when the
    /// cursor needs no line jumps.
    /// </summary>
    public int OutputLengthDelta { get; set; } = 0;
}
