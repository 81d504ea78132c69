namespace MassTransit.Context;

using System.Collections.Generic;


/// <summary>
/// A send context whose transport keeps properties of its own beside the headers.
/// </summary>
public interface TransportSendContext :
    SendContext
{
    void ReadPropertiesFrom(IReadOnlyDictionary<string, object> properties);
}
