// Stand-in for the library's missing job service: the jobs and job types it holds, in memory.
namespace Stubs.JobService;

using MassTransit;
using MassTransit.Metadata;


/// <summary>
/// Holds job types and their jobs: jobs are added as they are, or run by a job consumer, and canceled
/// on request. The dashboard reads them as the job metadata explorer.
/// </summary>
public class StubJobService :
    IJobMetadataExplorer
{
    readonly Dictionary<Guid, StubJob> _jobs = new();
    readonly Dictionary<string, StubJobType> _jobTypes = new();

    /// <summary>
    /// Adds a job of the job type of <typeparamref name="TJob" />, in the state it is given.
    /// </summary>
    public StubJob Add<TJob>(StubJob job)
        where TJob : class
    {
        lock (_jobs)
        {
            var jobType = GetJobType<TJob>();
            job = job with
            {
                JobId = Guid.NewGuid(),
                JobTypeId = jobType.JobTypeId,
                JobTypeName = jobType.Name,
                Submitted = job.Submitted ?? DateTime.UtcNow
            };

            _jobs[job.JobId] = job;

            return job;
        }
    }

    /// <summary>
    /// Jobs of the job type of <typeparamref name="TJob" /> run on the endpoint at this address.
    /// </summary>
    public void AddInstance<TJob>(Uri instanceAddress)
        where TJob : class
    {
        lock (_jobs)
        {
            var jobType = GetJobType<TJob>();
            jobType.InstanceAddress = instanceAddress;
            jobType.InstanceUpdated = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Records the job as started and runs it; it then completes, or faults with the exception's
    /// message. A job canceled meanwhile stays canceled.
    /// </summary>
    public async Task Run<TJob>(TJob message, Func<TJob, Task> job)
        where TJob : class
    {
        var jobId = Add<TJob>(new StubJob { CurrentState = "Started", Started = DateTime.UtcNow }).JobId;
        try
        {
            await job(message).ConfigureAwait(false);

            Update(jobId, "Started", x => x with { CurrentState = "Completed", Completed = DateTime.UtcNow });
        }
        catch (Exception exception)
        {
            Update(jobId, "Started", x => x with { CurrentState = "Faulted", Faulted = DateTime.UtcNow, Reason = exception.Message });
        }
    }

    public void Cancel(Guid jobId, string reason)
    {
        Update(jobId, null, x => x with { CurrentState = "Canceled", Reason = reason });
    }

    public StubJob? GetJob(Guid jobId)
    {
        lock (_jobs)
            return _jobs.GetValueOrDefault(jobId);
    }

    public Task<JobMetadataResult> GetJobs(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default)
    {
        lock (_jobs)
        {
            return Task.FromResult(new JobMetadataResult
            {
                TotalCount = _jobs.Count,
                Items = _jobs.Values.OrderBy(x => x.Submitted).Skip((page - 1) * pageSize).Take(pageSize).Select(ToMetadata).ToList()
            });
        }
    }

    public Task<JobTypeMetadataResult> GetJobTypes(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default)
    {
        lock (_jobs)
        {
            return Task.FromResult(new JobTypeMetadataResult
            {
                TotalCount = _jobTypes.Count,
                Items = _jobTypes.Values.OrderBy(x => x.Name).Skip((page - 1) * pageSize).Take(pageSize).Select(ToMetadata).ToList()
            });
        }
    }

    StubJobType GetJobType<TJob>()
    {
        var name = TypeCache<TJob>.ShortName;
        if (!_jobTypes.TryGetValue(name, out var jobType))
            _jobTypes[name] = jobType = new StubJobType(name);

        return jobType;
    }

    /// <summary>
    /// Changes a known job, if it is in the given state (any state when null).
    /// </summary>
    void Update(Guid jobId, string? currentState, Func<StubJob, StubJob> update)
    {
        lock (_jobs)
        {
            if (_jobs.TryGetValue(jobId, out var job) && (currentState == null || job.CurrentState == currentState))
                _jobs[jobId] = update(job);
        }
    }

    static JobMetadata ToMetadata(StubJob job)
    {
        return new JobMetadata
        {
            JobId = job.JobId,
            JobTypeId = job.JobTypeId,
            JobTypeName = job.JobTypeName,
            CurrentState = job.CurrentState ?? string.Empty,
            Reason = job.Reason,
            IsRecurring = job.IsRecurring,
            LastRetryAttempt = job.LastRetryAttempt,
            ProgressValue = job.ProgressValue,
            ProgressLimit = job.ProgressLimit,
            JobState = job.JobState?.ToDictionary(x => x.Key, object? (x) => x.Value),
            NextStartDate = job.NextStartDate,
            Submitted = job.Submitted,
            Started = job.Started,
            Completed = job.Completed,
            Faulted = job.Faulted,
            StartDate = job.StartDate,
            EndDate = job.EndDate
        };
    }

    /// <summary>
    /// The started jobs of the type are its active jobs, on the endpoint of its job consumer; without
    /// one, the type has no instance to hold them.
    /// </summary>
    JobTypeMetadata ToMetadata(StubJobType jobType)
    {
        var jobs = _jobs.Values.Where(x => x.JobTypeId == jobType.JobTypeId).ToList();
        var activeJobs = jobType.InstanceAddress is { } instanceAddress
            ? jobs.Where(x => x.CurrentState == "Started").Select(x => new ActiveJobMetadata
            {
                JobId = x.JobId,
                Deadline = (x.Started ?? x.Submitted!.Value) + jobType.JobTimeout,
                InstanceAddress = instanceAddress
            }).ToList()
            : [];

        return new JobTypeMetadata
        {
            JobTypeId = jobType.JobTypeId,
            Name = jobType.Name,
            ActiveJobCount = activeJobs.Count,
            ConcurrentJobLimit = jobType.ConcurrentJobLimit,
            ActiveJobs = activeJobs,
            Instances = jobType.InstanceAddress is null
                ? []
                :
                [
                    new JobTypeInstanceMetadata
                    {
                        InstanceAddress = jobType.InstanceAddress,
                        Updated = jobType.InstanceUpdated,
                        Used = jobs.Max(x => x.Started),
                        ConcurrentJobLimit = jobType.ConcurrentJobLimit
                    }
                ]
        };
    }
}
