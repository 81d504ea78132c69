/*
 * Dashboard telemetry event recording a message's destination, conversation, type and whether it
 * was published.
 */
namespace MassTransit.AspNetCore.Services;

using System;


public record ProducedTelemetryEvent(string BusName, string EndpointName, Uri DestinationAddress, Guid? ConversationId, string MessageType, bool Published)
    : DashboardTelemetryEvent(BusName, EndpointName);
