/*
 * Flattens host metadata into a record of the host's identity: machine, process and id, entry
 * assembly, and framework, MassTransit and operating system versions. One constructor copies every
 * field from the metadata. The empty constructor leaves the strings at their null! defaults until
 * an initializer sets them.
 */
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Models;



public record HostModel
{
    public HostModel()
    {
    }

    public HostModel(HostMetadata hostMetadata)
    {
        MachineName = hostMetadata.MachineName;
        ProcessName = hostMetadata.ProcessName;
        ProcessId = hostMetadata.ProcessId;
        Assembly = hostMetadata.Assembly;
        AssemblyVersion = hostMetadata.AssemblyVersion;
        FrameworkVersion = hostMetadata.FrameworkVersion;
        MassTransitVersion = hostMetadata.MassTransitVersion;
        OperatingSystemVersion = hostMetadata.OperatingSystemVersion;
    }


    /// <summary>
    /// null! only silences nullable warnings. The value really is null until something assigns it.
    /// </summary>
    public string MachineName { get; init; } = null!;
    public string ProcessName { get; init; } = null!;
    public int ProcessId { get; init; }
    public string Assembly { get; init; } = null!;
    public string AssemblyVersion { get; init; } = null!;
    public string FrameworkVersion { get; init; } = null!;
    public string MassTransitVersion { get; init; } = null!;
    public string OperatingSystemVersion { get; init; } = null!;
}
