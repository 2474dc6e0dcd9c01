/*
 * Builds attachment transfers, either from a ready list of files or from a source stream, then
 * serves them chunk by chunk and releases them by id.
 */
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.Indexing.FileParsers;

namespace ixvoTra.Sync.Application.Hubs;

public interface IMessageAttachmentsTransferService
{
    MessageAttachmentsTransferDto Create(List<FileContentDto> attachments);

    /// <summary>
    /// The caller passes two delegates, one that opens the source stream and one that enumerates
    /// its attachments, each taking a cancellation token.
    /// </summary>
    Task<MessageAttachmentsTransferDto> CreateAsync(
        string messagePath,
        Func<CancellationToken, Task<Stream>> openSource,
        Func<Stream, CancellationToken, IAsyncEnumerable<ParsedMessageAttachment>> readAttachments);

    byte[] GetChunk(MessageAttachmentChunkQuery query);

    void Release(Guid transferId);
}
