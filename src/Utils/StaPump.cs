using System.Diagnostics;

namespace TypinatorExpansion.Utils;

/// <summary>Waits that keep an STA thread's message queue served.</summary>
public static class StaPump
{
    /// <summary>
    /// Sleeps <paramref name="millis"/>; on an STA thread it blocks in a pumping wait (Join), so COM and sent
    /// messages are still dispatched.
    /// </summary>
    public static void Sleep(int millis)
    {
        if (millis <= 0) return;
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            Thread.CurrentThread.Join(millis);
        else
            Thread.Sleep(millis);
    }

    /// <summary>A short wait with sub-millisecond accuracy: yields until the time is up.</summary>
    public static void PreciseSleep(int millis)
    {
        if (millis <= 0) return;
        long ticks = millis * (Stopwatch.Frequency / 1000);
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedTicks < ticks)
        {
            if (!Thread.Yield())
                Thread.SpinWait(100);
        }
    }
}
