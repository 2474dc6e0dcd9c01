/*
 * Handles one message file format. It turns a message into an index record and extracts
 * attachments, HTML bodies with embedded attachments, and reply drafts. Several operations come in
 * pairs, one taking a file path and one taking an open stream, so local files and streamed content
 * go through the same parser. Every method that does I/O returns a Task or an async stream, and
 * most accept a cancellation token.
 */
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.Signatures;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.FileParsers;

public interface IFileParser<out TIndex> where TIndex : BaseIndex
{
    /// <summary>
    /// Besides the file, the caller supplies the creation time, storage id, item id and access list
    /// used for the resulting record.
    /// </summary>
    TIndex Parse(string filePath,
        long createdAt,
        Guid storageId, string itemId,
        IReadOnlyList<string> acl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The stream overload also takes urlPath, because a stream carries no path of its own.
    /// </summary>
    TIndex Parse(Stream stream, string urlPath, long createdAt,
        Guid storageId,
        string itemId,
        IReadOnlyList<string> acl,
        CancellationToken cancellationToken = default);

    Task<FileContentDto> GetAttachmentAsync(string filePath, string fileName,
        CancellationToken cancellationToken = default);

    Task<FileContentDto> GetAttachmentAsync(Stream stream, string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all attachments at once as one list.
    /// </summary>
    Task<List<FileContentDto>> GetAttachmentsAsync(string filePath, CancellationToken cancellationToken = default);

    Task<List<FileContentDto>> GetAttachmentsAsync(Stream stream, CancellationToken cancellationToken = default);

    /// <summary>
    /// Yields attachments one at a time as ParsedMessageAttachment values instead of collecting a
    /// list; fileName goes with the stream.
    /// </summary>
    IAsyncEnumerable<ParsedMessageAttachment> ReadAttachmentsAsync(
        Stream source, string fileName, CancellationToken cancellationToken = default);

    Task<string> GetHtmlBodyWithEmbeddedAttachments(string filePath, string htmlBody);

    /// <summary>
    /// This overload also takes the storage and an integration token that defaults to null.
    /// </summary>
    Task<string> GetHtmlBodyWithEmbeddedAttachments(
        Domain.HttpClients.Models.StorageDto storage, string filePath, string htmlBody,
        string? integrationToken = null);

    /// <summary>
    /// Builds a draft creation request for the given respond type and signature options.
    /// </summary>
    Task<DraftMessageCreateRequest> CreateDraftMessage(string path, RespondType respondType,
        SignatureBuilderOptions options,
        CancellationToken cancellationToken = default);

    Task<DraftMessageCreateRequest> CreateDraftMessage(Stream stream,
        RespondType respondType, SignatureBuilderOptions options,
        CancellationToken cancellationToken = default);
}
