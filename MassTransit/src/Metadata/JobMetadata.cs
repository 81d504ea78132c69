/*
 * One job as read from a job service: its ids and type name, its current state, an optional
 * reason, the retry and progress counters, a free-form state dictionary, and the dates of its
 * lifecycle. Every date is nullable, so any stage that has not happened can stay unset.
 */
namespace MassTransit.Metadata;

using System.Collections.Generic;


public class JobMetadata
{
    public Guid JobId { get; init; }
    public Guid JobTypeId { get; init; }
    public string JobTypeName { get; init; }
    public string CurrentState { get; init; }
    public string? CronExpression { get; init; }
    public string? TimeZoneId { get; init; }
    public string? Reason { get; init; }
    public bool IsRecurring { get; init; }
    public int LastRetryAttempt { get; init; }
    /// <summary>
    /// ProgressValue and ProgressLimit are nullable on their own, so a percentage needs both to be
    /// set and the limit to be non-zero.
    /// </summary>
    public long? ProgressValue { get; init; }
    public long? ProgressLimit { get; init; }
    public Dictionary<string, object?>? JobState { get; init; }
    public DateTime? NextStartDate { get; init; }
    public DateTime? Submitted { get; init; }
    public DateTime? Started { get; init; }
    public DateTime? Completed { get; init; }
    public DateTime? Faulted { get; init; }
    public DateTime? StartDate { get; init; }
    public DateTime? EndDate { get; init; }
}
