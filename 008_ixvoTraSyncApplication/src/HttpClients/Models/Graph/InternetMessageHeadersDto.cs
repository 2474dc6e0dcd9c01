namespace ixvoTra.Sync.Application.HttpClients.Models.Graph;

/// <summary>
/// One internet message header as a name and value pair.
/// </summary>
public class InternetMessageHeadersDto
{
    public string Name { get; set; }

    public string Value { get; set; }
}
