using System;

namespace TypinatorExpansion.Expansion;

/// <summary>
/// RTFD is macOS's RTF-with-attachments format. Only the embedded RTF document
/// ({\rtf ... }) is extracted; attachments are ignored.
/// </summary>
public static class RtfdHelper
{
    /// <summary>
    /// True when the payload is an RTFD bundle, judged by the declared MIME type
    /// (e.g. "application/rtfd") or by the "rtfd" magic at the start of the data.
    /// </summary>
    public static bool IsRtfd(string? mimeType, byte[]? data) => IsRtfdMime(mimeType) || HasRtfdMagic(data);

    /// <summary>
    /// Matches any MIME type containing "rtfd" in any case, not only an exact type.
    /// </summary>
    public static bool IsRtfdMime(string? mimeType) => !string.IsNullOrEmpty(mimeType)
            && mimeType.Contains("rtfd", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the payload starts, after an optional UTF-8 byte-order mark, with the "rtfd" magic.
    /// </summary>
    public static bool HasRtfdMagic(byte[]? data)
    {
        if (data == null) return false;
        // The magic is checked at offset 3 when the data starts with a UTF-8 BOM, otherwise at
        // offset 0.
        int start = StartsWith(data, 0, Utf8Bom) ? Utf8Bom.Length : 0;
        return StartsWith(data, start, RtfdMagic);
    }

    /// <summary>
    /// Finds the first {\rtf group in the payload and returns it up to its matching closing brace.
    /// Returns false when there is no RTF document or its braces are not balanced.
    /// </summary>
    public static bool TryExtractRtf(byte[]? data, out byte[] rtf)
    {
        rtf = [];
        if (data == null || data.Length == 0) return false;

        // Any bytes before the first {\rtf, such as a bundle header, are skipped.
        int start = IndexOf(data, RtfDocStart, 0);
        if (start < 0) return false;

        int end = FindMatchingBrace(data, start);
        if (end < 0) return false;

        // The closing brace is included; e.g. start 4 and end 20 copy 17 bytes.
        int length = end - start + 1;
        rtf = new byte[length];
        Array.Copy(data, start, rtf, 0, length);
        return true;
    }

    /// <summary>
    /// Walks a brace-balanced RTF group from its opening "{" and returns the index of
    /// the matching closing "}". A backslash escapes the following byte, so "\{" and
    /// "\}" are stepped over, consistent with RTF delimiter rules.
    /// </summary>
    private static int FindMatchingBrace(byte[] data, int openIndex)
    {
        int depth = 0;
        for (int i = openIndex; i < data.Length; i++)
        {
            byte c = data[i];
            // Skipping the byte after a backslash keeps \{ and \} from changing the depth.
            if (c is 0x5C) { i++; continue; } // skip escaped delimiters
            if (c is 0x7B) { depth++; }
            else if (c is 0x7D) { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    /// <summary>Byte-compares the prefix; short data returns false.</summary>
    private static bool StartsWith(byte[] data, int offset, byte[] prefix)
    {
        if (data.Length - offset < prefix.Length) return false;
        for (int i = 0; i < prefix.Length; i++)
        {
            if (data[offset + i] != prefix[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// First offset at or after <paramref name="from"/> where the needle occurs;
    /// -1 when absent.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        // A needle longer than the haystack makes the limit negative, so the loop never runs and
        // -1 is returned.
        int limit = haystack.Length - needle.Length;
        for (int i = from; i <= limit; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j]) { match = false; break; }
            }
            if (match) return i;
        }
        return -1;
    }

    private static readonly byte[] RtfdMagic = new byte[] { 0x72, 0x74, 0x66, 0x64 };        // rtfd
    private static readonly byte[] RtfDocStart = new byte[] { 0x7B, 0x5C, 0x72, 0x74, 0x66 }; // {\rtf
    private static readonly byte[] Utf8Bom = new byte[] { 0xEF, 0xBB, 0xBF };
}
