using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace TypinatorExpansion.Expansion;

public static partial class HtmlTextExtractor
{
    // sentinel used to carry line breaks through the tag-stripping passes (control characters cannot occur in HTML text)
    private const char BreakMark = '\u0001';

    public static bool LooksLikeHtml(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        int i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        // The regex runs only when the first non-whitespace character is '<', which keeps the
        // check cheap for plain text.
        return i < text.Length && text[i] == '<' && FirstTag().IsMatch(text);
    }

    /// <summary>
    /// Running both paths once initializes the regexes ahead of the first real use; any failure is
    /// ignored.
    /// </summary>
    public static void WarmUp()
    {
        try
        {
            LooksLikeHtml("<p>warm</p>");
            ToPlainText("<html><head><title>t</title></head><body><p>a&amp;b</p><br/><ul><li>x</li></ul></body></html>");
        }
        catch
        {
            // regex warm-up is best effort
        }
    }

    public static string ToPlainText(string html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;

        // line breaks from block boundaries are protected from whitespace collapsing by the sentinel
        string t = html.Replace(BreakMark.ToString(), string.Empty);
        t = CommentBlock().Replace(t, string.Empty);
        // Head, script and style blocks are removed with their content before the general tag
        // strip, which would otherwise leave their inner text behind.
        t = HeadBlock().Replace(t, string.Empty);
        t = ScriptBlock().Replace(t, string.Empty);
        t = StyleBlock().Replace(t, string.Empty);
        // Breaks must become sentinels before AnyTag strips tags, since the tags that mark them
        // are lost afterwards.
        t = LineBreakTags().Replace(t, BreakMark.ToString());
        t = AnyTag().Replace(t, string.Empty);
        t = ClosingTag().Replace(t, string.Empty);

        // collapse layout whitespace: source newlines/indentation carry no text meaning in HTML
        t = SourceWhitespace().Replace(t, " ");
        // Only now do the sentinels become newlines, after whitespace collapsing, so they survive
        // it; each line is trimmed.
        t = string.Join("\n", t.Split(BreakMark).Select(l => l.Trim()));

        // decode entities last so &lt; &amp; &gt; can never form markup; &nbsp; becomes a real space
        t = WebUtility.HtmlDecode(t);
        // HtmlDecode turns &nbsp; into U+00A0, which is mapped to a plain space here.
        t = t.Replace('\u00A0', ' ');
        // Runs of three or more newlines shrink to one blank line; e.g. "\n\n\n\n" becomes "\n\n".
        t = ExcessBlankLines().Replace(t, "\n\n");
        return t.Trim();
    }

    // HTML comments
    private static readonly Regex CommentBlockRegex = new("<!--.*?-->", RegexOptions.Singleline);
    private static Regex CommentBlock() => CommentBlockRegex;

    // any remaining closing tags
    private static readonly Regex ClosingTagRegex = new(@"</.*?>", RegexOptions.Singleline);
    private static Regex ClosingTag() => ClosingTagRegex;

    // the document head with <title>, <meta> and other document machinery
    private static readonly Regex HeadBlockRegex = new(@"<head\b.*?</head\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static Regex HeadBlock() => HeadBlockRegex;

    private static readonly Regex ScriptBlockRegex = new(@"<script\b.*?</script\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static Regex ScriptBlock() => ScriptBlockRegex;

    private static readonly Regex StyleBlockRegex = new(@"<style\b.*?</style\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static Regex StyleBlock() => StyleBlockRegex;

    // line-ending tags that become real newlines: void breaks like <br> and the closing tags of block
    // elements; for <li> the opening tag starts a new line
    private static readonly Regex LineBreakTagsRegex = new(@"<(?:br\s*/?|li\b[^>]*|/(?:p|div|ul|ol|tr|table|h[1-6]|blockquote|pre|section|article|header|footer))\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static Regex LineBreakTags() => LineBreakTagsRegex;

    private static readonly Regex AnyTagRegex = new(@"<[^>]*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static Regex AnyTag() => AnyTagRegex;

    private static readonly Regex SourceWhitespaceRegex = new("[ \\t\\r\\n\\f]+");
    private static Regex SourceWhitespace() => SourceWhitespaceRegex;

    private static readonly Regex ExcessBlankLinesRegex = new("\\n{3,}");
    private static Regex ExcessBlankLines() => ExcessBlankLinesRegex;

    // starts (after optional whitespace) with the opening tag of a document- or block-level element
    // or a common inline element used in expansions
    private static readonly Regex FirstTagRegex = new(@"^\s*<(?:!doctype\b|html\b|head\b|body\b|meta\b|p\b|div\b|span\b|h[1-6]\b|ul\b|ol\b|li\b|table\b|b\b|i\b|u\b|a\b|br\b|strong\b|em\b)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static Regex FirstTag() => FirstTagRegex;
}
