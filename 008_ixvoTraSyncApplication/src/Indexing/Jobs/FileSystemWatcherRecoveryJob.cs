/*
 * A Quartz job that asks the storage watcher service to recover missing file system watchers.
 * DisallowConcurrentExecution prevents runs of this job from overlapping.
 */
using ixvoTra.Sync.Application.Indexing.Watchers;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Application.Indexing.Jobs;

[DisallowConcurrentExecution]
public class FileSystemWatcherRecoveryJob : IJob
{
    private readonly ILogger<FileSystemWatcherRecoveryJob> _logger;
    private readonly IStorageWatcherService _storageWatcherService;

    public FileSystemWatcherRecoveryJob(
        ILogger<FileSystemWatcherRecoveryJob> logger,
        IStorageWatcherService storageWatcherService)
    {
        _logger = logger;
        _storageWatcherService = storageWatcherService;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        // Cancellation ends the run silently. Any other error is logged and not rethrown, so
        // Quartz sees every run as completed.
        try
        {
            await _storageWatcherService.RecoverMissingWatchersAsync(context.CancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "(FSW) File system watcher recovery job failed.");
        }
    }
}
