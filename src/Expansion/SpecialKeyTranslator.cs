/*
 * Turns the key expressions of special key actions into the brace tokens BetterSendKeys
 * understands. SpecialActionExecutor calls NormalizeTypinatorKeyExpression first, which rewrites a
 * combination split by '+' or '-' into modifier tokens followed by the final key. Translate then
 * removes ⌘, swaps symbol glyphs for tokens and looks up the key name after the last token. Both
 * methods are static and share only read-only lookup tables.
 */
using System.Collections.Generic;
using System.Text;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Expansion;

public static class SpecialKeyTranslator
{
    private static readonly Log log = new();

    // Key names as they appear in expansions, mapped to the tokens BetterSendKeys understands.
    private static readonly Dictionary<string, string> BaseKeyTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["space"] = "{SPACE}",
        ["tab"] = "{TAB}",
        ["\\t"] = "{TAB}",
        ["return"] = "{ENTER}",
        ["enter"] = "{ENTER}",
        ["\\n"] = "{ENTER}",
        ["esc"] = "{ESC}",
        ["escape"] = "{ESC}",
        ["deleteforward"] = "{DELETE}",
        ["delete"] = "{DELETE}",
        ["backspace"] = "{BACKSPACE}",
        ["left"] = "{LEFT}",
        ["right"] = "{RIGHT}",
        ["up"] = "{UP}",
        ["down"] = "{DOWN}",
        ["home"] = "{HOME}",
        ["ins"] = "{INSERT}",
        ["insert"] = "{INSERT}",
        ["end"] = "{END}",
        ["pgup"] = "{PGUP}",
        ["pgdn"] = "{PGDN}",

        ["period"] = ".",
        ["comma"] = ",",
        ["colon"] = ":",

        ["shift"] = "{SHIFT}",
        ["ctrl"] = "{CTRL}",
        ["option"] = "{ALT}",
        ["alt"] = "{ALT}",
        ["apps"] = "{APPS}"
    };

    /// <summary>
    /// Glyphs are replaced wherever they occur in the key, not only when they make up the whole
    /// key; ⊞, ❖ and 田 all map to {WIN}.
    /// </summary>
    private static readonly Dictionary<char, string> SymbolKeyTokens = new()
    {
        ['↩'] = "{ENTER}",
        ['⇧'] = "{SHIFT}",
        ['⌥'] = "{ALT}",
        ['⌃'] = "{CTRL}",
        ['≣'] = "{APPS}",
        ['⊞'] = "{WIN}",
        ['❖'] = "{WIN}",
        ['田'] = "{WIN}"
    };

    /// <summary>
    /// Example: "⇧left" becomes "{SHIFT}left" after the glyph pass, then TranslateBaseKey splits it
    /// after the brace and looks up "left", giving "{SHIFT}{LEFT}". Null or empty input comes back
    /// unchanged.
    /// </summary>
    public static string Translate(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }

        // ⌘ has no token here, so it is dropped; a key made only of ⌘ becomes empty and passes
        // through the later steps unchanged.
        if (key.Contains('⌘'))
        {
            log.Warn("Ignoring Mac key ⌘");
            key = key.Replace("⌘", "");
        }

        key = ReplaceSymbolKeys(key);
        return TranslateBaseKey(key);
    }

    // Replaces each key symbol glyph with its token, leaving all other characters as they are.
    private static string ReplaceSymbolKeys(string key)
    {
        // Returns the same string when no glyph is present, so such keys skip building a new one.
        if (!key.Any(c => SymbolKeyTokens.ContainsKey(c)))
        {
            return key;
        }

        var builder = new StringBuilder(key.Length + 8);
        foreach (char c in key)
        {
            builder.Append(SymbolKeyTokens.TryGetValue(c, out var token) ? token : c.ToString());
        }

        return builder.ToString();
    }

    private static string TranslateBaseKey(string key)
    {
        // Only the part after the last closing brace is looked up; the tokens before it are kept as they are.
        int lastBrace = key.LastIndexOf('}');
        string tokenPrefix = lastBrace >= 0 ? key[..(lastBrace + 1)] : string.Empty;
        string rest = lastBrace >= 0 ? key[(lastBrace + 1)..] : key;

        string separator = string.Empty;
        // A '+' right after the last token is kept between that token and the key, so "{CTRL}+tab"
        // becomes "{CTRL}+{TAB}".
        if (rest.StartsWith("+"))
        {
            separator = "+";
            rest = rest[1..];
        }

        // The lookup ignores case. A key ending in a brace leaves rest empty, and an unknown name
        // such as "F4" matches nothing, so in both cases the whole key is returned as it came in.
        if (rest.Length > 0 && BaseKeyTokens.TryGetValue(rest, out string? token))
        {
            return tokenPrefix + separator + token;
        }

        return key;
    }

    /// <summary>
    /// Normalizes a multi-keystroke expression so individual keys are within square brackets.
    /// <br/>
    /// Which means that something like [{ALT}+{F4}] will be turned into [{ALT}{F4}]
    /// </summary>
    public static string NormalizeTypinatorKeyExpression(string keyExpression)
    {
        // Single characters and expressions without '+' or '-' are returned unchanged.
        if (keyExpression.Length > 1)
        {
            if (keyExpression.Contains('+') || keyExpression.Contains('-'))
            {
                // When both '+' and '-' occur, only '+' splits, so each '-' stays inside its
                // piece. Earlier pieces are prepended one by one, which reverses their order:
                // "ctrl+shift+x" yields "{CTRL}x", then "{SHIFT}{CTRL}x".
                var splits = keyExpression.Contains('+') ? keyExpression.Split('+') : keyExpression.Split('-');
                if (splits.Length > 1)
                {
                    string target = splits[^1];
                    for (int i = 0; i < splits.Length - 1; i++)
                    {
                        // Pieces are matched by first letter, case-insensitively, and the first
                        // matching test wins, so "Shift" and "s" both give {SHIFT} and "cmd" gives
                        // {CTRL}.
                        if (splits[i].ToLower().StartsWith("s"))
                        {
                            target = "{SHIFT}" + target;
                            continue;
                        }

                        if (splits[i].Equals("⇧"))
                        {
                            target = "{SHIFT}" + target;
                            continue;
                        }

                        if (splits[i].Equals("⌃"))
                        {
                            target = "{CTRL}" + target;
                            continue;
                        }

                        if (splits[i].ToLower().StartsWith("c"))
                        {
                            target = "{CTRL}" + target;
                            continue;
                        }

                        if (splits[i].Equals("⌥"))
                        {
                            target = "{ALT}+" + target;
                            continue;
                        }

                        if (splits[i].ToLower().StartsWith("a"))
                        {
                            target = "{ALT}" + target;
                            continue;
                        }

                        if (splits[i].ToLower().StartsWith("o"))
                        {
                            target = "{ALT}" + target;
                            continue;
                        }

                        if (splits[i].ToLower().StartsWith("w"))
                        {
                            target = "{WIN}" + target;
                            continue;
                        }

                        if (splits[i].Equals("田"))
                        {
                            target = "{WIN}" + target;
                            continue;
                        }

                        // A piece that matches no test is prepended as written, with no separator.
                        target = splits[i] + target;
                    }

                    // The final key is left untranslated here, and an empty last piece, as in
                    // "alt+", leaves only the modifier token; Translate later turns "{CTRL}left"
                    // into "{CTRL}{LEFT}".
                    return target;
                }
            }
        }

        return keyExpression;
    }
}
