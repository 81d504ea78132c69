/*
 * Caches Azure Service Bus queue metadata for one host, loaded in bulk from the broker's queue
 * properties and runtime properties and reloaded once MetadataCacheDefaults.MaxAge has passed
 * since the last full load. The listing, count and companion methods share one load task held in a
 * Lazy<Task>, which is replaced when it faulted, was canceled or is stale. The load merges each
 * base queue's error and dead-letter companion counts into that queue's QueueMetadata entry. Get
 * serves one queue from the cache while that entry's own LastUpdated is fresh, and otherwise reads
 * it from the broker and stores it. Every read or write of the sorted dictionary happens under a
 * lock on that dictionary.
 */
using Azure.Messaging.ServiceBus.Administration;
using MassTransit.AzureServiceBusTransport.Configuration;
using MassTransit.Internals;
using MassTransit.Metadata;


namespace MassTransit.AzureServiceBusTransport.Metadata;

public class ServiceBusQueueMetadataCache
{
    /// <summary>
    /// The formatters are read once here. The load is created but not started, because the Lazy
    /// runs nothing until its Value is first read.
    /// </summary>
    public ServiceBusQueueMetadataCache(IServiceBusHostConfiguration hostConfiguration)
    {
        _hostConfiguration = hostConfiguration;
        _errorQueueNameFormatter = _hostConfiguration.Topology.SendTopology.ErrorQueueNameFormatter;
        _deadLetterQueueNameFormatter = _hostConfiguration.Topology.SendTopology.DeadLetterQueueNameFormatter;
        // Sorted with OrdinalIgnoreCase, so paging in GetQueues follows name order, and names that
        // differ only by case share one entry.
        _queues = new SortedDictionary<string, QueueMetadata>(StringComparer.OrdinalIgnoreCase);
        _loadQueueMetadata = ResetLoadQueueMetadata();
    }

    /// <summary>
    /// Null until the first load finishes. If that load finished at time T, any call after T +
    /// MaxAge starts a reload.
    /// </summary>
    bool IsRefreshNeeded => _lastRefreshed is null || _lastRefreshed.Value + MetadataCacheDefaults.MaxAge < DateTime.UtcNow;

    /// <summary>
    /// Paging uses Skip and Take over the name-ordered values. For example, offset 20 and count 10
    /// return the 21st to 30th queues, and an offset past the end returns an empty list.
    /// </summary>
    public async Task<List<QueueMetadata>> GetQueues(int offset, int count, CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingQueues().OrCanceled(cancellationToken).ConfigureAwait(false);

        // The snapshot is taken inside the lock because a running load writes entries one by one.
        // The returned list can then be used without the lock.
        lock (_queues)
            return _queues.Values.Skip(offset).Take(count).ToList();
    }

    public async Task<List<QueueMetadata>> GetQueues(CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingQueues().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_queues)
            return _queues.Values.ToList();
    }

    /// <summary>
    /// Counts only the entries stored so far. Companions removed during a load are not counted.
    /// </summary>
    public async Task<int> GetQueueCount(CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingQueues().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_queues)
            return _queues.Count;
    }

    public async Task<QueueMetadata?> GetErrorQueue(string queueName, CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingQueues().OrCanceled(cancellationToken).ConfigureAwait(false);

        // The lookup does not depend on the refresh above unless the formatted name is itself
        // stored as a base queue. The load never stores the companions it merges.
        var errorQueueName = _errorQueueNameFormatter.FormatErrorQueueName(queueName);

        return await GetCompanionQueue(errorQueueName, cancellationToken).ConfigureAwait(false);
    }

    public async Task<QueueMetadata?> GetDeadLetterQueue(string queueName, CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingQueues().OrCanceled(cancellationToken).ConfigureAwait(false);

        var deadLetterQueueName = _deadLetterQueueNameFormatter.FormatDeadLetterQueueName(queueName);

        return await GetCompanionQueue(deadLetterQueueName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The load folds error and dead-letter queues into their base queue, so a companion is read
    /// from the broker when the cache does not hold it, and is not added to the queue list. A
    /// namespace without the companion gives null.
    /// </summary>
    async Task<QueueMetadata?> GetCompanionQueue(string queueName, CancellationToken cancellationToken)
    {
        // This finds an entry only when the companion name was stored as a base queue, either by a
        // load or by Get.
        lock (_queues)
            if (_queues.TryGetValue(queueName, out var metadata))
                return metadata;

        // When the queue properties come back null, the method returns null without a runtime
        // call.
        var properties = await _hostConfiguration.GetQueue(queueName, cancellationToken).ConfigureAwait(false);
        if (properties is null)
            return null;

        var runtime = await _hostConfiguration.GetQueueRuntimeProperties(queueName, cancellationToken).ConfigureAwait(false);

        // No companion runtimes are passed, so Errored is 0 and DeadLettered falls back to this
        // queue's own dead-letter count. The result is not stored, so every call reads the broker
        // again.
        return CreateQueueMetadata(properties, runtime, null, null, DateTime.UtcNow);
    }

    /// <summary>
    /// The new Lazy is stored in the field before it is returned. Under the default Lazy
    /// thread-safety mode, concurrent first readers of Value share one LoadQueueMetadata task.
    /// </summary>
    Lazy<Task> ResetLoadQueueMetadata()
    {
        return _loadQueueMetadata = new Lazy<Task>(() => LoadQueueMetadata());
    }

    /// <summary>
    /// Fault tolerant. Uses Lazy() and lock while loading. However, need to make sure
    /// when value is faulted to reset lazy so that it can reload with new async call
    /// </summary>
    Task LoadExistingQueues()
    {
        // A finished load is cached by the Lazy like any other result, so a faulted or canceled
        // one, or a finished one once a refresh is due, is replaced here, or every later call
        // would get the same task back.
        var loadQueues = _loadQueueMetadata.Value;
        // This is a double-checked replacement. The outer check avoids the lock on the common
        // path, and the check inside the lock stops two callers that both saw a stale task from
        // starting two loads. A task that is still running is returned as it is, so callers join
        // the load in progress.
        if (loadQueues.IsFaulted || loadQueues.IsCanceled || (loadQueues.IsCompletedSuccessfully && IsRefreshNeeded))
            lock (this)
            {
                loadQueues = _loadQueueMetadata.Value;
                if (loadQueues.IsFaulted || loadQueues.IsCanceled || (loadQueues.IsCompletedSuccessfully && IsRefreshNeeded))
                    loadQueues = ResetLoadQueueMetadata().Value;
            }

        return loadQueues;
    }

    async Task LoadQueueMetadata()
    {
        // The host's Stopping token is used instead of a caller's token, so one caller's
        // cancellation cannot cancel the shared load. Stopping the host leaves the task canceled,
        // and LoadExistingQueues then replaces it on the next call.
        var cancellationToken = _hostConfiguration.ConnectionContextSupervisor.Stopping;
        // Both requests start before either is awaited, so they run at the same time.
        var queuesTask = _hostConfiguration.GetQueues(cancellationToken);
        var queueRuntimesTask = _hostConfiguration.GetQueuesRuntimeProperties(cancellationToken);

        // The time is taken before the awaits, so entry ages are measured from when the requests
        // started.
        var lastUpdated = DateTime.UtcNow;

        // If either request fails, the load task faults and the next call replaces it. The awaits
        // that follow only unwrap results that have already completed.
        await Task.WhenAll(queueRuntimesTask, queuesTask).ConfigureAwait(false);

        var queueProperties = await queuesTask.ConfigureAwait(false);
        var queueRuntimes = await queueRuntimesTask.ConfigureAwait(false);

        // The case-insensitive keys let a companion name that differs in case from the formatter's
        // output still be matched and removed.
        var queuesByName = queueProperties.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        var runtimesByName = queueRuntimes.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);

        // The names are copied to a sorted list before the loop because the loop removes keys from
        // queuesByName. Removing keys while enumerating Keys directly would throw.
        var baseQueueNames = queuesByName.Keys
            .OrderBy(x => x)
            .ToList();

        foreach (var queueName in baseQueueNames)
        {
            // A name already removed as another queue's companion is skipped. Names are walked in
            // sorted order, so a companion is removed before it is reached only when it sorts
            // after its base queue.
            if (!queuesByName.TryGetValue(queueName, out var queue))
                continue;

            // When no runtime entry exists, runtime stays null and the counts become 0.
            runtimesByName.TryGetValue(queueName, out var runtime);

            var errorQueueName = _errorQueueNameFormatter.FormatErrorQueueName(queueName);
            queuesByName.Remove(errorQueueName);
            // When no runtime entry exists for the companion, errorRuntime stays null, which marks
            // error_queue_present as false.
            if (runtimesByName.TryGetValue(errorQueueName, out var errorRuntime))
                runtimesByName.Remove(errorQueueName);

            var deadLetterQueueName = _deadLetterQueueNameFormatter.FormatDeadLetterQueueName(queueName);
            queuesByName.Remove(deadLetterQueueName);
            if (runtimesByName.TryGetValue(deadLetterQueueName, out var deadLetterRuntime))
                runtimesByName.Remove(deadLetterQueueName);

            var metadata = CreateQueueMetadata(queue, runtime, errorRuntime, deadLetterRuntime, lastUpdated);

            // Each entry is written as soon as it is built, so a reader during a load can see some
            // new entries and some old ones. Entries are added or overwritten here and never
            // removed.
            lock (_queues)
                _queues[queueName] = metadata;
        }

        // This is set only after the whole loop finishes. An exception earlier leaves the previous
        // value, so IsRefreshNeeded stays true.
        _lastRefreshed = lastUpdated;
    }

    /// <summary>
    /// Returns only the settings that differ from default create options, plus runtime counts other
    /// than 0. For example, a queue whose lock duration equals the default gets no lock_duration
    /// entry, and a missing runtime counts as 0, so nothing is added for it.
    /// </summary>
    static List<TransportMetadataProperty> GetQueueProperties(
        QueueProperties? queue,
        QueueRuntimeProperties? runtime,
        bool hasErrorQueue,
        bool hasDeadLetterQueue)
    {
        if (queue is null)
            return new List<TransportMetadataProperty>();

        var properties = new List<TransportMetadataProperty>();
        
        // Get default queue options to compare against
        var defaultQueue = DefaultQueueOptions.Value;
        
        // Only include properties that differ from the defaults
        AddIfChanged(properties, "requires_session", queue.RequiresSession, defaultQueue.RequiresSession, 
            "bool", "behavior", transportSpecific: false);
        AddIfChanged(properties, "dead_lettering_on_message_expiration", queue.DeadLetteringOnMessageExpiration, 
            defaultQueue.DeadLetteringOnMessageExpiration, "bool", "behavior", transportSpecific: false);
        AddIfChanged(properties, "enable_partitioning", queue.EnablePartitioning, defaultQueue.EnablePartitioning, 
            "bool", "behavior", transportSpecific: false);
        AddIfChanged(properties, "enable_batched_operations", queue.EnableBatchedOperations, defaultQueue.EnableBatchedOperations, 
            "bool", "behavior", transportSpecific: false);
        AddIfChanged(properties, "requires_duplicate_detection", queue.RequiresDuplicateDetection, defaultQueue.RequiresDuplicateDetection, 
            "bool", "behavior", transportSpecific: false);
        AddIfChanged(properties, "max_delivery_count", queue.MaxDeliveryCount, defaultQueue.MaxDeliveryCount, 
            "number", "limits", transportSpecific: false);
        AddIfChanged(properties, "max_size_in_megabytes", queue.MaxSizeInMegabytes, defaultQueue.MaxSizeInMegabytes, 
            "number", "limits", transportSpecific: false);
        AddIfChanged(properties, "lock_duration", queue.LockDuration, defaultQueue.LockDuration, 
            "timespan", "lifecycle", transportSpecific: false);
        AddIfChanged(properties, "default_message_time_to_live", queue.DefaultMessageTimeToLive, defaultQueue.DefaultMessageTimeToLive, 
            "timespan", "lifecycle", transportSpecific: false);
        AddIfChanged(properties, "auto_delete_on_idle", queue.AutoDeleteOnIdle, defaultQueue.AutoDeleteOnIdle, 
            "timespan", "lifecycle", transportSpecific: false);
        AddIfChanged(properties, "forward_to", queue.ForwardTo, defaultQueue.ForwardTo, 
            "string", "routing", transportSpecific: false);
        AddIfChanged(properties, "forward_dead_lettered_messages_to", queue.ForwardDeadLetteredMessagesTo, defaultQueue.ForwardDeadLetteredMessagesTo, 
            "string", "routing", transportSpecific: false);
        AddIfChanged(properties, "status", queue.Status, defaultQueue.Status, 
            "string", "status", transportSpecific: false);
        AddIfChanged(properties, "active_message_count", runtime?.ActiveMessageCount ?? 0L, 0L, 
            "number", "runtime", transportSpecific: false);
        AddIfChanged(properties, "dead_letter_message_count", runtime?.DeadLetterMessageCount ?? 0L, 0L, 
            "number", "runtime", transportSpecific: false);
        AddIfChanged(properties, "scheduled_message_count", runtime?.ScheduledMessageCount ?? 0L, 0L, 
            "number", "runtime", transportSpecific: false);

        // Transport-specific properties (MassTransit doesn't normalize these)
        AddIfChanged(properties, "error_queue_present", hasErrorQueue, false, 
            "bool", "transport", transportSpecific: true);
        AddIfChanged(properties, "dead_letter_queue_present", hasDeadLetterQueue, false, 
            "bool", "transport", transportSpecific: true);

        return properties;
    }

    static void AddIfChanged<T>(List<TransportMetadataProperty> properties, string key, T? value, T? defaultValue, 
        string valueType, string category, bool transportSpecific)
    {
        // Only include if value is different from default
        if (!EqualityComparer<T>.Default.Equals(value, defaultValue))
        {
            // The comparison uses EqualityComparer<T>.Default, so strings compare ordinally and
            // case-sensitively, value types compare by value, and two nulls are equal and
            // therefore omitted.
            properties.Add(TransportMetadataProperty.Create(key, value, valueType, category, transportSpecific));
        }
    }

    // Cache default queue options to avoid repeated allocations
    static readonly Lazy<CreateQueueOptions> DefaultQueueOptions = new(() => Defaults.GetCreateQueueOptions("__mt-default-queue"));

    /// <summary>
    /// Freshness here uses the entry's own LastUpdated, not the bulk refresh time. A fresh entry
    /// comes back as a completed task without a broker call.
    /// </summary>
    public Task<QueueMetadata> Get(
        string queueName,
        CancellationToken cancellationToken)
    {
        lock (_queues)
        {
            if (_queues.TryGetValue(queueName, out var metadata))
            {
                // The check is strict, so an entry exactly MaxAge old counts as stale and is read
                // again.
                if (metadata.LastUpdated + MetadataCacheDefaults.MaxAge > DateTime.UtcNow)
                    return Task.FromResult(metadata);
            }
        }

        return GetExistingQueue(queueName, cancellationToken);
    }

    async Task<QueueMetadata> GetExistingQueue(string queueName, CancellationToken cancellationToken)
    {
        // A missing queue throws ArgumentException here, while the companion lookups return null
        // instead.
        var properties =
            await _hostConfiguration.GetQueue(queueName, cancellationToken).ConfigureAwait(false)
            ?? throw new ArgumentException($"The queue '{queueName}' was not found.", nameof(queueName));

        var runtime = await _hostConfiguration.GetQueueRuntimeProperties(queueName, cancellationToken).ConfigureAwait(false);

        var lastUpdated = DateTime.UtcNow;

        var errorQueueName = _errorQueueNameFormatter.FormatErrorQueueName(queueName);
        // The four broker reads run one after another. A null companion runtime leaves the
        // matching _present flag false.
        var errorRuntime = await _hostConfiguration.GetQueueRuntimeProperties(errorQueueName, cancellationToken).ConfigureAwait(false);

        var deadLetterQueueName = _deadLetterQueueNameFormatter.FormatDeadLetterQueueName(queueName);
        var deadLetterRuntime = await _hostConfiguration.GetQueueRuntimeProperties(deadLetterQueueName, cancellationToken).ConfigureAwait(false);

        var metadata = CreateQueueMetadata(properties, runtime, errorRuntime, deadLetterRuntime, lastUpdated);

        // The stored entry replaces any older one, so later Get calls within MaxAge are served
        // from the cache.
        lock (_queues)
            _queues[queueName] = metadata;

        return metadata;
    }

    /// <summary>
    /// QueueAutoDelete is 1 for any finite AutoDeleteOnIdle below TimeSpan.MaxValue. DeadLettered
    /// prefers the separate dead-letter queue's active count. For example, with a dead-letter
    /// runtime showing 5 active, the value is 5 even if the base queue's DeadLetterMessageCount is
    /// 12. Without that runtime the value is 12. Locked and the three count fields are always 0.
    /// </summary>
    static QueueMetadata CreateQueueMetadata(
        QueueProperties queue,
        QueueRuntimeProperties? runtime,
        QueueRuntimeProperties? errorRuntime,
        QueueRuntimeProperties? deadLetterRuntime,
        DateTime lastUpdated)
    {
        return new QueueMetadata
        {
            QueueName = queue.Name,
            QueueAutoDelete = queue.AutoDeleteOnIdle < TimeSpan.MaxValue ? 1 : 0,
            Ready = runtime?.ActiveMessageCount ?? 0,
            Locked = 0,
            Scheduled = runtime?.ScheduledMessageCount ?? 0,
            Errored = errorRuntime?.ActiveMessageCount ?? 0,
            DeadLettered = deadLetterRuntime?.ActiveMessageCount ?? runtime?.DeadLetterMessageCount ?? 0,
            ConsumeCount = 0,
            ErrorCount = 0,
            DeadLetterCount = 0,
            QueueMaxDeliveryCount = queue.MaxDeliveryCount,
            Properties = GetQueueProperties(queue, runtime, errorRuntime is not null, deadLetterRuntime is not null),
            LastUpdated = lastUpdated
        };
    }

    readonly IDeadLetterQueueNameFormatter _deadLetterQueueNameFormatter;
    readonly IErrorQueueNameFormatter _errorQueueNameFormatter;
    readonly IServiceBusHostConfiguration _hostConfiguration;
    readonly SortedDictionary<string, QueueMetadata> _queues;
    /// <summary>
    /// Written only at the end of a successful load, and read without a lock by IsRefreshNeeded.
    /// </summary>
    DateTime? _lastRefreshed;
    /// <summary>
    /// Replaced only under lock(this) in LoadExistingQueues, or on construction.
    /// </summary>
    Lazy<Task> _loadQueueMetadata;
}
