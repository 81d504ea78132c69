// Stand-in for the library's missing job service: the jobs and job types it holds, in memory.
namespace Stubs.JobService;

using MassTransit.Contracts.JobService;


/// <summary>
/// A job as the job service holds it; also the state it answers <see cref="GetJobState" /> with.
/// </summary>
public record StubJob :
    JobState
{
    public Guid JobTypeId { get; init; }
    public string JobTypeName { get; init; } = string.Empty;
    public Guid JobId { get; init; }
    public string? CurrentState { get; init; }
    public bool IsRecurring { get; init; }
    public string? Reason { get; init; }
    public int LastRetryAttempt { get; init; }
    public long? ProgressValue { get; init; }
    public long? ProgressLimit { get; init; }
    public IDictionary<string, object>? JobState { get; init; }
    public DateTime? NextStartDate { get; init; }
    public DateTime? Submitted { get; init; }
    public DateTime? Started { get; init; }
    public DateTime? Completed { get; init; }
    public DateTime? Faulted { get; init; }
    public DateTime? StartDate { get; init; }
    public DateTime? EndDate { get; init; }
}
