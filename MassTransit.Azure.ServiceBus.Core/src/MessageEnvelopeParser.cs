namespace MassTransit.AzureServiceBusTransport;

using System.Text.Json;


/// <summary>
/// Reads the JSON envelope a message body carries. The envelope is never null: when the body is not
/// a JSON envelope, TryParse returns false and an empty envelope, whose Headers are empty.
/// </summary>
public static class MessageEnvelopeParser
{
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static bool TryParse(string? contentType, string? body, out MessageEnvelope envelope)
    {
        envelope = new MessageEnvelope();

        // A body of another content type, such as XML or binary, is not read as JSON.
        if (string.IsNullOrWhiteSpace(body) || (!string.IsNullOrWhiteSpace(contentType) && !contentType.Contains("json", StringComparison.OrdinalIgnoreCase)))
            return false;

        try
        {
            var parsed = JsonSerializer.Deserialize<MessageEnvelope>(body, Options);
            if (parsed == null)
                return false;

            // "headers": null in the body would otherwise leave Headers null.
            parsed.Headers ??= new Dictionary<string, object>();
            envelope = parsed;

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
