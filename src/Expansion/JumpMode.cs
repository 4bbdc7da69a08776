namespace TypinatorExpansion.Expansion;

/// <summary>Jump levels by meaning (values of <see cref="ExpansionHandler.TextJumpLevels"/>).</summary>
internal static class JumpMode
{
    /// <summary>Level0: the caret is not moved to a cursor marker.</summary>
    public const ExpansionHandler.TextJumpLevels NoJump = ExpansionHandler.TextJumpLevels.Level0;
}
