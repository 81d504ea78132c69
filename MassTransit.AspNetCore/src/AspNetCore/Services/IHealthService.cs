/*
 * Contract returning a health snapshot, optionally narrowed by a scope string that defaults to
 * null.
 */
using MassTransit.AspNetCore.Contracts;

namespace MassTransit.AspNetCore.Services
{
    public interface IHealthService
    {
        Task<HealthSnapshotResponse> GetSnapshot(string? scope = null, CancellationToken cancellationToken = default);
    }
}
