using System.Globalization;

namespace TypinatorExpansion.Expansion;

/// <summary>Counts the Left (and Up) presses that take the caret from the end of the output back to a cursor marker.</summary>
internal static class CursorJumpCounter
{
    internal readonly record struct CursorJumps(int CharJumps, int LineJumps);

    /// <summary>
    /// Jumps for the text after <paramref name="cursorPos"/>. With <paramref name="useLineJumps"/> the line breaks
    /// after the marker become line jumps (Up, then End) and the char jumps only cover the marker's own line.
    /// </summary>
    public static CursorJumps CountJumpsAfterCursor(string text, int cursorPos, bool disableGraphemeCount, bool useLineJumps)
    {
        if (string.IsNullOrEmpty(text) || cursorPos < 0 || cursorPos >= text.Length)
            return default;

        string after = text.Substring(cursorPos);
        int lineJumps = 0;
        if (useLineJumps)
        {
            var lines = ExpansionHandler.SplitLines(after);
            lineJumps = lines.Length - 1;
            after = lines[0];
        }

        return new CursorJumps(CountChars(after, disableGraphemeCount), lineJumps);
    }

    /// <summary>Graphemes in <paramref name="text"/>, or UTF-16 units when grapheme counting is off.</summary>
    public static int CountChars(string text, bool disableGraphemeCount) =>
        disableGraphemeCount ? text.Length : new StringInfo(text).LengthInTextElements;
}
