/*
 * Runs the registered ASP.NET Core health checks, optionally filtered to all, ready or live, and
 * turns the report into a snapshot response. GetSnapshot gets its filter from BuildPredicate, runs
 * the checks, then joins each report entry to the tags of the registrations with the same name.
 * Entry data values are flattened to invariant-culture strings. For entries that are not healthy,
 * ResolveEndpoints pulls per-endpoint detail from the "Endpoints" data key. Entries and endpoints
 * are sorted by name, ignoring case.
 */
using MassTransit.AspNetCore.Contracts;
using MassTransit.Monitoring;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;


namespace MassTransit.AspNetCore.Services;

public class HealthService(
    HealthCheckService healthChecks,
    IOptions<HealthCheckServiceOptions> healthOptions) :
    IHealthService
{
    public async Task<HealthSnapshotResponse> GetSnapshot(string? scope = null, CancellationToken cancellationToken = default)
    {
        // A null predicate makes CheckHealthAsync run every registration; an unknown scope throws
        // ArgumentException here, before any check runs.
        Func<HealthCheckRegistration, bool>? predicate = BuildPredicate(scope);
        HealthReport report = await healthChecks.CheckHealthAsync(predicate, cancellationToken).ConfigureAwait(false);

        // Registrations are grouped by exact name, so those sharing a name merge their tags; tags
        // are then deduplicated and sorted ignoring case, e.g. "Ready", "ready", "live" becomes
        // "live", "Ready" because Distinct keeps the first one seen.
        Dictionary<string, IReadOnlyList<string>> tagsByName = healthOptions.Value.Registrations
            .GroupBy(x => x.Name, StringComparer.Ordinal)
            .ToDictionary(
                x => x.Key,
                x => (IReadOnlyList<string>)x.SelectMany(r => r.Tags).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase).ToList(),
                StringComparer.Ordinal);

        return new HealthSnapshotResponse
        {
            Timestamp = DateTimeOffset.UtcNow,
            Status = report.Status.ToString(),
            DurationMs = report.TotalDuration.TotalMilliseconds,
            Entries = report.Entries
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x =>
                {
                    // A report entry with no registration of the same name gets an empty tag list;
                    // ToList gives each entry its own list.
                    var tags = tagsByName.TryGetValue(x.Key, out IReadOnlyList<string>? tagsForEntry)
                        ? tagsForEntry.ToList()
                        : new List<string>();

                    return new HealthEntryResponse
                    {
                        Name = x.Key,
                        Status = x.Value.Status.ToString(),
                        Description = x.Value.Description ?? string.Empty,
                        DurationMs = x.Value.Duration.TotalMilliseconds,
                        Tags = tags,
                        ExceptionType = x.Value.Exception?.GetType().FullName,
                        ExceptionMessage = x.Value.Exception?.Message,
                        Endpoints = ResolveEndpoints(x.Value.Status, x.Value.Data),
                        Data = x.Value.Data.ToDictionary(d => d.Key, d => ConvertToString(d.Value), StringComparer.OrdinalIgnoreCase)
                    };
                })
                .ToList()
        };
    }

    /// <summary>
    /// Scope matching ignores case: null, blank or "all" mean no filter, "ready"/"readiness" select
    /// registrations tagged "ready", and "live"/"liveness" select those tagged "live", with tag
    /// case ignored too.
    /// </summary>
    static Func<HealthCheckRegistration, bool>? BuildPredicate(string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope) || string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase))
            return null;

        if (string.Equals(scope, "ready", StringComparison.OrdinalIgnoreCase) || string.Equals(scope, "readiness", StringComparison.OrdinalIgnoreCase))
            return registration => registration.Tags.Contains("ready", StringComparer.OrdinalIgnoreCase);

        if (string.Equals(scope, "live", StringComparison.OrdinalIgnoreCase) || string.Equals(scope, "liveness", StringComparison.OrdinalIgnoreCase))
            return registration => registration.Tags.Contains("live", StringComparer.OrdinalIgnoreCase);

        throw new ArgumentException("Scope must be one of: all, ready, live.", nameof(scope));
    }

    /// <summary>
    /// IFormattable values such as numbers and dates use the invariant culture, so 1.5 renders as
    /// "1.5" whatever the server culture; null becomes an empty string.
    /// </summary>
    static string ConvertToString(object? value) =>
        value is null
            ? string.Empty
            : value is IFormattable formattable
                ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
                : value.ToString() ?? string.Empty;

    /// <summary>
    /// A healthy entry, missing or null "Endpoints" data, or data of any other type yields an empty
    /// list.
    /// </summary>
    static List<HealthEndpointResponse> ResolveEndpoints(HealthStatus status, IReadOnlyDictionary<string, object?> data)
    {
        if (status == HealthStatus.Healthy)
            return new List<HealthEndpointResponse>();

        if (!data.TryGetValue("Endpoints", out var endpointsValue) || endpointsValue is null)
            return new List<HealthEndpointResponse>();

        if (endpointsValue is not BusHealthCheck.EndpointDictionary endpoints)
            return new List<HealthEndpointResponse>();

        var endpointResponses = new List<HealthEndpointResponse>();
        foreach (var endpoint in endpoints)
        {
            // Endpoints with a blank name or a null value are skipped.
            if (string.IsNullOrWhiteSpace(endpoint.Key) || endpoint.Value is null)
                continue;

            var endpointStatus = endpoint.Value.Status ?? string.Empty;
            var endpointDescription = endpoint.Value.Description ?? string.Empty;

            // An unhealthy check keeps only endpoints whose status text is "Unhealthy" in any
            // case; a degraded check drops only those reading "Healthy", so an endpoint with an
            // empty status still appears under a degraded check.
            if (status == HealthStatus.Unhealthy && !string.Equals(endpointStatus, HealthStatus.Unhealthy.ToString(), StringComparison.OrdinalIgnoreCase))
                continue;

            if (status == HealthStatus.Degraded && string.Equals(endpointStatus, HealthStatus.Healthy.ToString(), StringComparison.OrdinalIgnoreCase))
                continue;

            endpointResponses.Add(new HealthEndpointResponse
            {
                Name = endpoint.Key,
                Status = endpointStatus,
                Description = endpointDescription
            });
        }

        return endpointResponses
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
