using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Application.HttpClients.Models.Graph;

/// <summary>
/// The mail API takes the body type by name ("text" or "html"), not as a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BodyContentType>))]
public enum BodyContentType
{
    [JsonStringEnumMemberName("text")]
    Text,

    [JsonStringEnumMemberName("html")]
    Html
}
