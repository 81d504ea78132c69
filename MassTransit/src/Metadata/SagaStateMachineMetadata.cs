/*
 * Base for describing a saga state machine by its type, its type name, its instance type name and
 * the messages it handles, keyed by Type. Each subclass decides whether it can produce a graph.
 */
namespace MassTransit.Metadata;

using System.Collections.Generic;


public abstract class SagaStateMachineMetadata
{
    protected SagaStateMachineMetadata(Type stateMachineType, string stateMachineTypeName, Type instanceType, string instanceTypeName)
    {
        StateMachineType = stateMachineType;
        StateMachineTypeName = stateMachineTypeName;
        InstanceTypeName = instanceTypeName;
    }

    public Type StateMachineType { get; }
    public string StateMachineTypeName { get; }
    public string InstanceTypeName { get; }
    public Dictionary<Type, MessageMetadata> Messages { get; } = new();

    /// <summary>
    /// Follows the Try pattern: read graph only when this returns true.
    /// </summary>
    public abstract bool TryGetGraph(out SagaStateMachineGraphMetadata graph);
}
