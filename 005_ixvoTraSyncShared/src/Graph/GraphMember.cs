/*
 * One directory object as read by System.Text.Json; JsonPropertyName maps the camel-case JSON
 * fields and the @odata.type annotation onto these properties.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Shared.Graph;

public class GraphMember
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("mail")]
    public string Mail { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }

    [JsonPropertyName("userPrincipalName")]
    public string UserPrincipalName { get; set; }

    [JsonPropertyName("@odata.type")]
    public string ODataType { get; set; }
}
