/*
 * Reply of the Egnyte link route, read with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte
{
    /// <summary>
    /// Reply of the link route: one link per created share.
    /// </summary>
    public class EgnyteCreateLinkResponse
    {
        #region Properties
        [JsonPropertyName("links")]
        public IEnumerable<EgnyteLink> Links
        {
            // Starts empty, so a reply without a links key gives an empty sequence instead of
            // null; an explicit null in the JSON still sets null.
            get; set;
        } = [];
        #endregion
    }

    /// <summary>
    /// One created link: its id and the URL to hand out.
    /// </summary>
    public class EgnyteLink
    {
        #region Properties
        [JsonPropertyName("id")]
        public string? Id
        {
            get; set;
        }

        [JsonPropertyName("url")]
        public string? Url
        {
            get; set;
        }
        #endregion
    }
}
