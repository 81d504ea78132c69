/*
 * Keeps an in-memory view of Service Bus subscriptions, grouped by topic, for metadata queries.
 * The topic list comes from the topic metadata cache. Each subscription's definition, runtime
 * counts and rules are read through the host configuration and turned into SubscriptionMetadata. A
 * full reload is shared through a lazily started task and is run again once the last one is older
 * than MetadataCacheDefaults.MaxAge. Single lookups can fetch and store one subscription on their
 * own. Every read and write of the topic map happens under a lock on that map, and no lock is held
 * across an await.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus.Administration;
using MassTransit.AzureServiceBusTransport.Configuration;
using MassTransit.Internals;
using MassTransit.Metadata;


namespace MassTransit.AzureServiceBusTransport.Metadata;

public class ServiceBusSubscriptionMetadataCache
{
    private readonly string _endpointPrefix;
    readonly IServiceBusHostConfiguration _hostConfiguration;
    readonly ServiceBusTopicMetadataCache _topicMetadataCache;
    /// <summary>
    /// Keyed by topic name, ignoring case, and sorted, so listing and paging walk topics and their
    /// subscriptions in a stable alphabetical order.
    /// </summary>
    private readonly SortedDictionary<string, SubscriptionEntry> _topics;
    DateTime? _lastRefreshed;
    Lazy<Task> _loadSubscriptionMetadata;

    public ServiceBusSubscriptionMetadataCache(IServiceBusHostConfiguration hostConfiguration, ServiceBusTopicMetadataCache topicMetadataCache)
    {
        _hostConfiguration = hostConfiguration;
        _topicMetadataCache = topicMetadataCache;

        _topics = new SortedDictionary<string, SubscriptionEntry>(StringComparer.OrdinalIgnoreCase);

        _loadSubscriptionMetadata = ResetLoadSubscriptionMetadata();

        _endpointPrefix = _hostConfiguration.Settings.ServiceUri.ToString().TrimEnd('/') + "/";
    }

    /// <summary>
    /// True before the first full load finishes, because _lastRefreshed is only set at its end, and
    /// again once that load is older than MaxAge.
    /// </summary>
    bool IsRefreshNeeded => _lastRefreshed == null || _lastRefreshed.Value + MetadataCacheDefaults.MaxAge < DateTime.UtcNow;

    /// <summary>
    /// Paging runs over the flattened, sorted list, so offset 2 and count 3 return the third to
    /// fifth subscriptions across all topics. The caller's token only stops the wait; the shared
    /// load keeps running under the supervisor's Stopping token.
    /// </summary>
    public async Task<List<SubscriptionMetadata>> GetSubscriptions(int offset, int count, CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingSubscriptions().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_topics)
        {
            return _topics.Values.SelectMany(x => x.Subscriptions.Values).Skip(offset).Take(count).ToList();
        }
    }

    public async Task<List<SubscriptionMetadata>> GetSubscriptions(CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingSubscriptions().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_topics)
        {
            return _topics.Values.SelectMany(x => x.Subscriptions.Values).ToList();
        }
    }

    /// <summary>
    /// Counts what is cached after any due reload, including subscriptions added by single lookups.
    /// </summary>
    public async Task<int> GetSubscriptionCount(CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingSubscriptions().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_topics)
        {
            return _topics.Values.Sum(x => x.Subscriptions.Count);
        }
    }

    /// <summary>
    /// Unlike Get, this first waits for a due full reload. It then serves the cached entry only
    /// while it is younger than MaxAge, and otherwise fetches that one subscription again.
    /// </summary>
    public async Task<SubscriptionMetadata> GetSubscription(string topicName, string subscriptionName, CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingSubscriptions().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_topics)
        {
            if (_topics.TryGetValue(topicName, out var topicEntry) && topicEntry.Subscriptions.TryGetValue(subscriptionName, out var subscription)
                && subscription.LastUpdated + MetadataCacheDefaults.MaxAge > DateTime.UtcNow)
                return subscription;
        }

        return await GetExistingSubscription(topicName, subscriptionName, cancellationToken).ConfigureAwait(false);
    }

    Lazy<Task> ResetLoadSubscriptionMetadata()
    {
        // Stores the new Lazy in the field as well as returning it. The default Lazy mode lets
        // only one caller start LoadSubscriptionMetadata for each instance.
        return _loadSubscriptionMetadata = new Lazy<Task>(() => LoadSubscriptionMetadata());
    }

    /// <summary>
    /// Returns the shared load task, replacing it when it faulted or was canceled, or finished and a
    /// refresh is due, so a failed or stale load is run again while a running one is reused. The
    /// second check under the lock keeps two callers that both saw such a task from each creating a
    /// new load.
    /// </summary>
    Task LoadExistingSubscriptions()
    {
        var task = _loadSubscriptionMetadata.Value;
        if (task.IsFaulted || task.IsCanceled || (task.IsCompletedSuccessfully && IsRefreshNeeded))
            lock (this)
            {
                task = _loadSubscriptionMetadata.Value;

                if (task.IsFaulted || task.IsCanceled || (task.IsCompletedSuccessfully && IsRefreshNeeded))
                    task = ResetLoadSubscriptionMetadata().Value;
            }

        return task;
    }

    async Task LoadSubscriptionMetadata()
    {
        // The load is shared by callers with different tokens, so it is tied to the connection
        // supervisor's stopping signal rather than to any one caller.
        var cancellationToken = _hostConfiguration.ConnectionContextSupervisor.Stopping;

        var topics = await _topicMetadataCache.GetTopics(cancellationToken).ConfigureAwait(false);

        // One timestamp is taken for the whole pass, so every subscription loaded here ages out
        // together. Topics and subscriptions deleted from the namespace are dropped, so the map
        // is filled anew.
        var lastUpdated = DateTime.UtcNow;
        lock (_topics)
            _topics.Clear();

        foreach (var topic in topics)
        {
            SubscriptionEntry topicEntry;
            lock (_topics)
            {
                if (!_topics.TryGetValue(topic.SourceName, out topicEntry))
                {
                    topicEntry = new SubscriptionEntry();
                    _topics[topic.SourceName] = topicEntry;
                }
            }

            // Definitions and runtime properties for one topic are requested together. Topics are
            // processed one after another, and rules are read one subscription at a time.
            var subscriptions = _hostConfiguration.GetSubscriptions(topic.SourceName, cancellationToken);
            var runtimes = _hostConfiguration.GetSubscriptionsRuntimeProperties(topic.SourceName, cancellationToken);
            await Task.WhenAll(runtimes, subscriptions).ConfigureAwait(false);

            var subscriptionProperties = await subscriptions.ConfigureAwait(false);
            // A subscription with no runtime entry gets a null runtime, which leaves its message
            // counts null in the metadata.
            var runtimeByName = (await runtimes.ConfigureAwait(false)).ToDictionary(x => x.SubscriptionName, StringComparer.OrdinalIgnoreCase);

            foreach (var subscription in subscriptionProperties)
            {
                // Subscriptions fetched on their own during this pass are left as they are; this
                // pass only adds names not yet present.
                bool isCached;
                lock (_topics)
                    isCached = topicEntry.Subscriptions.TryGetValue(subscription.SubscriptionName, out _);

                if (!isCached)
                {
                    runtimeByName.TryGetValue(subscription.SubscriptionName, out var runtime);
                    var rules = await _hostConfiguration.GetSubscriptionRules(topic.SourceName, subscription.SubscriptionName, cancellationToken).ConfigureAwait(false);
                    var metadata = CreateSubscriptionMetadata(subscription, runtime, rules, lastUpdated);

                    lock (_topics)
                        topicEntry.Subscriptions[subscription.SubscriptionName] = metadata;
                }
            }
        }

        // Set only once every topic is read, so callers during the load wait for it.
        _lastRefreshed = lastUpdated;
    }

    /// <summary>
    /// Answers from the map without waiting for a full reload. An entry that is missing or older
    /// than MaxAge is fetched on its own.
    /// </summary>
    public Task<SubscriptionMetadata> Get(string topicName, string subscriptionName, CancellationToken cancellationToken)
    {
        lock (_topics)
        {
            if (_topics.TryGetValue(topicName, out var topicEntry) && topicEntry.Subscriptions.TryGetValue(subscriptionName, out var subscription)
                && subscription.LastUpdated + MetadataCacheDefaults.MaxAge > DateTime.UtcNow)
                return Task.FromResult(subscription);
        }

        return GetExistingSubscription(topicName, subscriptionName, cancellationToken);
    }

    /// <summary>
    /// Reads one subscription straight from the namespace and throws ArgumentException when it does
    /// not exist. It creates the topic entry if needed and replaces any cached copy, so the result
    /// is also served to later lookups.
    /// </summary>
    async Task<SubscriptionMetadata> GetExistingSubscription(string topicName, string subscriptionName, CancellationToken cancellationToken)
    {
        var subscription = await _hostConfiguration.GetSubscription(topicName, subscriptionName, cancellationToken).ConfigureAwait(false);
        if (subscription == null)
            throw new ArgumentException($"The subscription '{subscriptionName}' was not found on topic '{topicName}'.", nameof(subscriptionName));

        var runtime = await _hostConfiguration.GetSubscriptionRuntimeProperties(topicName, subscriptionName, cancellationToken).ConfigureAwait(false);
        var rules = await _hostConfiguration.GetSubscriptionRules(topicName, subscriptionName, cancellationToken).ConfigureAwait(false);
        var lastUpdated = DateTime.UtcNow;
        var metadata = CreateSubscriptionMetadata(subscription, runtime, rules, lastUpdated);
        lock (_topics)
        {
            if (!_topics.TryGetValue(topicName, out var topicEntry))
            {
                topicEntry = new SubscriptionEntry();
                _topics[topicName] = topicEntry;
            }

            topicEntry.Subscriptions[subscriptionName] = metadata;
        }

        return metadata;
    }

    /// <summary>
    /// Classifies where messages go. An empty forward target gives "subscription", a target found
    /// in the topic metadata cache gives "topic", and any other target gives "queue".
    /// </summary>
    SubscriptionMetadata CreateSubscriptionMetadata(SubscriptionProperties subscription, SubscriptionRuntimeProperties runtime, List<RuleProperties> rules, DateTime lastUpdated)
    {
        string destinationName = NormalizeEntityPath(subscription.ForwardTo);
        string destinationType = string.IsNullOrWhiteSpace(destinationName)
            ? "subscription"
            : _topicMetadataCache.GetCached(destinationName) != null
                ? "topic"
                : "queue";

        return new SubscriptionMetadata
        {
            SourceName = subscription.TopicName,
            DestinationType = destinationType,
            DestinationName = destinationName,
            SubscriptionName = subscription.SubscriptionName,
            SubscriptionType = GetSubscriptionType(rules),
            RoutingKey = string.Empty,
            ActiveMessageCount = runtime?.ActiveMessageCount,
            DeadLetterMessageCount = runtime?.DeadLetterMessageCount,
            Properties = GetSubscriptionProperties(subscription, runtime),
            LastUpdated = lastUpdated
        };
    }

    /// <summary>
    /// Lists only settings that differ from a default CreateSubscriptionOptions, plus non-zero
    /// runtime counts. A subscription with MaxDeliveryCount equal to the default and 5 active
    /// messages yields just "active_message_count".
    /// </summary>
    private static List<TransportMetadataProperty> GetSubscriptionProperties(
        SubscriptionProperties subscription,
        SubscriptionRuntimeProperties runtime)
    {
        if (subscription == null)
            return [];

        var properties = new List<TransportMetadataProperty>();
        var defaults = DefaultSubscriptionOptions.Value;

        AddIfChanged(properties, "requires_session", subscription.RequiresSession, defaults.RequiresSession, "bool", "behavior");
        AddIfChanged(properties, "dead_lettering_on_message_expiration", subscription.DeadLetteringOnMessageExpiration, defaults.DeadLetteringOnMessageExpiration,
            "bool", "behavior");
        AddIfChanged(properties, "enable_batched_operations", subscription.EnableBatchedOperations, defaults.EnableBatchedOperations, "bool", "behavior");
        AddIfChanged(properties, "max_delivery_count", subscription.MaxDeliveryCount, defaults.MaxDeliveryCount, "number", "limits");
        AddIfChanged(properties, "lock_duration", subscription.LockDuration, defaults.LockDuration, "timespan", "lifecycle");
        AddIfChanged(properties, "default_message_time_to_live", subscription.DefaultMessageTimeToLive, defaults.DefaultMessageTimeToLive,"timespan", "lifecycle");
        AddIfChanged(properties, "auto_delete_on_idle", subscription.AutoDeleteOnIdle, defaults.AutoDeleteOnIdle, "timespan", "lifecycle");
        AddIfChanged(properties, "forward_to", subscription.ForwardTo, defaults.ForwardTo, "string", "routing");
        AddIfChanged(properties, "forward_dead_lettered_messages_to", subscription.ForwardDeadLetteredMessagesTo, defaults.ForwardDeadLetteredMessagesTo,"string", "routing");
        AddIfChanged(properties, "status", subscription.Status, defaults.Status, "string", "status");

        // A missing runtime counts as 0, so it adds nothing here.
        AddIfChanged(properties, "active_message_count", runtime?.ActiveMessageCount ?? 0L, 0L, "number", "runtime");
        AddIfChanged(properties, "dead_letter_message_count", runtime?.DeadLetterMessageCount ?? 0L, 0L, "number", "runtime");

        return properties;
    }

    /// <summary>
    /// Compares with EqualityComparer&lt;T&gt;.Default, so TimeSpan and enum values are compared by
    /// value and two null strings count as equal.
    /// </summary>
    private static void AddIfChanged<T>(
        List<TransportMetadataProperty> properties,
        string key,
        T value,
        T defaultValue,
        string valueType,
        string category,
        bool transportSpecific = false)
    {
        if (EqualityComparer<T>.Default.Equals(value, defaultValue))
            return;

        properties.Add(TransportMetadataProperty.Create(key, value, valueType, category, transportSpecific));
    }

    string NormalizeEntityPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return uri.AbsolutePath.Trim('/');

        var trimmed = value.Trim().Trim('/');
        // Compared ignoring case, matching the case-insensitive keys used for names elsewhere in
        // this cache.
        if (trimmed.StartsWith(_endpointPrefix, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[_endpointPrefix.Length..].Trim('/');

        return trimmed;
    }

    /// <summary>
    /// With no rules the subscription receives nothing, so it is reported like all-false rules.
    /// Examples: one SQL rule and one correlation rule give "MIXED"; two match-all rules give
    /// "ALL".
    /// </summary>
    static string GetSubscriptionType(IList<RuleProperties> rules)
    {
        if (rules.Count == 0)
            return "NONE";

        // TrueRuleFilter and FalseRuleFilter derive from SqlRuleFilter in the Azure SDK, so these checks
        // must stay before the SQL check or match-all and match-none rules would be reported as SQL.
        if (rules.All(x => x.Filter is TrueRuleFilter))
            return "ALL";

        if (rules.All(x => x.Filter is FalseRuleFilter))
            return "NONE";

        if (rules.All(x => x.Filter is SqlRuleFilter))
            return "SQL";

        if (rules.All(x => x.Filter is CorrelationRuleFilter))
            return "CORRELATION";

        return "MIXED";
    }

    /// <summary>
    /// Built once on first use. Only its default property values are read, as the baseline for
    /// GetSubscriptionProperties.
    /// </summary>
    static readonly Lazy<CreateSubscriptionOptions> DefaultSubscriptionOptions = new(() => new CreateSubscriptionOptions("__mt-default-topic", "__mt-default-subscription"));

    /// <summary>
    /// Holds one topic's subscriptions keyed by name, ignoring case and sorted. It is only read or
    /// changed under the lock on _topics.
    /// </summary>
    class SubscriptionEntry
    {
        public SubscriptionEntry()
        {
            Subscriptions = new SortedDictionary<string, SubscriptionMetadata>(StringComparer.OrdinalIgnoreCase);
        }

        public SortedDictionary<string, SubscriptionMetadata> Subscriptions { get; }
    }
}
