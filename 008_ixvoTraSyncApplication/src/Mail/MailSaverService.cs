/*
 * Takes queued emails and attachments from a backend, files each one into file-system folders or
 * cloud storages, adds saved emails to a search index, and reports each item back to the backend
 * as completed. There are two schedulers, one per queue. Each starts a run only when none is
 * pending; requests that arrive during a run set a repeat flag, which the run turns into one
 * follow-up run when it finishes. An email run routes each message, either automatically through
 * routing strategies and path rules or to the single destination the message carries. It downloads
 * and rewrites the message's MIME once, writes it by path or uploads it by item id, then saves its
 * attachments and enqueues an index entry. The stopping token captured in ExecuteAsync is shared
 * by every run started after it.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MimeKit;
using ixvoTra.Sync.Application.Attachments;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Application.Rules;
using ixvoTra.Sync.Application.SyncEvents;
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.Watchers;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.Providers.FileSystem;
using ConfiguredAsyncDisposable = System.Runtime.CompilerServices.ConfiguredAsyncDisposable;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Mail;

/// <summary>
/// ExecuteAsync only records the stopping token and starts the first email run; all later work is
/// started through the two Schedule methods.
/// </summary>
internal class MailSaverService : BackgroundService, IMailSaverService
{
    private readonly ILogger<MailSaverService> _logger;
    private readonly IFetchClient _fetchClient;
    private readonly IGraphClient _graphClient;
    private readonly ICloudStorageProviderContext _cloudStorageProviderContext;
    /// <summary>
    /// Receives MessageIndex entries for insertion; both save paths enqueue here once a message has
    /// been written or uploaded.
    /// </summary>
    private readonly ILuceneBackgroundWorker<MessageIndex> _messageLuceneBackgroundWorker;
    /// <summary>
    /// Picks a parser by file name or path; the parser turns a message stream plus its location,
    /// storage and ACL identities into an index entry.
    /// </summary>
    private readonly IFileParserFactory<MessageIndex> _messageFileParserFactory;
    /// <summary>
    /// Enumerated in order by GetRoutingOutputs; only rule strategies and conversation strategies
    /// add outputs there.
    /// </summary>
    private readonly IEnumerable<IRoutingStrategy> _routingStrategies;
    /// <summary>
    /// Provides the folder searcher used to find an already indexed cloud subfolder before the
    /// provider is asked to create one.
    /// </summary>
    private readonly ISearcherFactory _searcherFactory;
    private readonly IStoragesService _storagesService;
    private readonly ISyncEventsService _eventsService;
    private readonly IAttachmentSaverService _attachmentSaverService;
    /// <summary>
    /// A new scope is created for each file-system save so that the ACL resolver is resolved once
    /// per call.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Tracks file paths that are being written; each exit from SaveEmailByPath removes the path it
    /// added.
    /// </summary>
    private readonly IProcessingMessagesCacheService _processingMessagesCacheService;

    public MailSaverService(
        ILogger<MailSaverService> logger,
        IFetchClient fetchClient,
        IGraphClient graphClient,
        ICloudStorageProviderContext cloudStorageProviderContext,
        ILuceneBackgroundWorker<MessageIndex> messageLuceneBackgroundWorker,
        IFileParserFactory<MessageIndex> messageFileParserFactory,
        IEnumerable<IRoutingStrategy> routingStrategies,
        ISearcherFactory searcherFactory,
        IStoragesService storagesService,
        ISyncEventsService eventsService,
        IAttachmentSaverService attachmentSaverService,
        IServiceScopeFactory serviceScopeFactory,
        IProcessingMessagesCacheService processingMessagesCacheService)
    {
        _logger = logger;
        _fetchClient = fetchClient;
        _graphClient = graphClient;
        _cloudStorageProviderContext = cloudStorageProviderContext;
        _messageLuceneBackgroundWorker = messageLuceneBackgroundWorker;
        _messageFileParserFactory = messageFileParserFactory;
        _routingStrategies = routingStrategies;
        _searcherFactory = searcherFactory;
        _storagesService = storagesService;
        _eventsService = eventsService;
        _attachmentSaverService = attachmentSaverService;
        _serviceScopeFactory = serviceScopeFactory;
        _processingMessagesCacheService = processingMessagesCacheService;
    }

    /// <summary>
    /// Each lock guards one task field and its repeat flag; the end of a run takes the same lock to
    /// read and clear the flag, so setting and clearing the flag cannot interleave.
    /// </summary>
    private readonly object _scheduleSaveEmailsLock = new();
    private readonly object _scheduleSaveAttachmentsLock = new();
    private Task? _scheduleSaveEmailsTask;
    private Task? _scheduleSaveAttachmentsTask;
    /// <summary>
    /// Set when a request arrives while a run is pending; the run clears it and starts one
    /// follow-up, so any number of requests during a run produce one extra run.
    /// </summary>
    private bool _repeatSaveEmails;
    private bool _repeatSaveAttachments;
    /// <summary>
    /// Captured in ExecuteAsync; a run scheduled before that gets the default token, which cannot
    /// be canceled.
    /// </summary>
    private CancellationToken _cancellationToken;

    /// <summary>
    /// Starts an email run if there is none or the last one has completed; otherwise only flags a
    /// repeat. The async method runs synchronously inside the lock up to its first await, and its
    /// task is stored, not awaited, so failures show up only through the run's own logging.
    /// </summary>
    public void ScheduleSaveEmailsAsync()
    {
        lock (_scheduleSaveEmailsLock)
        {
            if (_scheduleSaveEmailsTask == null || _scheduleSaveEmailsTask.IsCompleted)
                _scheduleSaveEmailsTask = SaveEmailsAsyncImpl(_cancellationToken);
            else
                _repeatSaveEmails = true;
        }
    }

    /// <summary>
    /// Coalesces attachment requests the same way ScheduleSaveEmailsAsync coalesces email requests.
    /// </summary>
    public void ScheduleSaveAttachmentsAsync()
    {
        lock (_scheduleSaveAttachmentsLock)
        {
            if (_scheduleSaveAttachmentsTask == null || _scheduleSaveAttachmentsTask.IsCompleted)
                _scheduleSaveAttachmentsTask = SaveAttachmentsAsyncImpl(_cancellationToken);
            else
                _repeatSaveAttachments = true;
        }
    }

    /// <summary>
    /// Fetches the queued attachments, processes them one at a time in list order, completes each
    /// one on the server, then starts a follow-up run if one was requested meanwhile.
    /// </summary>
    private async Task SaveAttachmentsAsyncImpl(CancellationToken cancellationToken)
    {
        try
        {
            ListResultDto<SavedAttachmentDto>? savedAttachments = await _fetchClient.GetSavedAttachments();

            // A null result and an empty list both end the run here, before the repeat flag is
            // checked.
            if (savedAttachments is not { Items.Count: > 0 })
            {
                _logger.Info("No attachments to save");
                return;
            }

            _logger.Info($"There are \"{savedAttachments.Items.Count}\" items to save");

            foreach (SavedAttachmentDto savedAttachment in savedAttachments.Items)
            {
                try
                {
                    // Errors in one item are logged and the loop goes on to the next item.
                    await ProcessAttachmentItem(savedAttachment, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
                finally
                {
                    // Runs even after a failure or a cancellation, so each attachment the loop
                    // reaches is completed on the server whether or not it was saved.
                    await RemoveAttachmentFromServerQueue(savedAttachment);
                }
            }

            // End of the run: if requests arrived meanwhile, the flag is cleared and a new run
            // replaces the stored task, so the scheduler sees a pending run again.
            lock (_scheduleSaveAttachmentsLock)
            {
                if (_repeatSaveAttachments)
                {
                    _repeatSaveAttachments = false;
                    _scheduleSaveAttachmentsTask = SaveAttachmentsAsyncImpl(_cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates into the stored task instead of being logged.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Fetches queued messages together with the rules, license features and storage tokens that
    /// come with them, files each message through ProcessItem, reports each result to the server,
    /// then starts a follow-up run if one was requested.
    /// </summary>
    private async Task SaveEmailsAsyncImpl(CancellationToken cancellationToken)
    {
        try
        {
            var savedMessagesAggregate = await _fetchClient.GetSavedMessages();

            // A null aggregate and an empty message list both end the run here, before the repeat
            // flag is checked.
            if (savedMessagesAggregate is not { SavedMessages.Count: > 0 })
            {
                _logger.Info("No messages to save.");
                return;
            }

            _logger.Info(
                $"There are \"{savedMessagesAggregate.SavedMessages.Count}\" items to save");

            foreach (SaveMessageDto saveMessageDto in savedMessagesAggregate.SavedMessages)
            {
                // Tokens keyed by storage; DistinctBy keeps the first token for each StorageId, so
                // ToDictionary does not throw on duplicate storages.
                Dictionary<Guid, StorageAccessTokenDto> accessTokens = savedMessagesAggregate.AccessTokens
                    .DistinctBy(x => x.StorageId)
                    .ToDictionary(x => x.StorageId, x => x);

                SaveMessageResult result =
                    await ProcessItem(
                        saveMessageDto,
                        savedMessagesAggregate.Rules,
                        savedMessagesAggregate.Features,
                        accessTokens,
                        cancellationToken);
                // ProcessItem catches everything except cancellation, so each message it handles,
                // filed or not, is completed with its result; a cancellation skips this call and
                // ends the loop.
                await RemoveFromServerQueue(saveMessageDto, result);
            }

            lock (_scheduleSaveEmailsLock)
            {
                if (_repeatSaveEmails)
                {
                    _repeatSaveEmails = false;
                    _scheduleSaveEmailsTask = SaveEmailsAsyncImpl(_cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Refit.ApiException apiEx)
        {
            _logger.Warning(
                $"API error during fetching saved messages: StatusCode: {apiEx.StatusCode}, Message: {apiEx.Message}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Saves one attachment into the folder named by its destination item id; any failure other
    /// than cancellation is logged and swallowed.
    /// </summary>
    private async Task ProcessAttachmentItem(SavedAttachmentDto savedAttachmentDto, CancellationToken cancellationToken)
    {
        try
        {
            // Attachments without a storage id or type are skipped silently, and the caller still
            // completes them on the server.
            if (savedAttachmentDto.StorageId is null || savedAttachmentDto.StorageType is null)
                return;

            // The token DTO is built from the attachment's own fields, not from a shared token
            // list.
            StorageAccessTokenDto accessTokenDto = new()
            {
                AccessToken = savedAttachmentDto.IntegrationToken,
                ServiceEndpoint = savedAttachmentDto.ServiceEndpoint,
                StorageId = savedAttachmentDto.StorageId.Value,
                StorageType = savedAttachmentDto.StorageType.Value
            };

            // The download happens before the folder is resolved; DownloadAttachment throws when
            // OutlookToken is null, and the catch below logs that.
            await using Stream attachmentStream = await DownloadAttachment(savedAttachmentDto);

            string? folderPath = null;

            switch (accessTokenDto.StorageType)
            {
                // For file-system storages, DestinationItemId is parsed by FileSystemId and its
                // Path is used directly, with no provider call.
                case StorageType.FileSystem:
                    folderPath = FileSystemId.FromString(savedAttachmentDto.DestinationItemId).Path;
                    break;
                // Other storage types need an integration token to ask the provider for the
                // folder's path; without one, folderPath stays null and the warning below is
                // logged.
                default:
                    if (!string.IsNullOrWhiteSpace(accessTokenDto.AccessToken))
                    {
                        StorageDescriptor storageDescriptor = new StorageDescriptor(
                            accessTokenDto.StorageId,
                            accessTokenDto.StorageType,
                            savedAttachmentDto.DestinationItemId,
                            accessTokenDto.AccessToken,
                            accessTokenDto.ServiceEndpoint)
                        {
                            OutlookAccessToken = savedAttachmentDto.OutlookToken
                        };
                        folderPath = await _cloudStorageProviderContext.GetPathAsync(storageDescriptor);
                    }

                    break;
            }

            if (string.IsNullOrWhiteSpace(folderPath))
            {
                _logger.Warning("Attachments folder path is empty.");
                return;
            }

            await _attachmentSaverService.Save(savedAttachmentDto, accessTokenDto, attachmentStream, folderPath,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Files one queued message and builds the result that is reported to the server. Auto messages
    /// go to every folder chosen by routing. Any other uploader type goes to the single destination
    /// in the DTO. Each successful save also saves attachments and writes a sync event.
    /// </summary>
    private async Task<SaveMessageResult> ProcessItem(
        SaveMessageDto saveMessageDto,
        List<PathRuleDto> rules,
        IReadOnlyList<LicenseFeature> features,
        IReadOnlyDictionary<Guid, StorageAccessTokenDto> accessTokens,
        CancellationToken cancellationToken)
    {
        // These three values gather state across destinations and go into BuildResult on every
        // exit, including the early ones.
        bool filed = false;
        string? path = null;
        HashSet<Application.HttpClients.Models.FilingRuleMatch> filingRuleMatches = [];

        try
        {
            switch (saveMessageDto.TypeUploader)
            {
                case TypeUploader.Auto:
                    List<RoutingOutput> routingOutputs = await GetRoutingOutputs(saveMessageDto, rules, features);
                    // When there are no outputs, or none of them has a destination folder, the
                    // message is left unfiled and the status is Success.
                    if (!ValidateRoutingOutputs(routingOutputs))
                        return BuildResult(filed, path, filingRuleMatches);

                    filingRuleMatches = GetFilingRuleMatches(routingOutputs).ToHashSet();

                    // The email is downloaded and rewritten once and shared by every destination;
                    // each save seeks it back to the start before reading.
                    await using (Stream messageStream = await DownloadEmail(saveMessageDto))
                    {
                        // Holds keys from GetDestinationFolderKey, compared ignoring case, so two
                        // rules that resolve to the same storage and folder file the message only
                        // once. The key is added before saving, so a folder whose save fails is
                        // not tried again for a later rule.
                        HashSet<string> processedDestinationFolders =
                            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        foreach (RoutingOutput routingOutput in routingOutputs)
                        foreach (FolderIndex folder in routingOutput.DestinationFolders)
                        {
                            // The token comes from the aggregate first. A storage missing there
                            // gets a token only if it is a file-system storage; otherwise the
                            // folder is skipped.
                            StorageAccessTokenDto? accessTokenDto =
                                accessTokens.GetValueOrDefault(folder.StorageId) ??
                                await BuildFileSystemAccessTokenFallback(folder.StorageId, cancellationToken);
                            if (accessTokenDto is null || !processedDestinationFolders.Add(
                                    GetDestinationFolderKey(routingOutput, folder, accessTokenDto.StorageType)))
                                continue;

                            string? messageFolderPath;
                            // A path rule with subfolders puts the message under the folder plus
                            // SubfoldersPath; both helpers also save the attachments there.
                            if (routingOutput.PathRule is { IsSubfolders: true } &&
                                !string.IsNullOrWhiteSpace(routingOutput.PathRule.SubfoldersPath))
                            {
                                if (accessTokenDto.StorageType is StorageType.FileSystem)
                                    messageFolderPath = (await SaveMessageToFileSystemByPathRule(
                                        saveMessageDto,
                                        folder.StorageId,
                                        messageStream,
                                        folder.Path,
                                        routingOutput.PathRule.SubfoldersPath,
                                        features,
                                        cancellationToken)).Value;
                                else
                                {
                                    UploadResult<string> uploadResult = await SaveMessageToCloudByPathRule(
                                        saveMessageDto,
                                        accessTokenDto,
                                        folder.ItemId,
                                        folder.Path,
                                        routingOutput.PathRule.SubfoldersPath,
                                        messageStream,
                                        features,
                                        cancellationToken);

                                    messageFolderPath = uploadResult.Value;
                                }
                            }
                            else
                            {
                                // Without subfolders the message goes straight into the folder,
                                // and attachments are saved only when the message save returned a
                                // folder.
                                if (accessTokenDto.StorageType is StorageType.FileSystem)
                                {
                                    UploadResult<string> uploadResult = await SaveEmailByPath(saveMessageDto,
                                        folder.StorageId,
                                        folder.Path, messageStream, cancellationToken);

                                    messageFolderPath = uploadResult.Value;

                                    if (messageFolderPath != null)
                                    {
                                        SaveMessageAttachmentsToFileSystemContext context = new(saveMessageDto,
                                            messageFolderPath);
                                        await _attachmentSaverService.Save(context, messageStream,
                                            features, cancellationToken);
                                    }
                                }
                                else
                                {
                                    // When Path is not blank, SaveEmailByItemId uses it instead of
                                    // asking the provider. This changes the shared DTO, and each
                                    // later cloud destination overwrites it.
                                    saveMessageDto.Path = folder.Path;
                                    UploadResult<string> uploadResult = await SaveEmailByItemId(saveMessageDto,
                                        accessTokenDto,
                                        folder.ItemId, messageStream, cancellationToken);

                                    messageFolderPath = uploadResult.Value;

                                    if (messageFolderPath != null)
                                    {
                                        SaveMessageAttachmentsToCloudContext context = new(saveMessageDto,
                                            accessTokenDto,
                                            folder.ItemId, messageFolderPath);
                                        await _attachmentSaverService.Save(context, messageStream,
                                            features, cancellationToken);
                                    }
                                }
                            }

                            // path keeps the first folder that succeeded, so the completion report
                            // names one folder, while every folder that was filed gets its own
                            // event.
                            if (messageFolderPath != null)
                            {
                                filed = true;
                                path ??= messageFolderPath;

                                // Each event carries the folder filed in this iteration.
                                await _eventsService.AddMessageEventAsync(
                                    saveMessageDto.UserId,
                                    folder.StorageId,
                                    saveMessageDto.MessageId,
                                    saveMessageDto.MessageSubject,
                                    TypeUploader.Auto, filed, messageFolderPath);
                            }
                        }
                    }

                    break;
                // Every uploader type other than Auto files to the single destination carried by
                // the DTO.
                default:
                    // A null token ends with an Error result before anything is downloaded.
                    StorageAccessTokenDto? tokenDto = saveMessageDto.MapFromSavedMessage();
                    if (tokenDto is not null)
                    {
                        await using Stream messageStream = await DownloadEmail(saveMessageDto);

                        string? messageFolderPath;
                        if (saveMessageDto.StorageType is StorageType.FileSystem)
                        {
                            // For file-system storages, DestinationItemId is parsed into a local
                            // folder path.
                            FileSystemId fileSystemId = FileSystemId.FromString(saveMessageDto.DestinationItemId);
                            UploadResult<string> folderPathOpResult = await SaveEmailByPath(
                                saveMessageDto,
                                tokenDto.StorageId,
                                fileSystemId.Path,
                                messageStream,
                                cancellationToken);
                            // A failed write returns its own status, for example ErrorForbidden
                            // for a denied write, so that status reaches the server report.
                            if (!folderPathOpResult.IsSuccess)
                                return BuildResult(filed, path, filingRuleMatches, folderPathOpResult.Status);
                            messageFolderPath = folderPathOpResult.Value;
                            SaveMessageAttachmentsToFileSystemContext folderPathContext =
                                new(saveMessageDto, messageFolderPath);
                            await _attachmentSaverService.Save(folderPathContext, messageStream,
                                features, cancellationToken);
                        }
                        else
                        {
                            UploadResult<string> itemIdOpResult = await SaveEmailByItemId(
                                saveMessageDto,
                                tokenDto,
                                saveMessageDto.DestinationItemId,
                                messageStream,
                                cancellationToken);
                            if (!itemIdOpResult.IsSuccess)
                                return BuildResult(filed, path, filingRuleMatches, itemIdOpResult.Status);
                            messageFolderPath = itemIdOpResult.Value;
                            if (messageFolderPath != null)
                            {
                                SaveMessageAttachmentsToCloudContext context = new(saveMessageDto,
                                    tokenDto,
                                    saveMessageDto.DestinationItemId, messageFolderPath);
                                await _attachmentSaverService.Save(
                                    context,
                                    messageStream,
                                    features,
                                    cancellationToken);
                            }
                        }

                        if (messageFolderPath != null)
                        {
                            filed = true;
                            // Only one destination exists here, so path is set at most once.
                            path = messageFolderPath;

                            // The event needs a storage id; without one the message is still
                            // reported as filed, but no event is written.
                            if (saveMessageDto.StorageId.HasValue)
                            {
                                await _eventsService.AddMessageEventAsync(
                                    saveMessageDto.UserId,
                                    saveMessageDto.StorageId.Value,
                                    saveMessageDto.MessageId,
                                    saveMessageDto.MessageSubject,
                                    TypeUploader.Manual, filed,
                                    messageFolderPath);
                            }
                        }
                    }
                    else
                    {
                        _logger.LogError("Error while saving message for {MessageId}", saveMessageDto.MessageId);
                        return BuildResult(filed, path, filingRuleMatches, UploadResultStatus.Error);
                    }
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            // Folders filed before the error keep filed and path. A Manual upload is reported as
            // Error; other uploader types fall through to a Success status.
            _logger.Error(e);
            if (saveMessageDto.TypeUploader == TypeUploader.Manual)
                return BuildResult(filed, path, filingRuleMatches, UploadResultStatus.Error);
        }

        return BuildResult(filed, path, filingRuleMatches);
    }

    /// <summary>
    /// Used when the aggregate has no token for a storage. Only a file-system storage gets a token,
    /// and that token has no AccessToken. A missing storage or any other type returns null, and the
    /// caller then skips the folder.
    /// </summary>
    private async Task<StorageAccessTokenDto?> BuildFileSystemAccessTokenFallback(
        Guid storageId,
        CancellationToken cancellationToken)
    {
        StorageDto? storage = await _storagesService.GetStorage(storageId, cancellationToken);
        if (storage is null || storage.Type != StorageType.FileSystem)
            return null;

        return new StorageAccessTokenDto
        {
            StorageId = storage.Id,
            StorageType = storage.Type
        };
    }

    /// <summary>
    /// Status defaults to Success; the set is copied into a new array for the result.
    /// </summary>
    private SaveMessageResult BuildResult(
        bool filed,
        string? path,
        HashSet<Application.HttpClients.Models.FilingRuleMatch> filingRuleMatches,
        UploadResultStatus status = UploadResultStatus.Success)
    {
        return new SaveMessageResult
        {
            Filed = filed,
            Path = path,
            FilingRuleMatches = filingRuleMatches.ToArray(),
            Status = status
        };
    }

    /// <summary>
    /// Lazily yields one match for each output that has a PathRule and at least one folder; an
    /// output without a rule can add folders but adds no match.
    /// </summary>
    private IEnumerable<Application.HttpClients.Models.FilingRuleMatch> GetFilingRuleMatches(
        List<RoutingOutput> routingOutputs)
    {
        foreach (RoutingOutput routingOutput in routingOutputs)
        {
            PathRuleDto? rule = routingOutput.PathRule;
            if (rule != null && routingOutput.DestinationFolders.Count > 0)
                yield return new Application.HttpClients.Models.FilingRuleMatch
                {
                    PathRuleType = rule.Type,
                    Matches = routingOutput.FileMatches.ToList()
                };
        }
    }

    /// <summary>
    /// Collects outputs from each strategy in enumeration order. Rule strategies can add several
    /// outputs, one for each accepted rule; conversation strategies add exactly one.
    /// </summary>
    private async Task<List<RoutingOutput>> GetRoutingOutputs(SaveMessageDto saveMessageDto,
        List<PathRuleDto> rules, IReadOnlyList<LicenseFeature> features)
    {
        List<RoutingOutput> routingOutputs = [];

        foreach (IRoutingStrategy routingStrategy in _routingStrategies)
        {
            if (routingStrategy is IRuleRoutingStrategy ruleRoutingStrategy)
            {
                // A rule strategy sees only company rules and the filing user's own rules that it
                // accepts, and outputs with no folders are dropped.
                IEnumerable<RoutingOutput> strategyOutputs = rules
                    .Where(rule => rule.IsCompany || rule.CreatorUserId == saveMessageDto.UserId)
                    .Where(ruleRoutingStrategy.IsApplicable)
                    .Select(x => ruleRoutingStrategy.Execute(saveMessageDto, x))
                    .Where(x => x.DestinationFolders.Count > 0);

                routingOutputs.AddRange(strategyOutputs);
            }
            else if (routingStrategy is IConversationRoutingStrategy conversationRoutingStrategy)
            {
                // A conversation output is added even when it has no folders;
                // ValidateRoutingOutputs and the folder loop both handle empty outputs.
                routingOutputs.Add(await conversationRoutingStrategy.Execute(saveMessageDto, features));
            }
        }

        return routingOutputs;
    }

    /// <summary>
    /// Builds the key that removes duplicates, using the same path resolution that the save helpers
    /// will use.
    /// </summary>
    private string GetDestinationFolderKey(
        RoutingOutput routingOutput,
        FolderIndex folder,
        StorageType storageType)
    {
        string resolvedPath = folder.Path;

        PathRuleDto? pathRule = routingOutput.PathRule;
        if (pathRule is { IsSubfolders: true } && !string.IsNullOrWhiteSpace(pathRule.SubfoldersPath))
        {
            resolvedPath = storageType is StorageType.FileSystem
                ? GetFileSystemDestinationFolderPath(folder.Path, pathRule.SubfoldersPath)
                : GetCloudDestinationFolderPath(folder.Path, pathRule.SubfoldersPath);
        }

        // For example, a storage Guid formatted with "N" is 32 hex digits with no hyphens, so the
        // key is those digits, a colon, then the resolved folder path.
        return $"{folder.StorageId:N}:{resolvedPath}";
    }

    /// <summary>
    /// True only when at least one output has at least one destination folder.
    /// </summary>
    private bool ValidateRoutingOutputs(List<RoutingOutput> routingOutputs)
    {
        if (routingOutputs.Count == 0)
            return false;

        return routingOutputs.SelectMany(r => r.DestinationFolders).Any();
    }

    /// <summary>
    /// Saves a message into a subfolder below a cloud folder, creating the subfolder when needed,
    /// then saves its attachments there. Returns the subfolder path on success.
    /// </summary>
    private async Task<UploadResult<string>> SaveMessageToCloudByPathRule(
        SaveMessageDto message,
        StorageAccessTokenDto accessTokenDto,
        string folderItemId,
        string basePath,
        string subfoldersPath,
        Stream fileStream,
        IReadOnlyList<LicenseFeature> features,
        CancellationToken cancellationToken)
    {
        // Without an integration token nothing can be uploaded, so Error is returned before any
        // lookup.
        if (string.IsNullOrWhiteSpace(accessTokenDto.AccessToken))
        {
            _logger.Warning($"Integration token for saved message ({message.Id}) is missing");
            return new UploadResult<string>(UploadResultStatus.Error);
        }

        string folderPath = GetCloudDestinationFolderPath(basePath, subfoldersPath);

        // The subfolder is first looked up in the local folder index by storage and combined path,
        // which avoids a provider call when it is already indexed.
        FolderIndex? folderIndex = _searcherFactory
            .GetFolderSearcher()
            .SearchByStorageIdAndPath(accessTokenDto.StorageId, folderPath);

        string subFolderId;
        if (folderIndex != null)
        {
            subFolderId = folderIndex.ItemId;
        }
        else
        {
            StorageDescriptor storage = new StorageDescriptor(
                accessTokenDto.StorageId,
                accessTokenDto.StorageType,
                folderItemId,
                accessTokenDto.AccessToken,
                accessTokenDto.ServiceEndpoint);

            // If it is not indexed, the provider resolves SubfoldersPath relative to the base
            // folder's item id and creates any missing folders.
            StorageItemEntry? existingFolder = await _cloudStorageProviderContext
                .GetFolderByPathAsync(storage, subfoldersPath, createIfNotExists: true, cancellationToken);

            if (existingFolder == null)
            {
                _logger.Warning($"Destination folder for message {message.MessageId} could not be created");
                return new UploadResult<string>(UploadResultStatus.Error);
            }

            subFolderId = existingFolder.ItemId;
        }

        // Setting Path makes SaveEmailByItemId report folderPath instead of asking the provider
        // for the subfolder's path.
        message.Path = folderPath;
        UploadResult<string> messageFolderResult = await SaveEmailByItemId(
            message,
            accessTokenDto,
            subFolderId,
            fileStream,
            cancellationToken);

        if (!messageFolderResult.IsSuccess)
            return messageFolderResult;

        // Attachments are saved in the same subfolder, and only after the message upload
        // succeeded.
        SaveMessageAttachmentsToCloudContext context = new(message, accessTokenDto, subFolderId,
            messageFolderResult.Value);
        await _attachmentSaverService.Save(context, fileStream, features, cancellationToken);

        return messageFolderResult;
    }

    /// <summary>
    /// Creates the sanitized subfolder under the base folder, writes the message there, then saves
    /// its attachments next to it.
    /// </summary>
    private async Task<UploadResult<string>> SaveMessageToFileSystemByPathRule(
        SaveMessageDto message,
        Guid storageId,
        Stream messageStream,
        string basePath,
        string subFolderPath,
        IReadOnlyList<LicenseFeature> features,
        CancellationToken cancellationToken)
    {
        string finalSubfolderPath = GetFileSystemDestinationFolderPath(basePath, subFolderPath);

        // CreateDirectory also creates any missing parent folders along the path.
        if (!Directory.Exists(finalSubfolderPath))
            Directory.CreateDirectory(finalSubfolderPath);

        UploadResult<string> uploadResult = await SaveEmailByPath(
            message,
            storageId,
            finalSubfolderPath,
            messageStream,
            cancellationToken);

        if (!uploadResult.IsSuccess)
            return uploadResult;

        SaveMessageAttachmentsToFileSystemContext context = new(message, finalSubfolderPath);
        await _attachmentSaverService.Save(context, messageStream, features, cancellationToken);

        return uploadResult;
    }

    /// <summary>
    /// Splits on both separator characters, dropping empty parts, and cleans each part with "_" as
    /// the replacement. For example, "a//b\c" becomes the parts a, b and c, joined with the
    /// platform separator and appended to basePath.
    /// </summary>
    private string GetFileSystemDestinationFolderPath(string basePath, string subfolderPath)
    {
        string[] segments = subfolderPath
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => PathHelper.ReplaceInvalidFolderChars(s, "_"))
            .ToArray();

        string sanitizedSubfolderPath = string.Join(Path.DirectorySeparatorChar, segments);

        return Path.Combine(basePath, sanitizedSubfolderPath);
    }

    /// <summary>
    /// Cloud paths are combined by PathHelper, without the per-part cleaning done for file-system
    /// paths.
    /// </summary>
    private string GetCloudDestinationFolderPath(string basePath, string subfolderPath)
    {
        return PathHelper.CombineCloud(basePath, subfolderPath);
    }

    /// <summary>
    /// Downloads one attachment through the graph client using the attachment's Outlook token, and
    /// throws when that token is null.
    /// </summary>
    private async Task<Stream> DownloadAttachment(SavedAttachmentDto savedAttachment)
    {
        if (savedAttachment.OutlookToken == null)
            throw new NullReferenceException("OutlookToken is null for $" + savedAttachment.BaseFileName);

        _logger.Info("Downloading the attachment with id \"" + savedAttachment.BaseFileName + "\"...");
        HttpResponseMessage responseMessage = await _graphClient
            .DownloadAttachment(savedAttachment.MessageId, savedAttachment.AttachmentId,
                savedAttachment.OutlookToken);
        // The whole body is read into memory, so the returned stream can seek and does not depend
        // on the HTTP response.
        byte[] responseBytes = await responseMessage.Content.ReadAsByteArrayAsync(_cancellationToken);

        return new MemoryStream(responseBytes);
    }

    /// <summary>
    /// Downloads the raw MIME message, sets the conversation header to the DTO's ConversationId,
    /// and returns a rewritten copy in memory.
    /// </summary>
    private async Task<Stream> DownloadEmail(SaveMessageDto saveMessageDto)
    {
        _logger.Info($"Downloading the message with id \"{saveMessageDto.Id}\"...");
        Stream messageStream = await _graphClient.DownloadMailStream(saveMessageDto.MessageId, saveMessageDto.OutlookToken);

        // The finally disposes the downloaded stream whether parsing succeeds or throws; the
        // returned copy belongs to the caller.
        ConfiguredAsyncDisposable configuredMessageStream = messageStream.ConfigureAwait(false);
        try
        {
            MimeMessage message = await MimeMessage.LoadAsync(messageStream, _cancellationToken);
            message.Headers.Replace(MimeExtensions.ConversationHeader, saveMessageDto.ConversationId);

            MemoryStream output = new MemoryStream();
            await message.WriteToAsync(output, _cancellationToken);
            // Rewound so that the first reader starts at the beginning.
            output.Seek(0, SeekOrigin.Begin);

            return output;
        }
        finally
        {
            await configuredMessageStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes the message file into a local folder, indexes it when the folder's ACL can be read,
    /// and returns the folder path. Path-length failures get one retry with a shortened name.
    /// </summary>
    private async Task<UploadResult<string>> SaveEmailByPath(SaveMessageDto message, Guid storageId,
        string targetFolderPath, Stream messageStream,
        CancellationToken cancellationToken)
    {
        string originalPath = Path.Combine(targetFolderPath, message.TargetFileName);

        // At most two attempts: the first uses the original path, and the second, reached only
        // after a PathTooLongException, uses the name shortened by CheckPath.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string? finalPath = null;
            try
            {
                messageStream.Seek(0, SeekOrigin.Begin);

                finalPath = attempt == 0 ? originalPath : CheckPath(originalPath);

                // A refused enqueue only logs a warning; the write goes ahead.
                if (!_processingMessagesCacheService.EnqueueSavingMessage(finalPath))
                    _logger.Warning("Email wasn't enqueued for saving, but should be saved anyway \"" +
                                    finalPath + "\"");

                _logger.Info("Creating the file \"" + finalPath + "\"...");
                // FileMode.Create overwrites an existing file with the same name, and
                // FileShare.None keeps other openers out while the file is written.
                await using (FileStream fs = new FileStream(finalPath, FileMode.Create, FileAccess.Write,
                    FileShare.None, 65536, FileOptions.None))
                {
                    await messageStream.CopyToAsync(fs, cancellationToken);
                    await fs.FlushAsync(cancellationToken);
                }

                using IServiceScope scope = _serviceScopeFactory.CreateScope();
                // The resolver comes from a new scope and reads the ACL of the target folder, not
                // of the file.
                IDirectoryAclResolver directoryAclResolver =
                    scope.ServiceProvider.GetRequiredService<IDirectoryAclResolver>();
                AclResult aclResult = directoryAclResolver.ReadAcl(targetFolderPath, cancellationToken);
                // If the ACL cannot be read, the file stays saved but is not indexed, and the
                // result is still Success.
                if (!aclResult.HasErrors)
                {
                    long currentTicks = DateTime.UtcNow.Ticks;
                    // The copy left the stream at its end, so it is rewound before parsing.
                    messageStream.Seek(0, SeekOrigin.Begin);
                    // Parsed with the storage id, an empty item id and the ACL identities; the
                    // same ticks are also stored as ScanTime.
                    MessageIndex messageIndex = _messageFileParserFactory.GetParser(finalPath).Parse(messageStream,
                        finalPath, currentTicks, storageId, string.Empty,
                        aclResult.IdentityIds.ToArray(), cancellationToken);

                    messageIndex.ScanTime = currentTicks;

                    _messageLuceneBackgroundWorker.EnqueueIndexForInsert(messageIndex);
                }

                // Removed only after indexing is enqueued, so the path stays marked through the
                // write and the ACL read.
                _processingMessagesCacheService.RemoveSavingMessage(finalPath);

                _logger.Info($"Message with id \"{message.Id}\" saved to file \"{finalPath}\"!");
                // Returns the folder, not the file path; callers use it as the message folder for
                // attachments and events.
                return new UploadResult<string>(targetFolderPath, UploadResultStatus.Success);
            }
            catch (PathTooLongException ex) when (attempt == 0)
            {
                // The first path was too long; the tracked path is released and the loop moves on
                // to a shortened name.
                if (finalPath != null) _processingMessagesCacheService.RemoveSavingMessage(finalPath);
                _logger.Error(ex, "Save failed for \"" + originalPath + "\", retrying with trimmed path...");
                continue;
            }
            catch (PathTooLongException ex)
            {
                // On the second attempt, including a PathTooLongException thrown by CheckPath
                // itself while finalPath is still null, the save gives up with Error.
                if (finalPath != null) _processingMessagesCacheService.RemoveSavingMessage(finalPath);
                _logger.Error(ex, $"Failed to save message \"{message.Id}\" to \"{originalPath}\"");
                return new UploadResult<string>(UploadResultStatus.Error);
            }
            catch (OperationCanceledException)
            {
                if (finalPath != null) _processingMessagesCacheService.RemoveSavingMessage(finalPath);
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denied is mapped to ErrorForbidden, which the single-destination branch
                // passes on in its result.
                if (finalPath != null) _processingMessagesCacheService.RemoveSavingMessage(finalPath);
                _logger.Error(ex, $"Access denied while saving message \"{message.Id}\" to \"{originalPath}\"");
                return new UploadResult<string>(UploadResultStatus.ErrorForbidden);
            }
            catch (Exception ex)
            {
                if (finalPath != null) _processingMessagesCacheService.RemoveSavingMessage(finalPath);
                _logger.Error(ex, $"Failed to save message \"{message.Id}\" to \"{originalPath}\"");
                return new UploadResult<string>(UploadResultStatus.Error);
            }
        }

        _logger.LogError("Failed to save message {MessageId} to {OriginalPath}", message.Id, originalPath);
        return new UploadResult<string>(UploadResultStatus.Error);
    }

    /// <summary>
    /// Uploads the message into a cloud folder by item id, works out the folder's path, reads who
    /// can view it, and enqueues an index entry. Returns the folder path on success.
    /// </summary>
    private async Task<UploadResult<string>> SaveEmailByItemId(
        SaveMessageDto message,
        StorageAccessTokenDto accessTokenDto,
        string targetFolderItemId,
        Stream messageStream,
        CancellationToken cancellationToken)
    {
        messageStream.Seek(0, SeekOrigin.Begin);

        // The storage record supplies the IntegrationProfileId for the ACL query and the owner
        // checked in the warnings.
        StorageDto? storage = await _storagesService.GetStorage(accessTokenDto.StorageId, cancellationToken);
        if (storage == null)
        {
            _logger.Warning($"Storage not found. StorageId: \"{message.StorageId}\"");
            return new UploadResult<string>(UploadResultStatus.Error);
        }

        StorageDescriptor uploadDescriptor = CreateUploadDescriptor(accessTokenDto, targetFolderItemId, message.OutlookToken);

        UploadResult<StorageItemEntry> itemEntryOpResult = await _cloudStorageProviderContext.UploadFileAsync(
            uploadDescriptor,
            messageStream,
            message.TargetFileName,
            cancellationToken);

        // When there is no uploaded entry, the upload's own status is returned.
        if (itemEntryOpResult.Value == null)
        {
            _logger.Warning("The message " + message.MessageId + " could not be shipped");
            return new UploadResult<string>(itemEntryOpResult.Status);
        }

        // A Path already set on the DTO wins; otherwise the provider resolves the path from the
        // descriptor, and a blank result ends with Error.
        string? path = string.IsNullOrWhiteSpace(message.Path)
            ? await _cloudStorageProviderContext.GetPathAsync(uploadDescriptor)
            : message.Path;

        if (string.IsNullOrWhiteSpace(path))
        {
            _logger.Warning("The destination path for message " + message.MessageId + " could not be resolved");
            return new UploadResult<string>(UploadResultStatus.Error);
        }

        AclResult aclResult = await _cloudStorageProviderContext.GetUsersWithViewPermissionAsync(
            uploadDescriptor,
            storage.IntegrationProfileId,
            cancellationToken);

        // This only logs; the message is indexed either way.
        LogFiledByAclWarnings(message, accessTokenDto, storage, aclResult);

        long currentTicks = DateTime.UtcNow.Ticks;
        // The index entry's path is the folder path plus the target file name.
        string fullPath = PathHelper.CombineCloud(path, message.TargetFileName);
        // The parser is picked by target file name and given the uploaded item's id, so the index
        // entry points at the cloud item.
        MessageIndex messageIndex = _messageFileParserFactory.GetParser(message.TargetFileName)
            .Parse(
                messageStream,
                fullPath,
                currentTicks,
                accessTokenDto.StorageId,
                itemEntryOpResult.Value.ItemId,
                aclResult.IdentityIds.ToArray(),
                cancellationToken);

        messageIndex.ScanTime = currentTicks;
        _messageLuceneBackgroundWorker.EnqueueIndexForInsert(messageIndex);

        return new UploadResult<string>(path, UploadResultStatus.Success);
    }

    /// <summary>
    /// Builds the provider descriptor aimed at the target folder and attaches the Outlook token
    /// when one is given.
    /// </summary>
    private StorageDescriptor CreateUploadDescriptor(
        StorageAccessTokenDto accessTokenDto,
        string targetFolderItemId,
        string? outlookToken)
    {
        return new StorageDescriptor(
                accessTokenDto.StorageId,
                accessTokenDto.StorageType,
                targetFolderItemId,
                accessTokenDto.AccessToken,
                accessTokenDto.ServiceEndpoint)
        {
            OutlookAccessToken = outlookToken
        };
    }

    /// <summary>
    /// Warns only when the storage belongs to a user other than the filing user: either the filer
    /// has no IntegrationProfileId, or that id is not among the ACL identities.
    /// </summary>
    private void LogFiledByAclWarnings(SaveMessageDto message, StorageAccessTokenDto accessTokenDto, StorageDto storage,
        AclResult aclResult)
    {
        if (storage.UserId != message.UserId)
        {
            if (message.IntegrationProfileId == null)
            {
                _logger.Warning(
                    $"Filed-by user \"{message.UserId}\" for email \"{message.MessageSubject}\" has no IntegrationProfileId. " +
                    $"StorageId: \"{accessTokenDto.StorageId}\"");
                return;
            }

            if (!aclResult.ContainsIdentity(message.IntegrationProfileId))
            {
                _logger.Warning(
                    $"Filed-by user \"{message.UserId}\" for email \"{message.MessageSubject}\" is missing from ACL identities. " +
                    $"StorageId: \"{accessTokenDto.StorageId}\", IntegrationProfileId: \"{message.IntegrationProfileId}\"");
            }
        }
    }

    /// <summary>
    /// Marks an attachment as done on the server; any failure, cancellation included, is logged and
    /// not rethrown.
    /// </summary>
    private async Task RemoveAttachmentFromServerQueue(SavedAttachmentDto attachment)
    {
        try
        {
            _logger.Info("Deleting message attachment \"" + attachment.MessageId +
                         "\" from the server queue...");
            await _fetchClient.CompleteDownloadAttachment(attachment.Id);
            _logger.Info("Message attachment \"" + attachment.MessageId + "\" deleted from the server queue.");
        }
        catch (Exception e)
        {
            _logger.Error(e, "Message attachment \"" + attachment.MessageId +
                             "\" can't be deleted from the server queue! Exception on backend side!");
        }
    }

    /// <summary>
    /// Reports the message's filing result (filed flag, first path, rule matches, status) and
    /// completes it on the server; failures are logged and not rethrown.
    /// </summary>
    private async Task RemoveFromServerQueue(SaveMessageDto message, SaveMessageResult result)
    {
        try
        {
            _logger.Info($"Deleting message \"{message.Id}\" from the server queue...");
            await _fetchClient.CompleteDownloadMessage(new Application.HttpClients.Models.CompleteDownloadMessageInput
            {
                Filed = result.Filed,
                Id = message.Id,
                Path = result.Path,
                TypeUploader = message.TypeUploader,
                FilingRuleMatches = result.FilingRuleMatches,
                Status = result.Status
            });
            _logger.Info($"Message \"{message.Id}\" deleted from the server queue.");
        }
        catch (Exception e)
        {
            _logger.Error(e, $"Message \"{message.Id}\" can't be deleted from the server queue! Exception on backend side!");
        }
    }

    /// <summary>
    /// Does no long-running work: it stores the token for later runs and starts one email run.
    /// Attachment runs start only through ScheduleSaveAttachmentsAsync.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _cancellationToken = stoppingToken;

        ScheduleSaveEmailsAsync();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a path whose name fits both limits below, shortening the name and adding a hash
    /// suffix when needed. Throws PathTooLongException when even an empty name would not fit.
    /// </summary>
    private string CheckPath(string messageFilePath)
    {
        string fullPath = Path.GetFullPath(messageFilePath);
        string directory = Path.GetDirectoryName(fullPath)
                           ?? throw new InvalidOperationException("Cannot resolve directory for path: " + messageFilePath);
        string extension = Path.GetExtension(fullPath);
        string filenameWithoutExtension = Path.GetFileNameWithoutExtension(fullPath);

        // The whole path (directory, separator, name, extension) must stay within 259 characters,
        // and the name plus extension within 255. For example, a 200-character directory and
        // ".eml" give 259 - 200 - 1 - 4 = 54 and 255 - 4 = 251, so the limit is 54.
        int dirBudget = 259 - directory.Length - 1 - extension.Length;
        int fileNameBudget = 255 - extension.Length;
        int maxNameLength = Math.Min(dirBudget, fileNameBudget);

        if (maxNameLength <= 0)
            throw new PathTooLongException("Directory is too long: " + directory);

        // A name that already fits is returned unchanged, as a full path.
        if (filenameWithoutExtension.Length <= maxNameLength)
            return fullPath;

        // The first 8 hex characters of the SHA-1 of the full original path make it unlikely that
        // two long names sharing a prefix end up identical.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(fullPath))).ToLowerInvariant()[..8];
        string suffix = "_" + hash;
        // The suffix is 9 characters, so in the example an 80-character name keeps 54 - 9 = 45
        // characters, giving 200 + 1 + 54 + 4 = 259. Math.Max keeps at least one character even
        // when the limit is smaller than the suffix.
        int trimLength = Math.Max(1, maxNameLength - suffix.Length);
        string newNameWithoutExtension = filenameWithoutExtension[..trimLength] + suffix;

        string newPath = Path.Combine(directory, newNameWithoutExtension + extension);

        // This check catches the case where the one kept character plus the suffix still pushes
        // the path past 259.
        if (newPath.Length > 259)
            throw new PathTooLongException("Path is too long even after trim: " + newPath);

        _logger.Info($"Path trimmed: \"{fullPath}\" -> \"{newPath}\"");

        return newPath;
    }
}
