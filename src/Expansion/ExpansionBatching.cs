namespace TypinatorExpansion.Expansion;

/// <summary>Whether cursor jumps may be sent together with the written text instead of as their own step.</summary>
internal static class ExpansionBatching
{
    /// <summary>
    /// Only Left jumps on the last line, within the skip limit, at a level that moves the caret, and with no
    /// wait (beyond the 1 ms default) wanted before cursor positioning, since a batch has no room for it.
    /// </summary>
    public static bool CanBatchCharJumps(int lineJumps, int charJumps, ExpansionHandler.TextJumpLevels level,
        int skipCharJumpsLimit, int waitBeforeCursorPositioning) =>
        lineJumps == 0 && charJumps > 0 && level != JumpMode.NoJump && charJumps <= skipCharJumpsLimit &&
        waitBeforeCursorPositioning <= 1;
}
