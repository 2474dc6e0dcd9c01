using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Application.HttpClients.Models.Graph;

/// <summary>
/// A file attachment of a draft message; the content travels as Base64 in the JSON body.
/// </summary>
public class AttachmentDto(string name, byte[] contentBytes, string contentType)
{
    [JsonPropertyName("@odata.type")]
    public string ODataType { get; } = "#microsoft.graph.fileAttachment";

    public string Name { get; set; } = name;

    public byte[] ContentBytes { get; set; } = contentBytes;

    public string ContentType { get; set; } = contentType;
}
