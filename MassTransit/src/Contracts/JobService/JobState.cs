/*
 * Describes one job: its current state name, last retry attempt, progress value and limit, its own
 * stored state, and the times of its lifecycle, most of them nullable.
 */
namespace MassTransit.Contracts.JobService;

using System.Collections.Generic;


public interface JobState
{
    Guid JobId { get; }
    string? CurrentState { get; }
    bool IsRecurring { get; }
    string? Reason { get; }
    int LastRetryAttempt { get; }
    long? ProgressValue { get; }
    long? ProgressLimit { get; }
    IDictionary<string, object>? JobState { get; }
    DateTime? NextStartDate { get; }
    DateTime? Submitted { get; }
    DateTime? Started { get; }
    DateTime? Completed { get; }
    DateTime? Faulted { get; }
    DateTime? StartDate { get; }
    DateTime? EndDate { get; }
}
