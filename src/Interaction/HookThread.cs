namespace TypinatorExpansion.Interaction;

/// <summary>
/// Marks the managed thread that installed the low-level keyboard hook, so callers can tell
/// whether they are running on it.
/// </summary>
public static class HookThread
{
    private static int _hookThreadId;

    public static void Mark() => _hookThreadId = Environment.CurrentManagedThreadId;

    /// <summary>
    /// Before Mark runs the id is 0, which no managed thread has, so this is false on every thread.
    /// </summary>
    public static bool IsCurrent => Environment.CurrentManagedThreadId == _hookThreadId;
}
