namespace MassTransit.Metadata;


/// <summary>
/// Which fault groups to list, read from the query string.
/// </summary>
public class FaultGroupFilterSpecification
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public int MaxScanCount { get; set; }
    public string? QueueName { get; set; }
    public string? MessageId { get; set; }
    public string? ConsumerType { get; set; }
    public string? MessageType { get; set; }
    public string? ExceptionType { get; set; }
}
