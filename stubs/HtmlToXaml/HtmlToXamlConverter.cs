// Stand-in for the outside HtmlToXaml converter: turns HTML into a FlowDocument (or Section) XAML with one paragraph per block of its text.
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace HtmlToXaml;

public static class HtmlToXamlConverter
{
    private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    // Block-level tags that end a paragraph.
    private static readonly Regex BlockBreak = new(@"<\s*(?:br|/?(?:p|div|h[1-6]|li|ul|ol|tr|table|blockquote|pre))\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Hidden = new(@"<\s*(script|style|head)\b.*?<\s*/\s*\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Tag = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex Space = new(@"\s+", RegexOptions.Compiled);

    public static string ConvertHtmlToXaml(string htmlString, bool asFlowDocument)
    {
        string html = Hidden.Replace(htmlString ?? string.Empty, string.Empty);
        var xaml = new StringBuilder();
        string root = asFlowDocument ? "FlowDocument" : "Section";
        xaml.Append('<').Append(root).Append(" xmlns=\"").Append(XamlNamespace).Append("\">");
        foreach (string block in BlockBreak.Split(html))
        {
            // Keeps only each block's plain text. The public HtmlToXaml converter instead turns
            // HTML formatting, lists, tables and links into matching XAML elements such as Run,
            // List, Table and Hyperlink.
            string text = Space.Replace(WebUtility.HtmlDecode(Tag.Replace(block, string.Empty)), " ").Trim();
            if (text.Length > 0)
            {
                xaml.Append("<Paragraph>").Append(SecurityElement.Escape(text)).Append("</Paragraph>");
            }
        }
        return xaml.Append("</").Append(root).Append('>').ToString();
    }
}
