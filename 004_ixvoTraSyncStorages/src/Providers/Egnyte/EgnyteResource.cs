/*
 * Base for Egnyte resources whose "id" field has the type TKey.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte
{
    public abstract class EgnyteResource<TKey>
    {
        #region Properties
        [JsonPropertyName("id")]
        public TKey Id
        {
            get; set;
        }
        #endregion
    }
}
