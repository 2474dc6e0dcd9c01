/*
 * Maps one member entry, read from the JSON "username" field.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte
{
    public class EgnyteGroupMember
    {
        [JsonPropertyName("username")]
        public string UserName { get; set; }
    }
}
