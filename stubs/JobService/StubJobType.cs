// Stand-in for the library's missing job service: the jobs and job types it holds, in memory.
namespace Stubs.JobService;


/// <summary>
/// A job type, named for its job message. Its jobs run on the endpoint its job consumer is on.
/// </summary>
public class StubJobType
{
    public StubJobType(string name)
    {
        JobTypeId = Guid.NewGuid();
        Name = name;
    }

    public Guid JobTypeId { get; }
    public string Name { get; }

    /// <summary>
    /// Reported with the job type; the stand-in does not hold jobs back to keep to it.
    /// </summary>
    public int ConcurrentJobLimit { get; set; } = 1;

    public TimeSpan JobTimeout { get; set; } = TimeSpan.FromMinutes(5);
    public Uri? InstanceAddress { get; set; }
    public DateTime? InstanceUpdated { get; set; }
}
