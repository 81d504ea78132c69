/*
 * Bundles optional filters by queue name and type, message, consumer and exception type, with
 * optional page and page size, each null when not supplied.
 */
namespace MassTransit.AspNetCore.Contracts;

public class MessageFilterOptions
{
    public string? QueueName { get; set; }
    public string? QueueType { get; set; }
    public string? MessageType { get; set; }
    public string? ConsumerType { get; set; }
    public string? ExceptionType { get; set; }
    public int? Page { get; set; }
    public int? PageSize { get; set; }
}
