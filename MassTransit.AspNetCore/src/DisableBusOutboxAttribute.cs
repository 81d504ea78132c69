using System;

namespace MassTransit
{
    /// Disables bus outbox dispatch behavior for a consumer, consumer method, endpoint, or message facet.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class DisableBusOutboxAttribute :
        Attribute
    {
    }
}
