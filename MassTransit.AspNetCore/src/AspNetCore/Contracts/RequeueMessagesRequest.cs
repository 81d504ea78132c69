/*
 * Request body for requeueing messages from a queue, with optional delivery id, message id,
 * message, consumer and exception type fields.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class RequeueMessagesRequest
    {
        public string QueueName { get; set; } = string.Empty;

        public string SourceQueueType { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "queue", the same default IQueueService uses for targetQueueType.
        /// </summary>
        public string TargetQueueType { get; set; } = "queue";

        public long? MessageDeliveryId { get; set; }

        public string? MessageId { get; set; }

        public string? MessageType { get; set; }

        public string? ConsumerType { get; set; }

        public string? ExceptionType { get; set; }

        public int MessageCount { get; set; }
    }
}
