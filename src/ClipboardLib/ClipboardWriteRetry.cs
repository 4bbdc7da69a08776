using TypinatorExpansion.CoreLib;

namespace TypinatorExpansion.ClipboardLib;

/// <summary>Rules for writing to a clipboard that another process may hold open.</summary>
public static class ClipboardWriteRetry
{
    public enum Fallback
    {
        TypeAsText,
        NotifyUnavailable,
    }

    /// <summary>
    /// Calls attempt until it returns true or budgetMs have passed, sleeping intervalMs between attempts; an attempt
    /// that throws counts as failed. The first attempt always runs.
    /// </summary>
    public static bool TryWithin(Func<bool> attempt, int budgetMs, int intervalMs, Action<int> sleep, Func<long> nowMs)
    {
        long start = nowMs();
        while (true)
        {
            try
            {
                if (attempt())
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // the clipboard is held by another process; try again
            }
            if (nowMs() - start >= budgetMs)
            {
                return false;
            }
            sleep(intervalMs);
        }
    }

    /// <summary>Only plain text can be typed instead; rich text, HTML and images would lose their form or show markup.</summary>
    public static Fallback ChooseFallback(string mimeType, bool bitmap)
        => bitmap || CoreLibManager.IsHtml(mimeType) || CoreLibManager.IsRichText(mimeType)
            ? Fallback.NotifyUnavailable
            : Fallback.TypeAsText;
}
