namespace TypinatorExpansion.Logging;

/// <summary>Verbosity of <see cref="Log"/>, from silent to most verbose; a message is written when its level is at most the current one.</summary>
public enum LogLevel
{
    NONE,
    ERROR,
    WARN,
    INFO
}
