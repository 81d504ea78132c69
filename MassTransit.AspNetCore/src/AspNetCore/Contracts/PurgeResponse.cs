/*
 * Result of a purge: a success flag, the purged count and an optional message.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class PurgeResponse
    {
        public bool Success { get; set; }

        public int PurgedCount { get; set; }

        public string? Message { get; set; }
    }
}
