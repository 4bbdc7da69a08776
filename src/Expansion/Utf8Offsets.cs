using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Expansion;

/// <summary>
/// Converts UTF-8 byte counts into UTF-16 character counts, so a surrogate pair is never split.
/// </summary>
public static class Utf8Offsets
{
    /// <summary>
    /// Returns the number of UTF-16 chars from the start of <paramref name="s"/>
    /// covering at least <paramref name="utf8Bytes"/> bytes when encoded as UTF-8.
    /// </summary>
    public static int CharIndexAtByteOffsetFromStart(string s, int utf8Bytes)
    {
        // Zero or negative byte counts give zero characters.
        if (utf8Bytes <= 0)
        {
            return 0;
        }

        int bytes = 0;

        int index = 0;
        while (index < s.Length)
        {
            int chars = CharsConsumed(s, index, out int width);

            // The check runs before the width is added, so the index returned is the first one at
            // which the byte count is at least the target. With "aé" and 2 bytes the result is 2.
            if (bytes >= utf8Bytes)
            {
                return index;
            }

            bytes += width;
            index += chars;
        }

        // When the string is shorter than the byte count, the whole length is returned.
        return s.Length;
    }

    /// <summary>
    /// Returns the number of UTF-16 chars from the end of <paramref name="s"/> covering at least <paramref name="utf8Bytes"/> bytes when encoded as UTF-8.
    /// </summary>
    public static int CharCountAtByteOffsetFromEnd(string s, int utf8Bytes)
    {
        if (utf8Bytes <= 0)
        {
            return 0;
        }

        int bytes = 0;

        int index = s.Length;
        while (index > 0)
        {
            int chars = CharsConsumedBackwards(s, index, out int width);

            // Counting from the end, "é" alone as the end of the string with 1 byte gives 1
            // character, since a character is not split.
            if (bytes >= utf8Bytes)
            {
                return s.Length - index;
            }

            bytes += width;
            index -= chars;
        }

        return s.Length;
    }

    private static int CharsConsumed(string s, int index, out int byteWidth)
    {
        char c = s[index];
        // Only a valid surrogate pair counts as 4 bytes and 2 characters; a lone surrogate counts
        // as 3 bytes, the same as any other BMP character from 0x800 up.
        if (char.IsHighSurrogate(c) && index + 1 < s.Length && char.IsLowSurrogate(s[index + 1]))
        {
            byteWidth = 4;
            return 2;
        }

        byteWidth = c < 0x80 ? 1 : (c < 0x800 ? 2 : 3);
        return 1;
    }

    private static int CharsConsumedBackwards(string s, int endIndex, out int byteWidth)
    {
        char c = s[endIndex - 1];
        if (char.IsLowSurrogate(c) && endIndex - 2 >= 0 && char.IsHighSurrogate(s[endIndex - 2]))
        {
            byteWidth = 4;
            return 2;
        }

        byteWidth = c < 0x80 ? 1 : (c < 0x800 ? 2 : 3);
        return 1;
    }
}
