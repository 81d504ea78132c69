/*
 * Reports whether an endpoint control request succeeded, the resulting started state and an
 * optional message.
 */
namespace MassTransit.AspNetCore.Contracts;

public class EndpointControlResponse
{
    public bool Success { get; set; }
    public bool IsStarted { get; set; }
    public string? Message { get; set; }
}
