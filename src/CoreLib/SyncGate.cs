using System;
using System.Runtime.CompilerServices;
using System.Threading;
using TypinatorExpansion.Expansion;

namespace TypinatorExpansion.CoreLib;

/// <summary>
/// The single process-wide gate around a sync run.
/// <para />
/// The gate serialises syncs in this process and doubles as the expansion reader's cue: while
/// it is held, <see cref="TypinatorExpansion.Expansion.ExpansionConfig.IsSyncing"/> is set.
/// A manual sync waits at most <see cref="EnterTimeout"/> for one already in flight.
/// </summary>
internal static class SyncGate
{
    /// <summary>How long a manual sync waits for an in-flight one before giving up.</summary>
    public static TimeSpan EnterTimeout { get; set; } = TimeSpan.FromMinutes(3);

    private static int _gate;

    /// <summary>Try to start a sync immediately. Returns false when one is already running.</summary>
    public static bool TryEnter()
    {
        // The gate goes from 0 to 1 atomically, so only one caller wins; IsSyncing is set only
        // after the gate is taken.
        if (Interlocked.CompareExchange(ref _gate, 1, 0) != 0)
            return false;
        ExpansionConfig.IsSyncing = true;
        return true;
    }

    /// <summary>
    /// Start a sync, waiting up to <see cref="EnterTimeout"/> behind one already in flight.
    /// Returns false if that never clears.
    /// </summary>
    public static bool Enter()
    {
        // The deadline uses the monotonic Stopwatch clock in ms, which only moves forward and will not wrap; with the
        // default 3 minutes the wait is 180000 ms from now.
        long deadline = (System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000)) + (long)EnterTimeout.TotalMilliseconds;
        while (Interlocked.CompareExchange(ref _gate, 1, 0) != 0)
        {
            if ((System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000)) >= deadline)
                return false;
            // Polls every 50 ms instead of blocking, so the in-flight sync can end at any point; a
            // waiter may still lose the race to another entrant.
            Thread.Sleep(50);
        }
        ExpansionConfig.IsSyncing = true;
        return true;
    }

    public static void Exit()
    {
        // IsSyncing is cleared before the gate is released, so no new holder can set it and then
        // have it cleared by this exit. Exit does not check the gate is held, so calling it
        // without a successful Enter frees a gate that some other sync holds.
        ExpansionConfig.IsSyncing = false;
        Interlocked.Exchange(ref _gate, 0);
    }
}
