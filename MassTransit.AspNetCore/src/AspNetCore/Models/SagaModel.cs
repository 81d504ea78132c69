/*
 * Dashboard view of a saga: its type name and the messages it handles, sorted by type name so the
 * listing order is stable.
 */
using MassTransit.Metadata;

namespace MassTransit.AspNetCore.Models;

public record SagaModel
{
    public SagaModel(SagaMetadata metadata)
    {
        TypeName = metadata.SagaTypeName;
        MessageTypes = metadata.Messages.Values.OrderBy(x => x.TypeName)
            .Select(x => new MessageTypeModel(x)).ToList();
    }

    public string TypeName
    {
        get;
        init;
    }

    public List<MessageTypeModel> MessageTypes
    {
        get;
        init;
    } = default!;
}
