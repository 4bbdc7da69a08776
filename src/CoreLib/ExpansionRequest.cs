/*
 * Value types describing one expansion attempt: the request's input and options, and whether the
 * expansion started.
 */
namespace TypinatorExpansion.CoreLib;

public readonly record struct ExpansionRequest(string Input, bool RequiresDeletion, bool AllowInline = true, string? TriggerChars = null);

public readonly record struct ExpansionDecision
{
    public ExpansionDecision(bool started, bool swallowTrigger)
    {
        Started = started;
        // A trigger can only be swallowed once expansion started: (false, true) yields
        // SwallowTrigger false.
        SwallowTrigger = started & swallowTrigger;
    }

    public bool Started { get; }
    public bool SwallowTrigger { get; }

    public static ExpansionDecision NotStarted => new ExpansionDecision(false, false);
}
