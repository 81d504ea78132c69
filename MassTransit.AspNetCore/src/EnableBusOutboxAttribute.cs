using System;

namespace MassTransit
{
    /// Enables bus outbox dispatch behavior for a consumer, consumer method, endpoint, or message facet.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class EnableBusOutboxAttribute :
        Attribute
    {
    }
}
