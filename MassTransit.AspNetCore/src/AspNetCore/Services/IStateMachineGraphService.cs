/*
 * Contract listing state machine summaries for a bus and returning one state machine's graph by
 * bus name and id.
 */
using MassTransit.AspNetCore.Contracts;

namespace MassTransit.AspNetCore.Services
{
    public interface IStateMachineGraphService
    {
        IReadOnlyList<StateMachineSummaryResponse> GetStateMachines(string busName);

        StateMachineGraphResponse GetStateMachineGraph(string busName, string stateMachineId);
    }
}
