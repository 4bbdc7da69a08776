using System;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Expansion;

/// <summary>Runs one cleanup step; a failure is logged and does not stop the next step.</summary>
public static class SafeCleanup
{
    private static readonly Log log = new();

    public static void Run(string label, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            log.Warn("Cleanup step '{}' failed", label, e);
        }
    }
}
