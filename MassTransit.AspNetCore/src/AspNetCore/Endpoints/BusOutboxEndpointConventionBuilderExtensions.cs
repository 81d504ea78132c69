using Microsoft.AspNetCore.Builder;


namespace MassTransit.AspNetCore.Endpoints;

/// <summary>
/// Extensions for <see cref="IEndpointConventionBuilder"/>.
/// </summary>
public static class BusOutboxEndpointConventionBuilderExtensions
{
    /// <summary>
    /// Enables the bus outbox for the endpoint.
    /// </summary>
    public static TBuilder EnableBusOutbox<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
    {
        // Adds endpoint metadata that BusOutboxMiddleware reads to turn the outbox on for this
        // endpoint, overriding EnabledByDefault.
        builder.WithMetadata(new EnableBusOutboxAttribute());

        return builder;
    }

    /// <summary>
    /// Disables the bus outbox for the endpoint.
    /// </summary>
    public static TBuilder DisableBusOutbox<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
    {
        // This metadata outranks EnableBusOutbox when both are present on the same endpoint.
        builder.WithMetadata(new DisableBusOutboxAttribute());

        return builder;
    }
}
