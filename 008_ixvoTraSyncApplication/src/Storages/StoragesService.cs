/*
 * Caches the storages fetched from the server and schedules auto-indexing jobs for those the
 * current user and this instance may scan. The cache starts null and is filled by
 * GetStorages(refresh: true), which StartAsync fires without awaiting. Until that finishes, adds
 * and removes do nothing and lookups return null. Every access to the cache takes the keyed lock
 * named after the class. A refresh drops storage types listed in NotSupportedStorages, reloads the
 * user profile and reschedules jobs from the new list.
 */
using System.Diagnostics.CodeAnalysis;
using AsyncKeyedLock;
using ixvoTra.Sync.Application.Common;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Profile;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Storages;

internal class StoragesService : IStoragesService, IHostedService
{
    private readonly ILogger<StoragesService> mLogger;
    private readonly IFetchClient mFetchClient;
    private readonly IAutoIndexingService mAutoIndexingService;
    private readonly IProfileService mProfileService;
    private readonly ISyncIdentityService mSyncIdentityService;
    private readonly AsyncKeyedLocker<string> mAsyncKeyedLocker;
    /// <summary>
    /// Null means "not loaded yet", which is different from an empty list after a successful fetch.
    /// </summary>
    private List<StorageDto>? storages;


    public StoragesService(
        ILogger<StoragesService> logger,
        IFetchClient fetchClient,
        IAutoIndexingService autoIndexingService,
        IProfileService profileService,
        ISyncIdentityService syncIdentityService,
        AsyncKeyedLocker<string> asyncKeyedLocker)
    {
        mLogger = logger;
        mFetchClient = fetchClient;
        mAutoIndexingService = autoIndexingService;
        mProfileService = profileService;
        mSyncIdentityService = syncIdentityService;
        mAsyncKeyedLocker = asyncKeyedLocker;
    }

    /// <summary>
    /// Adds only when no cached storage has the same Id, and only after the first load. Errors are
    /// logged, not thrown.
    /// </summary>
    public async Task AddCachedStorage(StorageDto storage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var _ = await mAsyncKeyedLocker.LockAsync(nameof(StoragesService));
            
            if (storages is null)
            {
                return;
            }

            if (storages.FirstOrDefault(x => x.Id == storage.Id) is null)
            {
                storages.Add(storage);
            }
        }
        catch (Exception ex)
        {
            mLogger.Error(ex);
        }
    }

    /// <summary>
    /// Removes the first cached storage with the given Id; an unknown Id or an unloaded cache is a
    /// no-op.
    /// </summary>
    public async Task RemoveCachedStorage(Guid storageId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var _ = await mAsyncKeyedLocker.LockAsync(nameof(StoragesService));
            
            if (storages is null)
            {
                return;
            }

            var match = storages.FirstOrDefault(x => x.Id == storageId);
            if (match is not null)
            {
                storages.Remove(match);
            }
        }
        catch (Exception ex)
        {
            mLogger.Error(ex);
        }
    }
    
    /// <summary>
    /// Returns null both when the cache is not loaded and when no storage has the Id.
    /// </summary>
    public async Task<StorageDto?> GetStorage(Guid storageId,
        CancellationToken cancellationToken = default)
    {
        using var _ = await mAsyncKeyedLocker.LockAsync(nameof(StoragesService), cancellationToken);
        return storages?.FirstOrDefault(x => x.Id == storageId);
    }
    
    /// <summary>
    /// Without refresh, returns the cache as is. API errors return null, but other exceptions reach
    /// the caller. The result is a copy, so callers cannot change the cache through it.
    /// </summary>
    public async Task<IReadOnlyCollection<StorageDto>?> GetStorages(bool refresh = false,
         CancellationToken cancellationToken = default)
     {
         try
         {
             using var _ = await mAsyncKeyedLocker.LockAsync(nameof(StoragesService), cancellationToken);
             if (refresh)
             {
                 var result = await mFetchClient.GetStorages(new GetListInput(), cancellationToken).ConfigureAwait(false);
                 storages = result.Where(x=> !NotSupportedStorages.Types.Contains(x.Type)).ToList();
                 
                 // The refresh flag is passed on, so the profile is also reloaded before the
                 // scannable set is computed.
                 var profile = await mProfileService.GetUserProfileAsync(refresh, cancellationToken);
                 var scannableStorages = GetScannableStorages(profile);
                 // Jobs are scheduled from the freshly filtered list while the lock is still held,
                 // so no other cache change slips in between.
                 await mAutoIndexingService.ScheduleJobs(scannableStorages);
             }
        
             return storages?.ToList();
         }
         catch (Refit.ApiException apiEx)
         {
             mLogger.Warning($"API error during fetching storages: StatusCode: {apiEx.StatusCode}, Message: {apiEx.Message}");
             return null;
         }
     }
    
    
    /// <summary>
    /// This public overload takes the lock; the private overload below does not, and relies on its
    /// caller holding it.
    /// </summary>
    public async Task<IReadOnlyList<StorageDto>> GetScannableStorages(bool refresh = false,
        CancellationToken cancellationToken = default)
    {
        using var _ = await mAsyncKeyedLocker.LockAsync(nameof(StoragesService), cancellationToken);
        var profile = await mProfileService.GetUserProfileAsync(refresh, cancellationToken);
        return GetScannableStorages(profile);
    }

    /// <summary>
    /// A null profile gives an empty list, and so does an unloaded cache.
    /// </summary>
    private IReadOnlyList<StorageDto> GetScannableStorages(UserProfile? currentUser)
    {
        if(currentUser is null)
        {
            mLogger.Warning("currentUser cannot be null.");
            return [];
        }
        
        var currentInstanceId = mSyncIdentityService.GetInstanceId();
        
        // Scannability is decided per storage from the user id and this instance's id.
        var scannableStorages = storages?.Where(storage => storage.IsScannableStorage(currentUser.Id, currentInstanceId))
            .ToList() ?? [];
        
        return scannableStorages;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Not awaited, so host startup is not held up by the network fetch; the cache fills when
        // the call completes.
        GetStorages(refresh: true, cancellationToken);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
