/*
 * Holds a required binary body and a key that may be null, both fixed after construction.
 */
namespace MassTransit;

using System;


public sealed class OutboxBinaryMessageBody
{
    public OutboxBinaryMessageBody(byte[] body, byte[] key)
    {
        Body = body ?? throw new ArgumentNullException(nameof(body));
        // Key is stored without a null check, unlike body.
        Key = key;
    }

    public byte[] Body { get; }

    public byte[] Key { get; }
}
