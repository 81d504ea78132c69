/*
 * Contract for recording message flow per bus and endpoint and reading it back. The Record methods
 * take consumed, published and sent messages with optional addresses and an optional conversation
 * id. GetSnapshot returns a FlowSnapshotResponse, and WriteSseStream writes to an HttpResponse
 * under a cancellation token.
 */
using MassTransit.AspNetCore.Contracts;
using Microsoft.AspNetCore.Http;

namespace MassTransit.AspNetCore.Services
{
    public interface IFlowService
    {
        bool Enabled { get; }

        /// <summary>
        /// Only RecordConsumed takes input and source addresses alongside the destination; publish
        /// and send take just the destination.
        /// </summary>
        void RecordConsumed(
            string busName,
            string endpointName,
            Uri? inputAddress,
            Uri? sourceAddress,
            Uri? destinationAddress,
            Guid? conversationId,
            string messageType);

        void RecordPublished(
            string busName,
            string endpointName,
            Uri? destinationAddress,
            Guid? conversationId,
            string messageType);

        void RecordSent(
            string busName,
            string endpointName,
            Uri? destinationAddress,
            Guid? conversationId,
            string messageType);

        /// <summary>
        /// maxEdges and maxNodes both default to null, so callers may omit either limit.
        /// </summary>
        FlowSnapshotResponse GetSnapshot(string busName, int? maxEdges = null, int? maxNodes = null);

        Task WriteSseStream(string busName, HttpResponse response, CancellationToken cancellationToken);
    }
}
