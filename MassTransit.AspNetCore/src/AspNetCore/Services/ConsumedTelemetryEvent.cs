/*
 * Carries the details of one consumed message, including timing, addresses, conversation and fault
 * flag, for dashboard metrics and flow recording.
 */
namespace MassTransit.AspNetCore.Services;

public record ConsumedTelemetryEvent(
    string BusName,
    string EndpointName,
    string ComponentName,
    string Category,
    TimeSpan Duration,
    DateTime? SentTime,
    Uri? InputAddress,
    Uri? SourceAddress,
    Uri? DestinationAddress,
    Guid? ConversationId,
    string? MessageType,
    bool Faulted) : DashboardTelemetryEvent(BusName, EndpointName);
