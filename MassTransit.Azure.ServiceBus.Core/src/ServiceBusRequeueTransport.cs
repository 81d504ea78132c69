namespace MassTransit.AzureServiceBusTransport;

using Azure.Messaging.ServiceBus;
using Configuration;
using Metadata;


/// <summary>
/// Moves messages between the queue types of a queue: each matching message is received from the
/// source, a copy is sent to the target, and the received message is completed. At most MaxScanCount
/// messages are received and at most MaxMessages moved.
/// </summary>
public class ServiceBusRequeueTransport :
    IRequeueTransport
{
    const int MaxReceiveBatchSize = 100;
    static readonly TimeSpan ReceiveWaitTime = TimeSpan.FromSeconds(1);
    readonly IServiceBusHostConfiguration _hostConfiguration;
    readonly ServiceBusQueueMetadataCache _queueCache;

    public ServiceBusRequeueTransport(IServiceBusHostConfiguration hostConfiguration, ServiceBusQueueMetadataCache queueCache)
    {
        _hostConfiguration = hostConfiguration;
        _queueCache = queueCache;
    }

    public async Task<RequeueTransportResult> Requeue(RequeueTransportSpecification specification, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(specification.QueueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(specification.QueueName));

        var sourceQueueType = NormalizeQueueType(specification.SourceQueueType);
        var options = new ServiceBusReceiverOptions { ReceiveMode = ServiceBusReceiveMode.PeekLock };
        var sourceName = await GetSourceName(specification.QueueName, sourceQueueType, options, cancellationToken).ConfigureAwait(false);
        var targetName = GetTargetName(specification.QueueName, NormalizeQueueType(specification.TargetQueueType));

        var receiver = await _hostConfiguration.CreateQueueReceiver(sourceName, options, cancellationToken).ConfigureAwait(false);
        var sender = await _hostConfiguration.CreateQueueSender(targetName, cancellationToken).ConfigureAwait(false);

        // Messages that do not match stay locked until the scan ends, so a later receive returns new
        // messages rather than the same ones again.
        var skipped = new List<ServiceBusReceivedMessage>();
        var movedCount = 0;
        var scanCount = 0;
        try
        {
            while (movedCount < specification.MaxMessages && scanCount < specification.MaxScanCount)
            {
                var batchSize = Math.Min(MaxReceiveBatchSize, specification.MaxScanCount - scanCount);
                var messages = await receiver.ReceiveMessagesAsync(batchSize, ReceiveWaitTime, cancellationToken).ConfigureAwait(false);
                if (messages.Count == 0)
                    break;

                foreach (var message in messages)
                {
                    scanCount++;
                    if (movedCount >= specification.MaxMessages || !IsMatch(message, specification, sourceQueueType))
                    {
                        skipped.Add(message);
                        continue;
                    }

                    await sender.SendMessageAsync(CreateCopy(message), cancellationToken).ConfigureAwait(false);
                    await receiver.CompleteMessageAsync(message, cancellationToken).ConfigureAwait(false);
                    movedCount++;
                }
            }
        }
        finally
        {
            // The locks are released even when the scan was canceled or failed.
            foreach (var message in skipped)
                await receiver.AbandonMessageAsync(message, null, CancellationToken.None).ConfigureAwait(false);

            await sender.DisposeAsync().ConfigureAwait(false);
            await receiver.DisposeAsync().ConfigureAwait(false);
        }

        return new RequeueTransportResult { MovedCount = movedCount };
    }

    /// <summary>
    /// Error and dead-letter messages come from the separate error or dead-letter queue when the
    /// namespace has one, and otherwise from the queue's dead-letter subqueue.
    /// </summary>
    async Task<string> GetSourceName(string queueName, string queueType, ServiceBusReceiverOptions options, CancellationToken cancellationToken)
    {
        var queue = queueType switch
        {
            "error" => await _queueCache.GetErrorQueue(queueName, cancellationToken).ConfigureAwait(false),
            "dead-letter" => await _queueCache.GetDeadLetterQueue(queueName, cancellationToken).ConfigureAwait(false),
            _ => null
        };

        if (queue != null)
            return queue.QueueName;

        if (queueType != "queue")
            options.SubQueue = SubQueue.DeadLetter;

        return queueName;
    }

    string GetTargetName(string queueName, string queueType)
    {
        return queueType switch
        {
            "error" => _hostConfiguration.Topology.SendTopology.ErrorQueueNameFormatter.FormatErrorQueueName(queueName),
            "dead-letter" => _hostConfiguration.Topology.SendTopology.DeadLetterQueueNameFormatter.FormatDeadLetterQueueName(queueName),
            _ => queueName
        };
    }

    /// <summary>
    /// The error side holds only faults and the dead-letter side everything else, as the explorer
    /// shows them. The ids and the filter narrow the match further; a filter value matches a fault
    /// header of equal text, and "(unknown)" matches a missing header.
    /// </summary>
    internal static bool IsMatch(ServiceBusReceivedMessage message, RequeueTransportSpecification specification, string sourceQueueType)
    {
        var isFault = IsFault(message);
        if ((sourceQueueType == "error" && !isFault) || (sourceQueueType == "dead-letter" && isFault))
            return false;

        if (specification.MessageDeliveryId.HasValue && message.SequenceNumber != specification.MessageDeliveryId.Value)
            return false;

        if (specification.MessageDeliveryIds is { Count: > 0 } && !specification.MessageDeliveryIds.Contains(message.SequenceNumber))
            return false;

        MessageEnvelopeParser.TryParse(message.ContentType, message.Body.ToString(), out var envelope);
        var headers = envelope.Headers.MergeLeft(message.ApplicationProperties);

        if (!string.IsNullOrWhiteSpace(specification.MessageId)
            && !(envelope.MessageId ?? message.MessageId ?? string.Empty).Contains(specification.MessageId.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        var filter = specification.FilterSpecification;
        if (filter == null)
            return true;

        var messageType = GetHeader(headers, "MT-Fault-MessageType")
            ?? (envelope.MessageType is { Length: > 0 } ? string.Join(";", envelope.MessageType) : GetHeader(headers, "MT-MessageType"));

        return Matches(GetHeader(headers, "MT-Fault-ConsumerType"), filter.ConsumerType)
            && Matches(messageType, filter.MessageType)
            && Matches(GetHeader(headers, "MT-Fault-ExceptionType"), filter.ExceptionType);
    }

    /// <summary>
    /// The broker's DeadLetterReason is read before the MT-Reason property, as the explorer reads them.
    /// </summary>
    static bool IsFault(ServiceBusReceivedMessage message)
    {
        if (string.Equals(message.DeadLetterReason, "fault", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(message.DeadLetterReason, "dead-letter", StringComparison.OrdinalIgnoreCase))
            return false;

        return message.ApplicationProperties.TryGetValue("MT-Reason", out var reason) && reason is "fault";
    }

    static bool Matches(string? value, string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return true;

        var normalized = string.IsNullOrWhiteSpace(value) ? "(unknown)" : value.Trim();

        return string.Equals(normalized, filter.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    static string? GetHeader(IReadOnlyDictionary<string, object> headers, string key)
    {
        return headers.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value?.ToString()) ? value.ToString() : null;
    }

    /// <summary>
    /// The copy keeps the body and properties but none of the broker's dead-letter details, and counts
    /// one more requeue in MT-Requeue-Count.
    /// </summary>
    static ServiceBusMessage CreateCopy(ServiceBusReceivedMessage message)
    {
        var requeueCount = message.ApplicationProperties.TryGetValue("MT-Requeue-Count", out var value) && int.TryParse(value?.ToString(), out var count)
            ? count
            : 0;

        var copy = new ServiceBusMessage(message);
        copy.ApplicationProperties["MT-Requeue-Count"] = requeueCount + 1;

        return copy;
    }

    static string NormalizeQueueType(string? queueType)
    {
        return queueType?.Trim().ToLowerInvariant() switch
        {
            "error" => "error",
            "dead-letter" or "deadletter" => "dead-letter",
            _ => "queue"
        };
    }
}
