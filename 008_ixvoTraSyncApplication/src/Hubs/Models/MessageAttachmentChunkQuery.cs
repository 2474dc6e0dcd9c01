namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// Asks for one chunk of one file of a staged attachment transfer.
/// </summary>
public class MessageAttachmentChunkQuery
{
    public Guid TransferId { get; set; }

    public int AttachmentIndex { get; set; }

    public int ChunkIndex { get; set; }
}
