namespace MassTransit.Metadata;


/// <summary>
/// What the dashboard can show of a bus: its transport's capabilities, and what the bus itself holds.
/// </summary>
public class BusMetadataCapabilities :
    TransportMetadataCapabilities
{
    public bool Jobs { get; set; }
    public bool StateMachineGraph { get; set; }
    public bool Metrics { get; set; }
    public bool Flow { get; set; }
}
