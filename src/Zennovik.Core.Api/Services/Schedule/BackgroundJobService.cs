/*
 * Wraps the Quartz scheduler so callers can schedule a job type by trigger kind. Each public
 * scheduling method only picks a start time or cron schedule and hands the trigger to Schedule.
 * Schedule names the job, turns the payload into job data, and registers the job together with a
 * trigger of the same name. Pause and resume go through OnExistingJob, which answers false instead
 * of acting on an absent key, while RemoveJob answers whatever DeleteJob returns. The scheduler is
 * fetched from the factory on every call.
 */
using Quartz;

namespace Zennovik.Core.Api.Services.Schedule;

/// <summary>Schedules jobs on Quartz; a job's name is its identity, in the default group</summary>
public class BackgroundJobService : IBackgroundJobService
{
    private readonly ISchedulerFactory _schedulerFactory;

    public BackgroundJobService(ISchedulerFactory schedulerFactory)
    {
        _schedulerFactory = schedulerFactory;
    }

    public Task EnqueueJob<TJob>(object? jobData = null, string? identity = null) where TJob : IJob =>
        Schedule<TJob>(TriggerBuilder.Create<TJob>().StartNow(), jobData, identity);

    public Task ScheduleJobWithDelay<TJob>(TimeSpan delay, object? jobData = null, string? identity = null) where TJob : IJob =>
        Schedule<TJob>(TriggerBuilder.Create<TJob>().StartAt(DateTimeOffset.UtcNow.Add(delay)), jobData, identity);

    public Task ScheduleJobAtSpecificTime<TJob>(DateTimeOffset scheduledTime, object? jobData = null, string? identity = null) where TJob : IJob =>
        Schedule<TJob>(TriggerBuilder.Create<TJob>().StartAt(scheduledTime), jobData, identity);

    public Task ScheduleRecurringJob<TJob>(string cronExpression, object? jobData = null, string? identity = null, DateTimeOffset? startAt = default) where TJob : IJob
    {
        var trigger = TriggerBuilder.Create<TJob>().WithCronSchedule(cronExpression);
        // Without startAt the trigger starts now, and the first firing is the next time the cron
        // expression matches.
        if (startAt.HasValue) trigger.StartAt(startAt.Value);
        return Schedule<TJob>(trigger, jobData, identity);
    }

    public Task<bool> PauseJob(string jobName, string? jobGroup = null) =>
        OnExistingJob(jobName, jobGroup, async (scheduler, key) => await scheduler.PauseJob(key));

    public Task<bool> ResumeJob(string jobName, string? jobGroup = null) =>
        OnExistingJob(jobName, jobGroup, async (scheduler, key) => await scheduler.ResumeJob(key));

    public async Task<bool> RemoveJob(string jobName, string? jobGroup = null)
    {
        var scheduler = await _schedulerFactory.GetScheduler();
        return await scheduler.DeleteJob(new JobKey(jobName, jobGroup ?? JobKey.DefaultGroup));
    }

    /// <summary>Acts on the job when it exists; false when it does not</summary>
    private async Task<bool> OnExistingJob(string jobName, string? jobGroup, Func<IScheduler, JobKey, Task> action)
    {
        var scheduler = await _schedulerFactory.GetScheduler();
        var key = new JobKey(jobName, jobGroup ?? JobKey.DefaultGroup);
        if (!await scheduler.Exists(key)) return false;
        await action(scheduler, key);
        return true;
    }

    private async Task Schedule<TJob>(TriggerBuilder<TJob> trigger, object? jobData, string? identity) where TJob : IJob
    {
        // Without an identity, each call gets a fresh name such as ActionProcessingJob-<guid>, so
        // repeated calls schedule separate jobs. A reused identity names an existing job, and
        // Quartz rejects scheduling it again.
        var name = identity ?? $"{typeof(TJob).Name}-{Guid.NewGuid()}";
        // a dictionary goes into the job data as it is, another object by its properties
        var data = jobData as IDictionary<string, object>
                   ?? jobData?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(jobData))
                   ?? new Dictionary<string, object>();
        // For example, jobData new { Data = json } gives a map with one entry, Data, holding that
        // string, which ActionProcessingJob reads with GetString("Data").
        var job = JobBuilder.Create<TJob>().WithIdentity(name).UsingJobData(new JobDataMap(data)).Build();
        var scheduler = await _schedulerFactory.GetScheduler();
        await scheduler.ScheduleJob(job, trigger.WithIdentity(name).Build());
    }
}
