namespace MassTransit.Metadata;


/// <summary>
/// A transport source, named and with an optional type.
/// </summary>
public class SourceMetadata
{
    public string SourceName { get; set; }
    public string? SourceType { get; set; }
}
