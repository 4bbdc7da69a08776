namespace TypinatorExpansion.Sentry;

/// <summary>
/// Native-crash metadata the operating system recorded when the previous session ended
/// abnormally, produced by <see cref="PreviousSessionCrashLookup"/> from the
/// Application Error event (ID 1000).
/// </summary>
public sealed record PreviousSessionCrash(
    string Module,
    string ExceptionCode,
    string FaultOffset,
    string AppVersion,
    DateTime TimeLocal);
