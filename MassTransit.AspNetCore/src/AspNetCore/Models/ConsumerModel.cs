/*
 * Maps consumer metadata to a model holding its type name and message types.
 */
namespace MassTransit.AspNetCore.Models;

using System.Collections.Generic;
using System.Linq;
using Metadata;


public record ConsumerModel
{
    public ConsumerModel(ConsumerMetadata metadata)
    {
        TypeName = metadata.ConsumerTypeName;
        // Sorting by type name gives a stable order regardless of the dictionary's enumeration
        // order.
        MessageTypes = metadata.Messages.Values
            .OrderBy(x => x.TypeName)
            .Select(x => new MessageTypeModel(x))
            .ToList();
    }

    public string TypeName { get; init; }

    public List<MessageTypeModel> MessageTypes { get; init; }
}
