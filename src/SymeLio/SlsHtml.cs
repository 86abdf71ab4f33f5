/*
 * HTML-encodes text for element content and attribute values, treating null as empty, and wraps
 * hints in a styled paragraph.
 */
using System.Net;

namespace SymeLio;

internal static class SlsHtml
{
    public static string Escape(string text) => WebUtility.HtmlEncode(text ?? "");

    public static string EscapeAttr(string text) => Escape(text).Replace("\"", "&quot;", StringComparison.Ordinal);

    public static string Hint(string text) => $"<p class=\"webpart-hint\">{Escape(text)}</p>";
}
