/*
 * Replaces placeholder tokens in RTF text with evaluated values and keeps the surrounding
 * formatting. TryEvaluate gets plain text, with a source offset range for each character, from
 * RtfTextExtractor and finds top-level brace-balanced tokens in it. If any token is an action
 * rather than a value, it declines the whole input. Otherwise it joins the token texts with a
 * separator, passes them to the caller's evaluate function in one call and splits the result back.
 * Each token's raw RTF range is then overwritten with its escaped value.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TypinatorExpansion.Expansion
{
    public static class RtfPlaceholderEvaluator
    {
        /// <summary>
        /// Returns false, with evaluatedRtf still equal to rtf, for non-RTF input, a non-value
        /// token, an unmappable or overlapping range, a null result or a changed piece count. With
        /// no tokens it returns true and leaves rtf unchanged. Example: '{\rtf1 Hi \{name\}}'
        /// yields plain 'Hi {name}', token 3..9 and raw range 10..18. The output is rtf up to 10,
        /// then the escaped value, then the final '}'.
        /// </summary>
        public static bool TryEvaluate(string rtf, Func<string, string> evaluate, out string evaluatedRtf)
        {
            evaluatedRtf = rtf;
            if (!RtfTextExtractor.IsRtf(rtf))
                return false;

            string plain = RtfTextExtractor.ToPlainText(rtf, out int[] cpStart, out int[] cpEnd);

            var tokens = FindTokens(plain);
            if (tokens.Count == 0)
                return true;
            foreach (var (start, end) in tokens)
            {
                if (IsNonValueToken(plain.Substring(start, end - start)))
                    return false;
            }

            var spans = new List<(int rawStart, int rawEnd, string plain)>(tokens.Count);
            int previousRawEnd = 0;
            foreach (var (tokenStart, tokenEnd) in tokens)
            {
                // cpStart and cpEnd hold one entry per plain character, so a token index past them
                // means the offsets do not match the plain text.
                if (tokenStart >= cpStart.Length || tokenEnd - 1 >= cpEnd.Length)
                    return false;
                int rawStart = cpStart[tokenStart];
                int rawEnd = cpEnd[tokenEnd - 1];
                // Raw ranges must be ordered and disjoint, because the rebuild below copies rtf
                // forward from the end of the previous range.
                if (rawStart < previousRawEnd || rawEnd > rtf.Length || rawStart > rawEnd)
                    return false;
                spans.Add((rawStart, rawEnd, plain.Substring(tokenStart, tokenEnd - tokenStart)));
                previousRawEnd = rawEnd;
            }

            var sb = new StringBuilder(rtf.Length + 16);
            // All tokens go to evaluate in a single call, separated by Sentinel. For example,
            // tokens {a} and {b} are sent as {a}, Sentinel, {b}, and the reply must split into
            // exactly two pieces.
            sb.Append(string.Join(Sentinel, spans.ConvertAll(s => s.plain)));
            string replaced = evaluate(sb.ToString());
            if (replaced == null)
                return false;

            var values = replaced.Split(Sentinel);
            if (values.Length != spans.Count)
                return false;

            sb.Clear();
            int position = 0;
            for (int i = 0; i < spans.Count; i++)
            {
                // RTF between tokens is copied verbatim; formatting inside a token's raw span is
                // replaced by the escaped value, but the span's group braces are kept, so a token
                // that crosses a group edge leaves the groups balanced.
                sb.Append(rtf, position, spans[i].rawStart - position);
                sb.Append(RtfTextExtractor.EscapeForRtf(values[i]));
                for (int k = spans[i].rawStart; k < spans[i].rawEnd; k++)
                {
                    // A backslash and the character after it are skipped together, so an escaped
                    // brace such as \{ from the token's own text is dropped rather than kept as a
                    // group brace.
                    if (rtf[k] == '\\')
                        k++;
                    else if (rtf[k] == '{' || rtf[k] == '}')
                        sb.Append(rtf[k]);
                }
                position = spans[i].rawEnd;
            }
            sb.Append(rtf, position, rtf.Length - position);
            evaluatedRtf = sb.ToString();
            return true;
        }

        /// <summary>
        /// Two Private Use Area characters; if evaluate loses, duplicates or adds them, the count
        /// check rejects the result.
        /// </summary>
        private static readonly string Sentinel = ((char)0xE000).ToString() + (char)0xE001;

        /// <summary>
        /// Scans for '{' and takes the span up to its matching '}' as a half-open pair, counting
        /// nested braces, so a nested pair stays inside its outer token. An unclosed '{' stops the
        /// scan, and the tokens already found are kept. Example: 'a {b} {c{d}}' gives (2,5) and
        /// (6,12).
        /// </summary>
        private static List<(int, int)> FindTokens(string plain)
        {
            var tokens = new List<(int, int)>();
            int i = 0;
            int n = plain.Length;
            while (i < n)
            {
                if (plain[i] != '{')
                {
                    i++;
                    continue;
                }
                int depth = 0;
                int j = i;
                for (; j < n; j++)
                {
                    if (plain[j] == '{')
                        depth++;
                    else if (plain[j] == '}')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            j++;
                            break;
                        }
                    }
                }
                if (depth != 0)
                    break;
                tokens.Add((i, j));
                i = j;
            }
            return tokens;
        }

        /// <summary>
        /// True for tokens that make TryEvaluate decline the input: the fixed names listed,
        /// prefixes such as {delay: and {key:, any {{ token containing '?', and the key names in
        /// the switch. Every comparison ignores case except the one for {^}.
        /// </summary>
        private static bool IsNonValueToken(string token)
        {
            if (token.Equals("{X}", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("{X>}", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("{input}", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("{clip}", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("{paste}", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("{^}", StringComparison.Ordinal))
                return true;
            if (StartsWith(token, "{delay:") || StartsWith(token, "{key:") || StartsWith(token, "{/") || StartsWith(token, "{{#"))
                return true;
            if (StartsWith(token, "{?") || StartsWith(token, "{{?"))
                return true;
            if (token.StartsWith("{{", StringComparison.Ordinal) && token.Contains('?'))
                return true;
            switch (token.ToLowerInvariant())
            {
                case "{tab}":
                case "{esc}":
                case "{return}":
                case "{enter}":
                case "{right}":
                case "{left}":
                case "{down}":
                case "{up}":
                    return true;
            }
            return false;
        }

        private static bool StartsWith(string s, string prefix)
        {
            return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
