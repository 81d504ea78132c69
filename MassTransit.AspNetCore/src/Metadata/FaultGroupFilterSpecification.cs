namespace MassTransit.Metadata;


/// <summary>
/// Which fault groups to list, read from the query string; every value is optional, and paging falls
/// back to page 1 of 20 items.
/// </summary>
public record FaultGroupFilterSpecification(
    int Page = 1,
    int PageSize = 20,
    int MaxScanCount = 0,
    string QueueName = null,
    string MessageId = null,
    string ConsumerType = null,
    string MessageType = null,
    string ExceptionType = null);
