/*
 * Represents one health check run: overall status and duration, then one entry per check with its
 * status, tags, optional exception type and message, per-endpoint statuses and string data.
 */
namespace MassTransit.AspNetCore.Contracts;

public class HealthSnapshotResponse
{
    public DateTimeOffset Timestamp { get; set; }
    public string Status { get; set; } = string.Empty;
    public double DurationMs { get; set; }
    public List<HealthEntryResponse> Entries { get; set; } = [];
}

public class HealthEntryResponse
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Declared nullable yet starts empty, so an unset description is an empty string rather than
    /// null; the endpoint description below follows the same rule.
    /// </summary>
    public string? Description { get; set; } = string.Empty;
    public double DurationMs { get; set; }
    public List<string> Tags { get; set; } = [];
    public string? ExceptionType { get; set; }
    public string? ExceptionMessage { get; set; }
    public List<HealthEndpointResponse> Endpoints { get; set; } = [];
    /// <summary>
    /// Starts as an empty dictionary, so readers get no null unless a caller assigns one.
    /// </summary>
    public IReadOnlyDictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
}

public class HealthEndpointResponse
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Description { get; set; } = string.Empty;
}
