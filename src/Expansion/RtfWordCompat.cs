/*
 * Adds character shading control words next to each RTF \cb background color, using the same color
 * index. AddCharacterShading scans control words in one pass, copies everything else through
 * unchanged and returns the input itself when nothing was added.
 */
using System;
using System.Text;

namespace TypinatorExpansion.Expansion
{
    public static class RtfWordCompat
    {
        private const string BackgroundControlWord = "cb";

        private const string WordShading = @"\chshdng0\chcfpat0\chcbpat";

        public static string AddCharacterShading(string rtf)
        {
            // Quick exit: input with no \cb substring, or with \chcbpat already present, is
            // returned unchanged. The scan below decides whether a real \cb word is present.
            if (string.IsNullOrEmpty(rtf)
                || !rtf.Contains(@"\cb", StringComparison.Ordinal)
                || rtf.Contains(@"\chcbpat", StringComparison.Ordinal))
                return rtf;

            var sb = new StringBuilder(rtf.Length + 64);
            bool shaded = false;
            int i = 0;
            while (i < rtf.Length)
            {
                char c = rtf[i];
                if (c != '\\' || i + 1 >= rtf.Length)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }

                char next = rtf[i + 1];
                // Control symbols and \'XX escapes are copied whole, so text after an escaped
                // backslash, as in \\cb2, is not read as a control word.
                if (!IsAsciiLetter(next))
                {
                    // Control symbol (\\ \{ \} \~ \- \_ \* \<CR>) or an escape (\'XX).
                    int len = next == '\'' ? 4 : 2;
                    len = Math.Min(len, rtf.Length - i);
                    sb.Append(rtf, i, len);
                    i += len;
                    continue;
                }

                int wordStart = i + 1;
                int end = wordStart;
                while (end < rtf.Length && IsAsciiLetter(rtf[end])) end++;
                string word = rtf.Substring(wordStart, end - wordStart);

                int paramStart = end;
                if (end < rtf.Length && rtf[end] == '-') end++;
                while (end < rtf.Length && rtf[end] >= '0' && rtf[end] <= '9') end++;
                string param = rtf.Substring(paramStart, end - paramStart);

                int consumed = end;
                bool trailingSpaceConsumed = consumed < rtf.Length && rtf[consumed] == ' ';
                if (trailingSpaceConsumed) consumed++;

                sb.Append(rtf, i, end - i);

                // Only \cb with a non-negative number is extended, and the additions go before its
                // delimiter space: '\cb2 Hi' becomes '\cb2\chshdng0\chcfpat0\chcbpat2 Hi'. \cbpat2
                // is a different word and is left alone.
                if (word == BackgroundControlWord && param.Length > 0 && param[0] != '-')
                {
                    sb.Append(WordShading).Append(param);
                    shaded = true;
                }

                if (trailingSpaceConsumed)
                    sb.Append(' ');

                i = consumed;
            }

            if (!shaded)
                return rtf;

            return sb.ToString();
        }

        private static bool IsAsciiLetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }
    }
}
