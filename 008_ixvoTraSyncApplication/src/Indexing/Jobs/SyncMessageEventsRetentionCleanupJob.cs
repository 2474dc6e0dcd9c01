/*
 * A Quartz job that deletes sync message events older than a retention period, taken from the user
 * options returned by the fetch client. It checks an access token first, then the configured
 * option, then the month count, and returns early, after logging, at the first one that is missing
 * or disabled. Cancellation is logged as a warning and swallowed. Other errors are logged and
 * rethrown to Quartz.
 */
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Domain.SyncEvents;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Application.Indexing.Jobs;

[DisallowConcurrentExecution]
internal class SyncMessageEventsRetentionCleanupJob : IJob
{
    private readonly ILogger<SyncMessageEventsRetentionCleanupJob> _logger;
    private readonly ISyncMessageEventRepository _syncMessageEventRepository;
    private readonly IFetchClient _fetchClient;
    private readonly IOAuthSettingsService _oAuthSettingsService;

    public SyncMessageEventsRetentionCleanupJob(
        ILogger<SyncMessageEventsRetentionCleanupJob> logger,
        ISyncMessageEventRepository syncMessageEventRepository,
        IFetchClient fetchClient,
        IOAuthSettingsService oAuthSettingsService)
    {
        _logger = logger;
        _syncMessageEventRepository = syncMessageEventRepository;
        _fetchClient = fetchClient;
        _oAuthSettingsService = oAuthSettingsService;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            var cancellationToken = context.CancellationToken;

            _logger.Info("Message events retention cleanup job has been triggered.");

            // A null token skips the run before any remote call is made.
            var accessToken = await _oAuthSettingsService.GetAccessToken(false);

            if (accessToken == null)
            {
                _logger.Warning("Message events retention cleanup job skipped because access token is missing or invalid.");
                return;
            }

            var userOptions = await _fetchClient.GetUserOptions();
            // Either a missing SyncMessageEventsRetention or a missing Option yields null here.
            var retentionOption = userOptions.SyncMessageEventsRetention?.Option;

            if (retentionOption == null)
            {
                _logger.Warning("Message events retention cleanup job skipped because retention option is not configured.");
                return;
            }

            var retentionPeriodInMonths = retentionOption.RetentionPeriodInMonths;

            // Negative counts are rejected and zero means retention is disabled, so only a
            // positive month count reaches deletion.
            if (retentionPeriodInMonths < 0)
            {
                _logger.Warning($"Message events retention cleanup job skipped because retention period is invalid. {nameof(retentionOption.RetentionPeriodInMonths)}: \"{retentionOption.RetentionPeriodInMonths}\".");
                return;
            }

            if (retentionPeriodInMonths == 0)
            {
                _logger.Info("Message events retention cleanup job skipped because retention is disabled.");
                return;
            }

            // With a count of 3, the cutoff is three calendar months before the current UTC time.
            // AddMonths clamps the day to the last valid day of the target month.
            var cutoffDate = DateTime.UtcNow.AddMonths(-retentionPeriodInMonths);

            var deletedCount = await _syncMessageEventRepository.DeleteOlderThanAsync(
                cutoffDate,
                cancellationToken);

            _logger.Info($"Message events retention cleanup job finished. Deleted \"{deletedCount}\" events older than \"{cutoffDate}\".");
        }
        catch (OperationCanceledException)
        {
            _logger.Warning("Message events retention cleanup job was cancelled.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to delete message events retention cleanup job.");
            // Unlike cancellation, other failures propagate after logging, so the scheduler
            // records the run as failed.
            throw;
        }
    }
}
