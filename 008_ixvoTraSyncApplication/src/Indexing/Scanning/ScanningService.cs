/*
 * Runs background indexing scans of storages and tracks which ones are in progress. Scan and
 * ReindexPath check the storage and path, then register a StorageScanOptions in currentScans under
 * a lock, keyed by storage id and scan mode. They publish an IsScanning=true event and start
 * ScanStorage on a background task without waiting for it. ScanStorage streams entries from the
 * enumerator factory into the folder or message Lucene worker, purges stale indices once
 * enumeration completes, and records the last successful scan time for non-manual scans. Its
 * finally block removes the registration and publishes IsScanning=false once no scan of that
 * storage remains. CancelScan and CancelScans signal the registered options, which ScanStorage
 * observes through a linked token.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reactive.Subjects;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.Indexing.Enumerators;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.UIRefresher;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Hubs;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using Microsoft.Extensions.Logging;
using Refit;

namespace ixvoTra.Sync.Application.Indexing.Scanning;

internal class ScanningService : IScanningService
{
    private readonly ILogger<ScanningService> logger;
    private readonly IFileSystemHelper fileSystemHelper;
    private readonly ILuceneBackgroundWorker<MessageIndex> messageLuceneBackgroundWorker;
    private readonly ILuceneBackgroundWorker<FolderIndex> folderLuceneBackgroundWorker;
    /// <summary>
    /// Every registered worker. ScanStorage picks from these the one that matches the scan mode to
    /// purge stale indices, while the two typed workers above receive new entries.
    /// </summary>
    private readonly IEnumerable<ILuceneBackgroundWorker> workers;
    private readonly IEntriesEnumeratorFactory entriesEnumeratorFactory;
    private readonly IFetchClient fetchClient;
    private readonly IUIRefresherService uiRefresherService;
    private readonly IStoragesService storagesService;
    /// <summary>
    /// Subject.Synchronize serializes OnNext calls, which come both from callers of Scan and
    /// ReindexPath and from background scans finishing on other threads.
    /// </summary>
    private readonly ISubject<StorageScanningStateChanged, StorageScanningStateChanged> scanningStateSubject =
        Subject.Synchronize(new Subject<StorageScanningStateChanged>());

    /// <summary>
    /// Running scans keyed by storage id and mode, and every read and write locks the dictionary
    /// itself. An entry is added before its background scan starts and is removed only in
    /// ScanStorage's finally block.
    /// </summary>
    private readonly Dictionary<StorageScanKey, StorageScanOptions> currentScans = [];

    public ScanningService(
        ILogger<ScanningService> logger,
        IFileSystemHelper fileSystemHelper,
        ILuceneBackgroundWorker<MessageIndex> messageLuceneBackgroundWorker,
        ILuceneBackgroundWorker<FolderIndex> folderLuceneBackgroundWorker,
        IEnumerable<ILuceneBackgroundWorker> workers,
        IEntriesEnumeratorFactory entriesEnumeratorFactory,
        IFetchClient fetchClient,
        IUIRefresherService uiRefresherService,
        IStoragesService storagesService)
    {
        this.logger = logger;
        this.fileSystemHelper = fileSystemHelper;
        this.messageLuceneBackgroundWorker = messageLuceneBackgroundWorker;
        this.folderLuceneBackgroundWorker = folderLuceneBackgroundWorker;
        this.workers = workers;
        this.entriesEnumeratorFactory = entriesEnumeratorFactory;
        this.fetchClient = fetchClient;
        this.uiRefresherService = uiRefresherService;
        this.storagesService = storagesService;
    }

    public IObservable<StorageScanningStateChanged> ScanningStateChanged => scanningStateSubject;

    /// <summary>
    /// Returns a set copied under the lock, so callers can enumerate it while scans start and
    /// finish.
    /// </summary>
    public Task<ISet<StorageScanKey>> GetScanningStorages()
    {
        lock (currentScans)
            return Task.FromResult<ISet<StorageScanKey>>(currentScans.Keys.ToHashSet());
    }

    /// <summary>
    /// Only signals cancellation through the scan's options, and unknown keys are ignored. The
    /// entry stays registered until the running ScanStorage observes the token and its finally
    /// block removes it.
    /// </summary>
    public Task CancelScan(StorageScanKey storageKeyToCancel)
    {
        lock (currentScans)
        {
            if (currentScans.TryGetValue(storageKeyToCancel, out var scansToCancel))
                scansToCancel.Cancel();
        }
        return Task.CompletedTask;
    }

    public Task CancelScans()
    {
        lock (currentScans)
        {
            foreach (var scanOptions in currentScans.Values)
                scanOptions.Cancel();
        }
        return Task.CompletedTask;
    }

    public async Task Scan(
       StorageScanKey storageKeyToScan, 
       ScanType scanType, 
       IndexingMode indexingMode, 
       CancellationToken cancellationToken)
    {
        // Captured once at entry and carried in the scan options, so the whole scan shares one
        // timestamp.
        var scanTimestamp = DateTime.UtcNow.Ticks;

        var storage = await storagesService.GetStorage(storageKeyToScan.Id, cancellationToken);

        if (storage is null)
        {
            logger.Warning($"Storage {storageKeyToScan.Id} not found.", nameof(Scan));
            return;
        }

        // Falls back to the root folder's name when no root path is available. An empty or
        // whitespace result ends the call with only a log entry.
        var storagePath = storage.GetRootFolderPath()
                          ?? storage.RootFolder?.Name;

        if (string.IsNullOrWhiteSpace(storagePath))
        {
            logger.Info($"Storage {storage.Id} doesn't have correct root folder path.", nameof(Scan));
            return;
        }

        // File-system paths must parse as a relative or absolute URI. Other storage types skip
        // this check.
        if (storage.Type == StorageType.FileSystem && !Uri.TryCreate(storagePath, UriKind.RelativeOrAbsolute, out _))
        {
            logger.Info($"Storage's uri \"{storagePath}\" ({storage.Id}) can't be parsed", nameof(Scan));
            return;
        }

        // Built from the fetched storage's id, which is the id ScanStorage's finally block uses to
        // remove the entry.
        var scanKey = new StorageScanKey(storage.Id, storageKeyToScan.ScanMode);

        StorageScanOptions storageScanOptions;
        lock (currentScans)
        {
            // The check and the insert happen under one lock, so two concurrent Scan calls for the
            // same storage and mode start only one scan. A scan in a different mode for the same
            // storage is still allowed.
            if (currentScans.TryGetValue(scanKey, out var scan))
            {
                logger.Info($"Storage \"{storagePath}\" ({storage.Id}) is already scanning with mode {scanKey.ScanMode}, will be skipped.", nameof(Scan));
                return;
            }

            storageScanOptions = new StorageScanOptions(
                storage.Id,
                storage.IntegrationProfileId,
                scanTimestamp,
                storagePath,
                scanKey.ScanMode,
                scanType,
                indexingMode,
                storage.Type,
                storage.RootFolder?.Id ?? string.Empty,
                storage.ServiceEndpoint,
                storage.FolderDepthToConsider);

            currentScans.TryAdd(scanKey, storageScanOptions);
        }

        // Published once per started scan, so a storage running both modes reports true twice.
        scanningStateSubject.OnNext(new StorageScanningStateChanged(scanKey.Id, true));

        // Scan returns as soon as the scan is registered, and ScanStorage handles its own
        // exceptions. The caller's token still flows into the background scan.
        _ = Task.Run(async () => await ScanStorage(storageScanOptions, cancellationToken));
    }

    public async Task<ReindexPathResult> ReindexPath(ReindexPathRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Path))
            return new ReindexPathResult { Status = "InvalidPath" };

        var storage = await storagesService.GetStorage(request.StorageId, CancellationToken.None);
        if (storage is null)
            return new ReindexPathResult { Status = "InvalidStorageId" };

        // File-system paths are made absolute and lose any trailing separator. For other storages,
        // forward slashes become backslashes and trailing backslashes are removed, so "Inbox/Sub/"
        // becomes "Inbox\Sub".
        var path = storage.Type == StorageType.FileSystem
            ? TryGetCanonicalPath(request.Path)
            : request.Path.Replace('/', '\\').TrimEnd('\\');

        if (string.IsNullOrWhiteSpace(path))
            return new ReindexPathResult { Status = "InvalidPath" };

        // A file-system path must equal or lie below the canonical storage root, and every
        // directory from the root down to it must pass IsSafeFileSystemPath. Other storage types
        // require an item id instead.
        if (storage.Type == StorageType.FileSystem)
        {
            var rootPath = TryGetCanonicalPath(storage.GetRootFolderPath());
            var isInsideStorage = !string.IsNullOrWhiteSpace(rootPath)
                && IsSamePathOrChild(rootPath, path);

            if (isInsideStorage)
                isInsideStorage = await IsSafeFileSystemPath(rootPath!, path);

            if (!isInsideStorage)
                return new ReindexPathResult { Status = "InvalidPath" };
        }
        else if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return new ReindexPathResult { Status = "InvalidItemId" };
        }

        var queued = new[] { ScanMode.Folders, ScanMode.Messages };
        var options = new List<StorageScanOptions>(queued.Length);
        var scanTimestamp = DateTime.UtcNow.Ticks;

        lock (currentScans)
        {
            // Any running scan of this storage, in either mode, makes the request Busy. Otherwise
            // both mode entries are registered under the same lock, so no other call can start a
            // scan between them.
            if (currentScans.Keys.Any(scanKey => scanKey.Id == storage.Id))
                return new ReindexPathResult { Status = "Busy" };

            foreach (var scanMode in queued)
            {
                var scanKey = new StorageScanKey(storage.Id, scanMode);
                // Each entry is a manual full scan limited to the requested path. The item id, or
                // the root folder id when the item id is absent, serves as the starting folder.
                // IsStorageRoot is set only for non-file-system storages whose item id equals the
                // root folder id by ordinal comparison.
                var storageScanOptions = new StorageScanOptions(
                    storage.Id,
                    storage.IntegrationProfileId,
                    scanTimestamp,
                    path,
                    scanMode,
                    ScanType.Manual,
                    IndexingMode.Full,
                    storage.Type,
                    request.ItemId ?? storage.RootFolder?.Id ?? string.Empty,
                    storage.ServiceEndpoint,
                    storage.FolderDepthToConsider)
                {
                    IsPathScoped = true,
                    IsStorageRoot = storage.Type != StorageType.FileSystem
                        && string.Equals(request.ItemId, storage.RootFolder?.Id, StringComparison.Ordinal)
                };
                options.Add(storageScanOptions);
                currentScans.Add(scanKey, storageScanOptions);
            }
        }

        foreach (var storageScanOption in options)
        {
            var scanKey = new StorageScanKey(storageScanOption.StorageId, storageScanOption.ScanMode);
            scanningStateSubject.OnNext(new StorageScanningStateChanged(scanKey.Id, true));
        }

        // Both modes run concurrently on a background task with no external token, so only
        // CancelScan or CancelScans can stop them. AsTask converts ScanStorage's ValueTask for
        // Task.WhenAll, and the method returns Started without waiting.
        _ = Task.Run(() => Task.WhenAll(options.Select(x => ScanStorage(x, CancellationToken.None).AsTask())));

        return new ReindexPathResult { Status = "Started" };
    }

    /// <summary>
    /// Appends a separator to the root before comparing, so sibling prefixes don't match. With root
    /// C:\Data, the path C:\Data\Inbox is a child but C:\Database is not. Case is ignored only on
    /// Windows.
    /// </summary>
    internal static bool IsSamePathOrChild(string rootPath, string path)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var normalizedRoot = Path.EndsInDirectorySeparator(rootPath)
            ? rootPath
            : rootPath + Path.DirectorySeparatorChar;

        return path.Equals(rootPath, comparison) || path.StartsWith(normalizedRoot, comparison);
    }

    /// <summary>
    /// Resolves relative and dot segments against the current directory and trims a trailing
    /// separator. Malformed or inaccessible paths yield null instead of throwing.
    /// </summary>
    internal static string? TryGetCanonicalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or NotSupportedException
            or PathTooLongException
            or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rejects a relative path that climbs out of the root or is itself rooted. It then checks the
    /// root and each directory between it and the target.
    /// </summary>
    private async Task<bool> IsSafeFileSystemPath(string rootPath, string path)
    {
        var relativePath = Path.GetRelativePath(rootPath, path);
        if (relativePath == ".." || relativePath.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            || Path.IsPathRooted(relativePath))
        {
            return false;
        }

        // For root C:\Data and path C:\Data\A\B, the list becomes C:\Data, C:\Data\A and
        // C:\Data\A\B. A path equal to the root (relative path ".") checks only the root.
        var paths = new List<string> { rootPath };
        if (relativePath != ".")
        {
            var current = rootPath;
            foreach (var segment in relativePath.Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, segment);
                paths.Add(current);
            }
        }

        foreach (var itemPath in paths)
        {
            var attributes = await fileSystemHelper.GetAttributesWithTimeoutAsync(itemPath);
            // Each step must return attributes without an inner exception, must be a directory,
            // and must not be a reparse point such as a symbolic link or junction. A single
            // failure rejects the whole path.
            if (attributes is null
                || attributes.InnerException is not null
                || !attributes.FileAttributes.HasFlag(FileAttributes.Directory)
                || attributes.FileAttributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }
        }

        return true;
    }

    private async ValueTask ScanStorage<TStorageScanOptions>(TStorageScanOptions storageScanOptions, CancellationToken cancellationToken) where TStorageScanOptions : StorageScanOptions
    {
        Stopwatch? sw = null;
        try
        {
            // For file-system storages the scan path is probed first. A null result or a stored
            // exception ends the scan early; the finally block still unregisters it, but the
            // stopwatch is never started.
            if (storageScanOptions.StorageType == StorageType.FileSystem)
            {
                var pathAttributes = await fileSystemHelper.GetAttributesWithTimeoutAsync(storageScanOptions.Path, cancellationToken: cancellationToken);

                if (pathAttributes == null) {
                    logger.Warning("FS storage \"" + storageScanOptions.Path + "\" can't get attributes.", nameof(ScanStorage));
                    return;
                }
                else if (pathAttributes.InnerException != null)
                {
                    logger.Error(pathAttributes.InnerException, "", nameof(ScanStorage));
                    return;
                }
            }

            logger.Info($"Scan \"{storageScanOptions.Path}\" ({storageScanOptions.StorageId}) has been started (Mode = {storageScanOptions.ScanMode}, Type = {storageScanOptions.ScanType}).", nameof(ScanStorage));

            sw = Stopwatch.StartNew();

            var cancellationTokenForScan = storageScanOptions.GetCancellationToken();
            // The linked token fires on either the options' own cancellation, set by CancelScan or
            // CancelScans, or the caller's token.
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenForScan, cancellationToken);
            var combinedToken = linkedTokenSource.Token;

            var allEntriesEnumerator = entriesEnumeratorFactory.RecursiveEnumerate(storageScanOptions, combinedToken);

            await foreach (var index in allEntriesEnumerator)
            {
                // Entries of any other type are skipped without being enqueued.
                switch (index)
                {
                    case FolderIndex folderIndex:
                        folderLuceneBackgroundWorker.EnqueueIndexForInsert(folderIndex);
                        break;
                    case MessageIndex messageIndex:
                        messageLuceneBackgroundWorker.EnqueueIndexForInsert(messageIndex);
                        break;
                }

                combinedToken.ThrowIfCancellationRequested();
            }

            // Catches an enumeration that ends after cancellation was requested, including one
            // that yields no entries, so purging never runs for a cancelled scan.
            combinedToken.ThrowIfCancellationRequested();

            // Removing stale indices
            foreach (var worker in workers)
            {
                // Only the worker whose index type matches the scan mode purges, so a folder scan
                // leaves message indices untouched and the reverse. Purging happens only after a
                // complete enumeration; every catch below skips it.
                if (storageScanOptions.ScanMode is ScanMode.Folders && worker is ILuceneBackgroundWorker<FolderIndex>)
                    worker.PurgeStaleIndicesForStorage(storageScanOptions);

                if (storageScanOptions.ScanMode is ScanMode.Messages && worker is ILuceneBackgroundWorker<MessageIndex>)
                    worker.PurgeStaleIndicesForStorage(storageScanOptions);
            }

            // This call runs inside the try, so exceptions it lets through reach the general catch
            // and are logged as errors.
            await SetLastSuccessfulScanAt(storageScanOptions.StorageId, storageScanOptions.ScanMode, storageScanOptions.ScanType);
        }
        catch (OperationCanceledException)
        {
            logger.Warning("Scan \"" + storageScanOptions.Path + "\" has been canceled.", nameof(ScanStorage));
        }
        catch (Exception exception) when (IntegrationTokenNotFoundException.Find(exception) is not null)
        {
            // Used when IntegrationTokenNotFoundException.Find locates a missing-token exception;
            // the case is logged as a warning rather than an error.
            logger.Warning(
                $"Scan \"{storageScanOptions.Path}\" stopped because an integration token is missing. " +
                $"Existing indexes were preserved. Message: \"{exception.Message}\".",
                nameof(ScanStorage));
        }
        catch (ApiException apiException)
        {
            logger.Warning($"Failed to scan \"{storageScanOptions.Path}\". Message: \"{apiException.Message}\".", nameof(ScanStorage));
        }
        catch (Exception exception)
        {
            logger.Error(exception, "", nameof(ScanStorage));
        }
        finally
        {
            // Runs for every outcome, including the early returns above.
            var storageScanKey = new StorageScanKey(storageScanOptions.StorageId, storageScanOptions.ScanMode);

            var shouldNotifyFinished = false;
            lock (currentScans)
            {
                // IsScanning=false is published only if this call removed the entry and no other
                // mode of the same storage is still registered. After ReindexPath, for example,
                // the first of its two scans to finish stays silent and the second reports false.
                shouldNotifyFinished = currentScans.Remove(storageScanKey)
                    && !currentScans.Keys.Any(key => key.Id == storageScanKey.Id);
            }

            if (shouldNotifyFinished)
                scanningStateSubject.OnNext(new StorageScanningStateChanged(storageScanKey.Id, false));

            sw?.Stop();
            // sw is still null when the early file-system checks returned, so the log then reads
            // "no time".
            logger.Info($"Scan \"{storageScanOptions.Path}\" ({storageScanOptions.StorageId}) has been finished (Mode = {storageScanOptions.ScanMode}, Type = {storageScanOptions.ScanType}), took {sw?.ToString() ?? "no time"}.", nameof(ScanStorage));
        }
    }

    private async Task SetLastSuccessfulScanAt(Guid storageId, ScanMode scanMode, ScanType scanType)
    {
        // Manual scans, including every ReindexPath scan, leave the last-successful-scan
        // timestamps unchanged.
        if (scanType is ScanType.Manual)
            return;

        // Local time, taken before the storage is fetched again.
        var now = DateTime.Now;
        try
        {
            var storage = await storagesService.GetStorage(storageId, CancellationToken.None);
            if (storage is null)
            {
                logger.Warning($"Failed to find storage with id \"{storageId}\". Last successful scan at: \"{now}\" (Mode = {scanMode})", nameof(SetLastSuccessfulScanAt));
                return;
            }

            // The storage is fetched again and all its settings are copied into the update, so
            // only the timestamp of the finished mode changes.
            var updateStorageDto = new UpdateStorageDto
            {
                StorageId = storage.Id,
                CustomName = storage.CustomName,
                FolderDepthToConsider = storage.FolderDepthToConsider,
                FoldersIndexingIsEnable = storage.FoldersIndexingIsEnable,
                FoldersIndexingInterval = storage.FoldersIndexingInterval,
                FoldersIndexingScanStartTime = storage.FoldersIndexingScanStartTime,
                FoldersIndexingLastSuccessfulScanAt = scanMode == ScanMode.Folders
                    ? now
                    : storage.FoldersIndexingLastSuccessfulScanAt,
                MessagesIndexingIsEnable = storage.MessagesIndexingIsEnable,
                MessagesIndexingInterval = storage.MessagesIndexingInterval,
                MessagesIndexingScanStartTime = storage.MessagesIndexingScanStartTime,
                MessagesIndexingLastSuccessfulScanAt = scanMode == ScanMode.Messages
                    ? now
                    : storage.MessagesIndexingLastSuccessfulScanAt,
                SyncInstanceId = storage.SyncInstanceId
            };

            var updateStorageResponse = await fetchClient.UpdateStorage(updateStorageDto);

            if (!updateStorageResponse.IsSuccess)
            {
                logger.Warning($"Failed to update Last successful scan at: \"{now}\". StorageId: \"{storageId}\". Errors: \"{string.Join("; ", updateStorageResponse.Errors)}\". (Mode = {scanMode})", nameof(SetLastSuccessfulScanAt));
                return;
            }

            // The UI refresh runs only after the server reported success.
            uiRefresherService.RefreshStorages(true);
        }
        catch (ApiException apiException)
        {
            // Only API failures are caught here; other exceptions propagate to ScanStorage.
            logger.Warning($"Failed to update Last successful scan at: \"{now}\". StorageId: \"{storageId}\". Message: {apiException.Message}. (Mode = {scanMode})", nameof(SetLastSuccessfulScanAt));
        }
    }
}
