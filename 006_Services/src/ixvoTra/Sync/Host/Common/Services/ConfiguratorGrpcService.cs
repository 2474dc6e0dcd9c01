/*
 * Serves the ConfigurationDistributor gRPC contract. For each request it converts the proto
 * message into domain values, hands them to one of the injected application services, and maps the
 * result back to a proto message. Most unary calls follow the same pattern: parse string ids with
 * Guid.Parse, await the service, and reply with either the mapped result or an empty message when
 * the service yields null. The two Subscribe methods are server-streaming calls. Each one hooks an
 * observable source, pushes every value through WriteSerializedAsync under a per-call semaphore,
 * and keeps the stream open through WaitForCancellation until the client cancels. The fields are
 * set once in the constructor and only read afterwards.
 */
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.Hubs;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using ixvoTra.Sync.Application.Settings;
using Microsoft.Extensions.Logging;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Watchers;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Application.UIRefresher;
using ixvoTra.Sync.Application.OAuth.Providers;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Host.Common.Services;

public class ConfiguratorGrpcService : ConfigurationDistributor.ConfigurationDistributorBase
{
    private readonly IOAuthSettingsService _oAuthSettingsService;
    private readonly IFetchClient _fetchClient;
    private readonly IFetchHub _fetchHub;
    private readonly ILogger<ConfiguratorGrpcService> _logger;
    private readonly IStoragesService _storagesService;
    private readonly IStorageWatcherService _storageWatcherService;
    /// <summary>
    /// Every registered index manager is injected here, so RequestCheckStoragesActuality reaches
    /// all of them, not just one.
    /// </summary>
    private readonly IEnumerable<IIndexManager> _indexManagers;
    private readonly IScanningService _scanningService;
    private readonly ISearcherFactory _searcherFactory;
    private readonly IIndexCountsService _indexCountsService;
    private readonly IAutoIndexingService _autoIndexingService;
    private readonly IUIRefresherService _uIRefresherService;
    private readonly IAccessTokenProvider _accessTokenProvider;
    private readonly Application.Storages.ICloudStorageProviderContext _cloudStorageProviderContext;
    private readonly Application.Resolvers.IDirectoryAclResolver _directoryAclResolver;
    private readonly Application.SyncIdentities.ISyncIdentityService _syncIdentityService;
    private readonly Application.Profile.IProfileService _profileService;

    public ConfiguratorGrpcService(
        IOAuthSettingsService oAuthSettingsService,
        IFetchClient fetchClient,
        IFetchHub fetchHub,
        ILogger<ConfiguratorGrpcService> logger,
        IStoragesService storagesService,
        IStorageWatcherService storageWatcherService,
        IEnumerable<IIndexManager> indexManagers,
        IScanningService scanningService,
        ISearcherFactory searcherFactory,
        IIndexCountsService indexCountsService,
        IAutoIndexingService autoIndexingService,
        IUIRefresherService uiRefresherService,
        IAccessTokenProvider accessTokenProvider,
        Application.Storages.ICloudStorageProviderContext cloudStorageProviderContext,
        Application.Resolvers.IDirectoryAclResolver directoryAclResolver,
        Application.SyncIdentities.ISyncIdentityService syncIdentityService,
        Application.Profile.IProfileService profileService)
    {
        _oAuthSettingsService = oAuthSettingsService;
        _fetchClient = fetchClient;
        _fetchHub = fetchHub;
        _logger = logger;
        _storagesService = storagesService;
        _storageWatcherService = storageWatcherService;
        _indexManagers = indexManagers;
        _scanningService = scanningService;
        _searcherFactory = searcherFactory;
        _indexCountsService = indexCountsService;
        _autoIndexingService = autoIndexingService;
        _uIRefresherService = uiRefresherService;
        _accessTokenProvider = accessTokenProvider;
        _cloudStorageProviderContext = cloudStorageProviderContext;
        _directoryAclResolver = directoryAclResolver;
        _syncIdentityService = syncIdentityService;
        _profileService = profileService;
    }

    /// <summary>
    /// A null ForceRefresh is treated as false, so a refresh is only requested when the client
    /// explicitly sends true.
    /// </summary>
    public override async Task<AccessTokenProto> GetAccessToken(AccessTokenRequestProto request, ServerCallContext context) =>
        new()
        {
            AccessToken = await _oAuthSettingsService.GetAccessToken(request.ForceRefresh ?? false)
        };

    public override async Task<Empty> SetOAuthInfo(OAuthInfoProto request, ServerCallContext context)
    {
        _logger.Debug("Set OAuthInfo to Settings...");

        await _oAuthSettingsService.SetOAuthInfo(request.ToDomain());

        return new Empty();
    }

    public override async Task<Empty> ClearOAuthInfo(Empty request, ServerCallContext context)
    {
        _logger.Debug("Clear OAuthInfo from Settings...");

        await _oAuthSettingsService.Clear();

        return new Empty();
    }
    /// <summary>
    /// A null profile from the service becomes an empty UserProfileProto, so the client always
    /// receives a message and must tell "no profile" apart by its empty fields.
    /// </summary>
    public override async Task<UserProfileProto> GetUserProfile(GetUserProfileProto request, ServerCallContext context) => (await _profileService.GetUserProfileAsync(request.RefreshCache, context.CancellationToken))?.ToProto() ?? new();

    public override async Task<StoragesProto> GetStorages(GetStoragesRequestProto request, ServerCallContext context)
    {
        // A null Refresh means false. A null collection turns into an empty StoragesProto, which
        // looks the same on the wire as a storage list with no entries.
        IReadOnlyCollection<StorageDto>? models = await _storagesService.GetStorages(request.Refresh ?? false, context.CancellationToken);

        if (models is null)
            return new();

        StoragesProto result = new();

        result.StoragesList.AddRange(models.Select(s => s.ToProto()));

        return result;
    }

    public override async Task<StorageProto> GetStorage(GetStorageRequestProto request, ServerCallContext context)
    {
        // Guid.Parse throws FormatException on a malformed id, so a bad id fails the call before
        // the storages service is reached. A storage that is not found comes back as an empty
        // StorageProto rather than an error.
        StorageDto? model = await _storagesService.GetStorage(Guid.Parse(request.Id), context.CancellationToken);

        if (model is null)
            return new();

        var result = model.ToProto();

        return result;
    }

    public override async Task<StorageProto> CreateFileSystemStorage(CreateFileSystemStorageInputProto request, ServerCallContext context)
    {
        // Creation goes through the fetch client, and the returned DTO is mapped as is.
        StorageDto createdModel = await _fetchClient.CreateFileSystemStorage(request.ToDomain());

        StorageProto result = createdModel.ToProto();

        return result;
    }

    public override async Task<Empty> DeleteStorage(DeleteStorageProto request, ServerCallContext context)
    {
        var response = await _fetchClient.DeleteStorage(Guid.Parse(request.Id));

        // A non-success response rethrows the error it carries, so the call fails and no Empty is
        // sent back.
        if (!response.IsSuccessStatusCode)
            throw response.Error;

        return new Empty();
    }

    public override async Task<Empty> StartFetchHub(Empty request, ServerCallContext context)
    {
        // CancellationToken.None ties the start and stop of the hub to nothing the client
        // controls, so a client that disconnects mid-call does not abort the operation.
        await _fetchHub.StartManually(CancellationToken.None);

        return new Empty();
    }

    public override async Task<Empty> StopFetchHub(Empty request, ServerCallContext context)
    {
        await _fetchHub.StopManually(CancellationToken.None);

        return new Empty();
    }

    public override async Task<Empty> PublishStorage(PublishStorageProto request, ServerCallContext context)
    {
        await _fetchClient.PublishStorage(Guid.Parse(request.Id));

        return new Empty();
    }

    public override async Task<Empty> UnpublishStorage(UnpublishStorageProto request, ServerCallContext context)
    {
        await _fetchClient.UnpublishStorage(Guid.Parse(request.Id));

        return new Empty();
    }

    public override async Task<Empty> RefreshFSW(Empty request, ServerCallContext context)
    {
        // Unlike the hub calls, this passes the call's token, so a client that cancels can also
        // cancel the watcher refresh.
        await _storageWatcherService.RefreshAsync(context.CancellationToken);

        return new Empty();
    }

    public override Task<Empty> RequestCheckStoragesActuality(Empty request, ServerCallContext context)
    {
        // Only raises the request on every index (folders and messages). The reply is sent without
        // waiting for the checks to run.
        foreach (var indexManager in _indexManagers)
        {
            indexManager.RequestCheckStoragesActuality();
        }

        return Task.FromResult(new Empty());
    }

    public override async Task<Empty> ScanStorage(ScanStorageProto request, ServerCallContext context)
    {
        // The int fields are cast straight to the enums without a range check, so an int with no
        // named member passes through unchanged. The scan runs with CancellationToken.None and is
        // awaited, so the reply only arrives when Scan returns.
        await _scanningService.Scan(new StorageScanKey(Guid.Parse(request.ScanKey.Id), (ScanMode)request.ScanKey.ScanMode), (ScanType)request.ScanType, (IndexingMode)request.IndexingMode, CancellationToken.None);

        return new Empty();
    }

    public override async Task<Empty> AddCachedStorage(StorageProto request, ServerCallContext context)
    {
        await _storagesService.AddCachedStorage(request.ToDomain(), context.CancellationToken);

        return new Empty();
    }

    public override async Task<Empty> RemoveCachedStorage(DeleteStorageProto request, ServerCallContext context)
    {
        await _storagesService.RemoveCachedStorage(Guid.Parse(request.Id), context.CancellationToken);

        return new Empty();
    }

    public override async Task<ConnectionStateProto> GetConnectionState(Empty request, ServerCallContext context)
    {
        var state = await _fetchHub.GetConnectionState();
        var result = new ConnectionStateProto
        {
            ConnectionState = state.ToProto()
        };

        return result;
    }

    public override async Task SubscribeConnectionStateChanged(
        Empty request,
        IServerStreamWriter<ConnectionStateProto> responseStream,
        ServerCallContext context)
    {
        // Each stream gets its own semaphore. The observable may raise a new value while an
        // earlier write is still pending, and a gRPC server stream allows only one pending write
        // at a time.
        var writeLock = new SemaphoreSlim(1, 1);
        // The write task is discarded because WriteSerializedAsync catches and logs its own
        // failures. The using disposes the subscription once cancellation ends the method, so no
        // new writes start after the stream closes.
        using var subscription = _fetchHub
            .ConnectionStateChanged
            .Subscribe(value => _ = WriteSerializedAsync(writeLock, responseStream, new ConnectionStateProto { ConnectionState = value.ToProto() }));

        _logger.Info("Subscription \"ConnectionStateChanged\" started");

        // Returning from a server-streaming method ends the stream, so the method parks here until
        // the client cancels.
        await WaitForCancellation(context.CancellationToken);

        _logger.Info("Subscription \"ConnectionStateChanged\" finished");
    }

    public override async Task SubscribeStoragesRefreshed(
        Empty request,
        IServerStreamWriter<RefreshStoragesProto> responseStream,
        ServerCallContext context)
    {
        var writeLock = new SemaphoreSlim(1, 1);
        using var subscription = _uIRefresherService
            .RefreshStoragesChanged
            .Subscribe(
                refreshCache => _ = WriteSerializedAsync(writeLock, responseStream, new RefreshStoragesProto()
                {
                    Refresh = refreshCache
                }));

        _logger.Info("Subscription \"RefreshStorages\" started");

        await WaitForCancellation(context.CancellationToken);

        _logger.Info("Subscription \"RefreshStorages\" finished");
    }

    /// <summary>
    /// GetIndexCount on the searcher is synchronous, so its result is wrapped with Task.FromResult.
    /// Any unparsable id in StoragesId makes the whole call fail.
    /// </summary>
    public override Task<IndexCountResponseProto> GetIndexCount(IndexCountRequestProto request, ServerCallContext context) =>
        Task.FromResult(
            ToIndexCountResponse(_searcherFactory
                .GetFolderSearcher()
                .GetIndexCount(request.StoragesId.Select(Guid.Parse).ToArray())));

    public override Task<IndexCountResponseProto> GetIndexMessagesCount(IndexCountRequestProto request, ServerCallContext context) =>
        Task.FromResult(
            ToIndexCountResponse(_searcherFactory
                .GetMessageSearcher()
                .GetIndexCount(request.StoragesId.Select(Guid.Parse).ToArray())));

    public override async Task<IndexCountsResponseProto> GetIndexCounts(IndexCountRequestProto request, ServerCallContext context)
    {
        var storagesIdsToCheck = request.StoragesId.Select(Guid.Parse).ToArray();

        // The counts service supplies folder and message counts together. Either dictionary may be
        // null.
        var result = await _indexCountsService.GetIndexCounts(storagesIdsToCheck, context.CancellationToken);

        IndexCountsResponseProto response = new();

        // A null dictionary leaves that message field unset, so the client can tell "not computed"
        // apart from an empty list of items.
        if (result.FolderCountPerStorage is not null)
            response.FolderCounts = ToIndexCountResponse(result.FolderCountPerStorage);

        if (result.MessageCountPerStorage is not null)
            response.MessageCounts = ToIndexCountResponse(result.MessageCountPerStorage);

        return response;
    }

    /// <summary>
    /// Flattens the dictionary into one item per storage. For example, {id A: 5, id B: 0} yields
    /// two items, with StorageId set to each Guid in its default hyphenated form and IndexCount set
    /// to 5 and 0. An empty dictionary yields a response with no items.
    /// </summary>
    private static IndexCountResponseProto ToIndexCountResponse(IReadOnlyDictionary<Guid, int> counts)
    {
        var result = new IndexCountResponseProto();
        result.Items.AddRange(
            counts.Select(item => new IndexCountResponseItemProto
            {
                StorageId = item.Key.ToString(),
                IndexCount = item.Value
            }));

        return result;
    }

    public override async Task<ScanningStoragesProto> GetScanningStorages(Empty request, ServerCallContext context)
    {
        var result = new ScanningStoragesProto();
        var items = await _scanningService.GetScanningStorages();

        // ScanMode is cast back to int, the reverse of the cast in ScanStorage, and the Id uses
        // the default Guid string form that Guid.Parse accepts.
        result.ScanStorageKeys.AddRange(items.Select(g => new ScanStorageKeyProto { Id = g.Id.ToString(), ScanMode = (int)g.ScanMode }));

        return result;
    }

    public override async Task<Empty> CancelScanStorage(ScanStorageKeyProto request, ServerCallContext context)
    {
        // The key is built from id and mode in the same way ScanStorage builds it, so the client
        // must send both values.
        await _scanningService.CancelScan(new StorageScanKey(Guid.Parse(request.Id), (ScanMode)request.ScanMode));

        return new Empty();
    }

    public override async Task<FolderSearchResponseProto> SearchFoldersByQuery(FolderSearchQueryInputProto request, ServerCallContext context)
    {
        var searcher = _searcherFactory.GetFolderSearcher();

        var query = request.ToDomain();

        // The request is converted to a domain query first, and the search result is mapped with
        // ToFolderProto. The messages search below does the same with ToMessageProto.
        return (await searcher.SearchByQuery(query)).ToFolderProto();
    }

    public override async Task<MessageSearchResponseProto> SearchMessagesByQuery(MessageSearchQueryRequestProto request, ServerCallContext context)
    {
        var searcher = _searcherFactory.GetMessageSearcher();

        return (await searcher.SearchByQuery(request.ToDomain())).ToMessageProto();
    }

    /// <summary>
    /// Produces a task that completes only when the token is cancelled. If the token is already
    /// cancelled, Register runs the callback at once and the task is already complete. A token that
    /// never cancels keeps the task pending forever.
    /// </summary>
    private static Task WaitForCancellation(CancellationToken token)
    {
        var tcs = new TaskCompletionSource<object?>();

        token.Register(() => tcs.SetResult(null));

        return tcs.Task;
    }

    private async Task WriteSerializedAsync<T>(SemaphoreSlim writeLock, IServerStreamWriter<T> responseStream, T message)
    {
        // WaitAsync has no timeout or token, so each write waits for the previous one however long
        // it takes.
        await writeLock.WaitAsync();
        try
        {
            await responseStream.WriteAsync(message);
        }
        catch (Exception ex)
        {
            // Failures, such as writing after the client has gone, are logged and swallowed. The
            // next value still attempts its own write.
            _logger.Error(ex, "Failed to write to the response stream");
        }
        finally
        {
            // Releasing in finally keeps a failed write from blocking every later write on this
            // stream.
            writeLock.Release();
        }
    }

    public override async Task<GetMessageResponseProto> GetMessage(GetMessageRequestProto request, ServerCallContext context)
    {
        // A message that is not found, or a null result, gives an empty GetMessageResponseProto
        // instead of an error.
        var message = await _searcherFactory.GetMessageSearcher().GetMessage(Guid.Parse(request.StorageId), request.Path);
        var result = message?.ToProto();

        return result ?? new();
    }

    public override async Task<UpdateStorageResultProto> UpdateStorage(UpdateStorageProto request, ServerCallContext context)
    {
        // Updates go through the fetch client, and its returned result is mapped directly into the
        // reply.
        var updatedStorage = await _fetchClient.UpdateStorage(request.ToDomain());

        return updatedStorage.ToProto();
    }

    public override async Task<Empty> ScheduleJob(StorageProto request, ServerCallContext context)
    {
        // The storage proto is converted to its domain form before it is handed to the
        // auto-indexing scheduler.
        await _autoIndexingService.ScheduleJob(request.ToDomain());

        return new Empty();
    }

    public override async Task<Empty> DeleteJobs(Empty request, ServerCallContext context)
    {
        await _autoIndexingService.DeleteJobs();

        return new Empty();
    }

    public override async Task<Empty> ClearAccessTokens(Empty request, ServerCallContext context)
    {
        await _accessTokenProvider.ClearAccessTokens();
        return new Empty();
    }

    public override async Task<AclResultProto> GetUsersWithViewPermission(GetUsersWithViewPermissionProto request, ServerCallContext context)
    {
        // The integration profile id is passed through as a raw string together with the converted
        // storage descriptor, and the call's token is forwarded.
        var result = await _cloudStorageProviderContext.GetUsersWithViewPermissionAsync(request.StorageDescriptor.ToDomain(), request.IntegrationProfileId, context.CancellationToken);
        return result.ToProto();
    }

    public override Task<AclResultProto> ReadAcl(ReadAclProto request, ServerCallContext context)
    {
        // ReadAcl is synchronous, so its result is wrapped with Task.FromResult.
        var result = _directoryAclResolver.ReadAcl(request.Path, context.CancellationToken);
        return Task.FromResult(result.ToProto());
    }

    public override async Task<Empty> CancelScanStorages(Empty request, ServerCallContext context)
    {
        await _scanningService.CancelScans();

        return new Empty();
    }

    public override Task<InstanceIdProto> GetInstanceId(Empty request, ServerCallContext context)
    {
        // The instance id is read synchronously and sent to the client as its string form.
        var instanceId = _syncIdentityService.GetInstanceId();
        var result = new InstanceIdProto { Value = instanceId.ToString() };
        return Task.FromResult(result);
    }

    public override async Task<InstanceIdProto> GetShortInstanceIdAsString(Empty request, ServerCallContext context)
    {
        var result = new InstanceIdProto { Value = await _syncIdentityService.GetShortInstanceIdAsString() };
        return result;
    }
}
