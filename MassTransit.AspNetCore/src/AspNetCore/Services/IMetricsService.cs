/*
 * Contract for per-bus, per-endpoint message counters and a reader for them. Received, published,
 * sent and fault events carry only bus and endpoint names. Consume and consume-fault events also
 * carry a component name, a category, a duration and an optional sent time.
 */
using MassTransit.AspNetCore.Contracts;
using Microsoft.AspNetCore.Http;

namespace MassTransit.AspNetCore.Services
{
    public interface IMetricsService
    {
        bool Enabled { get; }

        void RecordReceived(string busName, string endpointName);

        void RecordConsumed(string busName, string endpointName, string componentName, string category, TimeSpan duration, DateTime? sentTime);

        void RecordConsumeFault(string busName, string endpointName, string componentName, string category, TimeSpan duration, DateTime? sentTime);

        void RecordPublished(string busName, string endpointName);

        void RecordSent(string busName, string endpointName);

        void RecordFault(string busName, string endpointName);

        /// <summary>
        /// When omitted, windowSeconds is null and endpointLimit is 25.
        /// </summary>
        MetricsSnapshotResponse GetSnapshot(string busName, int? windowSeconds = null, int endpointLimit = 25);

        Task WriteSseStream(string busName, HttpResponse response, CancellationToken cancellationToken);
    }
}
