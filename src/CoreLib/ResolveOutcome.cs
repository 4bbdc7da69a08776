namespace TypinatorExpansion.CoreLib;

/// <summary>Result of resolving an expansion's template language.</summary>
public enum ResolveOutcome
{
    Resolved,
    Cancelled
}
