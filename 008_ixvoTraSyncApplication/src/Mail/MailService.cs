/*
 * Serves operations on stored mail messages: building Outlook drafts through the Graph client,
 * extracting attachments, rendering a message body for printing, and returning raw content or a
 * download link. Most methods choose a parser from the message path. They then read a file-system
 * message straight from that path, or else fetch a stream from cloud storage using the integration
 * token and pass the stream to the parser. Failure handling differs by method. Draft, print and
 * content download log and return null. GetAttachmentAsync returns null for a missing token or
 * stream but rethrows exceptions. GetAttachmentsAsync and OpenMessageContentAsync throw.
 */
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Signatures;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Storages;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace ixvoTra.Sync.Application.Mail;

internal class MailService : IMailService
{
    private readonly ILogger<MailService> _logger;
    private readonly IGraphClient _graphClient;
    private readonly ICloudStorageProviderContext _cloudStorageProviderContext;
    private readonly IFileParserFactory<MessageIndex> _fileParserFactory;

    public MailService(
        ILogger<MailService> logger,
        IGraphClient graphClient,
        ICloudStorageProviderContext cloudStorageProviderContext,
        IFileParserFactory<MessageIndex> fileParserFactory)
    {
        _logger = logger;
        _graphClient = graphClient;
        _cloudStorageProviderContext = cloudStorageProviderContext;
        _fileParserFactory = fileParserFactory;
    }

    public async Task<DraftMessageCreateResponse?> CreateDraftMessage(CreateDraftMessageQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // A reply draft gets an input area and a dividing line but no subject title or logo.
            // GetMessageForPrint flips the title, input and logo settings.
            var signatureOptions = new SignatureBuilderOptions { InsertSubjectTitle = false, InsertInput = true, InsertLogo = false, InsertDividingLine = true };
            var parser = _fileParserFactory.GetParser(query.Path);

            // File-system messages are parsed from the path and need no integration token. Every
            // cloud branch below requires one.
            if (query.StorageType == StorageType.FileSystem)
            {
                var draftMessage = await parser.CreateDraftMessage(query.Path, query.RespondType, signatureOptions, cancellationToken);
                return await _graphClient.CreateDraftMessage(draftMessage, query.OutlookToken);
            }

            if (string.IsNullOrWhiteSpace(query.IntegrationToken))
            {
                _logger.Warning($"Invalid integration token. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
                return null;
            }

            // The downloaded stream is disposed when the method returns, after both the parser and
            // the Graph call have finished with it.
            await using var stream = await _cloudStorageProviderContext.GetContent(query.Path, query.StorageId, query.StorageType, query.ServiceEndpoint, query.IntegrationToken);
            if (stream == null)
            {
                _logger.Warning($"Failed to download message content from cloud storage. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
                return null;
            }

            var draft = await parser.CreateDraftMessage(stream, query.RespondType, signatureOptions, cancellationToken);
            return await _graphClient.CreateDraftMessage(draft, query.OutlookToken);
        }
        catch (Exception ex)
        {
            // Every exception ends here, cancellation included, and reaches the caller as null,
            // the same as a missing token or stream.
            _logger.Error(ex, $"Failed to create draft message. Message path: \"{query.Path}\", storage type: \"{query.StorageType}\"");
            return null;
        }
    }

    public async Task<FileContentDto?> GetAttachmentAsync(MessageAttachmentQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns the single attachment whose name is query.FileName, read from the local path
            // or from the downloaded stream.
            var parser = _fileParserFactory.GetParser(query.Path);
            if (query.StorageType == StorageType.FileSystem)
            {
                return await parser.GetAttachmentAsync(query.Path, query.FileName, cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(query.IntegrationToken))
            {
                _logger.Warning($"Invalid integration token. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
                return null;
            }

            await using var stream = await _cloudStorageProviderContext.GetContent(query.Path, query.StorageId, query.StorageType, query.ServiceEndpoint, query.IntegrationToken);
            if (stream == null)
            {
                _logger.Warning($"Failed to download message content from cloud storage. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
                return null;
            }

            return await parser.GetAttachmentAsync(stream, query.FileName, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Error when receiving an attachment \"{query.FileName}\". Message path: \"{query.Path}\", storage type: \"{query.StorageType}\"");
            // Exceptions are logged and rethrown, whereas a missing token or stream above gives
            // null.
            throw;
        }
    }

    public async Task<List<FileContentDto>> GetAttachmentsAsync(MessageBaseQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var parser = _fileParserFactory.GetParser(query.Path);
            if (query.StorageType == StorageType.FileSystem)
            {
                return await parser.GetAttachmentsAsync(query.Path, cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(query.IntegrationToken))
            {
                _logger.Warning($"Integration token is empty. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
                // A missing token or stream throws here, and the catch below logs it again and
                // rethrows, so each failure produces a warning and an error entry.
                throw new InvalidOperationException("Integration token is empty.");
            }

            await using var stream = await _cloudStorageProviderContext.GetContent(query.Path, query.StorageId, query.StorageType, query.ServiceEndpoint, query.IntegrationToken);
            if (stream == null)
            {
                _logger.Warning($"Failed to download message content from cloud storage. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
                throw new InvalidOperationException("Failed to download message content from cloud storage.");
            }

            return await parser.GetAttachmentsAsync(stream, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to get message attachments. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
            throw;
        }
    }

    /// <summary>
    /// Returns an open stream that the caller owns and must dispose. There is no catch, so every
    /// failure reaches the caller as an exception.
    /// </summary>
    public async Task<Stream> OpenMessageContentAsync(MessageBaseQuery query, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (query.StorageType == StorageType.FileSystem)
        {
            // The file is opened for asynchronous reads with a 64 KB buffer, and other readers may
            // open it at the same time.
            return new FileStream(
                query.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous);
        }

        if (string.IsNullOrWhiteSpace(query.IntegrationToken))
            throw new InvalidOperationException("Integration token is empty.");

        var stream = await _cloudStorageProviderContext.GetContent(
            query.Path, query.StorageId, query.StorageType, query.ServiceEndpoint, query.IntegrationToken);

        if (stream == null)
            throw new InvalidOperationException("Failed to download message content from cloud storage.");

        // If cancellation arrives during the download, the stream is disposed before throwing,
        // because the caller never receives it to dispose.
        if (cancellationToken.IsCancellationRequested)
        {
            await stream.DisposeAsync();
            cancellationToken.ThrowIfCancellationRequested();
        }

        return stream;
    }

    public IAsyncEnumerable<ParsedMessageAttachment> ReadAttachmentsAsync(
        Stream source,
        string messagePath,
        string fileName,
        CancellationToken cancellationToken)
    {
        // The parser is chosen from messagePath, not from fileName. Storage is not touched here;
        // the caller supplies the source stream, such as the one OpenMessageContentAsync returns.
        var parser = _fileParserFactory.GetParser(messagePath);
        return parser.ReadAttachmentsAsync(source, fileName, cancellationToken);
    }

    public async Task<MessageDto?> GetMessageForPrint(MessageBaseQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Print output carries the subject title, logo and dividing line, without an input
            // area.
            var signatureOptions = new SignatureBuilderOptions { InsertSubjectTitle = true, InsertInput = false, InsertLogo = true, InsertDividingLine = true };
            var parser = _fileParserFactory.GetParser(query.Path);

            if (query.StorageType == StorageType.FileSystem)
            {
                // RespondType.None renders the message itself rather than a reply. Only the body
                // content is returned, and null comes back when the body or its content is
                // missing.
                var draftMessage = await parser.CreateDraftMessage(query.Path, RespondType.None, signatureOptions, cancellationToken);
                return draftMessage.Body?.Content != null ? new MessageDto(draftMessage.Body.Content) : null;
            }

            if (string.IsNullOrWhiteSpace(query.IntegrationToken))
            {
                _logger.Warning($"Invalid integration token. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
                return null;
            }

            await using var stream = await _cloudStorageProviderContext.GetContent(query.Path, query.StorageId, query.StorageType, query.ServiceEndpoint, query.IntegrationToken);
            if (stream == null)
            {
                _logger.Warning($"Failed to download message content from cloud storage. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
                return null;
            }

            var draftMessageStorage = await parser.CreateDraftMessage(stream, RespondType.None, signatureOptions, cancellationToken);
            return draftMessageStorage.Body?.Content != null ? new MessageDto(draftMessageStorage.Body.Content) : null;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to download message to print. MessagePath: \"{query.Path}\", StorageType: \"{query.StorageType}\"");
            return null;
        }
    }

    public async Task<FileContentDto?> DownloadMessageContent(MessageBaseQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // The extension check is case-sensitive, so "a.MSG" returns null while "a.msg" is
            // read.
            var extension = Path.GetExtension(query.Path);
            if (extension != ".msg" && extension != ".eml")
                return null;

            var fileName = Path.GetFileName(query.Path);

            // The file is read from query.Path on the local file system whatever StorageType says.
            // The whole file is buffered in memory and then copied to an array, so peak memory is
            // about twice the file size.
            await using var messageStream = new MemoryStream();
            await using var fileStream = new FileStream(query.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            await fileStream.CopyToAsync(messageStream, cancellationToken);

            return new FileContentDto(fileName, messageStream.ToArray());
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to download message content. MessagePath: \"{query.Path}\", StorageType: \"{query.StorageType}\"");
            return null;
        }
    }


    public async Task<FileInfoDto?> GetMessageDownloadUrl(MessageBaseQuery query)
    {
        // Only cloud storage can give a download link. Exceptions from the provider call below are
        // not caught and reach the caller.
        if (query.StorageType == StorageType.FileSystem)
        {
            _logger.Warning($"Failed to get message download url. StorageType: \"{query.StorageType}\" is not supported. MessagePath: \"{query.Path}\"");
            return null;
        }

        if (string.IsNullOrWhiteSpace(query.IntegrationToken))
        {
            _logger.Warning($"Invalid integration token. MessagePath: \"{query.Path}\", StorageId: \"{query.StorageId}\"");
            return null;
        }

        var url = await _cloudStorageProviderContext.GetMessageDownloadUrl(query.IntegrationToken, query.Path, query.StorageId, query.StorageType, query.ServiceEndpoint);
        // A null, empty or whitespace URL from the provider becomes null.
        return !string.IsNullOrWhiteSpace(url)
            ? new FileInfoDto(url)
            : null;
    }
}
