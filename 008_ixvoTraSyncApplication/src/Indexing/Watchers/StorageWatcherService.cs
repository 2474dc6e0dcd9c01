/*
 * Keeps file system watchers running for each scannable file-system storage and turns their events
 * into insert and delete requests for the message and folder indexes. RefreshAsync and
 * RecoverMissingWatchersAsync decide which watchers to create while holding a shared keyed lock,
 * call SetAsync outside it, and register the ones that succeed under the lock again. Watcher
 * callbacks only write events into an unbounded channel, which ExecuteAsync drains one item at a
 * time through ProcessChange, so index updates are serialized. Messages that fail to parse with an
 * IOException go into a time-ordered retry queue, and a separate pump task writes them back into
 * the channel once their delay has passed.
 */
using AsyncKeyedLock;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.Storages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Constants = ixvoTra.Sync.Application.ApplicationConstants;

namespace ixvoTra.Sync.Application.Indexing.Watchers
{
    /// <summary>
    /// Runs as a hosted background service: ExecuteAsync performs the first RefreshAsync and then
    /// stays in the channel read loop until the stopping token fires.
    /// </summary>
    internal class StorageWatcherService : BackgroundService, IStorageWatcherService, IAsyncDisposable
    {
        #region Private Fields

        private readonly ILogger<StorageWatcherService> _logger;
        /// <summary>
        /// Handed to each StorageWatcher created here, so watcher-level logs use their own
        /// category.
        /// </summary>
        private readonly ILogger<StorageWatcher> _watcherLogger;
        private readonly IStoragesService _storagesService;
        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly ILuceneBackgroundWorker<MessageIndex> _messageLuceneBackgroundWorker;
        private readonly ILuceneBackgroundWorker<FolderIndex> _folderLuceneBackgroundWorker;
        private readonly ISearcherFactory _searcherFactory;
        private readonly IFileParserFactory<MessageIndex> _messageFileParserFactory;
        /// <summary>
        /// Used to open a scope for each processed change, because the directory ACL resolver is
        /// resolved from that scope rather than injected.
        /// </summary>
        private readonly IServiceScopeFactory _serviceScopeFactory;
        /// <summary>
        /// Consulted for Created message events so that files written by the application itself are
        /// not reindexed.
        /// </summary>
        private readonly IProcessingMessagesCacheService _processingMessagesCacheService;
        /// <summary>
        /// Every read and change of _storageWatchers in this class happens while holding the key
        /// nameof(StorageWatcherService) on this locker.
        /// </summary>
        private readonly AsyncKeyedLocker<string> _asyncKeyedLocker;
        /// <summary>
        /// Registered watchers, looked up by storage id and StorageWatcherType; guarded by the
        /// keyed lock.
        /// </summary>
        private readonly List<StorageWatcher> _storageWatchers = [];
        /// <summary>
        /// These two patterns go to the message watchers together with NotifyFilters.FileName,
        /// while folder watchers get only NotifyFilters.DirectoryName and no pattern.
        /// </summary>
        private const string _emlMessageWatcherFilter = "*.eml";
        private const string _msgMessageWatcherFilter = "*.msg";
        /// <summary>
        /// Non-deleted items carrying either of these attributes are ignored by ProcessChange.
        /// </summary>
        private const FileAttributes _invalidFileAttributes = FileAttributes.Hidden | FileAttributes.System;

        /// <summary>
        /// Each pattern anchors at the start of a path and ends with an escaped separator, so only
        /// items inside these folders match, not the folders themselves. Backslashes in the
        /// resolved special-folder paths are doubled to be literal in the regex, and parentheses
        /// are escaped only for the x86 program files path, whose name contains them. The last
        /// three cover a Windows.old folder on C:, the recycle bin on any drive letter and each
        /// user's appdata folder.
        /// </summary>
        private static readonly string[] _specialFoldersRegexPattern =
        [
            @"^" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).Replace(@"\", @"\\").Replace("(", "\\(").Replace(")", "\\)") + @"\\",
            @"^" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(@"\", @"\\") + @"\\",
            @"^" + Environment.GetFolderPath(Environment.SpecialFolder.Windows).Replace(@"\", @"\\") + @"\\",
            @"^" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Replace(@"\", @"\\") + @"\\",
            @"^C:\\Windows\.old\\",
            @"^\w:\\\$Recycle\.bin\\",
            @"^\w:\\users\\[^\\]+\\appdata\\",
        ];

        /// <summary>
        /// Built once for the type and matched case-insensitively, since Windows paths are
        /// case-insensitive.
        /// </summary>
        private static readonly Regex[] _specialFolderRegexes = [.. _specialFoldersRegexPattern.Select(p => new Regex(p, RegexOptions.IgnoreCase))];

        /// <summary>
        /// Unbounded, so TryWrite only fails after the writer has been completed at the end of
        /// ExecuteAsync; a burst of events is buffered in memory rather than dropped.
        /// </summary>
        private readonly Channel<StorageWatcherResult> _channel = Channel.CreateUnbounded<StorageWatcherResult>(
            new UnboundedChannelOptions
            {
                SingleReader = true, // Only the processor reads the items
                SingleWriter = false // File system watchers and the retry pump can write the items
            });
        /// <summary>
        /// Guards _retryQueue, which is touched both by ScheduleRetry on the processor path and by
        /// the pump task.
        /// </summary>
        private readonly object _retryLock = new();
        /// <summary>
        /// Priority is the UTC tick count at which an item becomes due, so TryPeek yields the
        /// earliest due retry.
        /// </summary>
        private readonly PriorityQueue<StorageWatcherResult, long> _retryQueue = new();
        /// <summary>
        /// Starts at zero and gets one Release per scheduled retry, waking the pump so it can
        /// re-check the earliest due time; leftover counts only cause extra loop passes.
        /// </summary>
        private readonly SemaphoreSlim _retrySignal = new(0, int.MaxValue);
        /// <summary>
        /// Started by ExecuteAsync; the ??= keeps a second call from starting another pump.
        /// </summary>
        private Task? _retryPumpTask;
        #endregion

        #region Constructor

        /// <summary>
        /// Stores the injected dependencies only; no watcher exists until RefreshAsync runs.
        /// </summary>
        public StorageWatcherService
        (
            ILogger<StorageWatcherService> logger,
            ILogger<StorageWatcher> watcherLogger,
            IStoragesService storagesService,
            IFileSystemHelper fileSystemHelper,
            ILuceneBackgroundWorker<MessageIndex> messageLuceneBackgroundWorker,
            ILuceneBackgroundWorker<FolderIndex> folderLuceneBackgroundWorker,
            ISearcherFactory searcherFactory,
            IFileParserFactory<MessageIndex> messageFileParserFactory,
            IServiceScopeFactory serviceScopeFactory,
            IProcessingMessagesCacheService processingMessagesCacheService,
            AsyncKeyedLocker<string> asyncKeyedLocker

        )
        {
            _logger = logger;
            _watcherLogger = watcherLogger;
            _storagesService = storagesService;
            _fileSystemHelper = fileSystemHelper;
            _messageLuceneBackgroundWorker = messageLuceneBackgroundWorker;
            _folderLuceneBackgroundWorker = folderLuceneBackgroundWorker;
            _searcherFactory = searcherFactory;
            _messageFileParserFactory = messageFileParserFactory;
            _serviceScopeFactory = serviceScopeFactory;
            _processingMessagesCacheService = processingMessagesCacheService;
            _asyncKeyedLocker = asyncKeyedLocker;
        }

        #endregion

        #region Internals

        /// <summary>
        /// Asynchronously refreshes the storage watchers by updating FileWatchers for each storage.
        /// </summary>
        /// <param name="cancellationToken">
        /// A cancellation token that can be used to cancel the operation. The default value is <see cref="CancellationToken.None"/>.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        public async Task RefreshAsync(CancellationToken cancellationToken = default)
        {
            // Any failure is logged and swallowed, so changes made to the watcher list before the
            // failure stay in place.
            try
            {
                // GetScannableStorages is called with false and the result is narrowed to
                // file-system storages; other storage types never get a watcher.
                var fsStorages = (await _storagesService.GetScannableStorages(false, cancellationToken).ConfigureAwait(false))
                    .Where(x => x.Type is StorageType.FileSystem)
                    .ToList();
                var actualStorageIds = fsStorages.Select(s => s.Id).ToList();
                // Watchers are collected here and started only after the lock is released, so a
                // slow SetAsync on an unreachable path does not hold the lock.
                var watchersToSet = new List<StorageWatcher>();
                using (await _asyncKeyedLocker.LockAsync(nameof(StorageWatcherService)))
                {
                    // Release watchers that are no longer needed (storage removed or reconfigured)
                    foreach (StorageWatcher storageWatcher in _storageWatchers.FindAll(sw => !actualStorageIds.Contains(sw.StorageId)))
                    {
                        storageWatcher.Release();
                        _storageWatchers.Remove(storageWatcher);
                        _logger.Info($"(FSW) REMOVED for storage \"{storageWatcher.StorageUrl}\"");
                    }

                    foreach (StorageDto fsStorage in fsStorages)
                    {
                        // Existing watchers are matched by type and storage id only, without
                        // checking IsActive; an inactive watcher is left for
                        // RecoverMissingWatchersAsync to replace.
                        StorageWatcher? storageWatcher = _storageWatchers.Find(sw => sw.StorageWatcherType is StorageWatcherType.Folder && sw.StorageId.Equals(fsStorage.Id));
                        if (storageWatcher is null)
                        {
                            storageWatcher = new StorageWatcher(StorageWatcherType.Folder, fsStorage,
                                _fileSystemHelper, _watcherLogger, StorageWatcherFolder_OnChange, NotifyFilters.DirectoryName);
                            watchersToSet.Add(storageWatcher);
                        }

                        StorageWatcher? storageMessagesWatcher = _storageWatchers.Find(sw => sw.StorageWatcherType == StorageWatcherType.Message && sw.StorageId.Equals(fsStorage.Id));
                        if (storageMessagesWatcher is null)
                        {
                            storageMessagesWatcher = new StorageWatcher(StorageWatcherType.Message, fsStorage, _fileSystemHelper,
                                _watcherLogger, StorageWatcherMessages_OnChange, NotifyFilters.FileName,
                                _emlMessageWatcherFilter, _msgMessageWatcherFilter);
                            watchersToSet.Add(storageMessagesWatcher);
                        }
                    }
                }

                // A watcher whose SetAsync returns false is neither registered nor logged, so a
                // later refresh will try to create it again.
                var successfulSetWatchers = new List<StorageWatcher>();
                foreach (StorageWatcher storageWatcher in watchersToSet)
                {
                    if (await storageWatcher.SetAsync().ConfigureAwait(false))
                    {
                        successfulSetWatchers.Add(storageWatcher);
                        _logger.Info($"(FSW) ADDED for storage \"{storageWatcher.StorageUrl}\"");
                    }
                }

                // Only add to the list watchers that were successfully working
                if (successfulSetWatchers.Count == 0) return;
                // Registration takes the lock a second time; between the two lock scopes another
                // refresh or recovery can change the list.
                using (await _asyncKeyedLocker.LockAsync(nameof(StorageWatcherService)))
                {
                    _storageWatchers.AddRange(successfulSetWatchers);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "RefreshAsync failed");
            }
        }

        /// <summary>
        /// Recreates missing FolderWatcher and MessageWatcher instances for available storages without refreshing the full storage list.
        /// </summary>
        public async Task RecoverMissingWatchersAsync(CancellationToken cancellationToken = default)
        {
            // Declared outside the loop so the catch blocks can log the path of the storage being
            // handled.
            string path = string.Empty;
            // Unlike RefreshAsync, this does not release watchers of storages missing from the
            // list; it only repairs the storages it is given.
            IReadOnlyList<StorageDto> fsStorages = await _storagesService.GetScannableStorages(false, cancellationToken).ConfigureAwait(false);
            foreach (StorageDto storage in fsStorages.Where(x => x.Type is StorageType.FileSystem))
            {
                // Sits outside the try, so after a cancellation swallowed for one storage the next
                // iteration throws out of the method.
                cancellationToken.ThrowIfCancellationRequested();
                path = storage.GetRootFolderPath();

                try
                {
                    // A storage with no root path, or one whose attributes cannot be read in time,
                    // has all its watchers released so that no watcher stays registered for it.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        _logger.Warning($"(FSW) Storage path \"{path}\" ({storage.Id}) is not available. Missing watcher won't be recovered.");
                        using (await _asyncKeyedLocker.LockAsync(nameof(StorageWatcherService)))
                        {
                            ReleaseStorageWatchers(storage.Id, "(FSW) REMOVED watcher for unavailable storage");
                        }

                        continue;
                    }

                    // A null wrapper means the attribute check exceeded FileExistsTimeout and a
                    // set InnerException means it failed; both are treated as the storage being
                    // unavailable.
                    FileAttributesWrapper? wrapper = await _fileSystemHelper.GetAttributesWithTimeoutAsync(path, millisecondsTimeout: Constants.FileExistsTimeout, cancellationToken);
                    if (wrapper is null || wrapper.InnerException != null)
                    {
                        _logger.Warning($"(FSW) Storage path \"{path}\" ({storage.Id}) is not available. Missing watcher won't be recovered.");
                        using (await _asyncKeyedLocker.LockAsync(nameof(StorageWatcherService)))
                        {
                            ReleaseStorageWatchers(storage.Id, "(FSW) REMOVED watcher for unavailable storage");
                        }

                        continue;
                    }

                    var watchersToSet = new List<StorageWatcher>();
                    using (await _asyncKeyedLocker.LockAsync(nameof(StorageWatcherService)))
                    {
                        // Inactive watchers are dropped first so GetMissingStorageWatchers, which
                        // looks only at active ones, produces replacements for them.
                        ReleaseInactiveWatchers(storage.Id);
                        watchersToSet.AddRange(GetMissingStorageWatchers(storage));
                    }


                    // Both kinds already have an active watcher, so nothing is started for this
                    // storage.
                    if (watchersToSet.Count == 0) continue;

                    var successfulSetWatchers = new List<StorageWatcher>();
                    foreach (StorageWatcher storageWatcher in watchersToSet)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (await storageWatcher.SetAsync().ConfigureAwait(false))
                        {
                            successfulSetWatchers.Add(storageWatcher);
                        }
                    }

                    if (successfulSetWatchers.Count == 0) continue;

                    using (await _asyncKeyedLocker.LockAsync(nameof(StorageWatcherService)))
                    {
                        foreach (StorageWatcher storageWatcher in successfulSetWatchers)
                        {
                            // Another refresh or recovery may have registered an active watcher of
                            // the same type while SetAsync ran without the lock; the new one is
                            // then released instead of being added as a duplicate.
                            if (_storageWatchers.Any(x => x.StorageId == storageWatcher.StorageId && x.StorageWatcherType == storageWatcher.StorageWatcherType && x.IsActive))
                            {
                                storageWatcher.Release();
                                continue;
                            }

                            _storageWatchers.Add(storageWatcher);
                        }
                    }

                    // Logged only when every created watcher started, for example 2 of 2; with 1
                    // of 2 nothing is logged and the missing one is created again on a later call.
                    if (successfulSetWatchers.Count == watchersToSet.Count)
                    {
                        _logger.Info($"(FSW) Recovered missing watcher for storage \"{path}\" ({storage.Id})");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Watchers recovered before cancellation stay active.
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"(FSW) Failed to recover missing watcher for storage \"{path}\" ({storage.Id})");
                }
            }
        }

        /// <summary>
        /// Returns new, not yet started watchers for whichever of the Folder and Message kinds has
        /// no active registered watcher for the storage, so zero, one or two items. Callers hold
        /// the keyed lock because it reads _storageWatchers.
        /// </summary>
        private IReadOnlyCollection<StorageWatcher> GetMissingStorageWatchers(StorageDto fsStorage)
        {
            var watchersToSet = new List<StorageWatcher>();
            if (_storageWatchers.Find(sw => sw.StorageWatcherType is StorageWatcherType.Folder && sw.StorageId.Equals(fsStorage.Id) && sw.IsActive) is null)
            {
                watchersToSet.Add(new StorageWatcher(StorageWatcherType.Folder, fsStorage,
                    _fileSystemHelper, _watcherLogger, StorageWatcherFolder_OnChange, NotifyFilters.DirectoryName));
            }

            if (_storageWatchers.Find(sw => sw.StorageWatcherType == StorageWatcherType.Message && sw.StorageId.Equals(fsStorage.Id) && sw.IsActive) is null)
            {
                watchersToSet.Add(new StorageWatcher(StorageWatcherType.Message, fsStorage, _fileSystemHelper,
                    _watcherLogger, StorageWatcherMessages_OnChange, NotifyFilters.FileName,
                    _emlMessageWatcherFilter, _msgMessageWatcherFilter));
            }

            return watchersToSet;
        }

        /// <summary>
        /// Releases and unregisters only the watchers of this storage whose IsActive is false;
        /// FindAll copies the matches first, so removing from the list inside the loop is allowed.
        /// </summary>
        private void ReleaseInactiveWatchers(Guid storageId)
        {
            foreach (StorageWatcher storageWatcher in _storageWatchers.FindAll(sw => sw.StorageId == storageId && !sw.IsActive))
            {
                storageWatcher.Release();
                _storageWatchers.Remove(storageWatcher);
                _logger.Info($"(FSW) REMOVED inactive watcher for storage \"{storageWatcher.StorageUrl}\"");
            }
        }

        /// <summary>
        /// Releases and unregisters every watcher of the storage whatever its state, logging each
        /// with the given prefix; callers hold the keyed lock.
        /// </summary>
        private void ReleaseStorageWatchers(Guid storageId, string logMessage)
        {
            foreach (StorageWatcher storageWatcher in _storageWatchers.FindAll(sw => sw.StorageId == storageId))
            {
                storageWatcher.Release();
                _storageWatchers.Remove(storageWatcher);
                _logger.Info($"{logMessage} \"{storageWatcher.StorageUrl}\"");
            }
        }

        #endregion

        #region Privates
        /// <summary>
        /// The first RefreshAsync finishes before the retry pump starts and before the channel is
        /// read; events written in the meantime wait in the channel.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                await RefreshAsync(stoppingToken).ConfigureAwait(false);
                _retryPumpTask ??= RetryPumpAsync(stoppingToken);

                // Each item is awaited to completion before the next is read, which matches
                // SingleReader = true.
                await foreach (StorageWatcherResult item in _channel.Reader.ReadAllAsync(stoppingToken))
                {
                    await ProcessChange(item, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception in Storage watcher processor");
            }
            finally
            {
                // Completing the writer makes later TryWrite calls from watchers and the pump
                // fail, and they log the event as dropped.
                _channel.Writer.TryComplete();
            }
        }

        /// <summary>
        /// Moves due retry items from _retryQueue back into the channel. Each pass peeks at the
        /// earliest entry, sleeps until it is due or until a new retry is signaled, and dequeues
        /// only after re-checking under the lock.
        /// </summary>
        private async Task RetryPumpAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                StorageWatcherResult? nextReadyItem = null;
                long nextReadyAtUtc = 0;

                lock (_retryLock)
                {
                    if (_retryQueue.TryPeek(out StorageWatcherResult? earliestRetryableItem, out long earliestRetryAtUtc))
                    {
                        nextReadyItem = earliestRetryableItem;
                        nextReadyAtUtc = earliestRetryAtUtc;
                    }
                }

                // Empty queue: block until ScheduleRetry releases the semaphore or the service
                // stops.
                if (nextReadyItem is null)
                {
                    await _retrySignal.WaitAsync(stoppingToken).ConfigureAwait(false);
                    continue;
                }

                // Example: if the earliest item is due 5 seconds from now, delayTicks is
                // 50,000,000 (10,000 ticks per millisecond), so the pump waits up to 5 seconds and
                // then loops to peek again.
                long delayTicks = nextReadyAtUtc - DateTime.UtcNow.Ticks;
                if (delayTicks > 0)
                {
                    using var signalCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    Task delayTask = Task.Delay(TimeSpan.FromTicks(delayTicks), stoppingToken);
                    // Waiting on the signal as well lets a newly scheduled retry cut the wait
                    // short, since the loop then peeks the queue again and may find an earlier
                    // item.
                    Task signalTask = _retrySignal.WaitAsync(signalCts.Token);
                    await Task.WhenAny(delayTask, signalTask).ConfigureAwait(false);
                    // Cancels the signal wait if the delay won, so that wait does not later
                    // consume a release meant for a following pass.
                    signalCts.Cancel();
                    continue;
                }

                lock (_retryLock)
                {
                    // Re-checked under the lock because the head of the queue may have changed
                    // since the first peek.
                    if (_retryQueue.TryPeek(out _, out long retryAtUtc) && retryAtUtc <= DateTime.UtcNow.Ticks)
                    {
                        nextReadyItem = _retryQueue.Dequeue();
                    }
                    else
                    {
                        nextReadyItem = null;
                    }
                }

                // The write fails only once ExecuteAsync has completed the channel, and the item
                // is lost then.
                if (nextReadyItem is not null && !_channel.Writer.TryWrite(nextReadyItem))
                {
                    _logger.Warning($"Channel is closed, dropping FSW retry event: \"{nextReadyItem.ChangeType}\" \"{nextReadyItem.FullPath}\"");
                }
            }
        }

        /// <summary>
        /// Raised by folder watchers for directory name changes; the storage id comes from the
        /// watcher that raised the event.
        /// </summary>
        private void StorageWatcherFolder_OnChange(object? sender, FileSystemEventArgs e, Guid storageId)
        {
            Watcher_OnChange(e, storageId, false);
        }

        private void StorageWatcherMessages_OnChange(object? sender, FileSystemEventArgs e, Guid storageId)
        {
            // A second filter on top of the watcher patterns: only paths ending with one of
            // FilesIndexExtensions, compared case-insensitively, reach the channel.
            if (Constants.FilesIndexExtensions.Any(x => e.FullPath.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
            {
                Watcher_OnChange(e, storageId, true);
            }
        }

        /// <summary>
        /// Runs on the watcher's event thread, so it does no file access and only records the event
        /// in the channel; exceptions are logged rather than thrown back into the watcher.
        /// </summary>
        private void Watcher_OnChange(FileSystemEventArgs e, Guid storageId, bool isMessage)
        {
            try
            {
                // The event path is normalized with Path.GetFullPath before the lookup; when
                // RemoveSavingMessage returns true for a Created message event, the file counts as
                // saved by the application itself and is not indexed.
                if (isMessage
                    && e.ChangeType == WatcherChangeTypes.Created
                    && _processingMessagesCacheService.RemoveSavingMessage(Path.GetFullPath(e.FullPath)))
                {
                    _logger.Info($"(FSW) Skipping internally saved message \"{e.FullPath}\"");
                    return;
                }

                // Rename events keep their old path so ProcessChange can remove the old index
                // entries; every event starts with creation time 0, which is filled in later.
                StorageWatcherResult eventArgs = e is RenamedEventArgs renamedEventArgs
                    ? new StorageWatcherResult(storageId, renamedEventArgs.FullPath, 0, renamedEventArgs.ChangeType, isMessage, renamedEventArgs.OldFullPath)
                    : new StorageWatcherResult(storageId, e.FullPath, 0, e.ChangeType, isMessage);

                if (!_channel.Writer.TryWrite(eventArgs))
                {
                    _logger.Warning($"Channel is closed, dropping FSW event: \"{eventArgs.ChangeType}\" \"{eventArgs.FullPath}\"");
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Storage Watcher exception raised: \"{e.FullPath}\", {e.ChangeType}");
            }
        }

        /// <summary>
        /// Turns one watcher event into lists of index inserts and removals, then hands them to the
        /// message and folder background workers. Items inside the special folders are dropped
        /// first, and non-deleted items need readable attributes without Hidden or System. A
        /// failure while building the lists is logged, and whatever was already collected is still
        /// queued.
        /// </summary>
        private async Task ProcessChange(StorageWatcherResult processingItem, CancellationToken cancellationToken = default)
        {
            using IServiceScope scope = _serviceScopeFactory.CreateScope();
            // Resolved from the per-change scope, which is disposed when this method returns.
            var directoryAclResolver = scope.ServiceProvider.GetRequiredService<IDirectoryAclResolver>();

            if (_specialFolderRegexes.Any(r => r.IsMatch(processingItem.FullPath)))
            {
                return;
            }

            var itemsToInsert = new List<StorageWatcherResult>();
            var itemsToRemove = new List<StorageWatcherResult>();

            try
            {
                // Deleted items are not checked, because a removed path has no attributes to read.
                if (processingItem.ChangeType is not WatcherChangeTypes.Deleted)
                {
                    FileAttributesWrapper? wrapper = await _fileSystemHelper.GetAttributesWithTimeoutAsync(processingItem.FullPath, millisecondsTimeout: Constants.FileExistsTimeout, cancellationToken);
                    if (wrapper == null)
                    {
                        _logger.Warning($"Check item \"{processingItem.FullPath}\" took more than predefined timeout.");
                        return;
                    }

                    if (wrapper.InnerException != null)
                    {
                        _logger.Error(wrapper.InnerException, $"Check item \"{processingItem.FullPath}\" catch exception.");
                        return;
                    }

                    if ((wrapper.FileAttributes & _invalidFileAttributes) != 0)
                    {
                        return;
                    }
                }

                if (processingItem.OldFullPath is null)
                {
                    _logger.Info($"(FSW) {processingItem.ChangeType} event \"{processingItem.FullPath}\"");
                }
                else
                {
                    _logger.Info($"(FSW) {processingItem.ChangeType} event \"{processingItem.OldFullPath}\" => \"{processingItem.FullPath}\"");
                }

                // Stays 0 for deletions, which are matched by path only.
                long createdAt = 0;
                switch(processingItem.ChangeType)
                {
                    // A rename without an old path is handled like a creation: only the new path
                    // is indexed.
                    case WatcherChangeTypes.Created:
                    case WatcherChangeTypes.Renamed when processingItem.OldFullPath is null:
                        createdAt = GetCreationTimeSafe(processingItem.FullPath);
                        itemsToInsert.Add(new StorageWatcherResult(processingItem.StorageId, processingItem.FullPath, createdAt, processingItem.ChangeType, processingItem.IsMessage, null, processingItem.ProcessingAttempt));
                        break;
                    // A rename with an old path removes the old entry and inserts the new one,
                    // both carrying the creation time read from the new path.
                    case WatcherChangeTypes.Renamed:
                        createdAt = GetCreationTimeSafe(processingItem.FullPath);
                        itemsToRemove.Add(new StorageWatcherResult(processingItem.StorageId, processingItem.OldFullPath!, createdAt, processingItem.ChangeType, processingItem.IsMessage, null, processingItem.ProcessingAttempt));
                        itemsToInsert.Add(new StorageWatcherResult(processingItem.StorageId, processingItem.FullPath, createdAt, processingItem.ChangeType, processingItem.IsMessage, null, processingItem.ProcessingAttempt));

                        // A renamed message file has no children, so the index searches below are
                        // needed only for folders.
                        if (processingItem.IsMessage)
                        {
                            break;
                        }

                        // Folder rename
                        IEnumerable<StorageWatcherResult> updatedFolders = _searcherFactory.GetFolderSearcher()
                            .SearchAllByPathPrefix(processingItem.StorageId, processingItem.OldFullPath!)
                            .ToList()
                            .Select(folderIndex => folderIndex.Path.ReplaceBasePath(processingItem.FullPath))
                            .Select(path => new StorageWatcherResult(processingItem.StorageId, path, 0, processingItem.ChangeType, false, null, processingItem.ProcessingAttempt));

                        // Folders found in the folder index under the old path are re-inserted at
                        // paths rebased onto the new path with ReplaceBasePath; ToList
                        // materializes the search results before the projection.
                        itemsToInsert.AddRange(updatedFolders);

                        // Update message index for new folder path
                        foreach (MessageIndex messageIndex in _searcherFactory.GetMessageSearcher().SearchAllByPathPrefix(processingItem.StorageId, processingItem.OldFullPath!).ToList())
                        {
                            // Each message indexed under the old folder is removed at its indexed
                            // path and inserted at the rebased path, keeping its stored
                            // MessageCreatedAt.
                            itemsToRemove.Add(new StorageWatcherResult(processingItem.StorageId, messageIndex.Path, messageIndex.MessageCreatedAt, processingItem.ChangeType, true, null, processingItem.ProcessingAttempt));
                            string newMessagePath = messageIndex.Path.ReplaceBasePath(processingItem.FullPath);
                            itemsToInsert.Add(new StorageWatcherResult(processingItem.StorageId, newMessagePath, messageIndex.MessageCreatedAt, processingItem.ChangeType, true, null, processingItem.ProcessingAttempt));
                        }

                        break;
                    // Deletion removes the item itself and every message indexed under its path
                    // prefix, which covers the messages inside a deleted folder.
                    case WatcherChangeTypes.Deleted:
                        itemsToRemove.Add(processingItem);

                        IEnumerable<MessageIndex> messages = _searcherFactory.GetMessageSearcher().SearchAllByPathPrefix(processingItem.StorageId, processingItem.FullPath);

                        // ReSharper disable once ConvertClosureToMethodGroup
                        itemsToRemove.AddRange(messages.Select(index => new StorageWatcherResult(processingItem.StorageId, index.Path, createdAt, processingItem.ChangeType, true, null, processingItem.ProcessingAttempt)));
                        break;
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "(FSW) Error during processing item " + processingItem.FullPath);
            }

            // One timestamp is shared as ScanTime by every index built from this event.
            var now = DateTime.UtcNow.Ticks;
            // Distinct relies on StorageWatcherResult's equality to avoid enqueueing the same item
            // twice.
            foreach (StorageWatcherResult item in itemsToInsert.Distinct())
            {
                string? folderPath = GetFolderPath(item);
                // A message path with no parent directory yields no folder to read ACLs from, so
                // the item is skipped.
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    continue;
                }

                // Get the ACLs to save into the index
                AclResult directoryAcl = directoryAclResolver.ReadAcl(folderPath, cancellationToken);

                // Items whose ACL cannot be read are not indexed at all rather than indexed
                // without permissions.
                if (directoryAcl.HasErrors)
                {
                    continue;
                }
                var acls = directoryAcl.IdentityIds.ToList();
                if (item.IsMessage)
                {
                    // A null result means parsing failed; on an IOException ParseMessage has
                    // already queued a retry.
                    MessageIndex? messageIndex = ParseMessage(item, now, acls, cancellationToken: cancellationToken);
                    if(messageIndex is not null)
                    {
                        _messageLuceneBackgroundWorker.EnqueueIndexForInsert(messageIndex);
                    }
                }
                else
                {
                    // The folder name comes from the last path segment; the two other string
                    // fields are left empty.
                    var folderIndex = new FolderIndex(item.FullPath, item.StorageId, Path.GetFileName(item.FullPath), string.Empty, string.Empty, acls)
                    {
                        ScanTime = now
                    };
                    _folderLuceneBackgroundWorker.EnqueueIndexForInsert(folderIndex);
                }
            }

            // Removals need only the path and storage id, so minimal index objects are built;
            // folder removals carry an empty ACL list.
            foreach (StorageWatcherResult item in itemsToRemove.Distinct())
            {
                if (item.IsMessage)
                {
                    var messageIndex = new MessageIndex(item.FullPath, item.StorageId);
                    _messageLuceneBackgroundWorker.EnqueueIndexForDelete(messageIndex);
                }
                else
                {
                    var folderIndex = new FolderIndex(item.FullPath, item.StorageId, Path.GetFileName(item.FullPath), string.Empty, string.Empty, []);
                    _folderLuceneBackgroundWorker.EnqueueIndexForDelete(folderIndex);
                }
            }
        }

        /// <summary>
        /// Returns the folder whose ACL applies to the item: the parent directory for a message,
        /// the item path itself for a folder. Example: a message at C:\Mail\a.eml gives C:\Mail,
        /// while a message path with no parent gives null and a warning.
        /// </summary>
        private string? GetFolderPath(StorageWatcherResult processingItem)
        {
            string? folderPath;
            if (processingItem.IsMessage)
            {
                folderPath = Path.GetDirectoryName(processingItem.FullPath);
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    return folderPath;
                }
                else
                {
                    _logger.Warning($"Failed to get parent directory for path '{processingItem.FullPath}'.");
                    folderPath = null;
                }
            }
            else
            {
                folderPath = processingItem.FullPath;
            }

            return folderPath;
        }

        /// <summary>
        /// Returns the ticks of the local-time DateTime that File.GetCreationTime gives, or 0 when
        /// reading it throws; the error is logged instead of stopping the event.
        /// </summary>
        private long GetCreationTimeSafe(string fullPath)
        {
            try
            {
                return File.GetCreationTime(fullPath).Ticks;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"(FSW) Error during getting creation time for item \"{fullPath}\"");
            }

            return 0;
        }

        /// <summary>
        /// The attempt counter is incremented before parsing, so the first try logs attempt 1.
        /// ProcessChange copies ProcessingAttempt into each new item and the retry requeues this
        /// same object, so the count carries across retries. Example: with a maximum of 3,
        /// IOExceptions on attempts 1 and 2 schedule retries and one on attempt 3 ends processing.
        /// </summary>
        private MessageIndex? ParseMessage(StorageWatcherResult processingItem, long now, IReadOnlyList<string> acl, CancellationToken cancellationToken)
        {
            IFileParser<MessageIndex> fileParser = _messageFileParserFactory.GetParser(processingItem.FullPath);
            try
            {
                processingItem.IncrementProcessingAttempt();
                MessageIndex messageIndex = fileParser.Parse(processingItem.FullPath, processingItem.CreatedAt, processingItem.StorageId, string.Empty, acl, cancellationToken);
                _logger.Info($"(FSW) Item \"{processingItem.FullPath}\" has been processed successfully. Attempt: {processingItem.ProcessingAttempt} of {StorageWatcherResult.MaxFailedProcessingCount}.");
                messageIndex.ScanTime = now;
                return messageIndex;
            }
            catch (IOException)
            {
                if (processingItem.ProcessingAttempt < StorageWatcherResult.MaxFailedProcessingCount)
                {
                    _logger.Warning($"(FSW) Error during process item \"{processingItem.FullPath}\". Attempt: {processingItem.ProcessingAttempt} of {StorageWatcherResult.MaxFailedProcessingCount}.");
                    ScheduleRetry(processingItem, cancellationToken);
                }
                else
                {
                    _logger.Warning($"(FSW) Error during process item \"{processingItem.FullPath}\". This item won't be processed anymore because it's exceeded maximum failed processing count.");
                }
            }
            catch (Exception e)
            {
                // Any other exception is logged without a retry, and the message is not indexed.
                _logger.Error(e, "");
            }

            return null;
        }

        /// <summary>
        /// Schedules the item for ProcessingDelay from now in UTC ticks; the semaphore is released
        /// after the lock is left so the pump can re-peek at once.
        /// </summary>
        private void ScheduleRetry(StorageWatcherResult processingItem, CancellationToken cancellationToken)
        {
            long retryAtUtc = DateTime.UtcNow.Add(StorageWatcherResult.ProcessingDelay).Ticks;
            lock (_retryLock)
            {
                _retryQueue.Enqueue(processingItem, retryAtUtc);
            }
            _retrySignal.Release();
        }
        #endregion

        /// <summary>
        /// Releases every registered watcher under the keyed lock so it does not overlap a refresh
        /// or recovery in progress; the channel and the retry pump are not touched here.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            using (await _asyncKeyedLocker.LockAsync(nameof(StorageWatcherService)))
            {
                foreach (StorageWatcher storageWatcher in _storageWatchers)
                {
                    storageWatcher.Release();
                }
            }
        }
    }
}
