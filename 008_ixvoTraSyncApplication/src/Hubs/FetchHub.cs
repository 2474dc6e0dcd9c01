/*
 * Keeps one SignalR client connection to a server hub, through which the server calls into this
 * process and this process pushes heartbeats and storage-scan notices back. StartManually builds
 * the connection, registers the server-callable operations, hooks its lifecycle events and bridges
 * scanning-state changes into hub sends; StopManually tears this down again. Both run under the
 * same keyed lock, and they share the current connection, its handler registrations, the scanning
 * forwarder and a cached connection state. That state changes only through
 * SetConnectionStateAndNotify, which also pushes it to ConnectionStateChanged observers. The host
 * starts and stops the connection through StartAsync and StopAsync.
 */
using AsyncKeyedLock;
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Profile;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Domain;
using ixvoTra.Sync.Domain.Hubs;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Domain.SyncEvents;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Application.Hubs;

internal class FetchHub : IHostedService, IFetchHub
{
    private readonly IOptions<ServerConfig> _serverOptions;
    private readonly IOAuthSettingsService _ioAuthSettingsService;
    private readonly ILogger<FetchHub> _logger;
    /// <summary>
    /// Shared keyed locker; start and stop take the key "FetchHub" on it, so any other user of that
    /// key also waits on them.
    /// </summary>
    private readonly AsyncKeyedLocker<string> _asyncKeyedLocker;
    private readonly IVersionService _versionService;
    private readonly ISyncMessageEventRepository _syncMessageEventRepository;
    private readonly ISyncIdentityService _syncIdentityService;
    private readonly IProfileService _profileService;
    private readonly IScanningService _scanningService;
    private readonly IHubHandlers _hubHandlers;
    
    /// <summary>
    /// Assigned only after StartAsync on the hub succeeds and cleared on stop, so non-null means a
    /// connection that has been started at least once.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// Registrations returned by each On call; disposing one removes that server-callable operation
    /// from the connection.
    /// </summary>
    private IReadOnlyList<IDisposable>? _subscriptions;
    /// <summary>
    /// Subscription that forwards scanning-state changes to the hub; it is tied to one specific
    /// connection instance.
    /// </summary>
    private IDisposable? _storageScanningSubscription;
    /// <summary>
    /// Hot subject, so observers see only changes raised after they subscribe; the current value is
    /// read through GetConnectionState.
    /// </summary>
    private readonly Subject<ConnectionState> _connectionStateSubject = new();
    /// <summary>
    /// Starts as Disconnected and is kept in step with the connection's events rather than read
    /// from HubConnection.State.
    /// </summary>
    private ConnectionState _connectionState = ConnectionState.Disconnected;

    public FetchHub(IOptions<ServerConfig> serverOptions,
        IOAuthSettingsService ioAuthSettingsService,
        ILogger<FetchHub> logger,
        AsyncKeyedLocker<string> asyncKeyedLocker,
        IVersionService versionService,
        ISyncMessageEventRepository syncMessageEventRepository,
        ISyncIdentityService syncIdentityService,
        IProfileService profileService,
        IScanningService scanningService,
        IHubHandlers hubHandlers)
    {
        _serverOptions = serverOptions;
        _ioAuthSettingsService = ioAuthSettingsService;
        _logger = logger;
        _asyncKeyedLocker = asyncKeyedLocker;
        _versionService = versionService;
        _syncMessageEventRepository = syncMessageEventRepository;
        _syncIdentityService = syncIdentityService;
        _profileService = profileService;
        _scanningService = scanningService;
        _hubHandlers = hubHandlers;
    }

    public IObservable<ConnectionState> ConnectionStateChanged => _connectionStateSubject;

    /// <summary>
    /// A heartbeat is sent only when the cached state is Connected and a connection object exists;
    /// otherwise the call returns quietly without sending.
    /// </summary>
    public async Task SendHeartbeat(CancellationToken cancellationToken = default)
    {
        var connectionState = await GetConnectionState();
        if (connectionState != ConnectionState.Connected || _connection is null)
        {
            return;
        }

        var version = _versionService.GetCommonInfo();
        await _connection.SendAsync(HubOperations.SyncHeartbeatOperation, version, Environment.MachineName,
            cancellationToken);
    }

    /// <summary>
    /// Returns the cached value, which can briefly lag behind the real transport state between an
    /// event firing and its handler running.
    /// </summary>
    public Task<ConnectionState> GetConnectionState()
    {
        return Task.FromResult(_connectionState);
    }

    /// <summary>
    /// A failed start is logged and reported as Disconnected instead of being thrown, so callers
    /// learn the outcome through the state stream.
    /// </summary>
    public async Task StartManually(CancellationToken cancellationToken)
    {
        var instanceId = _syncIdentityService.GetInstanceId();

        // Start and stop use the same key, so they never overlap. The check below makes a
        // second start a no-op while a connection exists that is not disconnected.
        using (await _asyncKeyedLocker.LockAsync(nameof(FetchHub)).ConfigureAwait(false))
        {
            if (_connection is not null)
            {
                // Connected, Connecting and Reconnecting all count as alive here, so a
                // reconnecting connection is left alone.
                if (_connection.State != HubConnectionState.Disconnected)
                {
                    return;
                }

                // A connection that closed for good is never started again, so only its
                // scanning forwarder is released before a fresh connection is built below.
                UnsubscribeFromStorageScanning();
                _connection = null;
            }

            try
            {
                // Every connection built here carries the instance id from the identity service as
                // a header, and gets its token from OnAccessTokenRequested each time one is
                // needed.
                var hubConnection =
                    new HubConnectionBuilder()
                        .WithUrl(_serverOptions.Value.FileHubUrl!, options =>
                        {
                            options.AccessTokenProvider = OnAccessTokenRequested;
                            // Automatic reconnect raises Reconnecting and Reconnected, which are
                            // reported as Reconnecting and Connected. Closed is raised only after
                            // reconnection gives up or the connection is stopped.
                            options.Headers["X-ixvoTra-Instance-Id"] = instanceId.ToString();
                        })
                        .WithAutomaticReconnect(new SignalRRetryPolicy())
                        .Build();

                // Each entry maps a hub method name to a handler; the server can invoke these once
                // StartAsync completes. The event repository calls capture the token passed to
                // this start call, not a per-invocation token.
                _subscriptions =
                [
                    // Actions
                    hubConnection.On(HubOperations.GetFoldersOperation,
                        (HubQuery<GetFolderQueryDto> data) => _hubHandlers.GetFolders(data)),
                    hubConnection.On(HubOperations.UploadedMessagesFSOperation, _hubHandlers.UploadedMessages),
                    hubConnection.On(HubOperations.UploadedAttachmentsOperation, _hubHandlers.UploadedAttachments),
                    hubConnection.On(HubOperations.OpenFolderOperation, (string folderId) =>
                        _hubHandlers.OpenFolder(folderId)),
                    hubConnection.On(HubOperations.SearchDestinationsOperation,
                        (HubQuery<SearchResultQuery> data) => _hubHandlers.SearchDestinations(data)),
                    hubConnection.On(HubOperations.SearchMessagesOperation,
                        (HubQuery<SearchMessagesQueryDto> data) => _hubHandlers.SearchMessages(data)),
                    hubConnection.On(HubOperations.GetMessageOperation, (MessageBaseQuery query) =>
                        _hubHandlers.GetMessage(query)),
                    hubConnection.On(HubOperations.GetAttachmentFileOperation,
                        (MessageAttachmentQuery query) => _hubHandlers.GetAttachmentFile(query)),
                    hubConnection.On(HubOperations.PrepareMessageAttachmentOperation,
                        (MessageAttachmentQuery query) => _hubHandlers.PrepareMessageAttachment(query)),
                    hubConnection.On(HubOperations.GetMessageAttachmentsOperation,
                        (MessageBaseQuery query) => _hubHandlers.GetMessageAttachments(query)),
                    hubConnection.On(HubOperations.GetMessageAttachmentChunkOperation,
                        (MessageAttachmentChunkQuery query) => _hubHandlers.GetMessageAttachmentChunk(query)),
                    hubConnection.On(HubOperations.ReleaseMessageAttachmentsOperation, (Guid transferId) => _hubHandlers.ReleaseMessageAttachments(transferId)),
                    hubConnection.On(HubOperations.CreateDraftMessageOperation,
                        (CreateDraftMessageQuery query) => _hubHandlers.CreateDraftMessage(query)),
                    hubConnection.On(HubOperations.DownloadMessageContentOperation,
                        (MessageBaseQuery query) => _hubHandlers.DownloadMessageContent(query)),
                    hubConnection.On(HubOperations.GetLogFileNameOperation, _hubHandlers.GetLogFileName),
                    hubConnection.On(HubOperations.DownloadLogOperation, _hubHandlers.DownloadLog),
                    hubConnection.On(HubOperations.GetMessageDownloadUrlOperation,
                        (MessageBaseQuery query) => _hubHandlers.GetMessageDownloadUrl(query)),
                    hubConnection.On(HubOperations.GetMessageForPrintOperation,
                        (MessageBaseQuery query) => _hubHandlers.GetMessageForPrint(query)),
                    hubConnection.On(HubOperations.HandleStorageSubscriptionEventsOperation,
                        ((List<StorageSubscriptionEventDto> parameter) =>
                            _hubHandlers.HandleStorageSubscriptionEvents(parameter))),
                    hubConnection.On(HubOperations.RefreshStoragesOperation, _hubHandlers.RefreshStorages),
                    hubConnection.On(HubOperations.OnIntegrationLockedOperation,
                        (IntegrationLockedEvent arg) => _hubHandlers.OnIntegrationLocked(arg)),
                    hubConnection.On(HubOperations.GetWindowsUserSidOperation,
                        (WindowsUserSidQuery query) => _hubHandlers.GetWindowsUserSid(query)),
                    
                    hubConnection.On(HubOperations.GetSyncMessageEventsOperation,
                        (GetRecentEventsDto args) => _syncMessageEventRepository.GetAllAsync(args, cancellationToken)),
                    hubConnection.On(HubOperations.GetSyncMessageEventsPageOperation,
                        (GetRecentEventsPageDto args) => _syncMessageEventRepository.GetPageAsync(args, cancellationToken)),
                    hubConnection.On(HubOperations.GetStatisticsForEventsOperation, 
                        (GetStatisticEventsDto args) => _syncMessageEventRepository.GetStatisticAsync(
                            args.UserIds, args.Today, cancellationToken)),
                    hubConnection.On(HubOperations.ReindexPathOperation,
                        (ReindexPathRequest request) => _hubHandlers.ReindexPath(request)),
                    hubConnection.On(HubOperations.GetStorageScanningStateOperation,
                        (Guid storageOrIntegrationId) => _hubHandlers.GetStorageScanningState(storageOrIntegrationId))
                ];

                // Lifecycle handlers are attached before StartAsync, so a drop right after the
                // start is already reported.
                hubConnection.Closed += ConnectionOnClosed;
                hubConnection.Reconnected += ConnectionOnReconnected;
                hubConnection.Reconnecting += ConnectionOnReconnecting;

                // Each state change becomes a deferred send; Concat runs them strictly one after
                // another in arrival order. The Catch turns a failed send into an empty result, so
                // one error is logged and the forwarding keeps going instead of ending the
                // subscription.
                _storageScanningSubscription = _scanningService.ScanningStateChanged
                    .Select(state => Observable.FromAsync(
                            token => SendStorageScan(hubConnection, state, token))
                        .Catch<Unit, Exception>(ex =>
                        {
                            _logger.LogError(ex,
                                "Failed to notify scanning state for storage {StorageId}.",
                                state.StorageId);
                            return Observable.Empty<Unit>();
                        }))
                    .Concat()
                    .Subscribe();

                // If this throws, _connection stays null, so SendStorageScan drops any state
                // changes raised meanwhile, because its reference check fails.
                await hubConnection.StartAsync(cancellationToken).ConfigureAwait(false);
                _logger.Info("Initialized HubConnection with id = " + hubConnection.ConnectionId, nameof(StartManually));
                _connection = hubConnection;
                SetConnectionStateAndNotify(ConnectionState.Connected);
            }
            catch (Exception exception)
            {
                // The forwarder is released because its connection is never kept; Disconnected is
                // published even if that was already the state.
                _logger.Error(exception, "Error during connection initialization", nameof(StartManually));
                UnsubscribeFromStorageScanning();
                SetConnectionStateAndNotify(ConnectionState.Disconnected);
            }
        }
    }

    /// <summary>
    /// The storage forwarder is released before the null check, so it goes away even when no
    /// connection is held.
    /// </summary>
    public async Task StopManually(CancellationToken cancellationToken)
    {
        using (await _asyncKeyedLocker.LockAsync(nameof(FetchHub)).ConfigureAwait(false))
        {
            UnsubscribeFromStorageScanning();

            if (_connection is null)
            {
                return;
            }

            // The event handlers are detached before StopAsync, so the intentional stop does not
            // also raise Closed and publish Disconnected twice. The state is published once below, and
            // only if stopping succeeds.
            _connection.Closed -= ConnectionOnClosed;
            _connection.Reconnected -= ConnectionOnReconnected;
            _connection.Reconnecting -= ConnectionOnReconnecting;

            try
            {
                // Removing the registrations first means the server can no longer invoke
                // operations on this client while it shuts down.
                if (_subscriptions is not null)
                {
                    foreach (var subscription in _subscriptions)
                    {
                        subscription.Dispose();
                    }
                }

                await _connection.StopAsync(cancellationToken).ConfigureAwait(false);
                SetConnectionStateAndNotify(ConnectionState.Disconnected);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error during connection termination", nameof(StopManually));
            }
            finally
            {
                // Cleared even when StopAsync threw, so the next start always builds a new
                // connection; in that case no state is published and the cached value stays as it
                // was.
                _connection = null;
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly; a second call finds null and does nothing.
    /// </summary>
    private void UnsubscribeFromStorageScanning()
    {
        _storageScanningSubscription?.Dispose();
        _storageScanningSubscription = null;
    }

    /// <summary>
    /// The cached field is written before observers are notified, so an observer that calls
    /// GetConnectionState sees the new value.
    /// </summary>
    private void SetConnectionStateAndNotify(ConnectionState connectionState)
    {
        _connectionState = connectionState;
        _connectionStateSubject.OnNext(connectionState);
    }

    /// <summary>
    /// Failures are logged and the exception is not rethrown; the null! return only silences the
    /// nullable warning and hands the client no token.
    /// </summary>
    private async Task<string> OnAccessTokenRequested()
    {
        try
        {
            _logger.Info("Token requested by HubConnection", nameof(OnAccessTokenRequested));
            return await _ioAuthSettingsService.GetAccessToken().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error while fetching access token", nameof(OnAccessTokenRequested));
            return null!;
        }
    }

    /// <summary>
    /// Raised by automatic reconnect when the transport drops; the argument carries the cause if
    /// there was one.
    /// </summary>
    private Task ConnectionOnReconnecting(Exception? arg)
    {
        _logger.Warning(arg is not null
                ? "Connection with server lost: " + arg.Message
                : "Connection with server lost without any error",
            nameof(ConnectionOnReconnecting));
        SetConnectionStateAndNotify(ConnectionState.Reconnecting);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The argument is the new connection id, which can differ from the one logged at start.
    /// </summary>
    private Task ConnectionOnReconnected(string? arg)
    {
        _logger.Info(arg is not null ? "Connection re-established with id = " + arg : "Connection re-established",
            nameof(ConnectionOnReconnected));
        SetConnectionStateAndNotify(ConnectionState.Connected);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reached when automatic reconnect stops retrying or the connection ends without a manual
    /// stop, since StopManually detaches this handler first.
    /// </summary>
    private Task ConnectionOnClosed(Exception? arg)
    {
        _logger.Warning(arg is not null
                ? "Hub connection was closed: " + arg.Message
                : "Hub connection was closed without any error",
            nameof(ConnectionOnClosed));
        SetConnectionStateAndNotify(ConnectionState.Disconnected);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The start task is not awaited, so the host goes on before the connection is up; its outcome
    /// is reported only through logging and the state stream.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        StartManually(cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike start, stopping is awaited, so host shutdown waits for the hub to close.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await StopManually(cancellationToken).ConfigureAwait(false);
    }

    private async Task SendStorageScan(
        HubConnection connection,
        Application.Indexing.Models.StorageScanningStateChanged state,
        CancellationToken cancellationToken = default)
    {
        var userProfile = await _profileService.GetUserProfileAsync(false, cancellationToken);
        // The send is dropped when there is no profile, when the connection it was bound to is no
        // longer the current one (stopped, replaced or never finished starting), or when that
        // connection is not Connected at this moment, for example while reconnecting.
        if (userProfile is null || !ReferenceEquals(connection, _connection) || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        var scan = new StorageScanDto
        {
            UserId = userProfile.Id,
            StorageId = state.StorageId,
            EventType = state.IsScanning ? StorageScanEventType.Started : StorageScanEventType.Stopped
        };
        
        // For example, a state with IsScanning true is sent as an event of type Started through
        // the scan-started operation; false gives Stopped through the scan-stopped operation.
        var method  = state.IsScanning ? HubOperations.OnStorageScanStartedOperation : HubOperations.OnStorageScanStoppedOperation;
        await connection.SendAsync(method, scan, cancellationToken);
    }
}
