/*
 * Dashboard view of a saga state machine. It keeps the saga instance type name in TypeName and the
 * state machine type name separately, and sorts its message types by type name like SagaModel.
 */
using MassTransit.Metadata;

namespace MassTransit.AspNetCore.Models;

public record SagaStateMachineModel
{
    public SagaStateMachineModel(SagaStateMachineMetadata metadata)
    {
        TypeName = metadata.InstanceTypeName;
        StateMachineTypeName = metadata.StateMachineTypeName;

        MessageTypes = metadata.Messages.Values.OrderBy(x => x.TypeName)
            .Select(x => new MessageTypeModel(x))
            .ToList();
    }

    public string TypeName
    {
        get;
        init;
    }

    public string StateMachineTypeName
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
