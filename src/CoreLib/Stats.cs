/*
 * Holds three public 64-bit counters as plain mutable fields, with no behaviour.
 */
namespace TypinatorExpansion.CoreLib;

public class Stats
{
    public long availableSets;
    public long deletedSets;
    public long hosts;
}
