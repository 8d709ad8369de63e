using Quartz;

namespace Zennovik.Core.Api.Services.Schedule
{
    /// <summary>
    /// Defines the contract for background job scheduling and management service
    /// </summary>
    public interface IBackgroundJobService
    {
        #region One-Time Job Operations
        
        /// <summary>
        /// Enqueues a background job for immediate execution
        /// </summary>
        /// <typeparam name="TJob">The job type that implements IJob</typeparam>
        /// <param name="jobData">Data to be passed to the job</param>
        /// <param name="identity">Optional unique identifier for the job</param>
        /// <returns>Task representing the async operation</returns>
        Task EnqueueJob<TJob>(object? jobData = null, string? identity = null) where TJob : IJob;
        
        /// <summary>
        /// Schedules a job to be executed after a specified delay
        /// </summary>
        /// <typeparam name="TJob">The job type that implements IJob</typeparam>
        /// <param name="delay">The time delay before executing the job</param>
        /// <param name="jobData">Data to be passed to the job</param>
        /// <param name="identity">Optional unique identifier for the job</param>
        /// <returns>Task representing the async operation</returns>
        Task ScheduleJobWithDelay<TJob>(TimeSpan delay, object? jobData = null, string? identity = null) where TJob : IJob;
        
        /// <summary>
        /// Schedules a job to be executed at a specific time
        /// </summary>
        /// <typeparam name="TJob">The job type that implements IJob</typeparam>
        /// <param name="scheduledTime">The exact time to execute the job</param>
        /// <param name="jobData">Data to be passed to the job</param>
        /// <param name="identity">Optional unique identifier for the job</param>
        /// <returns>Task representing the async operation</returns>
        Task ScheduleJobAtSpecificTime<TJob>(DateTimeOffset scheduledTime, object? jobData = null, string? identity = null) where TJob : IJob;
        
        #endregion

        #region Recurring Job Operations
        
        /// <summary>
        /// Schedules a recurring job using a cron expression
        /// </summary>
        /// <typeparam name="TJob">The job type that implements IJob</typeparam>
        /// <param name="cronExpression">Cron expression to define the schedule</param>
        /// <param name="jobData">Data to be passed to the job</param>
        /// <param name="identity">Optional unique identifier for the job</param>
        /// <param name="startAt">Optional start time for the recurring job</param>
        /// <returns>Task representing the async operation</returns>
        Task ScheduleRecurringJob<TJob>(string cronExpression, object? jobData = null, string? identity = null, DateTimeOffset? startAt = default) where TJob : IJob;

        #endregion

        #region Job Management Operations

        /// <summary>
        /// Pauses a scheduled job
        /// </summary>
        /// <param name="jobName">Name of the job to pause</param>
        /// <param name="jobGroup">Optional group name of the job</param>
        /// <returns>Task representing the async operation with boolean result</returns>
        Task<bool> PauseJob(string jobName, string? jobGroup = null);
        
        /// <summary>
        /// Resumes a paused job
        /// </summary>
        /// <param name="jobName">Name of the job to resume</param>
        /// <param name="jobGroup">Optional group name of the job</param>
        /// <returns>Task representing the async operation with boolean result</returns>
        Task<bool> ResumeJob(string jobName, string? jobGroup = null);
        
        /// <summary>
        /// Removes a scheduled job completely
        /// </summary>
        /// <param name="jobName">Name of the job to remove</param>
        /// <param name="jobGroup">Optional group name of the job</param>
        /// <returns>Task representing the async operation with boolean result</returns>
        Task<bool> RemoveJob(string jobName, string? jobGroup = null);

        #endregion
    }
}
