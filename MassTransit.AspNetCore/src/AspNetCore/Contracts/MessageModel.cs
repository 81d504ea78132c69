/*
 * Holds one delivered message as a flat set of settable properties, with no behavior of its own.
 * The nullable context enabled here marks which values may be absent: the string? and Guid?
 * members can be null, while the others always carry a value.
 */
#nullable enable
namespace MassTransit.AspNetCore.Contracts
{
    using System;


    public class MessageModel
    {
        public long MessageDeliveryId { get; set; }

        public Guid TransportMessageId { get; set; }

        public Guid? MessageId { get; set; }

        public string? MessageType { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, so a newly constructed instance already
        /// satisfies the non-nullable annotation. QueueType below follows the same rule.
        /// </summary>
        public string QueueName { get; set; } = string.Empty;

        public string QueueType { get; set; } = string.Empty;

        public DateTime EnqueueTime { get; set; }

        public DateTime? SentTime { get; set; }

        public string? ContentType { get; set; }

        /// <summary>
        /// The body and both header properties are held as plain strings, not as bytes or parsed
        /// collections.
        /// </summary>
        public string? Body { get; set; }

        public string? Headers { get; set; }

        public string? Host { get; set; }

        public Guid? CorrelationId { get; set; }

        public Guid? ConversationId { get; set; }

        public Guid? RequestId { get; set; }

        public Guid? InitiatorId { get; set; }

        public string? SourceAddress { get; set; }

        public string? DestinationAddress { get; set; }

        public string? ResponseAddress { get; set; }

        public string? FaultAddress { get; set; }

        public short Priority { get; set; }

        public int DeliveryCount { get; set; }

        public int MaxDeliveryCount { get; set; }

        public DateTime? ExpirationTime { get; set; }

        public string? RoutingKey { get; set; }

        public string? PartitionKey { get; set; }

        public string? TransportHeaders { get; set; }
    }
}
