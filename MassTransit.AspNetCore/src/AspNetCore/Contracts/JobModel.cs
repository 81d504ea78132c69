/*
 * Flattens one job for display: identity and type, current state with reason and last retry
 * attempt, progress, recurring-schedule settings, status flags and a timestamp for each lifecycle
 * stage.
 */
namespace MassTransit.AspNetCore.Contracts;

public class JobModel
{
    public string Id { get; set; } = string.Empty;
    public string JobTypeId { get; set; } = string.Empty;
    public string JobTypeName { get; set; } = string.Empty;
    public string CurrentState { get; set; } = string.Empty;
    /// <summary>
    /// Both nullable, so a job can carry no cron expression or time zone; IsRecurring is a separate
    /// flag and is not derived from them here.
    /// </summary>
    public string? CronExpression { get; set; }
    public string? TimeZoneId { get; set; }
    public bool IsRecurring { get; set; }
    public string? Reason { get; set; }
    public int LastRetryAttempt { get; set; }
    /// <summary>
    /// Both nullable, so a job can report a progress value without a limit, or neither.
    /// </summary>
    public long? ProgressValue { get; set; }
    public long? ProgressLimit { get; set; }
    /// <summary>
    /// Values are nullable object, so entries may hold null alongside the dictionary itself being
    /// null.
    /// </summary>
    public Dictionary<string, object?>? JobState { get; set; }
    public bool IsRunning { get; set; }
    public bool IsWaiting { get; set; }
    public bool CanCancel { get; set; }
    public DateTime? Submitted { get; set; }
    public DateTime? Started { get; set; }
    public DateTime? Completed { get; set; }
    public DateTime? Faulted { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? LastRun { get; set; }
    public DateTime? NextRun { get; set; }
    public bool Enabled { get; set; }
}
