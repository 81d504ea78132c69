/*
 * Builds a job type view from JobTypeMetadata: the constructor copies counts and limits, turns
 * guids into "D" strings and addresses into ToString output, and projects the active jobs and
 * instances into ActiveJobModel and JobInstanceModel lists. The parameterless constructor keeps
 * the property defaults, including empty lists.
 */
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Contracts;

public class JobTypeModel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int ActiveJobCount { get; set; }
    public int ConcurrentJobLimit { get; set; }
    public int? OverrideJobLimit { get; set; }
    public DateTime? OverrideLimitExpiration { get; set; }
    public int? GlobalConcurrentJobLimit { get; set; }
    public Dictionary<string, object>? Properties { get; set; }
    public List<ActiveJobModel> ActiveJobs { get; set; } = [];
    public List<JobInstanceModel> Instances { get; set; } = [];

    public JobTypeModel()
    {
    }

    public JobTypeModel(JobTypeMetadata metadata)
    {
        // The "D" format writes 32 hex digits in hyphen-separated groups of 8, 4, 4, 4 and 12.
        Id = metadata.JobTypeId.ToString("D");
        Name = metadata.Name;
        ActiveJobCount = metadata.ActiveJobCount;
        ConcurrentJobLimit = metadata.ConcurrentJobLimit;
        OverrideJobLimit = metadata.OverrideJobLimit;
        OverrideLimitExpiration = metadata.OverrideLimitExpiration;
        GlobalConcurrentJobLimit = metadata.GlobalConcurrentJobLimit;
        // The override limit, its expiration and the global limit stay nullable, so an unset value
        // arrives as null rather than zero.
        Properties = metadata.Properties;

        // ToList runs the projection once here, so the model holds finished lists instead of
        // re-enumerating the metadata later.
        ActiveJobs = metadata.ActiveJobs.Select(x => new ActiveJobModel
        {
            JobId = x.JobId.ToString("D"),
            AttemptId = x.AttemptId?.ToString("D"),
            Deadline = x.Deadline,
            InstanceAddress = x.InstanceAddress.ToString(),
            Properties = x.Properties
        }).ToList();

        // The cast passes a null Properties through as null; a non-null value must be a
        // Dictionary<string, object> at run time.
        Instances = metadata.Instances.Select(x => new JobInstanceModel
        {
            InstanceAddress = x.InstanceAddress.ToString(),
            Updated = x.Updated,
            Used = x.Used,
            ConcurrentJobLimit = x.ConcurrentJobLimit,
            Properties = (Dictionary<string, object>?)x.Properties
        }).ToList();
    }
}
