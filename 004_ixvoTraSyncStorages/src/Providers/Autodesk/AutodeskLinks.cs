/*
 * Models the links block of an Autodesk array response: next holds the href of the following page,
 * and webView holds a browser link.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskLink
    {
        [JsonPropertyName("href")]
        public string? Href { get; set; }
    }

    /// <summary>
    /// Same shape as AutodeskLink, but kept as its own type for the next entry.
    /// </summary>
    public class AutodeskNextLink
    {
        [JsonPropertyName("href")]
        public string? Href { get; set; }
    }


    public class AutodeskLinks
    {
        [JsonPropertyName("next")]
        public AutodeskNextLink? NextLink { get; set; }

        [JsonPropertyName("webView")]
        public AutodeskLink? WebView { get; set; }
    }
}
