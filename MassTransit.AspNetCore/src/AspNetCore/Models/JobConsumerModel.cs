/*
 * Wraps job consumer metadata as its consumer type name and a list of the messages it handles,
 * converted to MessageTypeModel and sorted by TypeName.
 */
using System.Linq;
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Models;

using System.Collections.Generic;


public record JobConsumerModel
{
    public JobConsumerModel(JobConsumerMetadata metadata)
    {
        TypeName = metadata.ConsumerTypeName;
        MessageTypes = metadata.Messages.Values
            .OrderBy(x => x.TypeName)
            .Select(x => new MessageTypeModel(x))
            .ToList();
    }


    public string TypeName { get; init; } = null!;

    /// <summary>
    /// There is no default here, so only the constructor fills this list.
    /// </summary>
    public List<MessageTypeModel> MessageTypes { get; init; }
}
