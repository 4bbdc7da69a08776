namespace TypinatorExpansion.Diagnostics;

/// <summary>
/// Snapshot of the last completed expansion operation, captured for the debug/diagnostics UI.
/// Frozen by design — every field is set once and never mutated, so reads from any thread
/// see a fully-published instance.
/// </summary>
public sealed record LastExpansionInfo(
    DateTime Time,
    string Abbreviation,
    string RuleId,
    string ExpansionType,
    int ExpansionLength,
    string Process);

/// <summary>
/// Diagnostic-only hooks that the expansion engine fires for the debug/diagnostics UI.
/// </summary>
/// <remarks>
/// Exceptions thrown by subscribers are swallowed so a failing diagnostics subscriber never
/// disturbs the caller.
/// </remarks>
public static class DiagnosticHooks
{
    /// <summary>
    /// Written and read only through Volatile, so a reader sees either the old snapshot or a fully
    /// built new one.
    /// </summary>
    private static LastExpansionInfo? _lastExpansion;

    /// <summary>
    /// Gets the most recently recorded expansion snapshot, or null if no expansion has completed yet.
    /// </summary>
    public static LastExpansionInfo? LastExpansion => Volatile.Read(ref _lastExpansion);

    /// <summary>
    /// Atomically replaces the last-expansion snapshot. Safe to call from any thread.
    /// </summary>
    public static void RecordLastExpansion(LastExpansionInfo info) => Volatile.Write(ref _lastExpansion, info);

    /// <summary>Raised once for each text unit appended to the hook's character buffer.</summary>
    public static event Action<string>? CharacterAppended;

    /// <summary>Raised when the hook's character buffer is dropped; the argument describes why.</summary>
    public static event Action<string>? InputCleared;

    /// <summary>Raised once per abbreviation match attempt; success says whether the rule fired.</summary>
    public static event Action<string, string, bool>? ExpansionAttempted;

    internal static void NotifyCharacterAppended(string chars)
    {
        // A subscriber's exception is swallowed, so diagnostics can never interrupt the hook.
        try { CharacterAppended?.Invoke(chars); } catch { }
    }

    internal static void NotifyInputCleared(string reason)
    {
        try { InputCleared?.Invoke(reason); } catch { }
    }

    internal static void NotifyExpansionAttempted(string abbreviation, string ruleId, bool success)
    {
        // A null rule id is passed on as an empty string, so subscribers never see null.
        try { ExpansionAttempted?.Invoke(abbreviation, ruleId ?? "", success); } catch { }
    }
}
