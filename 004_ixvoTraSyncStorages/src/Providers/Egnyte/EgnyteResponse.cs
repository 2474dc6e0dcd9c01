/*
 * Holds one page of an Egnyte listing: the total count, the page size, the start offset and that
 * page's resources. Callers can compare StartIndex plus ItemsPerPage with TotalResults to decide
 * whether more pages remain.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte
{
    public class EgnyteResponse<TKey, TResource> where TResource : EgnyteResource<TKey>
    {
        #region Properties
        [JsonPropertyName("totalResults")]
        public int TotalResults
        {
            get; set;
        }

        [JsonPropertyName("itemsPerPage")]
        public int ItemsPerPage
        {
            get; set;
        }

        [JsonPropertyName("startIndex")]
        public int StartIndex
        {
            get; set;
        }

        [JsonPropertyName("resources")]
        public IEnumerable<TResource> Resources
        {
            // Defaults to empty when "resources" is absent from the JSON.
            get; set;
        } = [];
        #endregion
    }
}
