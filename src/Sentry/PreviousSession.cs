namespace TypinatorExpansion.Sentry;

/// <summary>
/// Identity of the previous (crashed or abruptly-killed) instance of this app.
/// </summary>
public sealed record PreviousSession(DateTime StartedLocal, int ProcessId, string Version);
