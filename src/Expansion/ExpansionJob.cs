using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.Expansion;

/// <summary>A resolved expansion ready to be executed.</summary>
public sealed record ExpansionJob(TypinatorCoreExpansion Expansion, bool RequiresDeletion, bool TriggerSwallowed);
