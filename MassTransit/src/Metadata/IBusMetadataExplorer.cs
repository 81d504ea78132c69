/*
 * Lists the buses and hands out a transport or job explorer for a named bus; either explorer may
 * be null.
 */
namespace MassTransit.Metadata;

using System.Collections.Generic;


public interface IBusMetadataExplorer
{
    IEnumerable<BusMetadata> Buses { get; }

    ITransportMetadataExplorer? GetTransportMetadataExplorer(string? busName = null);

    IJobMetadataExplorer? GetJobMetadataExplorer(string? busName = null);
}
