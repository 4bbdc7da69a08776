using System.Text.RegularExpressions;

namespace TypinatorExpansion.CoreLib;

public static class TemplateReplacer
{
    public static string ReplacePlaceholders(string input, Dictionary<string, string> values)
    {
        var singleRegex = new Regex(@"\{\?(?<key>[^\<\(\}]+)(?:<[^>]*>)?(?:\(([^)]*)\))?\}");
        var doubleRegex = new Regex(@"\{\{\?(?<key>[^\<\(\}]+)(?:<[^>]*>)?(?:\(([^)]*)\))?\}\}");

        // Double braces are replaced first; otherwise the single pattern would match the inner
        // "{?x}" and leave stray outer braces.
        input = doubleRegex.Replace(input, match =>
        {
            string key = match.Groups["key"].Value.Trim();
            // Group 1 is the text in brackets after the key (unnamed groups are numbered before the
            // named key); a missing key with no default becomes an empty string.
            string defaultValue = match.Groups[1].Success ? match.Groups[1].Value : "";
            return values.TryGetValue(key, out var value) ? value : defaultValue;
        });

        input = singleRegex.Replace(input, match =>
        {
            // The key is trimmed, so "{? name }" looks up "name", and the lookup follows the
            // dictionary's own comparer.
            string key = match.Groups["key"].Value.Trim();
            string defaultValue = match.Groups[1].Success ? match.Groups[1].Value : "";
            return values.TryGetValue(key, out var value) ? value : defaultValue;
        });
        return input;
    }
}
