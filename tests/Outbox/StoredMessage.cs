/*
 * A test implementation of OutboxMessageContext with init-only properties. Its defaults make a
 * bare new StoredMessage() usable: a fresh MessageId, a JSON content type, an empty type list,
 * empty stub headers and no properties. Tests set only the fields they check.
 */
namespace MassTransit.Tests.Outbox;

using MassTransit.Serialization;
using Stubs.Bus;


/// <summary>
/// A message as an outbox store hands it back.
/// </summary>
public class StoredMessage :
    OutboxMessageContext
{
    /// <summary>
    /// Each instance draws its own id, and the pipe test compares the context's MessageId against
    /// it.
    /// </summary>
    public Guid MessageId { get; init; } = Guid.NewGuid();
    public Guid? RequestId { get; init; }
    public Guid? CorrelationId { get; init; }
    public Guid? ConversationId { get; init; }
    public Guid? InitiatorId { get; init; }
    public Uri? SourceAddress { get; init; }
    public Uri? DestinationAddress { get; init; }
    public Uri? ResponseAddress { get; init; }
    public Uri? FaultAddress { get; init; }
    public DateTime? ExpirationTime { get; init; }
    public string ContentType { get; init; } = "application/json";
    /// <summary>
    /// Holds message type names separated by ';'.
    /// </summary>
    public string MessageType { get; init; } = "";
    public Headers Headers { get; init; } = new StubHeaders();
    public IReadOnlyDictionary<string, object> Properties { get; init; } = new Dictionary<string, object>();
}
