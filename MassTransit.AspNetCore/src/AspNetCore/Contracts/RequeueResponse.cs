/*
 * Result of a requeue: a success flag and an optional message.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class RequeueResponse
    {
        public bool Success { get; set; }

        public string? Message { get; set; }
    }
}
