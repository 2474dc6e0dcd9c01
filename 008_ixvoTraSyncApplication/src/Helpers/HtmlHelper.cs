using System.Web;

namespace ixvoTra.Sync.Application.Helpers;

/// <summary>
/// Builds HTML fragments from plain text; every value is HTML-encoded.
/// </summary>
public static class HtmlHelper
{
    /// <summary>
    /// Encodes the text and keeps its line breaks as &lt;br&gt;.
    /// </summary>
    public static string TextToHtml(string text)
    {
        var encoded = HttpUtility.HtmlEncode(text ?? string.Empty);

        return encoded.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br>");
    }

    /// <summary>
    /// "Name &lt;address&gt;", or whichever of the two is not blank.
    /// </summary>
    public static string FormatEmail(string? name, string? address)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return HttpUtility.HtmlEncode(address ?? string.Empty);
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            return HttpUtility.HtmlEncode(name);
        }

        return HttpUtility.HtmlEncode($"{name} <{address}>");
    }
}
