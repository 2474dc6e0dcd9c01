/*
 * Answers hub requests by sending each one to an injected service and turning the outcome into a
 * result DTO. Folder listing is paged: it parses a "<path>|<page>" string, sorts the child
 * directories, filters them by ACL and returns one page at a time. Searches first drop any storage
 * scopes that belong to another sync instance. Attachment transfer runs in order: prepare (all
 * attachments or one file), then fetch chunks, then release by transfer id. Several handlers
 * report failures as error codes in a SyncResultDto instead of throwing. The class holds only
 * readonly dependencies and a static comparer, and it resolves scoped services from a new scope
 * inside the call that needs them.
 */
using ixvoTra.Sync.Application.Attachments;
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Helpers;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.StorageSubscriptions;
using ixvoTra.Sync.Application.Mail;
using ixvoTra.Sync.Application.OAuth.Providers;
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Application.Services;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Application.UIRefresher;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ixvoTra.Sync.Domain.Helpers;
using ixvoTra.Sync.Domain.Hubs;

namespace ixvoTra.Sync.Application.Hubs;

using Models;

/// <summary>
/// Has no mutable state of its own, so concurrent hub calls share only the injected services and
/// the static comparer.
/// </summary>
internal class HubHandlers : IHubHandlers
{
    private readonly ILogger<HubHandlers> _logger;
    private readonly IMailService _mailService;
    private readonly ILogDownloadService _logDownloadService;
    private readonly IMailSaverService _mailSaverService;
    private readonly IFileManagerService _fileManagerService;
    private readonly ISearcherFactory _searcherFactory;
    private readonly IStorageSubscriptionService _storageSubscriptionService;
    private readonly IAccessTokenProvider _accessTokenProvider;
    private readonly IUIRefresherService _uiRefresherService;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ISyncIdentityService _syncIdentityService;
    private readonly IMessageAttachmentsTransferService _attachmentsTransferService;
    private readonly IScanningService _scanningService;
    /// <summary>
    /// Folder names per page in GetFolders; page n covers sorted positions 100·n through 100·n+99.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Chosen once per process. Off Windows the ordinal comparer sorts by code point, so "B" comes
    /// before "a" because uppercase letters have lower code points.
    /// </summary>
    private static readonly IComparer<string> ExplorerComparer = OperatingSystem.IsWindows()
        ? new Comparers.WindowsExplorerStringComparer()
        : StringComparer.Ordinal;
    
    /// <summary>
    /// Stores the dependencies as given; nothing is checked for null here.
    /// </summary>
    public HubHandlers(
        ILogger<HubHandlers> logger,
        IMailService mailService,
        ILogDownloadService logDownloadService,
        IMailSaverService mailSaverService,
        IFileManagerService fileManagerService,
        ISearcherFactory searcherFactory,
        IStorageSubscriptionService storageSubscriptionService,
        IAccessTokenProvider accessTokenProvider,
        IUIRefresherService uiRefresherService,
        IServiceScopeFactory serviceScopeFactory,
        ISyncIdentityService syncIdentityService,
        IMessageAttachmentsTransferService attachmentsTransferService,
        IScanningService scanningService
    )
    {
        _logger = logger;
        _mailService = mailService;
        _logDownloadService = logDownloadService;
        _mailSaverService = mailSaverService;
        _fileManagerService = fileManagerService;
        _searcherFactory = searcherFactory;
        _storageSubscriptionService = storageSubscriptionService;
        _accessTokenProvider = accessTokenProvider;
        _uiRefresherService = uiRefresherService;
        _serviceScopeFactory = serviceScopeFactory;
        _syncIdentityService = syncIdentityService;
        _attachmentsTransferService = attachmentsTransferService;
        _scanningService = scanningService;
    }

    /// <summary>
    /// Throws ArgumentException for a malformed query, returns an empty page for a missing
    /// directory, and otherwise returns up to PageSize full child directory paths plus a HasMore
    /// flag.
    /// </summary>
    public GetFoldersResultModel GetFolders(HubQuery<GetFolderQueryDto> hubQuery)
    {
        var query = hubQuery.Value;
        var acl = hubQuery.Requestor.Acl;
        _logger.Info($"Received {nameof(GetFolders)} with \"{query}\"", nameof(GetFolders));

        // Explorer passes `<path>|<page>` as a single string.
        if (string.IsNullOrWhiteSpace(query.Query))
        {
            throw new ArgumentException("args is null or empty", "args");
        }

        // The last '|' is used so a path that contains '|' still splits correctly: "C:\a|b|2"
        // gives path "C:\a|b" and page "2".
        var delimiterIndex = query.Query.LastIndexOf('|');
        if (delimiterIndex < 0)
        {
            throw new ArgumentException("Invalid args format. Expected \"<path>|<page>\".", "args");
        }

        var pathArg = query.Query[..delimiterIndex];
        var pageArg = query.Query[(delimiterIndex + 1)..];

        // An empty or non-numeric page, or a negative one, is rejected. Page 0 is the first page.
        if (!int.TryParse(pageArg, out var page) || page < 0)
        {
            throw new ArgumentException($"Invalid page index \"{pageArg}\".", "args");
        }

        // A path that doesn't exist, or isn't reachable, gives an empty result instead of an
        // error.
        if (!Directory.Exists(pathArg))
        {
            return new GetFoldersResultModel { Items = Array.Empty<string>(), HasMore = false };
        }

        // The scope lives until the method returns, which is after ToList has enumerated the
        // query, so the resolver is still valid while the lazy pipeline runs.
        using var scope = _serviceScopeFactory.CreateScope();
        var directoryAclResolver = scope.ServiceProvider.GetRequiredService<IDirectoryAclResolver>();

        // Only the direct child directories are listed; inaccessible and system entries are skipped.
        var enumerationOptions = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System
        };

        // Fetch one extra row past the requested page so we can report HasMore without a second pass.
        var offset = PageSize * page;
        // Every child is enumerated and sorted on each call, whatever the page. The ACL filter
        // runs before Skip, so offsets count only the folders this requestor may see, and pages
        // don't shift because of hidden entries.
        var subFolders = Directory.EnumerateDirectories(pathArg, "*", enumerationOptions)
            .OrderBy(dir => Path.GetFileName(dir), ExplorerComparer)
            .WhenNotIgnoringAcl(directoryAclResolver, acl, query.IgnoreAcl)
            .Skip(offset)
            .Take(PageSize + 1)
            .ToList();

        // For page 1, Skip(100) then Take(101). If 101 items come back, HasMore is true and the
        // extra 101st item is removed, leaving exactly 100.
        var hasMore = subFolders.Count > PageSize;
        if (hasMore)
        {
            subFolders.RemoveAt(PageSize);
        }

        return new GetFoldersResultModel
        {
            Items = subFolders,
            HasMore = hasMore
        };
    }

    /// <summary>
    /// The scheduling call isn't awaited, so the handler returns as soon as the save is requested.
    /// </summary>
    public void UploadedMessages()
    {
        _logger.Info($"Received UploadedMessagesFS", nameof(UploadedMessages));

        _mailSaverService.ScheduleSaveEmailsAsync();
    }

    public void UploadedAttachments()
    {
        _logger.Info($"Received UploadedAttachments", nameof(UploadedAttachments));

        // Same pattern as UploadedMessages, but for attachments; the scheduled call isn't awaited.
        _mailSaverService.ScheduleSaveAttachmentsAsync();
    }

    /// <summary>
    /// Passes the path on unchanged; no existence check is made here.
    /// </summary>
    public void OpenFolder(string path)
    {
        _logger.Info($"Received {nameof(OpenFolder)} with \"{path}\"", nameof(OpenFolder));

        _fileManagerService.Open(path);
    }

    /// <summary>
    /// Searches folders across the storage scopes this instance serves, using Query if it has text
    /// and Subject otherwise.
    /// </summary>
    public async Task<IReadOnlyList<SearchResultDto>> SearchDestinations(HubQuery<SearchResultQuery> query)
    {
        _logger.Info($"Received SearchDestinations", nameof(SearchDestinations));
        var instanceId = _syncIdentityService.GetInstanceId();

        var q = query.Value;
        var acl = query.Requestor.Acl;

        // Scopes whose SyncInstanceId isn't available to this instance are dropped. If all of them
        // are dropped, the search still runs with an empty scope list.
        var searchScopes = q.StorageSearchScopes
            .Where(x => x.SyncInstanceId.IsAvailableToInstance(instanceId))
            .Select(x => new Domain.Indexing.StorageSearchScopeInput
            {
                StorageId = x.StorageId,
                IgnoreAcl = x.IgnoreAcl,
                SyncInstanceId = x.SyncInstanceId
            }).ToList();

        try
        {
            // Fall back to the Subject field when Query is empty/null. If both are absent, there is nothing to search.
            if (string.IsNullOrWhiteSpace(q.Subject) &&
                string.IsNullOrWhiteSpace(q.Query))
            {
                // When both Query and Subject are blank, the searcher is never called and an empty
                // list is returned.
                return [];
            }

            // Example: Query "  " with Subject " Invoice " picks Subject, and the trim below sends
            // "Invoice".
            string? rawQuery = !string.IsNullOrWhiteSpace(q.Query) ? q.Query : (q.Subject ?? string.Empty);

            var result = await _searcherFactory.GetFolderSearcher().SearchByQuery(new Domain.Indexing.FolderSearchQueryInput
            {
                StorageSearchScopes = searchScopes,
                Query = rawQuery.Trim(),
                AdditionalFilters = q.Filters
            }, acl);

            return result.Items.Select(s => s.ToResultDto()).ToList();
        }
        catch (Exception ex)
        {
            // The exception is logged and then rethrown with its original stack, so the hub caller
            // still sees the failure.
            _logger.Error(ex);

            throw;
        }
    }

    /// <summary>
    /// Message search with the same instance filtering of scopes. NextCursor is passed in and
    /// handed back, so the caller pages by sending back the cursor from the previous response.
    /// </summary>
    public async Task<SearchMessageResponse> SearchMessages(HubQuery<SearchMessagesQueryDto> query)
    {
        _logger.Info($"Received SearchMessages", nameof(SearchMessages));
        var instanceId = _syncIdentityService.GetInstanceId();

        var q = query.Value;
        var acl = query.Requestor.Acl;

        var searchScopes = q.StorageSearchScopes
            .Where(x => x.SyncInstanceId.IsAvailableToInstance(instanceId))
            .Select(x => new Domain.Indexing.StorageSearchScopeInput
            {
                StorageId = x.StorageId,
                IgnoreAcl = x.IgnoreAcl,
                SyncInstanceId = x.SyncInstanceId
            }).ToList();
        try
        {
            // A null Path or Text becomes an empty string; every other filter, including sorting
            // and TopCount, goes to the searcher as received.
            var searchResult = await _searcherFactory.GetMessageSearcher()
                .SearchByQuery(new Domain.Indexing.MessageSearchQueryInput
                {
                    Path = q.Path ?? string.Empty,
                    Text = q.Text ?? string.Empty,
                    Content = q.Content,
                    Subject = q.Subject,
                    Recipients = q.Recipients,
                    Attachments = q.Attachments,
                    Sender = q.Sender,
                    WideNarrow = q.WideNarrow,
                    StorageSearchScopes = searchScopes,
                    FromDate = q.FromDate,
                    ToDate = q.ToDate,
                    OnlyWithAttachments = q.OnlyWithAttachments,
                    SortField = q.SortField,
                    SortOrder = q.SortOrder,
                    TopCount = q.TopCount,
                    NextCursor = q.NextCursor,
                    RelatedMessageIds = q.RelatedMessageIds
                }, acl);

            var searchResultDtoList = searchResult.Items.Select(s => new SearchMessageResultDto
            {
                Path = s.Path,
                StorageId = s.StorageId,
                MessageId = s.MessageId!,
                Subject = s.MessageSubject,
                Sender = s.Sender,
                SentOn = s.SentOn,
                Attachments = s.Attachments,
                AttachmentsCount = s.AttachmentsCount,
                Recipients = s.Recipients,
                ToRecipients = s.ToRecipients,
                CcRecipients = s.CcRecipients,
                BccRecipients = s.BccRecipients,
                Score = s.Score,
                ConversationId = s.ConversationId
            }).ToList();

            return new SearchMessageResponse
            {
                Messages = searchResultDtoList,
                NextCursor = searchResult.NextCursor
            };
        }
        catch (Exception ex)
        {
            _logger.Error(ex);

            throw;
        }
    }

    /// <summary>
    /// Blocks on the searcher's task with .Result, so a failure reaches the caller wrapped in an
    /// AggregateException.
    /// </summary>
    public Domain.Indexing.MessageDto? GetMessage(MessageBaseQuery query)
    {
        _logger.Info($"Received GetMessage", nameof(GetMessage));

        return _searcherFactory.GetMessageSearcher()
            .GetMessage(query.StorageId, query.Path, query.IntegrationToken).Result;
    }

    public Task<FileContentDto?> GetAttachmentFile(MessageAttachmentQuery query)
    {
        _logger.Info($"Received GetAttachmentFile", nameof(GetAttachmentFile));
        return _mailService.GetAttachmentAsync(query);
    }

    /// <summary>
    /// A null file name asks PrepareAttachments for every attachment of the message.
    /// </summary>
    public Task<SyncResultDto<MessageAttachmentsTransferDto>> GetMessageAttachments(MessageBaseQuery query)
    {
        return PrepareAttachments(query, null);
    }

    public Task<SyncResultDto<MessageAttachmentsTransferDto>> PrepareMessageAttachment(
        MessageAttachmentQuery query)
    {
        // Passes the requested file name, so a blank name is turned into an error code instead of
        // being treated as "all".
        return PrepareAttachments(query, query.FileName);
    }

    /// <summary>
    /// Always returns a result object. On success Value holds the transfer descriptor; on failure
    /// ErrorCodes is set and Value keeps the empty descriptor it started with.
    /// </summary>
    private async Task<SyncResultDto<MessageAttachmentsTransferDto>> PrepareAttachments(
        MessageBaseQuery query,
        string? fileName)
    {
        var result = new SyncResultDto<MessageAttachmentsTransferDto>(new MessageAttachmentsTransferDto());

        // A query meant for another sync instance is answered at once with InstanceMismatch, and
        // the mail and transfer services are never called.
        if (!query.SyncInstanceId.IsAvailableToInstance(_syncIdentityService.GetInstanceId()))
        {
            result.ErrorCodes = ["Sync:Client:InstanceMismatch"];
            return result;
        }

        try
        {
            // Null means all attachments, but an empty or whitespace name is rejected. The throw
            // sits inside the try, so it ends up under the generic catch as
            // "Sync:Client:InternalError".
            if (fileName is not null && string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("An attachment file name is required.", nameof(fileName));
            }

            // Message content is opened and read through delegates, so the transfer service
            // decides when, and whether, the mail service is called for this path.
            result.Value = await _attachmentsTransferService.CreateAsync(
                query.Path,
                cancellationToken => _mailService.OpenMessageContentAsync(query, cancellationToken),
                (source, cancellationToken) => _mailService.ReadAttachmentsAsync(source, query.Path, fileName, cancellationToken));
        }
        catch (AttachmentTransferException ex)
        {
            // Transfer rejections carry their own error code and are logged as warnings without a
            // stack trace.
            _logger.LogWarning("Attachment preparation rejected: {ErrorCode}", ex.ErrorCode);
            result.ErrorCodes = [ex.ErrorCode];
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            result.ErrorCodes = ["Sync:Client:InternalError"];
        }

        return result;
    }

    /// <summary>
    /// Returns one chunk of a prepared transfer. Known failures are turned into codes; only
    /// unexpected exceptions are logged.
    /// </summary>
    public SyncResultDto<byte[]> GetMessageAttachmentChunk(MessageAttachmentChunkQuery query)
    {
        var result = new SyncResultDto<byte[]>(Array.Empty<byte>());

        try
        {
            result.Value = _attachmentsTransferService.GetChunk(query);
        }
        catch (AttachmentTransferException ex)
        {
            result.ErrorCodes = [ex.ErrorCode];
        }
        catch (InvalidOperationException)
        {
            // Any InvalidOperationException from GetChunk is reported as an expired transfer.
            result.ErrorCodes = ["Sync:Client:AttachmentTransferExpired"];
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            result.ErrorCodes = ["Sync:Client:InternalError"];
        }

        return result;
    }

    public void ReleaseMessageAttachments(Guid transferId)
    {
        // Lets the transfer service drop a prepared transfer once the caller has finished reading
        // its chunks.
        _attachmentsTransferService.Release(transferId);
    }

    public Task<DraftMessageCreateResponse> CreateDraftMessage(CreateDraftMessageQuery query)
    {
        _logger.Info($"Received CreateDraftMessage", nameof(CreateDraftMessage));

        return _mailService.CreateDraftMessage(query);
    }

    public Task<FileContentDto?> DownloadMessageContent(MessageBaseQuery query)
    {
        _logger.Info($"Received DownloadMessageContent", nameof(DownloadMessageContent));

        // Returns null instead of an error code when the message belongs to another instance, so
        // callers can't tell a mismatch from missing content.
        if (!IsAvailableToCurrentInstance(query))
        {
            return Task.FromResult<FileContentDto?>(null);
        }

        return _mailService.DownloadMessageContent(query);
    }

    public string GetLogFileName()
    {
        _logger.Info($"Received GetLogFileName", nameof(GetLogFileName));

        return _logDownloadService.GetLogFileName();
    }

    public Task<FileContentDto?> DownloadLog()
    {
        _logger.Info($"Received DownloadLog", nameof(DownloadLog));

        return _logDownloadService.DownloadLog();
    }

    public Task<FileInfoDto?> GetMessageDownloadUrl(MessageBaseQuery query)
    {
        _logger.Info($"Received GetMessageDownloadUrl", nameof(GetMessageDownloadUrl));

        if (!IsAvailableToCurrentInstance(query))
        {
            return Task.FromResult<FileInfoDto?>(null);
        }

        return _mailService.GetMessageDownloadUrl(query);
    }

    public Task<Domain.Indexing.MessageDto?> GetMessageForPrint(MessageBaseQuery query)
    {
        _logger.Info($"Received GetMessageForPrint", nameof(GetMessageForPrint));

        if (!IsAvailableToCurrentInstance(query))
        {
            return Task.FromResult<Domain.Indexing.MessageDto?>(null);
        }

        return _mailService.GetMessageForPrint(query);
    }

    /// <summary>
    /// Shared instance check for the handlers that return null on a mismatch.
    /// </summary>
    private bool IsAvailableToCurrentInstance(MessageBaseQuery query)
    {
        return query.SyncInstanceId.IsAvailableToInstance(_syncIdentityService.GetInstanceId());
    }

    public void HandleStorageSubscriptionEvents(List<Domain.HttpClients.Models.StorageSubscriptionEventDto> events)
    {
        _logger.Info($"Received HandleStorageSubscriptionEvents", nameof(HandleStorageSubscriptionEvents));

        // The event list is forwarded as a whole; batching and ordering are left to the
        // subscription service.
        _storageSubscriptionService.HandleEvents(events);
    }

    public Task RefreshStorages()
    {
        // Runs synchronously and returns an already completed task.
        _uiRefresherService.RefreshStorages(true);

        return Task.CompletedTask;
    }

    public Task OnIntegrationLocked(Models.IntegrationLockedEvent integrationLockedEvent)
    {
        _logger.Info($"Received OnIntegrationLocked", nameof(OnIntegrationLocked));

        // The returned value is discarded without awaiting, so the handler completes before the
        // removal does.
        _ = _accessTokenProvider.RemoveAccessToken(integrationLockedEvent.IntegrationType);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Validates the supplied username, domain and password first, then resolves the SID of
    /// AccountName, which is a separate field from Username.
    /// </summary>
    public Task<SyncResultDto<WindowsUserSidDto>> GetWindowsUserSid(WindowsUserSidQuery query)
    {
        _logger.Info("Received GetWindowsUserSid", nameof(GetWindowsUserSid));

        var result = new SyncResultDto<WindowsUserSidDto>(null);

        try
        {
            if (!WindowsAuthHelper.ValidateCredentials(query.Username, query.Domain, query.Password))
            {
                // Bad credentials give a specific error code, and SID lookup is skipped.
                result.ErrorCodes = ["Sync:Client:WindowsAccountPassword:Invalid"];
                return Task.FromResult(result);
            }

            // If the account can't be resolved, Value stays null and no error code is added, which
            // is how "not found" differs from a failure.
            if (SidResolver.TryResolveSidFromAccountName(query.AccountName, out var sid))
            {
                result.Value = new WindowsUserSidDto { Sid = sid };
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to resolve user SID.");
            result.ErrorCodes = ["Sync:Client:InternalError"];
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// True when the storage id matches a key in the scanning service's current list of storages
    /// being scanned.
    /// </summary>
    public async Task<bool> GetStorageScanningState(Guid storageId)
    {
        var scanningStoragesKeys = await _scanningService.GetScanningStorages();
        return scanningStoragesKeys.Any(scanKey => scanKey.Id == storageId);
    }

    public async Task<ReindexPathResult> ReindexPath(ReindexPathRequest request)
    {
        _logger.Info($"Received {nameof(ReindexPath)} for storage \"{request.StorageId}\", path \"{request.Path}\"",
            nameof(ReindexPath));

        // Uses a scanning service from a new scope instead of the injected one. The scope is
        // disposed only after the awaited reindex finishes.
        using var scope = _serviceScopeFactory.CreateScope();
        var scanningService = scope.ServiceProvider.GetRequiredService<IScanningService>();
        return await scanningService.ReindexPath(request);
    }
}
