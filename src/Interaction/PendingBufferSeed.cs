using System.Text;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// Text that was replayed after an expansion. The hook lets our own injected keys pass untracked, so the replayed
/// text is handed over here and joins the typed input before the next key the user types.
/// </summary>
public static class PendingBufferSeed
{
    static readonly object Gate = new();
    static readonly StringBuilder Pending = new();

    public static void Append(string text)
    {
        lock (Gate)
        {
            Pending.Append(text);
        }
    }

    /// <summary>Returns the text gathered so far and empties the seed.</summary>
    public static string Take()
    {
        lock (Gate)
        {
            if (Pending.Length == 0)
                return string.Empty;
            var text = Pending.ToString();
            Pending.Clear();
            return text;
        }
    }
}
