/*
 * Keeps the Quartz scheduler's automatic indexing jobs in step with a list of storages, giving
 * each storage one folder job and one message job in a group named after its id. ScheduleJobs
 * first deletes folder and message jobs whose group matches none of the given storages, then
 * creates, reschedules or removes each storage's pair according to its enable flags. ScheduleJob
 * does the same for a single storage, and DeleteJobs removes every folder and message job in any
 * group. Every key comes from the naming helpers at the end, so jobs already in the scheduler
 * under an older name format stop matching any of these methods.
 */
using ixvoTra.Sync.Application.Indexing.Jobs;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Domain.HttpClients.Models;
using System;
using System.Linq;
using Quartz.Impl.Matchers;
using Quartz;

namespace ixvoTra.Sync.Application.Indexing;

internal class AutoIndexingService : IAutoIndexingService
{
    private readonly ISchedulerFactory _schedulerFactory;

    public AutoIndexingService(ISchedulerFactory schedulerFactory)
    {
        _schedulerFactory = schedulerFactory;
    }

    public async Task ScheduleJobs(IReadOnlyList<StorageDto> storages)
    {
        var scheduler = await _schedulerFactory.GetScheduler();

        // All umbrella Groups that exist in Jobs
        var groups = storages
            .Select(s => Group(s.Id))
            .ToHashSet(StringComparer.Ordinal);

        // Which Auto Indexing Job Names belong to the umbrella Groups
        var autoIndexingJobNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            JobName<FolderIndexJob>(),
            JobName<MessageIndexJob>()
        };

        // Only jobs named as folder or message jobs are pruned, and jobs with other names stay in
        // any group. Names compare case-insensitively and groups ordinally. Example: storages A
        // and B, with jobs under storage:A and storage:C, deletes just the two storage:C jobs.
        var keysToDelete = (await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()))
            .Where(k => autoIndexingJobNames.Contains(k.Name)) 
            .Where(k => !groups.Contains(k.Group))  
            .ToList();

        if (keysToDelete.Count > 0)
            await scheduler.DeleteJobs(keysToDelete);

        // Scheduling runs after pruning, so an empty storage list deletes every folder and message
        // job and schedules nothing.
        foreach (var storage in storages)
        {
            await ScheduleJob(scheduler, storage);
        }
    }

    public async Task ScheduleJob(StorageDto storage)
    {
        var scheduler = await _schedulerFactory.GetScheduler();

        await ScheduleJob(scheduler, storage);
    }

    public async Task DeleteJobs()
    {
        var scheduler = await _schedulerFactory.GetScheduler();
        var keys = await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup());

        var jobsToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            JobName<FolderIndexJob>(),
            JobName<MessageIndexJob>()
        };

        foreach (var jobKey in keys.Where(jobKey => jobsToDelete.Contains(jobKey.Name)))
        {
            await scheduler.DeleteJob(jobKey);
        }
    }

    /// <summary>
    /// The folder job is handled before the message job, and each uses its own enable flag,
    /// interval and scan start time.
    /// </summary>
    private async Task ScheduleJob(IScheduler scheduler, StorageDto storage)
    {
        await ScheduleJob<FolderIndexJob>(scheduler, storage.Id, storage.FoldersIndexingIsEnable, storage.FoldersIndexingInterval, storage.FoldersIndexingScanStartTime);
        await ScheduleJob<MessageIndexJob>(scheduler, storage.Id, storage.MessagesIndexingIsEnable, storage.MessagesIndexingInterval, storage.MessagesIndexingScanStartTime);
    }

    /// <summary>
    /// The job key and trigger key depend only on the job type and the storage id, so repeated
    /// calls for the same storage find the same entries.
    /// </summary>
    private async Task ScheduleJob<TIndexJob>(IScheduler scheduler, Guid storageId, bool isEnable, TimeSpan interval, TimeOnly scanStartTime)
        where TIndexJob : IJob
    {
        var storageGroup = Group(storageId);
        var jobKey = new JobKey(JobName<TIndexJob>(), storageGroup);
        var triggerKey = new TriggerKey(TriggerName<TIndexJob>(), storageGroup);

        var exists = await scheduler.CheckExists(jobKey);

        // ------------------------
        // Disabled
        // ------------------------
        if (!isEnable)
        {
            // In Quartz, deleting a job also removes its triggers, so a disabled storage keeps
            // neither.
            if (exists)
                await scheduler.DeleteJob(jobKey);

            return;
        }

        // ------------------------
        // Enabled
        // ------------------------
        var startTime = ScanTimeCalculator.GetNextScanTime(interval, scanStartTime);

        // The trigger first fires at the computed start time and then every interval with no end,
        // and the same trigger serves all three cases below.
        var trigger = TriggerBuilder.Create()
            .WithIdentity(triggerKey)
            .ForJob(jobKey)
            .StartAt(startTime)
            .WithSimpleSchedule(x => x
                .WithInterval(interval)
                .RepeatForever())
            .Build();

        // First time
        if (!exists)
        {
            // The storage id is stored in the job data as a string under the key StorageId.
            var job = JobBuilder.Create<TIndexJob>()
                .WithIdentity(jobKey)
                .UsingJobData("StorageId", storageId.ToString())
                .Build();

            // Schedule new job with trigger
            await scheduler.ScheduleJob(job, trigger);
            return;
        }

        // Existing job, but no trigger
        if (!await scheduler.CheckExists(triggerKey))
        {
            // The job exists without a trigger, so the new trigger is attached to it through
            // ForJob. A job that already has a trigger gets it swapped by RescheduleJob below.
            await scheduler.ScheduleJob(trigger);
            return;
        }

        // Existing job with trigger
        await scheduler.RescheduleJob(triggerKey, trigger);
    }

    /// <summary>
    /// A Guid formats as lowercase hyphenated text, so the ordinal group comparison in ScheduleJobs
    /// matches as long as both sides build the group here.
    /// </summary>
    private string Group(Guid storageId) => $"storage:{storageId}";
    private string JobName<T>() => $"AutoIndexing:{typeof(T).Name}";
    private string TriggerName<T>() => $"AutoIndexing:{typeof(T).Name}:trigger";
}
