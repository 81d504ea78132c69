/*
 * Records what is known of one bus as it is configured and started. Endpoint and message metadata
 * are created on first request and then reused. Each collection is guarded by its own lock, so
 * callers on different threads get one instance per name or type.
 */
namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// What is known of one bus: its endpoints by name, the message types it uses and the host it runs on.
/// </summary>
public class BusMetadata
{
    /// <summary>
    /// Looked up by name; _endpointList keeps the same endpoints in insertion order, and both
    /// change only under the lock on this dictionary.
    /// </summary>
    readonly Dictionary<string, ReceiveEndpointMetadata> _endpoints = new();
    readonly List<ReceiveEndpointMetadata> _endpointList = new();
    readonly Dictionary<Type, MessageMetadata> _messageTypes = new();

    public BusMetadata(Type busType, string busName)
    {
        BusType = busType;
        BusName = busName;
        // Taken from local time, with its offset, when the metadata is built.
        Created = DateTimeOffset.Now;
        Capabilities = new BusMetadataCapabilities();
        Host = new HostMetadata();
    }

    public Type BusType { get; }
    public string BusName { get; }
    public DateTimeOffset Created { get; }
    public DateTimeOffset? Configured { get; set; }
    public DateTimeOffset? Started { get; set; }
    public Uri? HostAddress { get; set; }
    public IReadOnlyDictionary<string, string>? HostProperties { get; set; }
    public BusMetadataCapabilities Capabilities { get; }
    public HostMetadata Host { get; }

    public IEnumerable<ReceiveEndpointMetadata> Endpoints
    {
        get
        {
            // Copies the list under the lock, so callers can enumerate while endpoints are still
            // being added.
            lock (_endpoints)
                return _endpointList.ToArray();
        }
    }

    public MessageMetadata GetMessageMetadata<T>()
        where T : class
    {
        return GetMessageMetadata(typeof(T));
    }

    public MessageMetadata GetMessageMetadata(Type messageType)
    {
        lock (_messageTypes)
        {
            if (!_messageTypes.TryGetValue(messageType, out var metadata))
            {
                metadata = new MessageMetadata(messageType, TypeCache.GetShortName(messageType));
                _messageTypes.Add(messageType, metadata);
            }

            return metadata;
        }
    }

    /// <summary>
    /// Returns the endpoint of this name, calling the factory only when there is none yet.
    /// </summary>
    public ReceiveEndpointMetadata GetEndpoint(string name, Func<string, ReceiveEndpointMetadata> factory)
    {
        lock (_endpoints)
        {
            if (!_endpoints.TryGetValue(name, out var endpoint))
            {
                // The factory runs while the lock is held, so other callers for any name wait
                // until it returns.
                endpoint = factory(name);
                _endpoints.Add(name, endpoint);
                _endpointList.Add(endpoint);
            }

            return endpoint;
        }
    }
}
