namespace MassTransit.AzureServiceBusTransport.Metadata;

using Azure.Messaging.ServiceBus.Administration;
using Configuration;
using Internals;


/// <summary>
/// The namespace's topics as sources, loaded all at once and read again from the broker once
/// MaxAge has passed.
/// </summary>
public class ServiceBusTopicMetadataCache
{
    readonly IServiceBusHostConfiguration _hostConfiguration;
    readonly SortedDictionary<string, SourceMetadata> _topics;
    DateTime? _lastRefreshed;
    Lazy<Task> _loadTopicMetadata;

    public ServiceBusTopicMetadataCache(IServiceBusHostConfiguration hostConfiguration)
    {
        _hostConfiguration = hostConfiguration;
        // Sorted and case-insensitive, so paging is stable and lookups ignore the casing of names.
        _topics = new SortedDictionary<string, SourceMetadata>(StringComparer.OrdinalIgnoreCase);
        _loadTopicMetadata = ResetLoadTopicMetadata();
    }

    bool IsRefreshNeeded => _lastRefreshed is null || _lastRefreshed.Value + MetadataCacheDefaults.MaxAge < DateTime.UtcNow;

    public async Task<int> GetTopicCount(CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingTopics().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_topics)
            return _topics.Count;
    }

    public async Task<List<SourceMetadata>> GetTopics(int offset, int count, CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingTopics().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_topics)
            return _topics.Values.Skip(offset).Take(count).ToList();
    }

    public async Task<IEnumerable<SourceMetadata>> GetTopics(CancellationToken cancellationToken)
    {
        if (IsRefreshNeeded)
            await LoadExistingTopics().OrCanceled(cancellationToken).ConfigureAwait(false);

        lock (_topics)
            return _topics.Values.ToList();
    }

    /// <summary>
    /// A cached topic is used while the last load is fresh; otherwise this one topic is read from the
    /// broker. An unknown topic raises ArgumentException.
    /// </summary>
    public async Task<SourceMetadata> Get(string topicName, CancellationToken cancellationToken)
    {
        if (!IsRefreshNeeded)
        {
            lock (_topics)
            {
                if (_topics.TryGetValue(topicName, out var metadata))
                    return metadata;
            }
        }

        var topic = await _hostConfiguration.GetTopic(topicName, cancellationToken).ConfigureAwait(false)
            ?? throw new ArgumentException($"The topic '{topicName}' was not found.", nameof(topicName));

        var source = CreateSourceMetadata(topic);

        lock (_topics)
            _topics[topic.Name] = source;

        return source;
    }

    /// <summary>
    /// Reads only what is cached, so null also means no load has run yet.
    /// </summary>
    public SourceMetadata? GetCached(string topicName)
    {
        lock (_topics)
            return _topics.TryGetValue(topicName, out var metadata) ? metadata : null;
    }

    Lazy<Task> ResetLoadTopicMetadata()
    {
        return _loadTopicMetadata = new Lazy<Task>(() => LoadTopicMetadata());
    }

    /// <summary>
    /// A faulted or canceled load is replaced, and so is a finished one once MaxAge has passed, so
    /// the next call loads again instead of getting the same task back. A running load is shared.
    /// </summary>
    Task LoadExistingTopics()
    {
        var loadTopics = _loadTopicMetadata.Value;
        if (IsReplaceNeeded(loadTopics))
            lock (this)
            {
                loadTopics = _loadTopicMetadata.Value;
                if (IsReplaceNeeded(loadTopics))
                    loadTopics = ResetLoadTopicMetadata().Value;
            }

        return loadTopics;
    }

    bool IsReplaceNeeded(Task load)
    {
        return load.IsFaulted || load.IsCanceled || (load.IsCompletedSuccessfully && IsRefreshNeeded);
    }

    async Task LoadTopicMetadata()
    {
        // The load is shared by every caller, so it runs on the host's stopping token; callers stop
        // waiting through OrCanceled.
        var cancellationToken = _hostConfiguration.ConnectionContextSupervisor.Stopping;
        var lastUpdated = DateTime.UtcNow;

        var topics = await _hostConfiguration.GetTopics(cancellationToken).ConfigureAwait(false);

        // Topics deleted from the namespace are dropped, so the map is replaced as a whole.
        lock (_topics)
        {
            _topics.Clear();
            foreach (var topic in topics)
                _topics[topic.Name] = CreateSourceMetadata(topic);
        }

        _lastRefreshed = lastUpdated;
    }

    static SourceMetadata CreateSourceMetadata(TopicProperties topic)
    {
        return new SourceMetadata
        {
            SourceName = topic.Name,
            SourceType = "topic"
        };
    }
}
