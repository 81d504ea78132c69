/*
 * Provides the shared base for SQL transport metadata explorers, which list queues, topics,
 * subscriptions and messages, and purge or requeue messages. The constructor resolves the host
 * configuration and schema once, and GetCapabilities reports which features are supported.
 * Subclasses implement each query and run its database work through Send. Send wraps a callback in
 * a pipe, pushes the pipe through the connection supervisor under the host's retry policy, and
 * then awaits the pipe's result. NormalizeQueueTypeCode turns queue type names into integer codes
 * for subclasses to use.
 */
namespace MassTransit.SqlTransport;

using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using MassTransit.Internals;
using MassTransit.Metadata;
using MassTransit.Serialization;
using MassTransit.Transports;
using MassTransit.Util;
using SqlTransport;
using Middleware;


public abstract class SqlTransportMetadataExplorer :
    BaseTransportMetadataExplorer,
    ITransportMetadataExplorer
{
    readonly ISqlHostConfiguration _hostConfiguration;

    /// <summary>
    /// The factory is invoked exactly once, with busInstance passed through unchecked. A null
    /// factory, a null host configuration or a null schema each throw ArgumentNullException naming
    /// the missing item, so Schema and the connection path are never null afterwards.
    /// </summary>
    protected SqlTransportMetadataExplorer(IBusInstance busInstance, Func<IBusInstance, (ISqlHostConfiguration HostConfiguration, string Schema)> hostConfigurationFactory)
    {
        if (hostConfigurationFactory == null)
            throw new ArgumentNullException(nameof(hostConfigurationFactory));
        (ISqlHostConfiguration hostConfiguration, string schema) = hostConfigurationFactory(busInstance);
        if (hostConfiguration == null)
            throw new ArgumentNullException(nameof(hostConfiguration));
        if (schema == null)
            throw new ArgumentNullException(nameof(schema));
        _hostConfiguration = hostConfiguration;
        Schema = schema;
    }

    protected string Schema { get; }

    /// <summary>
    /// Virtual so a subclass can report a narrower feature set. The label strings are display names
    /// for sources and subscriptions, which this transport calls topics.
    /// </summary>
    public virtual TransportMetadataCapabilities GetCapabilities()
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
            QueuePurge = true,
            MessageSummary = true,
            MessageRequeue = true,
            BulkMessageRequeue = true,
            MessageArchive = true,
        };
    }

    /// <summary>
    /// Paging defaults are page 1 with 20 items per page, and they are shared by every listing
    /// method below.
    /// </summary>
    public abstract Task<QueueMetadataResult> GetQueues(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);
    public abstract Task<QueueMetadata> GetQueue(string queueName, CancellationToken cancellationToken = default);

    public abstract Task<SourceMetadataResult> GetSources(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);
    public abstract Task<SourceMetadata> GetSource(string sourceName, CancellationToken cancellationToken = default);

    public abstract Task<SubscriptionMetadataResult> GetSubscriptions(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);
    public abstract Task<SubscriptionMetadataResult> GetQueueSubscriptions(string queueName, int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    public abstract Task<TransportMessageMetadataResult> GetMessages(string queueName = null, string queueType = null, int page = 1, int pageSize = 20,
        CancellationToken cancellationToken = default, MessageFilterSpecification filterSpecification = default);

    public abstract Task<TransportMessageMetadataResult> GetQueueMessages(string queueName, string queueType = null, int page = 1, int pageSize = 20, CancellationToken cancellationToken = default,
        MessageFilterSpecification filterSpecification = default);

    public abstract Task<TransportMessageSummaryMetadata> GetMessageSummary(string queueName = null, CancellationToken cancellationToken = default);

    public abstract Task<int> PurgeQueue(string queueName, string queueType = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default target "queue" maps to code 1 in NormalizeQueueTypeCode.
    /// </summary>
    public abstract Task<int> RequeueMessage(long messageDeliveryId, string targetQueueType = "queue", CancellationToken cancellationToken = default);

    public abstract Task<int> RequeueMessages(string queueName, string sourceQueueType, int messageCount, string targetQueueType = "queue", CancellationToken cancellationToken = default);

    /// <summary>
    /// Blank input and unrecognised names both return null, so a caller cannot tell them apart.
    /// Example: " Dead-Letter " is trimmed and lowercased to "dead-letter" and returns 3,
    /// "DeadLetter" also returns 3, and "errors" returns null.
    /// </summary>
    protected static int? NormalizeQueueTypeCode(string queueType)
    {
        if (string.IsNullOrWhiteSpace(queueType))
            return default;

        var normalized = queueType.Trim().ToLowerInvariant();

        return normalized switch
        {
            "queue" => 1,
            "error" => 2,
            "dead-letter" or "deadletter" => 3,
            "archive" => 4,
            _ => null
        };
    }

    /// <summary>
    /// The retry policy re-sends the pipe while attempts fail, and it takes the supervisor's
    /// Stopping token into account. A failed callback rethrows into that policy. Only after the
    /// supervisor send completes is the result from a successful attempt read from the pipe's
    /// Completed task.
    /// </summary>
    protected async Task<T> Send<T>(Func<ConnectionContext, Task<T>> callback, CancellationToken cancellationToken)
    {
        var pipe = new QueryPipe<T>(callback);

        await _hostConfiguration.Retry(() => _hostConfiguration.ConnectionContextSupervisor.Send(pipe, cancellationToken), cancellationToken,
            _hostConfiguration.ConnectionContextSupervisor.Stopping).ConfigureAwait(false);

        return await pipe.Completed.ConfigureAwait(false);
    }


    /// <summary>
    /// Adapts a result-returning callback to the supervisor's IPipe interface and captures the
    /// callback's value for Send to read.
    /// </summary>
    class QueryPipe<T> :
        IPipe<ConnectionContext>
    {
        readonly Func<ConnectionContext, Task<T>> _callback;
        readonly TaskCompletionSource<T> _completed;

        public QueryPipe(Func<ConnectionContext, Task<T>> callback)
        {
            _callback = callback;

            _completed = TaskUtil.GetTask<T>();
        }

        public Task<T> Completed => _completed.Task;

        public async Task Send(ConnectionContext context)
        {
            try
            {
                var result = await _callback(context).ConfigureAwait(false);

                // TrySetResult keeps the first result and does not throw if the pipe is sent again
                // after completing.
                _completed.TrySetResult(result);
            }
            catch (Exception)
            {
                // Rethrow so the supervisor and the retry policy treat the attempt as failed.
                throw;
            }
        }

        public void Probe(ProbeContext context)
        {
        }
    }


    /// <summary>
    /// A row shape for subclasses: one overall total plus a count for each of the four categories
    /// that NormalizeQueueTypeCode recognises.
    /// </summary>
    protected class MessageCountRow
    {
        public long TotalMessages { get; set; }
        public long QueueMessages { get; set; }
        public long ArchiveMessages { get; set; }
        public long ErrorMessages { get; set; }
        public long DeadLetterMessages { get; set; }
    }


    /// <summary>
    /// A per-queue row shape holding scheduled and locked message counts for subclasses to fill.
    /// </summary>
    protected class QueueCountRow
    {
        public long ScheduledMessages { get; set; }
        public long LockedMessages { get; set; }
    }
}
