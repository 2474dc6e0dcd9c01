/*
 * An Egnyte group whose id, through the base resource, is a Guid, with its display name and
 * members.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte
{
    public class EgnyteGroup : EgnyteResource<Guid>
    {
        #region Properties
        [JsonPropertyName("displayName")]
        public string? DisplayName
        {
            get; set;
        }

        /// <summary>
        /// Null when the reply leaves members out, as opposed to an empty list.
        /// </summary>
        [JsonPropertyName("members")]
        public IEnumerable<EgnyteGroupMember>? Members
        {
            get; set;
        }
        #endregion
    }
}
