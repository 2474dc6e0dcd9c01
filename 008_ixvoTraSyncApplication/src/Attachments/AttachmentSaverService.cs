/*
 * Copies the attachments of a stored mail message into either a cloud storage folder or a local
 * folder, and can also write one given attachment stream to either target. The generic Save parses
 * the raw mail once with MimeKit and copies each attachment into its own MemoryStream. It then
 * finds or creates the target folder, writes each buffered stream, and disposes all buffers at the
 * end. Cloud folders are looked up first in the local folder index from the searcher factory, and
 * only on a miss through the cloud provider. Failures during extraction, folder resolution and
 * upload are logged rather than thrown.
 */
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using Microsoft.Extensions.Logging;
using MimeKit;
using System.Runtime.InteropServices;

namespace ixvoTra.Sync.Application.Attachments;

/// <summary>
/// Holds no per-call state: the injected services are its only fields, so all data for a save
/// travels through method arguments.
/// </summary>
internal class AttachmentSaverService(
    ILogger<AttachmentSaverService> logger,
    ICloudStorageProviderContext cloudStorageProviderContext,
    ISearcherFactory searcherFactory) : IAttachmentSaverService
{
    #region Fields

    private readonly ILogger<AttachmentSaverService> _logger = logger;

    private readonly ICloudStorageProviderContext _cloudStorageProviderContext = cloudStorageProviderContext;

    private readonly ISearcherFactory _searcherFactory = searcherFactory;

    #endregion

    #region Implementation of IAttachmentSaverService

    /// <summary>
    /// The runtime type of the context picks the cloud or file-system branch. Any other subtype
    /// passes the switch without saving, though the buffers are still built and disposed.
    /// </summary>
    public async Task Save<TSaveAttachmentsContext>(
        TSaveAttachmentsContext saveAttachmentsContext,
        Stream mailStream,
        IReadOnlyList<LicenseFeature> features,
        CancellationToken cancellationToken)
        where TSaveAttachmentsContext: BaseSaveMessageAttachmentsContext
    {
        // Without AutoSaveAttachments among the features, nothing is parsed or written.
        if (!features.Contains(LicenseFeature.AutoSaveAttachments))
        {
            return;
        }

        var attachmentsSubfolders = saveAttachmentsContext.Message.AttachmentsSubfolders;

        // The property pattern also rejects a null AttachmentsSubfolders, so a missing setting
        // behaves like an inactive one.
        if (attachmentsSubfolders is not { IsActive: true })
        {
            return;
        }

        try
        {
            // An empty list means either that the mail has no attachments or that every extraction
            // failed; both end the call here with nothing to dispose.
            var attachmentInfos = await GetAttachmentInfos(saveAttachmentsContext.Message, mailStream, cancellationToken);
            if (!attachmentInfos.Any())
            {
                return;
            }

            // The inner try makes the finally below release the buffered streams on every exit,
            // including the early returns when no folder can be resolved and any exception during
            // saving.
            try
            {
                switch (saveAttachmentsContext)
                {
                    case SaveMessageAttachmentsToCloudContext attachmentsToCloudContext:
                    {
                        // Example: base "Mail" with subfolders "Clients/Invoices" becomes
                        // "Mail\Clients\Invoices". A null subfolder path combines to the base path
                        // unchanged.
                        var fullFolderPath = Path
                            .Combine(attachmentsToCloudContext.BaseFolderPath, attachmentsSubfolders.Path ?? string.Empty)
                            .Replace('/', '\\');

                        // A hit in the folder index supplies the cloud item id directly and skips
                        // folder resolution through the provider.
                        var folderIndex = _searcherFactory
                            .GetFolderSearcher()
                            .SearchByStorageIdAndPath(attachmentsToCloudContext.AccessTokenDto.StorageId, fullFolderPath);

                        string attachmentsFolderId;
                        if (folderIndex != null)
                        {
                            attachmentsFolderId = folderIndex.ItemId;
                        }
                        else
                        {
                            // On an index miss the folder is resolved, and created if needed,
                            // under BaseFolderItemId. A blank subfolder path simply yields
                            // BaseFolderItemId.
                            attachmentsFolderId = await CreateCloudFoldersForAttachments(
                                attachmentsToCloudContext.Message,
                                attachmentsToCloudContext.AccessTokenDto,
                                attachmentsToCloudContext.BaseFolderItemId,
                                attachmentsSubfolders.Path,
                                cancellationToken);

                            // Null or empty means the token was missing or the provider returned
                            // no folder. The save stops, and the finally still disposes the
                            // buffers.
                            if (string.IsNullOrEmpty(attachmentsFolderId))
                            {
                                return;
                            }
                        }

                        await SaveAttachmentsToCloud(
                            attachmentsToCloudContext.Message,
                            attachmentsToCloudContext.AccessTokenDto,
                            attachmentInfos,
                            attachmentsFolderId,
                            cancellationToken);
                        break;
                    }
                    case SaveMessageAttachmentsToFileSystemContext attachmentsToFileSystemContext:
                    {
                        var attachmentsFolderPath = CreateFoldersForAttachments(
                            attachmentsToFileSystemContext.BaseFolderPath,
                            attachmentsSubfolders.Path);

                        // An empty base path with a blank subfolder path gives an empty result,
                        // which stops the save.
                        if (string.IsNullOrEmpty(attachmentsFolderPath))
                        {
                            return;
                        }

                        await SaveAttachmentsToFileSystem(
                            saveAttachmentsContext.Message,
                            attachmentInfos,
                            attachmentsFolderPath,
                            cancellationToken);

                        break;
                    }
                }
            }
            finally
            {
                // Disposal runs only after every write has been awaited, because the cloud and
                // file writers read these streams.
                foreach (var (_, content) in attachmentInfos)
                {
                    await content.DisposeAsync();
                }

                _logger.Info($"All attachment memory streams disposed for message {saveAttachmentsContext.Message.Id}");
            }
        }
        catch (Exception ex)
        {
            // Failures from parsing, folder resolution or disposal are logged with the message Id
            // and swallowed.
            _logger.Error(ex, $"Error processing attachments for message {saveAttachmentsContext.Message.Id}");
        }
    }

    /// <summary>
    /// Writes one attachment stream, named by TemplateFileName, either into baseFolderPath or into
    /// the cloud folder DestinationItemId.
    /// </summary>
    public async Task Save(
        SavedAttachmentDto attachment,
        StorageAccessTokenDto accessTokenDto,
        Stream attachmentStream,
        string baseFolderPath,
        CancellationToken cancellationToken)
    {
        try
        {

            // Both StorageId and StorageType must be set on the attachment; otherwise the call
            // does nothing.
            if (!attachment.StorageId.HasValue || !attachment.StorageType.HasValue)
            {
                return;
            }

            // Only FileSystem goes to disk; every other storage type is treated as cloud.
            if (attachment.StorageType == StorageType.FileSystem)
            {
                await SaveAttachmentsToFileSystem(
                    attachment.MessageId,
                    attachment.TemplateFileName,
                    attachmentStream,
                    baseFolderPath,
                    cancellationToken);
            }
            else
            {
                // The storage id and type used for the upload come from accessTokenDto, not from
                // the attachment. The attachment's own values only gate the call above.
                await SaveAttachmentsToCloud(
                    attachment.MessageId,
                    accessTokenDto.AccessToken,
                    accessTokenDto.ServiceEndpoint,
                    accessTokenDto.StorageId,
                    accessTokenDto.StorageType,
                    attachment.TemplateFileName,
                    attachmentStream,
                    attachment.DestinationItemId,
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error processing attachments for message " + attachment.MessageId);
        }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Uploads the buffered attachments one after another with the same token and folder. A failure
    /// on one is logged inside the single-file overload, and the loop goes on.
    /// </summary>
    private async Task SaveAttachmentsToCloud(
        SaveMessageDto message,
        StorageAccessTokenDto accessTokenDto,
        List<(string FileName, MemoryStream Content)> attachmentInfos,
        string attachmentsFolderItemId,
        CancellationToken cancellationToken = default)
    {
        foreach (var (fileName, content) in attachmentInfos)
        {
            await SaveAttachmentsToCloud(
                message.MessageId,
                accessTokenDto.AccessToken,
                accessTokenDto.ServiceEndpoint,
                accessTokenDto.StorageId,
                accessTokenDto.StorageType,
                fileName,
                content,
                attachmentsFolderItemId,
                cancellationToken);
        }
    }

    /// <summary>
    /// No position reset happens here. Buffers from GetAttachmentInfos already start at zero, while
    /// a stream passed to the public Save arrives as the caller left it.
    /// </summary>
    private async Task SaveAttachmentsToCloud(
        string messageId,
        string integrationToken,
        string serviceEndpoint,
        Guid storageId,
        StorageType storageType,
        string fileName,
        Stream contentStream,
        string attachmentsFolderItemId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null token skips this upload with a warning instead of calling the provider.
            if (integrationToken is null)
            {
                _logger.Warning($"IntegrationToken for message({messageId}) is null", nameof(SaveAttachmentsToCloud));
                return;
            }

            var storageDescriptor = new StorageDescriptor(
                storageId,
                storageType,
                attachmentsFolderItemId,
                integrationToken,
                serviceEndpoint);

            await _cloudStorageProviderContext.UploadFileAsync(storageDescriptor, contentStream, fileName, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to save attachment \"{fileName}\" for message {messageId}", nameof(SaveAttachmentsToCloud));
        }
    }

    /// <summary>
    /// Writes in list order. Because the single-file overload opens with FileMode.Create, two
    /// attachments with the same name leave only the later one on disk.
    /// </summary>
    private async Task SaveAttachmentsToFileSystem(
        SaveMessageDto message,
        List<(string FileName, MemoryStream Content)> attachmentInfos,
        string attachmentsFolderPath,
        CancellationToken cancellationToken = default)
    {
        foreach (var (fileName, content) in attachmentInfos)
        {
            await SaveAttachmentsToFileSystem(message.MessageId, fileName, content, attachmentsFolderPath, cancellationToken);
        }
    }

    /// <summary>
    /// Copies one stream into a file inside attachmentsFolderPath. A name that escapes the folder,
    /// and any IO error, is logged rather than thrown.
    /// </summary>
    private async Task SaveAttachmentsToFileSystem(
        string messageId,
        string fileName,
        Stream content,
        string attachmentsFolderPath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var attachmentFilePath = GetFilePathInsideFolder(attachmentsFolderPath, fileName);
            _logger.Info($"Saving attachment \"{fileName}\"...", nameof(SaveAttachmentsToFileSystem));

            await using (var fileStream = new FileStream(attachmentFilePath, FileMode.Create))
            {
                // The stream must be seekable. A non-seekable stream throws here, and the catch
                // below logs it.
                content.Position = 0;
                await content.CopyToAsync(fileStream, cancellationToken);
                _logger.Info($"Attachment \"{fileName}\" saved to \"{attachmentFilePath}\"", nameof(SaveAttachmentsToFileSystem));
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to save attachment \"{fileName}\" for message {messageId}", nameof(SaveAttachmentsToFileSystem));
        }
    }

    /// <summary>
    /// Returns the absolute path of fileName inside folderPath, or throws IOException when the name
    /// does not land strictly inside it. With folder C:\Att, "a.pdf" gives C:\Att\a.pdf. "..\a.pdf"
    /// resolves to C:\a.pdf, has relative path "..\a.pdf", and throws. An empty name resolves to
    /// the folder itself, with relative path ".", and throws.
    /// </summary>
    private static string GetFilePathInsideFolder(string folderPath, string fileName)
    {
        // An empty folder path means the current directory.
        var fullFolderPath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
        var fullFilePath = Path.GetFullPath(Path.Combine(fullFolderPath, fileName));
        var relativePath = Path.GetRelativePath(fullFolderPath, fullFilePath);

        // Checking both separator forms catches a ".." prefix however it is written. A rooted
        // result means the two paths share no common root, as across drives.
        if (relativePath == "."
            || relativePath == ".."
            || relativePath.StartsWith(".." + Path.DirectorySeparatorChar)
            || relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar)
            || Path.IsPathRooted(relativePath))
        {
            throw new IOException($"Attachment file name \"{fileName}\" does not resolve to a file inside \"{fullFolderPath}\"");
        }

        return fullFilePath;
    }

    /// <summary>
    /// Copies each attachment into a MemoryStream set to position zero, so the results outlive the
    /// parsed message, which is disposed on return. Memory use grows with the total attachment
    /// size.
    /// </summary>
    private async Task<List<(string FileName, MemoryStream Content)>> GetAttachmentInfos(
        SaveMessageDto message,
        Stream mailStream,
        CancellationToken cancellationToken)
    {
        // Parsing always starts at the beginning of the mail, whatever the caller has already
        // read; mailStream must be seekable.
        mailStream.Position = 0;

        using var mimeMessage = await MimeMessage.LoadAsync(mailStream, cancellationToken);

        var attachments = mimeMessage.Attachments.ToList();
        if (attachments.Count == 0)
        {
            _logger.Info($"Message with id \"{message.Id}\" has no attachments", nameof(GetAttachmentInfos));
            return [];
        }

        _logger.Info($"Message with id \"{message.Id}\" has {attachments.Count} attachments", nameof(GetAttachmentInfos));

        var attachmentInfos = new List<(string FileName, MemoryStream Content)>();

        foreach (var entity in attachments)
        {
            try
            {
                var fileName = entity.GetAttachmentFileName();

                // A saved-attachment entry whose BaseFileName equals the extracted name replaces
                // it with its TemplateFileName. The first match wins; with no match, the extracted
                // name is kept.
                var savedAttachment = message.SavedAttachments.FirstOrDefault(x => x.BaseFileName == fileName);
                if (savedAttachment is not null)
                {
                    fileName = savedAttachment.TemplateFileName;
                }

                var contentStream = new MemoryStream();
                // Attached messages are written as full MIME text. Ordinary parts are decoded from
                // their transfer encoding, such as base64, into raw bytes.
                switch (entity)
                {
                    case MessagePart messagePart:
                        await messagePart.Message.WriteToAsync(contentStream, cancellationToken);
                        break;
                    case MimePart mimePart:
                        await mimePart.Content.DecodeToAsync(contentStream, cancellationToken);
                        break;
                }

                contentStream.Position = 0;
                attachmentInfos.Add((fileName, contentStream));

                _logger.Info($"Attachment \"{fileName}\" loaded into memory", nameof(GetAttachmentInfos));
            }
            catch (Exception ex)
            {
                // A failing attachment is logged and skipped; the others are still collected.
                _logger.Error(ex, $"Failed to extract attachment content for message {message.Id}", nameof(GetAttachmentInfos));
            }
        }

        _logger.Info($"All {attachmentInfos.Count} attachments loaded into memory", nameof(GetAttachmentInfos));

        return attachmentInfos;
    }

    /// <summary>
    /// Creates the folder and any missing parents. With a blank subfolder path it returns basePath
    /// unchanged and creates nothing.
    /// </summary>
    private string? CreateFoldersForAttachments(string basePath, string? subfoldersPath)
    {
        if (string.IsNullOrWhiteSpace(subfoldersPath))
        {
            return basePath;
        }

        // If subfoldersPath is rooted, Path.Combine returns it alone and basePath is dropped.
        var fullFolderPath = Path.Combine(basePath, subfoldersPath);
        if (!Directory.Exists(fullFolderPath))
        {
            Directory.CreateDirectory(fullFolderPath);
        }

        return fullFolderPath;
    }

    /// <summary>
    /// Returns baseFolderId for a blank path. Returns null when the token is missing or the
    /// provider returns no folder.
    /// </summary>
    private async Task<string?> CreateCloudFoldersForAttachments(
        SaveMessageDto message,
        StorageAccessTokenDto accessTokenDto,
        string baseFolderId,
        string? subfoldersPath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(subfoldersPath))
        {
            return baseFolderId;
        }

        if (accessTokenDto.AccessToken is null)
        {
            _logger.Warning($"IntegrationToken for SavedMessage({message.Id}) is null", nameof(CreateCloudFoldersForAttachments));
            return null;
        }

        // The descriptor points at the base folder, so subfoldersPath is resolved relative to it
        // and missing levels are created.
        var storageDescriptor = new StorageDescriptor(
            accessTokenDto.StorageId,
            accessTokenDto.StorageType,
            baseFolderId,
            accessTokenDto.AccessToken,
            accessTokenDto.ServiceEndpoint);

        var attachmentsFolder = await _cloudStorageProviderContext.GetFolderByPathAsync(
            storageDescriptor,
            subfoldersPath,
            createIfNotExists: true,
            cancellationToken);

        return attachmentsFolder?.ItemId;
    }

    #endregion
}
