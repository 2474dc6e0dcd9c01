namespace ixvoTra.Sync.Application.HttpClients.Models.Graph;

/// <summary>
/// A message body with the format of its content.
/// </summary>
public class BodyDto(string content, BodyContentType contentType)
{
    public string Content { get; set; } = content;

    public BodyContentType ContentType { get; set; } = contentType;
}
