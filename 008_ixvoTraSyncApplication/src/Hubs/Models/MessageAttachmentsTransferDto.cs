namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// A staged attachment transfer: its id, the chunk size its content is read in, and its files.
/// </summary>
public class MessageAttachmentsTransferDto
{
    public Guid TransferId { get; set; }

    public int ChunkSize { get; set; }

    public List<MessageAttachmentTransferItemDto> Attachments { get; set; } = [];
}

/// <summary>
/// One staged file; its content is read as ChunkCount chunks.
/// </summary>
public class MessageAttachmentTransferItemDto
{
    public int Index { get; set; }

    public string FileName { get; set; }

    public long Size { get; set; }

    public int ChunkCount { get; set; }
}
