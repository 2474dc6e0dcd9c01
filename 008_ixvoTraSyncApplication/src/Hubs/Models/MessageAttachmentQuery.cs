namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// Names one attachment of a stored message by its file name.
/// </summary>
public class MessageAttachmentQuery : MessageBaseQuery
{
    public string FileName { get; set; }
}
