using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Mail;

/// <summary>
/// Reads messages from storage for drafts, attachments, printing and downloads.
/// </summary>
internal interface IMailService
{
    Task<DraftMessageCreateResponse> CreateDraftMessage(CreateDraftMessageQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a single attachment of the message.
    /// </summary>
    Task<FileContentDto> GetAttachmentAsync(MessageAttachmentQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all attachments of the message at once.
    /// </summary>
    Task<List<FileContentDto>> GetAttachmentsAsync(MessageBaseQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the message as a stream for the caller to pass into a streaming
    /// method on <see cref="Indexing.FileParsers.IFileParser{TIndex}"/>. The stream must
    /// be disposed by the caller.
    /// </summary>
    Task<Stream> OpenMessageContentAsync(MessageBaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Streams attachments from an opened source; messagePath and fileName identify the message.
    /// </summary>
    IAsyncEnumerable<ParsedMessageAttachment> ReadAttachmentsAsync(
        Stream source, string messagePath, string fileName, CancellationToken cancellationToken);

    Task<MessageDto> GetMessageForPrint(MessageBaseQuery query,
        CancellationToken cancellationToken = default);

    Task<FileContentDto> DownloadMessageContent(MessageBaseQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a provider URL for fetching the raw message directly.
    /// </summary>
    Task<FileInfoDto> GetMessageDownloadUrl(MessageBaseQuery query);
}
