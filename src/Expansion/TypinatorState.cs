namespace TypinatorExpansion.Expansion;

/// <summary>Run state of the engine: running, paused by the user, or paused automatically by the foreground window.</summary>
public enum TypinatorState
{
    Running,
    Paused,
    IsInputPassword,
    IsInputIme,
    IsAdmin
}

/// <summary>Process-wide holder of the current <see cref="TypinatorState"/>.</summary>
public static class TypinatorStateHolder
{
    static int _state = (int)TypinatorState.Running;

    public static TypinatorState State
    {
        get => (TypinatorState)Volatile.Read(ref _state);
        set => Volatile.Write(ref _state, (int)value);
    }

    /// <summary>Compare-and-set: sets next only while the state still equals expected.</summary>
    public static bool TrySetState(TypinatorState expected, TypinatorState next) =>
        Interlocked.CompareExchange(ref _state, (int)next, (int)expected) == (int)expected;
}
