/*
 * Exposes Azure Service Bus queues, topics, subscriptions and messages to a transport metadata
 * browser, and moves faulted or dead-lettered messages back to a queue. Entity listings and counts
 * come from three metadata caches built in the constructor. Message pages are read by peeking
 * through a short-lived receiver, so browsing does not lock or remove messages. Each peeked
 * message is filtered by its dead-letter reason and by the requeue transport's matching rule, then
 * mapped to transport-neutral metadata with an ID derived from its queue view and sequence number.
 * Requeue requests are normalized and clamped here, then handed to a requeue transport that shares
 * the queue cache.
 */
namespace MassTransit.AzureServiceBusTransport;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Azure.Messaging.ServiceBus;
using Configuration;
using Internals;
using Metadata;
using Serialization;
using Transports;


/// <summary>
/// Implements listing, message browsing and bulk requeue against a single Service Bus host
/// configuration taken from the bus instance.
/// </summary>
public class ServiceBusTransportMetadataExplorer :
    BaseTransportMetadataExplorer,
    ITransportMetadataExplorer,
    ITransportMessageRequeueMetadataExplorer
{
    /// <summary>
    /// Largest number of messages requested in one peek while stepping past earlier pages.
    /// </summary>
    const int MaxPeekBatchSize = 200;
    /// <summary>
    /// Bodies longer than this many bytes (4 KiB) are cut to this length before being decoded for
    /// display.
    /// </summary>
    const int MaxBodyLength = 4 * 1024;
    readonly IDeadLetterQueueNameFormatter _deadLetterQueueNameFormatter;
    readonly IErrorQueueNameFormatter _errorQueueNameFormatter;
    readonly IServiceBusHostConfiguration _hostConfiguration;
    readonly IRequeueTransport _requeueTransport;
    /// <summary>
    /// The queue, topic and subscription caches serve both counts and pages, so totals and items
    /// for one listing come from the same source.
    /// </summary>
    readonly ServiceBusQueueMetadataCache _queueCache;
    readonly ServiceBusSubscriptionMetadataCache _subscriptionCache;
    readonly ServiceBusTopicMetadataCache _topicCache;

    /// <summary>
    /// Fails fast when the bus does not run on Service Bus, because every later call needs the
    /// Service Bus host configuration.
    /// </summary>
    public ServiceBusTransportMetadataExplorer(IBusInstance busInstance)
    {
        _hostConfiguration = busInstance.HostConfiguration as IServiceBusHostConfiguration
            ?? throw new ArgumentException("The bus instance must be an Azure Service Bus instance", nameof(busInstance));
        _errorQueueNameFormatter = _hostConfiguration.Topology.SendTopology.ErrorQueueNameFormatter;
        _deadLetterQueueNameFormatter = _hostConfiguration.Topology.SendTopology.DeadLetterQueueNameFormatter;
        // The subscription cache is given the topic cache, and the requeue transport is given the
        // queue cache, so one set of cached entity data backs listing, browsing and requeue.
        _queueCache = new ServiceBusQueueMetadataCache(_hostConfiguration);
        _topicCache = new ServiceBusTopicMetadataCache(_hostConfiguration);
        _subscriptionCache = new ServiceBusSubscriptionMetadataCache(_hostConfiguration, _topicCache);
        _requeueTransport = new ServiceBusRequeueTransport(_hostConfiguration, _queueCache);
    }

    /// <summary>
    /// Per-message requeue and purge are reported off, which matches RequeueMessage and PurgeQueue
    /// below; bulk requeue is reported on and goes through RequeueMessages.
    /// </summary>
    public TransportMetadataCapabilities GetCapabilities()
    {
        return new TransportMetadataCapabilities
        {
            QueueMetadata = true,
            SourceMetadata = true,
            SubscriptionMetadata = true,
            SourceLabel = "Topic",
            SourcesLabel = "Topics",
            SubscriptionLabel = "Subscription",
            SubscriptionsLabel = "Subscriptions",
            MessageMetadata = true,
            QueuePurge = false,
            MessageSummary = true,
            MessageRequeue = false,
            BulkMessageRequeue = true
        };
    }

    /// <summary>
    /// Turns the 1-based page and page size into an offset and count, then asks the queue cache for
    /// the total and for that slice.
    /// </summary>
    public async Task<QueueMetadataResult> GetQueues(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default)
    {
        (int offset, int count) = NormalizePaging(page, pageSize);

        // The total is fetched separately from the page, so TotalCount describes all queues, not
        // just the returned items.
        var totalCount = await _queueCache.GetQueueCount(cancellationToken).ConfigureAwait(false);
        var items = await _queueCache.GetQueues(offset, count, cancellationToken).ConfigureAwait(false);

        return new QueueMetadataResult
        {
            TotalCount = totalCount,
            Items = items
        };
    }

    /// <summary>
    /// A blank name is a caller error and throws, while a name the cache rejects with
    /// ArgumentException is treated as "not found" and yields null.
    /// </summary>
    public async Task<QueueMetadata?> GetQueue(string queueName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueName));

        try
        {
            return await _queueCache.Get(queueName, cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // An unknown queue maps to null rather than an exception, so callers can test for
            // existence.
            return null;
        }
    }

    /// <summary>
    /// Same paging pattern as GetQueues, applied to topics, which the capabilities label as
    /// sources.
    /// </summary>
    public async Task<SourceMetadataResult?> GetSources(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default)
    {
        (int offset, int count) = NormalizePaging(page, pageSize);

        var totalCount = await _topicCache.GetTopicCount(cancellationToken).ConfigureAwait(false);
        var items = await _topicCache.GetTopics(offset, count, cancellationToken).ConfigureAwait(false);

        return new SourceMetadataResult
        {
            TotalCount = totalCount,
            Items = items
        };
    }

    /// <summary>
    /// Looks up one topic; a blank name throws, and an ArgumentException from the topic cache
    /// becomes null.
    /// </summary>
    public async Task<SourceMetadata?> GetSource(string sourceName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourceName))
            throw new ArgumentNullException(nameof(sourceName));

        try
        {
            return await _topicCache.Get(sourceName, cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pages across every subscription on every topic, with the total taken from the subscription
    /// cache.
    /// </summary>
    public async Task<SubscriptionMetadataResult?> GetSubscriptions(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default)
    {
        (int offset, int count) = NormalizePaging(page, pageSize);

        var totalCount = await _subscriptionCache.GetSubscriptionCount(cancellationToken).ConfigureAwait(false);
        var items = await _subscriptionCache.GetSubscriptions(offset, count, cancellationToken).ConfigureAwait(false);

        return new SubscriptionMetadataResult
        {
            TotalCount = totalCount,
            Items = items
        };
    }

    /// <summary>
    /// Returns only the subscriptions that forward to the named queue, paged in memory.
    /// </summary>
    public async Task<SubscriptionMetadataResult?> GetQueueSubscriptions(string queueName, int page = 1, int pageSize = 20, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentNullException(nameof(queueName));

        // All subscriptions are loaded before filtering, because the cache is not queried by
        // destination.
        var subscriptions = await _subscriptionCache.GetSubscriptions(cancellationToken).ConfigureAwait(false);
        var filtered = subscriptions
            .Where(x => x.DestinationType == "queue" && x.DestinationName == queueName)
            .ToList();

        (int offset, int count) = NormalizePaging(page, pageSize);

        // TotalCount is the number of matches before paging; for example, 45 matches with page 3
        // of size 20 give TotalCount 45 and 5 items, assuming the usual (page − 1) × size offset.
        return new SubscriptionMetadataResult
        {
            TotalCount = filtered.Count,
            Items = filtered
                .Skip(offset)
                .Take(count)
                .ToList()
        };
    }

    /// <summary>
    /// Browsing across every queue at once is not done: a blank name or "all" returns an empty
    /// result without contacting the namespace.
    /// </summary>
    public Task<TransportMessageMetadataResult?> GetMessages(string? queueName = null, string? queueType = null, int page = 1, int pageSize = 20,
        CancellationToken cancellationToken = default, MessageFilterSpecification? filterSpecification = null)
    {
        if (string.IsNullOrWhiteSpace(queueName) || string.Equals(queueName, "all", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<TransportMessageMetadataResult?>(new TransportMessageMetadataResult
            {
                TotalCount = 0,
                Items = new List<TransportMessageMetadata>()
            });

        return GetQueueMessages(queueName, queueType, page, pageSize, cancellationToken, filterSpecification);
    }

    /// <summary>
    /// Validates the name and converts page and size into an offset and count before the peek-based
    /// read.
    /// </summary>
    public Task<TransportMessageMetadataResult?> GetQueueMessages(string queueName, string? queueType = null, int page = 1, int pageSize = 20,
        CancellationToken cancellationToken = default, MessageFilterSpecification? filterSpecification = null)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueName));

        (int offset, int count) = NormalizePaging(page, pageSize);

        return GetQueueMessagesInternal(queueName, queueType, offset, count, cancellationToken, filterSpecification);
    }

    /// <summary>
    /// With a queue name, it reports that queue's counts; without one, it sums the counts of every
    /// queue in the cache.
    /// </summary>
    public async Task<TransportMessageSummaryMetadata> GetMessageSummary(string? queueName = null, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(queueName))
        {
            // The name is trimmed so that surrounding spaces from a caller still find the queue.
            var normalizedQueueName = queueName.Trim();

            // Total for one queue is Ready + Errored + DeadLettered; scheduled messages are
            // reported separately and are not in the total, and locked messages are always
            // reported as 0.
            try
            {
                var queue = await _queueCache.Get(normalizedQueueName, cancellationToken).ConfigureAwait(false);

                return new TransportMessageSummaryMetadata
                {
                    QueueMessages = queue.Ready,
                    ErrorMessages = queue.Errored,
                    DeadLetterMessages = queue.DeadLettered,
                    TotalMessages = queue.Ready + queue.Errored + queue.DeadLettered,
                    ScheduledMessages = queue.Scheduled,
                    LockedMessages = 0
                };
            }
            catch (ArgumentException)
            {
                // An unknown queue yields a summary with default values instead of an error.
                return new TransportMessageSummaryMetadata();
            }
        }

        var queues = await _queueCache.GetQueues(cancellationToken).ConfigureAwait(false);

        // The running sums are long, so adding many queue counts does not overflow an int.
        long queueMessages = 0;
        long errorMessages = 0;
        long deadLetterMessages = 0;
        long scheduledMessages = 0;

        foreach (var item in queues)
        {
            queueMessages += item.Ready;
            errorMessages += item.Errored;
            deadLetterMessages += item.DeadLettered;
            scheduledMessages += item.Scheduled;
        }

        return new TransportMessageSummaryMetadata
        {
            QueueMessages = queueMessages,
            ErrorMessages = errorMessages,
            DeadLetterMessages = deadLetterMessages,
            TotalMessages = queueMessages + errorMessages + deadLetterMessages,
            ScheduledMessages = scheduledMessages,
            LockedMessages = 0
        };
    }

    public Task<int> RequeueMessage(long messageDeliveryId, string targetQueueType = "queue", CancellationToken cancellationToken = default)
    {
        return Task.FromResult(0);
    }

    /// <summary>
    /// Moves up to messageCount messages from the source view to the target view, scanning at most
    /// 5000 messages; blank queue names throw.
    /// </summary>
    public async Task<int> RequeueMessages(string queueName, string sourceQueueType, int messageCount, string targetQueueType = "queue",
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentNullException(nameof(queueName));

        // messageCount is passed through without clamping, unlike in the specification-based
        // overload.
        var result = await _requeueTransport.Requeue(new RequeueTransportSpecification
        {
            QueueName = queueName,
            SourceQueueType = sourceQueueType,
            TargetQueueType = targetQueueType,
            MaxMessages = messageCount,
            MaxScanCount = 5000
        }, cancellationToken).ConfigureAwait(false);

        // The result is the number of messages actually moved, which can be lower than requested.
        return result.MovedCount;
    }

    /// <summary>
    /// Requeues faulted messages chosen by delivery ID, message ID or the fault filters in the
    /// specification, after filling in defaults and limits.
    /// </summary>
    public async Task<int> RequeueMessages(FaultGroupActionSpecification specification, CancellationToken cancellationToken = default)
    {
        // A null specification is replaced by a new one, so it reaches the same QueueName check as
        // a specification with a blank name.
        specification ??= new FaultGroupActionSpecification();

        if (string.IsNullOrWhiteSpace(specification.QueueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(specification.QueueName));

        var queueName = specification.QueueName;
        // By default, messages move from the error view to the main queue.
        var sourceQueueType = !string.IsNullOrWhiteSpace(specification.QueueType)
            ? specification.QueueType
            : "error";
        var targetQueueType = !string.IsNullOrWhiteSpace(specification.TargetQueueType)
            ? specification.TargetQueueType
            : "queue";
        // Limits the work of one request; for example, MaxMessages 0 becomes 1 and 2500 becomes
        // 1000, and MaxScanCount 50 becomes 100 and 9000 becomes 5000.
        var maxMessages = Clamp(specification.MaxMessages, 1, 1000);
        var maxScanCount = Clamp(specification.MaxScanCount, 100, 5000);

        // Non-positive IDs are dropped and duplicates removed; a null list stays null.
        var messageDeliveryIds = specification.MessageDeliveryIds?
            .Where(x => x > 0)
            .Distinct()
            .ToList();

        // Built with the same fields as a browsing filter, so requeue selects messages by the rule
        // GetQueueMessagesInternal uses to filter a page.
        var filterSpecification = new MessageFilterSpecification
        {
            QueueName = queueName,
            QueueType = sourceQueueType,
            MessageId = specification.MessageId,
            MessageType = specification.MessageType,
            ConsumerType = specification.ConsumerType,
            ExceptionType = specification.ExceptionType
        };

        var result = await _requeueTransport.Requeue(new RequeueTransportSpecification
        {
            QueueName = queueName,
            SourceQueueType = sourceQueueType,
            TargetQueueType = targetQueueType,
            MessageDeliveryId = specification.MessageDeliveryId,
            MessageId = specification.MessageId,
            MessageDeliveryIds = messageDeliveryIds,
            FilterSpecification = filterSpecification,
            MaxMessages = maxMessages,
            MaxScanCount = maxScanCount
        }, cancellationToken).ConfigureAwait(false);

        return result.MovedCount;
    }

    /// <summary>
    /// Throws on every call, matching QueuePurge = false in GetCapabilities.
    /// </summary>
    public Task<int> PurgeQueue(string queueName, string? queueType = null, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Purge messages is not supported by the Azure Service Bus metadata explorer");
    }

    /// <summary>
    /// Reads one page of messages by peeking: it works out the total from cached metadata, steps
    /// past offset messages, peeks count more, then filters and maps them.
    /// </summary>
    async Task<TransportMessageMetadataResult?> GetQueueMessagesInternal(string queueName, string? queueType, int offset, int count,
        CancellationToken cancellationToken, MessageFilterSpecification? filterSpecification)
    {
        try
        {
            // Unknown or blank queue types fall back to "queue", so the receiver choice and the
            // filters below only see the normalized names.
            var normalizedType = NormalizeQueueType(queueType);
            long totalCount = 0;
            long maxDeliveryCount = 0;

            // The receiver points at the main entity, a dedicated error or dead-letter queue, or
            // the dead-letter subqueue, depending on the path and type.
            var receiver = await CreatePeekReceiver(queueName, normalizedType, cancellationToken).ConfigureAwait(false);
            try
            {
                // A path such as "orders/Subscriptions/audit" is treated as a subscription, whose
                // counts come from the subscription cache rather than the queue cache.
                if (TryParseSubscriptionPath(queueName, out var topicName, out var subscriptionName))
                {
                    var subscription = await _subscriptionCache.Get(topicName, subscriptionName, cancellationToken).ConfigureAwait(false);
                    // A missing max_delivery_count property leaves the maximum at 0.
                    maxDeliveryCount = subscription.GetNumberProperty("max_delivery_count") ?? 0;

                    // Error and dead-letter views of a subscription both read its dead-letter
                    // subqueue, so both use the dead-letter count.
                    if (normalizedType is "error" or "dead-letter")
                        totalCount = subscription.DeadLetterMessageCount ?? 0;
                    else
                        totalCount = subscription.ActiveMessageCount ?? 0;
                }
                else if (normalizedType == "dead-letter")
                {
                    // When no separate dead-letter queue is found, CreatePeekReceiver falls back
                    // to the queue's built-in dead-letter subqueue, so the queue's dead-lettered
                    // count is the total.
                    var queue = await _queueCache.GetDeadLetterQueue(queueName, cancellationToken).ConfigureAwait(false);
                    if (queue != null)
                    {
                        maxDeliveryCount = queue.QueueMaxDeliveryCount ?? 0;
                        totalCount = queue.Ready;
                    }
                    else
                        totalCount = (await _queueCache.Get(queueName, cancellationToken).ConfigureAwait(false)).DeadLettered;
                }
                else if (normalizedType == "error")
                {
                    // When there is a dedicated error queue, its ready count is the total;
                    // otherwise the receiver reads the dead-letter subqueue, so the main queue's
                    // dead-lettered count is used.
                    var queue = await _queueCache.GetErrorQueue(queueName, cancellationToken).ConfigureAwait(false);
                    if (queue != null)
                    {
                        maxDeliveryCount = queue.QueueMaxDeliveryCount ?? 0;
                        totalCount = queue.Ready;
                    }
                    else
                        totalCount = (await _queueCache.Get(queueName, cancellationToken).ConfigureAwait(false)).DeadLettered;
                }
                else
                {
                    // For the main queue view, only ready messages are counted, and the maximum
                    // delivery count comes from the queue itself.
                    var queue = await _queueCache.Get(queueName, cancellationToken).ConfigureAwait(false);
                    maxDeliveryCount = queue.QueueMaxDeliveryCount ?? 0;
                    totalCount = queue.Ready;
                }

                // Null makes the first peek on this new receiver start at the beginning of the
                // entity; afterwards each peek starts just past the last message seen.
                long? fromSequenceNumber = null;
                var remainingSkip = offset;

                // Skips offset messages in batches of at most 200; for example, an offset of 450
                // peeks 200, 200, then 50, subtracting the number actually returned each time.
                while (remainingSkip > 0)
                {
                    var skipBatchSize = Math.Min(remainingSkip, MaxPeekBatchSize);
                    var skipped = await receiver.PeekMessagesAsync(skipBatchSize, fromSequenceNumber, cancellationToken).ConfigureAwait(false);
                    // An empty batch means the entity holds fewer than offset messages, so the
                    // page peek below starts past the end and returns nothing.
                    if (skipped.Count == 0)
                        break;

                    remainingSkip -= skipped.Count;
                    // Moving the start to the last sequence number plus one avoids peeking the
                    // same message twice.
                    fromSequenceNumber = skipped[^1].SequenceNumber + 1;
                }

                // The page is filtered after peeking, by queue type and by the filter specification
                // as a requeue matches it, so a page can hold fewer than count items even when more
                // matching messages exist further on.
                var messages = await receiver.PeekMessagesAsync(count, fromSequenceNumber, cancellationToken).ConfigureAwait(false);
                // The message ID and filter are wrapped in a requeue specification so
                // ServiceBusRequeueTransport.IsMatch can be reused for browsing.
                var filter = new RequeueTransportSpecification { MessageId = filterSpecification?.MessageId, FilterSpecification = filterSpecification };

                // The long total is capped at int.MaxValue before the cast, so a very large count
                // does not wrap to a negative number.
                return new TransportMessageMetadataResult
                {
                    TotalCount = (int)Math.Min(int.MaxValue, totalCount),
                    Items = messages
                        .Where(message => ShouldIncludeMessage(message, normalizedType) && ServiceBusRequeueTransport.IsMatch(message, filter, normalizedType))
                        .Select(message => MapTransportMessage(queueName, normalizedType, (int)maxDeliveryCount, message))
                        .ToList()
                };
            }
            finally
            {
                // The receiver is disposed on every exit, including early returns and exceptions
                // from the count lookups.
                await receiver.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (IsEntityNotFound(exception) || exception is ArgumentException)
        {
            // A missing entity, or a name the caches reject, yields an empty page; any other
            // failure propagates.
            return new TransportMessageMetadataResult
            {
                TotalCount = 0,
                Items = new List<TransportMessageMetadata>()
            };
        }
    }

    /// <summary>
    /// Chooses which entity to peek for a path and normalized queue type; every receiver uses
    /// PeekLock mode, but only peek calls are made on it here.
    /// </summary>
    async Task<ServiceBusReceiver> CreatePeekReceiver(string queueName, string queueType, CancellationToken cancellationToken)
    {
        var options = new ServiceBusReceiverOptions
        {
            ReceiveMode = ServiceBusReceiveMode.PeekLock
        };

        if (TryParseSubscriptionPath(queueName, out var topicName, out var subscriptionName))
        {
            // Subscriptions have no separate error queue, so both error and dead-letter views map
            // to the subscription's dead-letter subqueue.
            if (queueType is "error" or "dead-letter")
                options.SubQueue = SubQueue.DeadLetter;

            return await _hostConfiguration.CreateSubscriptionReceiver(topicName, subscriptionName, options, cancellationToken).ConfigureAwait(false);
        }

        // A dedicated dead-letter queue is preferred when the namespace has one. Otherwise the
        // queue's built-in dead-letter subqueue is read.
        if (queueType == "dead-letter")
        {
            var queue = await _queueCache.GetDeadLetterQueue(queueName, cancellationToken).ConfigureAwait(false);
            if (queue == null)
            {
                options.SubQueue = SubQueue.DeadLetter;
                return await _hostConfiguration.CreateQueueReceiver(queueName, options, cancellationToken).ConfigureAwait(false);
            }

            // The dedicated queue's name comes from the topology's formatter, the same formatter
            // the cache presumably uses to find it.
            var deadLetterQueueName = _deadLetterQueueNameFormatter.FormatDeadLetterQueueName(queueName);
            return await _hostConfiguration.CreateQueueReceiver(deadLetterQueueName, options, cancellationToken).ConfigureAwait(false);
        }

        // Same preference as dead-letter: a dedicated error queue if one is found, otherwise the
        // queue's dead-letter subqueue.
        if (queueType == "error")
        {
            var queue = await _queueCache.GetErrorQueue(queueName, cancellationToken).ConfigureAwait(false);
            if (queue == null)
            {
                options.SubQueue = SubQueue.DeadLetter;
                return await _hostConfiguration.CreateQueueReceiver(queueName, options, cancellationToken).ConfigureAwait(false);
            }

            var errorQueueName = _errorQueueNameFormatter.FormatErrorQueueName(queueName);
            return await _hostConfiguration.CreateQueueReceiver(errorQueueName, options, cancellationToken).ConfigureAwait(false);
        }

        // Queue and subscription types on a plain queue path read the main queue.
        return await _hostConfiguration.CreateQueueReceiver(queueName, options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides whether a peeked message belongs in the requested view: every message in "queue",
    /// only faults in "error", only non-faults in "dead-letter", and every message in any other
    /// type, such as "subscription".
    /// </summary>
    static bool ShouldIncludeMessage(ServiceBusReceivedMessage message, string queueType)
    {
        if (string.Equals(queueType, "queue", StringComparison.OrdinalIgnoreCase))
            return true;

        // This matters when error and dead-letter views share a dead-letter subqueue: the reason
        // separates faulted messages from other dead-lettered ones.
        var reason = GetDeadLetterReason(message);
        var isFault = reason == "fault";

        if (string.Equals(queueType, "error", StringComparison.OrdinalIgnoreCase))
            return isFault;

        // For example, with type "subscription" and a fault reason, the first comparison is false,
        // so the negation returns true.
        return !(string.Equals(queueType, "dead-letter", StringComparison.OrdinalIgnoreCase) && isFault);
    }

    /// <summary>
    /// Prefers the broker's DeadLetterReason when it is "fault" or "dead-letter" in any casing,
    /// returning the lower-case form; otherwise it uses a string MT-Reason application property;
    /// otherwise it returns the raw DeadLetterReason, which may be null.
    /// </summary>
    static string? GetDeadLetterReason(ServiceBusReceivedMessage message)
    {
        if (string.Equals(message.DeadLetterReason, "fault", StringComparison.OrdinalIgnoreCase))
            return "fault";

        if (string.Equals(message.DeadLetterReason, "dead-letter", StringComparison.OrdinalIgnoreCase))
            return "dead-letter";

        // The MT-Reason comparison is case-sensitive, and values other than the two known reasons
        // are returned unchanged.
        if (message.ApplicationProperties.TryGetValue("MT-Reason", out var value) && value is string reason)
        {
            return reason switch
            {
                "fault" => "fault",
                "dead-letter" => "dead-letter",
                _ => reason
            };
        }

        return message.DeadLetterReason;
    }

    /// <summary>
    /// Trims and lower-cases the type; for example, " DeadLetter " becomes "dead-letter", and an
    /// unrecognized value such as "retry" becomes "queue".
    /// </summary>
    static string NormalizeQueueType(string? queueType)
    {
        if (string.IsNullOrWhiteSpace(queueType))
            return "queue";

        return queueType.Trim().ToLowerInvariant() switch
        {
            "queue" => "queue",
            "error" => "error",
            "dead-letter" or "deadletter" => "dead-letter",
            "subscription" => "subscription",
            _ => "queue"
        };
    }

    /// <summary>
    /// Converts a peeked message into metadata, preferring values from the parsed message envelope
    /// and falling back to the broker message or its application properties.
    /// </summary>
    static TransportMessageMetadata MapTransportMessage(string queueName, string queueType, int maxDeliveryCount, ServiceBusReceivedMessage message)
    {
        // Hashing "type:queue:sequence", for example "error:orders:42", gives the same ID for the
        // same message in the same view on every call, while the same sequence number in another
        // queue or view gives a different ID.
        var transportMessageId = CreateDeterministicGuid($"{queueType}:{queueName}:{message.SequenceNumber}");
        var body = ReadBody(message);
        // The parse result is not checked; the code below reads envelope fields either way and
        // falls back when they are null or empty.
        MessageEnvelopeParser.TryParse(message.ContentType, body, out var envelope);
        // Envelope headers and application properties are combined by MergeLeft into one header
        // set for display.
        var headers = envelope.Headers.MergeLeft(message.ApplicationProperties);

        // SentTime uses the scheduled enqueue time when one is set, otherwise the envelope's sent
        // time, otherwise the enqueued time; ExpirationTime is null when ExpiresAt is the default
        // value; MessageType joins multiple envelope types with ";".
        return new TransportMessageMetadata
        {
            MessageDeliveryId = message.SequenceNumber,
            QueueName = queueName,
            QueueType = queueType,
            TransportMessageId = transportMessageId,
            MessageId = TryParseGuid(envelope.MessageId) ?? TryParseGuid(message.MessageId),
            MessageType = envelope.MessageType is { Length: > 0 }
                ? string.Join(";", envelope.MessageType)
                : GetStringProperty(message.ApplicationProperties, "MT-MessageType"),
            EnqueueTime = message.EnqueuedTime.UtcDateTime,
            SentTime = message.ScheduledEnqueueTime == default
                ? envelope.SentTime ?? message.EnqueuedTime.DateTime
                : message.ScheduledEnqueueTime.UtcDateTime,
            ContentType = message.ContentType,
            Body = body,
            Headers = SerializeEnvelopeHeaders(headers),
            Host = envelope.Host != null
                ? JsonSerializer.Serialize(envelope.Host)
                : GetStringProperty(message.ApplicationProperties, "MT-Host-Info"),
            CorrelationId = TryParseGuid(envelope.CorrelationId) ?? TryParseGuid(message.CorrelationId),
            ConversationId = TryParseGuid(envelope.ConversationId) ?? TryParseGuid(GetStringProperty(message.ApplicationProperties, "ConversationId")),
            RequestId = TryParseGuid(envelope.RequestId) ?? TryParseGuid(GetStringProperty(message.ApplicationProperties, "RequestId")),
            InitiatorId = TryParseGuid(envelope.InitiatorId) ?? TryParseGuid(GetStringProperty(message.ApplicationProperties, "MT-InitiatorId")),
            SourceAddress = envelope.SourceAddress ?? GetStringProperty(message.ApplicationProperties, "MT-Source-Address"),
            DestinationAddress = envelope.DestinationAddress,
            ResponseAddress = envelope.ResponseAddress ?? GetStringProperty(message.ApplicationProperties, "MT-Response-Address"),
            FaultAddress = envelope.FaultAddress ?? GetStringProperty(message.ApplicationProperties, "MT-Fault-Address"),
            Priority = 0,
            DeliveryCount = message.DeliveryCount,
            MaxDeliveryCount = maxDeliveryCount,
            ExpirationTime = message.ExpiresAt == default ? null : message.ExpiresAt.UtcDateTime,
            RoutingKey = string.Empty,
            PartitionKey = message.PartitionKey,
            TransportHeaders = string.Empty
        };
    }

    /// <summary>
    /// Splits "topic/Subscriptions/name" into its parts, ignoring leading and trailing slashes and
    /// the casing of "Subscriptions"; any other shape returns false with both outputs empty.
    /// </summary>
    static bool TryParseSubscriptionPath(string path, out string topicName, out string subscriptionName)
    {
        topicName = string.Empty;
        subscriptionName = string.Empty;

        if (string.IsNullOrWhiteSpace(path))
            return false;

        // For example, "/orders/Subscriptions/audit/" becomes "orders/Subscriptions/audit", the
        // marker is found at index 6, and the result is topic "orders" and subscription "audit".
        var normalized = path.Trim('/');
        var index = normalized.IndexOf("/Subscriptions/", StringComparison.OrdinalIgnoreCase);
        // An index of 0 or less means there is either no marker or no topic name before it.
        if (index <= 0)
            return false;

        topicName = normalized[..index];
        subscriptionName = normalized[(index + "/Subscriptions/".Length)..];

        // A path that ends right after the marker, such as "orders/Subscriptions/", is rejected
        // because the subscription name is empty.
        return !string.IsNullOrWhiteSpace(topicName) && !string.IsNullOrWhiteSpace(subscriptionName);
    }

    /// <summary>
    /// Only the broker's "entity not found" reason qualifies; other Service Bus failures do not.
    /// </summary>
    static bool IsEntityNotFound(Exception exception)
    {
        return exception is ServiceBusException e && e.Reason == ServiceBusFailureReason.MessagingEntityNotFound;
    }

    /// <summary>
    /// Returns null for an empty body, and a string view of at most the first 4 KiB otherwise.
    /// </summary>
    static string? ReadBody(ServiceBusReceivedMessage message)
    {
        var bytes = message.Body.ToArray();
        if (bytes.Length == 0)
            return null;

        // Only the first MaxBodyLength bytes are kept, so large bodies are shown truncated.
        if (bytes.Length > MaxBodyLength)
            bytes = bytes.Take(MaxBodyLength).ToArray();

        try
        {
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // The same bytes are returned as Base64 if UTF-8 decoding throws.
            return Convert.ToBase64String(bytes);
        }
    }

    /// <summary>
    /// Returns null when the key is missing or its value is null; other values are converted with
    /// ToString.
    /// </summary>
    static string? GetStringProperty(IReadOnlyDictionary<string, object> properties, string key)
    {
        return properties.TryGetValue(key, out var value) ? value?.ToString() : null;
    }

    /// <summary>
    /// Produces a JSON object of header names and string values, or an empty string when there are
    /// no non-null headers.
    /// </summary>
    static string SerializeEnvelopeHeaders(IReadOnlyDictionary<string, object> headers)
    {
        if (headers.Count == 0)
            return string.Empty;

        // Null values are dropped, and the remaining values are converted to strings; keys are
        // compared without regard to case.
        var normalized = headers
            .Where(x => x.Value != null)
            .ToDictionary(x => x.Key, x => x.Value.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        if (normalized.Count == 0)
            return string.Empty;

        return JsonSerializer.Serialize(normalized);
    }

    /// <summary>
    /// Null, empty or malformed text becomes null instead of throwing.
    /// </summary>
    static Guid? TryParseGuid(string? value)
    {
        return Guid.TryParse(value, out var guid) ? guid : null;
    }

    /// <summary>
    /// Builds a GUID from the first 16 bytes of the SHA-256 hash of the text, encoded with
    /// MessageDefaults.Encoding, so the same text always yields the same GUID.
    /// </summary>
    static Guid CreateDeterministicGuid(string value)
    {
        using var hash = SHA256.Create();
        var bytes = hash.ComputeHash(MessageDefaults.Encoding.GetBytes(value));
        var guidBytes = new byte[16];
        Array.Copy(bytes, guidBytes, 16);
        return new Guid(guidBytes);
    }

    /// <summary>
    /// Bounds a value to the range [minimum, maximum]; for example, Clamp(7, 100, 5000) returns 100
    /// and Clamp(300, 100, 5000) returns 300.
    /// </summary>
    static int Clamp(int value, int minimum, int maximum)
    {
        if (value < minimum)
            return minimum;

        return value > maximum ? maximum : value;
    }
}
