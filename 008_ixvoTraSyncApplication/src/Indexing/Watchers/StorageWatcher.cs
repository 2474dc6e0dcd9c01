/*
 * Watches one storage's root folder with a FileSystemWatcher and re-raises its created, deleted,
 * renamed and changed events through OnChange, tagged with the storage id. SetAsync first checks
 * the folder within a timeout, then builds the watcher and subscribes the constructor callback to
 * OnChange. Release detaches both and disposes the watcher. A watcher error runs Release and then
 * SetAsync, so this pair must leave the object ready to be set again. Each method logs and
 * swallows its exceptions, returning false or nothing instead.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using System.Diagnostics;

using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Watchers;

[DebuggerDisplay("{StorageUrl}, reset count: {_watcherResetCount}")]
internal class StorageWatcher
{
    #region Fields

    private StorageDto __storageDto;
    private IFileSystemHelper __fileSystemHelper;
    private ILogger<StorageWatcher> __logger;
    private Action<object, FileSystemEventArgs, Guid> __change;
    private NotifyFilters __notifyFilters;
    private string[] __filters;

    private const int __maximumWatcherResetCount = 7;

    private FileSystemWatcher? _watcher;
    private int _watcherResetCount;

    #endregion

    #region Constructors

    public StorageWatcher(
        StorageWatcherType storageWatcherType,
        StorageDto storageDto,
        IFileSystemHelper fileSystemHelper,
        ILogger<StorageWatcher> logger,
        Action<object, FileSystemEventArgs, Guid> change,
        NotifyFilters notifyFilters,
        params string[] filters
    )
    {
        __storageDto = storageDto;
        __fileSystemHelper = fileSystemHelper;
        __logger = logger;
        __change = change;
        __notifyFilters = notifyFilters;
        __filters = filters;

        StorageWatcherType = storageWatcherType;
    }

    #endregion

    #region Properties

    public StorageWatcherType StorageWatcherType { get; }

    public Guid StorageId => __storageDto.Id;

    public string? StorageUrl => __storageDto.GetRootFolderPath();

    /// <summary>
    /// False both before SetAsync succeeds and after Release, since the watcher field is null then.
    /// </summary>
    public bool IsActive => _watcher?.EnableRaisingEvents ?? false;

    #endregion

    #region Events

    public event Action<object, FileSystemEventArgs, Guid>? OnChange;

    #endregion

    #region Public methods

    public async Task<bool> SetAsync()
    {
        try
        {
            if (StorageUrl is null)
            {
                __logger.Warning($"Storage url was null ({StorageId})");
                return false;
            }

            // A null result means the attribute check did not finish within the timeout. A wrapped
            // exception is rethrown below, so the catch blocks choose between a missing-folder
            // warning and an error log.
            var wrap = await __fileSystemHelper.GetAttributesWithTimeoutAsync(StorageUrl, ApplicationConstants.FileExistsTimeout).ConfigureAwait(false);
            if (wrap is null)
            {
                __logger.Warning($"Check path \"{StorageUrl}\" ({StorageId}) took more than predefined timeout.");
                return false;
            }

            if (wrap.InnerException is { } exception)
            {
                throw exception;
            }


            var watcher = new FileSystemWatcher
            {
                IncludeSubdirectories = true,
                NotifyFilter = __notifyFilters,
            };
            // Each pattern given is added to the watcher's filter list. An empty array leaves the
            // list untouched.
            if (__filters.Length > 0)
            {
                foreach (var filter in __filters)
                {
                    watcher.Filters.Add(filter);
                }
            }
            // A 64 KB buffer holds more pending events before an overflow is reported through the
            // Error event.
            watcher.InternalBufferSize = 64 * 1024;
            watcher.Path = StorageUrl;
            watcher.Created += Watcher_OnChange;
            watcher.Deleted += Watcher_OnChange;
            watcher.Renamed += Watcher_OnChange;
            watcher.Changed += Watcher_OnChange;
            watcher.Error += Watcher_Error;

            // The callback is attached before events are enabled, so no early change is raised
            // without it.
            OnChange += __change;

            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            __logger.Warning($"Path \"{StorageUrl}\" ({StorageId}) does not exist!");
            return false;
        }
        catch (Exception ex)
        {
            __logger.Error(ex);
            return false;
        }
    }

    public void Release()
    {
        try
        {
            var watcher = _watcher;

            // This runs even when no watcher exists, and undoes the subscription that SetAsync
            // made.
            OnChange -= __change;

            if (watcher is not null)
            {
                // Events are turned off before the handlers are detached and the watcher is
                // disposed.
                watcher.EnableRaisingEvents = false;
                watcher.Created -= Watcher_OnChange;
                watcher.Deleted -= Watcher_OnChange;
                watcher.Renamed -= Watcher_OnChange;
                watcher.Changed -= Watcher_OnChange;
                watcher.Error -= Watcher_Error;
                watcher.Dispose();

                _watcher = null;
            }
        }
        catch (Exception ex)
        {
            __logger.Error(ex);
        }
    }

    #endregion

    #region Private methods

    private void Watcher_OnChange(object sender, FileSystemEventArgs e)
    {
        OnChange?.Invoke(sender, e, StorageId);
    }

    private async void Watcher_Error(object sender, ErrorEventArgs e)
    {
        var storagePath = StorageUrl;

        // something went wrong, usually "too many changes at once" or buffer exceeded, reinitialize watcher
        // keep in mind that some changes during reinitialization still may be lost!
        __logger.Warning($"Resetting FSW for location \"{storagePath}\" because of error:\r\n{e.GetException()}");

        Release();
        // The count is never lowered, so it limits resets over the object's whole life. Errors one
        // to seven each set the watcher up again, and the eighth leaves it released with IsActive
        // false.
        _watcherResetCount++;

        if (_watcherResetCount > __maximumWatcherResetCount) return;

        var result = await SetAsync();
        __logger.Warning($"FSW for \"{storagePath}\" has{(result ? string.Empty : " NOT")} been set.");
    }

    #endregion
}
