namespace MassTransit.Transports;


public static class EndpointAddressExtensions
{
    /// <summary>
    /// The endpoint name an address points to: its last path segment, query left out, so
    /// "sb://host/orders" and "queue:orders" both give "orders". Null when the address has no path.
    /// </summary>
    public static string? GetEndpointName(this Uri address)
    {
        var path = address.IsAbsoluteUri ? address.AbsolutePath : address.OriginalString.Split('?')[0];

        return path.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
    }
}
