/*
 * Serves one GET endpoint that sums up every bus reported by the metadata explorer. Message totals
 * for all buses are fetched at once, then each bus is walked in the same order. Each pass adds the
 * bus's metric rates and one row per endpoint, matching per-endpoint snapshots by endpoint name.
 * Rows are sorted at the end so the busiest endpoints come first.
 */
using MassTransit.AspNetCore.Contracts;
using MassTransit.AspNetCore.Services;
using MassTransit.Metadata;

namespace MassTransit.AspNetCore.Endpoints;

public static class DashboardEndpointRouteBuilderExtensions
{
    public static RouteGroupBuilder MapDashboardEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/dashboard/overview", Dashboard.GetOverview);

        return group;
    }


    static class Dashboard
    {
        public static async Task<IResult> GetOverview(IBusMetadataExplorer explorer, IMetricsService metrics, IQueueService queueService, CancellationToken cancellationToken)
        {
            // Materialized once so Count and indexing below see the same buses, in the same order
            // as the concurrent total lookups.
            var buses = explorer.Buses.ToList();
            var response = new DashboardOverviewResponse
            {
                Buses = buses.Count,
            };

            // Task.WhenAll returns results in input order, so totals[idx] belongs to buses[idx] in
            // the loop below.
            var totals = await Task.WhenAll(buses.Select(x => GetMessageSummary(x, queueService, cancellationToken))).ConfigureAwait(false);
            for (var idx = 0; idx < buses.Count; idx++)
            {
                var bus = buses[idx];
                // When metrics are disabled the snapshot is null, so rates add zero and every row
                // reports zero consumed and faulted.
                var snapshot = metrics.Enabled ? metrics.GetSnapshot(bus.BusName, endpointLimit: 25) : null;
                var endpointMetrics = snapshot?
                    .Endpoints
                    .ToDictionary(x => x.EndpointName)
                    ?? new Dictionary<string, EndpointMetricsResponse>();

                response.TotalMessages += totals[idx];
                response.ConsumedRate += snapshot?.Rates.ConsumedPerSecond ?? 0;
                response.FaultRate += snapshot?.Rates.FaultedPerSecond ?? 0;

                foreach (var endpoint in bus.Endpoints)
                {
                    // An endpoint missing from the snapshot leaves endpointSnapshot null, giving
                    // that row zero consumed and faulted counts.
                    endpointMetrics.TryGetValue(endpoint.Name, out var endpointSnapshot);

                    response.Rows.Add(new DashboardEndpointResponse
                    {
                        BusName = bus.BusName,
                        EndpointName = endpoint.Name,
                        IsStarted = endpoint.IsStarted,
                        ConsumerCount = endpoint.Consumers.Count + endpoint.JobConsumers.Count + endpoint.Handlers.Count,
                        SagaCount = endpoint.Sagas.Count + endpoint.SagaStateMachines.Count,
                        Consumed = endpointSnapshot?.Consumed ?? 0,
                        Faulted = endpointSnapshot?.Faulted ?? 0
                    });
                }
            }

            // Sort keys are consumed count first, then started before stopped (true ranks above
            // false when descending), then more consumers; two rows with zero consumed therefore
            // list the started one first.
            response.Rows = response.Rows
                .OrderByDescending(x => x.Consumed)
                .ThenByDescending(x => x.IsStarted)
                .ThenByDescending(x => x.ConsumerCount)
                .ToList();

            return Results.Ok(response);
        }

        static async Task<long> GetMessageSummary(BusMetadata bus, IQueueService queueService, CancellationToken cancellationToken)
        {
            // A bus exposing neither the summary nor the metadata capability contributes 0 without
            // calling the queue service.
            if (!bus.Capabilities.MessageSummary && !bus.Capabilities.MessageMetadata)
                return 0;

            var metadata = await queueService.GetMessageSummary(null, bus.BusName, cancellationToken).ConfigureAwait(false);

            return metadata.TotalMessages;
        }
    }
}
