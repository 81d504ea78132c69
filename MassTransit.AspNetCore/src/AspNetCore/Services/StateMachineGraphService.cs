/*
 * Serves saga state machine summaries and graphs for one bus, querying the bus metadata explorer
 * on every call. Both public methods start from the same descriptors. Each descriptor groups the
 * endpoints' state machines under an id derived from the machine type, so a machine hosted on
 * several endpoints appears once with all its endpoint names. The graph call then picks one
 * descriptor by id and maps its nodes and edges into response objects.
 */
namespace MassTransit.AspNetCore.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Contracts;
    using Metadata;


    public class StateMachineGraphService :
        IStateMachineGraphService
    {
        readonly IBusMetadataExplorer _explorer;

        public StateMachineGraphService(IBusMetadataExplorer explorer)
        {
            _explorer = explorer;
        }

        public IReadOnlyList<StateMachineSummaryResponse> GetStateMachines(string busName)
        {
            var descriptors = GetStateMachineDescriptors(busName);

            // Summaries keep the descriptor order and list message type names sorted
            // case-insensitively.
            return descriptors
                .Select(x => new StateMachineSummaryResponse
                {
                    StateMachineId = x.StateMachineId,
                    StateMachineTypeName = x.Metadata.StateMachineTypeName,
                    InstanceTypeName = x.Metadata.InstanceTypeName,
                    EndpointNames = x.EndpointNames.ToList(),
                    MessageTypes = x.Metadata.Messages
                        .Values
                        .OrderBy(m => m.TypeName, StringComparer.OrdinalIgnoreCase)
                        .Select(m => m.TypeName)
                        .ToList()
                })
                .ToList();
        }

        public StateMachineGraphResponse GetStateMachineGraph(string busName, string stateMachineId)
        {
            var descriptors = GetStateMachineDescriptors(busName);
            // The id is matched ordinally, case included, because Base64 output distinguishes
            // upper and lower case.
            var descriptor = descriptors.FirstOrDefault(x => string.Equals(x.StateMachineId, stateMachineId, StringComparison.Ordinal));
            if (descriptor == null)
                throw new KeyNotFoundException($"State machine '{stateMachineId}' was not found for bus '{busName}'.");

            // If the metadata declines to supply a graph, or supplies null, this is reported as an
            // error rather than returned as an empty graph.
            if (!descriptor.Metadata.TryGetGraph(out var graph) || graph == null)
                throw new InvalidOperationException($"State machine graph is not available for '{descriptor.Metadata.StateMachineTypeName}'.");

            return new StateMachineGraphResponse
            {
                BusName = busName,
                StateMachineId = descriptor.StateMachineId,
                StateMachineTypeName = descriptor.Metadata.StateMachineTypeName,
                InstanceTypeName = descriptor.Metadata.InstanceTypeName,
                Nodes = graph.Nodes.Select(x => new StateMachineGraphNodeResponse
                {
                    Id = x.Id,
                    Label = x.Title,
                    Kind = x.Kind,
                    TargetTypeName = x.TargetTypeName,
                    IsComposite = x.IsComposite
                }).ToList(),
                Edges = graph.Edges.Select(x => new StateMachineGraphEdgeResponse
                {
                    Id = x.Id,
                    Source = x.SourceId,
                    Target = x.TargetId
                }).ToList()
            };
        }

        IReadOnlyList<StateMachineDescriptor> GetStateMachineDescriptors(string busName)
        {
            // Blank names throw ArgumentException, and unknown names throw KeyNotFoundException.
            // Bus names are compared exactly.
            if (string.IsNullOrWhiteSpace(busName))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(busName));

            var bus = _explorer.Buses.FirstOrDefault(x => x.BusName == busName)
                ?? throw new KeyNotFoundException($"Bus '{busName}' was not found.");

            return bus.Endpoints
                .SelectMany(endpoint => endpoint.SagaStateMachines.Values.Select(metadata => (endpoint.Name, metadata)))
                .GroupBy(x => GetStateMachineId(x.metadata), StringComparer.Ordinal)
                .Select(group =>
                {
                    // Metadata comes from the first endpoint in the group; later entries
                    // contribute only their endpoint names.
                    var first = group.First().metadata;
                    // Names differing only by case collapse to the first seen, so A, a, B yields
                    // A, B.
                    var endpointNames = group.Select(x => x.Name)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    return new StateMachineDescriptor(group.Key, first, endpointNames);
                })
                .OrderBy(x => x.Metadata.StateMachineTypeName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        static string GetStateMachineId(SagaStateMachineMetadata metadata)
        {
            // Falls back from the assembly-qualified name to the full name to the simple name,
            // since the first two can be null.
            var value = metadata.StateMachineType.AssemblyQualifiedName ?? metadata.StateMachineType.FullName ?? metadata.StateMachineType.Name;
            var bytes = Encoding.UTF8.GetBytes(value);
            // The id is in Base64url form without padding: = is trimmed, + becomes - and / becomes
            // _, so an encoding ab+c/d== yields ab-c_d.
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Shared shape for both public methods: the computed id, the representative metadata and
        /// the sorted endpoint names.
        /// </summary>
        sealed record StateMachineDescriptor(string StateMachineId, SagaStateMachineMetadata Metadata, IReadOnlyList<string> EndpointNames);
    }
}
