/*
 * A Quartz job that runs the base index flow in Folders scan mode for the storage whose id is in
 * the job data map. Runs of one job definition do not overlap.
 */
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;
using Quartz;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Application.Indexing.Jobs;

[DisallowConcurrentExecution]
internal class FolderIndexJob : BaseIndexJob, IJob
{
    public FolderIndexJob(
        ILogger<FolderIndexJob> logger,
        IScanningService scanningService,
        IEnumerable<ILuceneBackgroundWorker> workers) : base(logger, scanningService, workers)
    {
    }

    public async Task Execute(IJobExecutionContext context)
    {
        // The key is the literal name "StorageId", so the scheduler must store the id under
        // exactly that string.
        var storageId = context.JobDetail.JobDataMap
            .GetGuidValue(nameof(DetailedIndexExecutionModel.StorageId));

        logger.Info("Folder index job has been triggered.");

        await Execute(
            storageId,
            ScanMode.Folders,
            context.CancellationToken);

        logger.Info("Folder index job finished.");
    }
}
