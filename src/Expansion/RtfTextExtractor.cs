using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TypinatorExpansion.Expansion
{
    public static class RtfTextExtractor
    {
        /// <summary>
        /// Leading BOM characters and whitespace are skipped, then the next five characters must be
        /// exactly {\rtf, compared case-sensitively. Null, empty or shorter input is not RTF.
        /// </summary>
        public static bool IsRtf(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            int i = 0;
            while (i < s.Length && (s[i] == '\uFEFF' || char.IsWhiteSpace(s[i])))
                i++;
            return i + 4 < s.Length
                && s[i] == '{' && s[i + 1] == '\\' && s[i + 2] == 'r' && s[i + 3] == 't' && s[i + 4] == 'f';
        }
        
        public static string ToPlainText(string rtf)
        {
            return Convert(rtf, null, null);
        }
        
        /// <summary>
        /// srcStart and srcEnd always have one entry per returned character. Non-RTF input is
        /// returned as is, with null returned as empty, and gets the identity mapping i to i+1.
        /// </summary>
        public static string ToPlainText(string rtf, out int[] srcStart, out int[] srcEnd)
        {
            if (!IsRtf(rtf))
            {
                string plain = rtf ?? string.Empty;
                srcStart = new int[plain.Length];
                srcEnd = new int[plain.Length];
                for (int i = 0; i < plain.Length; i++) { srcStart[i] = i; srcEnd[i] = i + 1; }
                return plain;
            }
            var starts = new List<int>(rtf.Length);
            var ends = new List<int>(rtf.Length);
            string result = Convert(rtf, starts, ends);
            srcStart = starts.ToArray();
            srcEnd = ends.ToArray();
            return result;
        }

        /// <summary>
        /// Appends one character and its source range together, which keeps the text and both lists
        /// the same length; with null lists only the text is built.
        /// </summary>
        private static void Emit(StringBuilder sb, List<int> starts, List<int> ends, char c, int start, int end)
        {
            sb.Append(c);
            starts?.Add(start);
            ends?.Add(end);
        }

        private static string Convert(string rtf, List<int> starts, List<int> ends)
        {
            if (string.IsNullOrEmpty(rtf) || !IsRtf(rtf))
                return rtf ?? string.Empty;

            var text = new StringBuilder(rtf.Length);
            var ignoreStack = new Stack<bool>();
            var ucStack = new Stack<int>();

            bool skip = false;
            int uc = 1;

            int i = 0;
            int n = rtf.Length;
            while (i < n)
            {
                char c = rtf[i];

                if (c == '{')
                {
                    ignoreStack.Push(skip);
                    ucStack.Push(uc);
                    i++;
                    continue;
                }
                if (c == '}')
                {
                    if (ignoreStack.Count > 0) skip = ignoreStack.Pop();
                    if (ucStack.Count > 0) uc = ucStack.Pop();
                    i++;
                    continue;
                }
                if (c == '\\')
                {
                    i = HandleBackslash(rtf, i, text, starts, ends, ref skip, ref uc);
                    continue;
                }
                if (c == '\r' || c == '\n')
                {
                    // Raw newlines in RTF are not text.
                    i++;
                    continue;
                }

                if (!skip)
                    Emit(text, starts, ends, c, i, i + 1);
                i++;
            }

            return text.ToString();
        }

        private static int HandleBackslash(string rtf, int i, StringBuilder sb, List<int> starts, List<int> ends,
            ref bool ignore, ref int ucSkip)
        {
            int n = rtf.Length;
            if (i + 1 >= n) return i + 1;

            char next = rtf[i + 1];

            switch (next)
            {
                case '\\':
                case '{':
                case '}':
                    if (!ignore) Emit(sb, starts, ends, next, i, i + 2);
                    return i + 2;
                case '*':
                    ignore = true;
                    return i + 2;
                case '~':
                    if (!ignore) Emit(sb, starts, ends, ' ', i, i + 2);
                    return i + 2;
                case '_':
                    if (!ignore) Emit(sb, starts, ends, '\u2011', i, i + 2); // non-breaking hyphen
                    return i + 2;
                case '-':
                    return i + 2; // optional hyphen
                case '\r':
                case '\n':
                    if (!ignore) Emit(sb, starts, ends, '\n', i, i + 2);
                    return i + 2;
                case '\'':
                    // Both hex digits must be present and valid, and the byte is decoded as
                    // Latin-1. Otherwise only the backslash and quote are consumed, and the
                    // following characters are read as ordinary text.
                    if (i + 3 < n && int.TryParse(rtf.AsSpan(i + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int val))
                    {
                        if (!ignore) Emit(sb, starts, ends, Encoding.Latin1.GetString(new[] { (byte)val })[0], i, i + 4);
                        return i + 4;
                    }
                    return i + 2;
            }

            if (!char.IsLetter(next))
                return i + 2; // unknown symbol

            int end = i + 1;
            while (end < n && char.IsLetter(rtf[end])) end++;
            string word = rtf.Substring(i + 1, end - (i + 1));

            bool negative = false;
            if (end < n && rtf[end] == '-') { negative = true; end++; }

            int param = 0;
            bool hasParam = false;
            while (end < n && char.IsDigit(rtf[end]))
            {
                hasParam = true;
                param = param * 10 + (rtf[end] - '0');
                end++;
            }
            if (negative) param = -param;
            // The emitted character's source range stops before the delimiter space, while the
            // returned index includes it.
            int controlWordEnd = end;
            if (end < n && rtf[end] == ' ') end++;

            switch (word)
            {
                case "par": case "line": case "sect":
                    if (!ignore) Emit(sb, starts, ends, '\n', i, controlWordEnd);
                    break;
                case "tab":
                    if (!ignore) Emit(sb, starts, ends, '\t', i, controlWordEnd);
                    break;
                case "uc":
                    if (hasParam) ucSkip = param;
                    break;
                case "u":
                    if (hasParam)
                    {
                        if (!ignore)
                        {
                            // The parameter is a signed 16-bit value, so negatives wrap: -3913 +
                            // 65536 = 61623.
                            int code = param < 0 ? param + 65536 : param;
                            Emit(sb, starts, ends, (char)code, i, controlWordEnd);
                        }
                        // Skip the \ucN fallback characters that follow.
                        end = SkipUnicodeFallback(rtf, end, ucSkip);
                    }
                    break;
                default:
                    // A word in IgnorableDestinations hides the rest of its group; any other
                    // unrecognised word is consumed without output.
                    if (IgnorableDestinations.Contains(word))
                        ignore = true;
                    break;
            }

            return end;
        }

        /// <summary>
        /// Skips count fallback units starting at i and returns the new index. A \'XX escape, a
        /// control symbol, a control word with its parameter and space, or one literal character
        /// each count as one unit. The loop stops early at the end of the string.
        /// </summary>
        private static int SkipUnicodeFallback(string rtf, int i, int count)
        {
            int n = rtf.Length;
            for (int k = 0; k < count && i < n; k++)
            {
                if (rtf[i] == '\\' && i + 1 < n)
                {
                    if (rtf[i + 1] == '\'' && i + 3 < n)
                    {
                        i += 4; // \'XX escape
                    }
                    else
                    {
                        int end = i + 1;
                        while (end < n && char.IsLetter(rtf[end])) end++;
                        if (end == i + 1) { i += 2; continue; } // control symbol
                        if (end < n && (char.IsDigit(rtf[end]) || rtf[end] == '-'))
                            while (end < n && (char.IsDigit(rtf[end]) || rtf[end] == '-')) end++;
                        if (end < n && rtf[end] == ' ') end++;
                        i = end;
                    }
                }
                else
                {
                    i++; // literal fallback character
                }
            }
            return i;
        }

        
        public static string EscapeForRtf(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            var sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\r':
                        break; // dropped
                    case '\\':
                        sb.Append(@"\\");
                        break;
                    case '{':
                        sb.Append(@"\{");
                        break;
                    case '}':
                        sb.Append(@"\}");
                        break;
                    case '\n':
                        sb.Append(@"\line ");
                        break;
                    case '\t':
                        sb.Append(@"\tab ");
                        break;
                    default:
                        if (c >= 0x20 && c <= 0x7F)
                            sb.Append(c);
                        else if (c > 0x7F)
                            // Signed 16-bit value, in a group of its own with one fallback character
                            // whatever \ucN the surrounding text has set.
                            sb.Append(@"{\uc1\u").Append(((short)c).ToString(CultureInfo.InvariantCulture)).Append("?}");
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Matched case-sensitively against control word names; reaching one sets the ignore flag
        /// for the rest of its group, so none of that group's text is emitted.
        /// </summary>
        private static readonly HashSet<string> IgnorableDestinations = new HashSet<string>(StringComparer.Ordinal)
        {
            "fonttbl", "colortbl", "expandedcolortbl", "stylesheet", "info", "pict", "object",
            "fldinst", "filetbl", "listtable", "listoverridetable", "revtbl", "rsidtbl",
            "generator", "themedata", "colorschememapping", "datastore", "latentstyles",
            "xmlnstbl", "mmathPr", "wgrffmtfilter", "pgptbl", "atnid", "atnauthor", "annotation",
            "header", "footer", "headerl", "headerr", "headerf", "footerl", "footerr", "footerf",
            "pntext", "pntxta", "pntxtb"
        };
    }
}
