/*
 * Captures the machine, process, entry assembly, runtime, operating system and library version in
 * the constructor. The values therefore stay fixed for the object's life.
 */
namespace MassTransit.Metadata;

using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;


/// <summary>
/// The process the bus runs in, read once when the bus metadata is created.
/// </summary>
public class HostMetadata
{
    public HostMetadata()
    {
        // The process object is disposed when the constructor ends, after its name and id are
        // copied out.
        using var process = Process.GetCurrentProcess();
        // The entry assembly may be null; then Assembly falls back to the process name and
        // AssemblyVersion to an empty string.
        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly()?.GetName();

        MachineName = Environment.MachineName;
        ProcessName = process.ProcessName;
        ProcessId = process.Id;
        Assembly = entryAssembly?.Name ?? ProcessName;
        AssemblyVersion = entryAssembly?.Version?.ToString() ?? string.Empty;
        FrameworkVersion = RuntimeInformation.FrameworkDescription;
        // Empty when this library's assembly carries no informational version attribute.
        MassTransitVersion = typeof(HostMetadata).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? string.Empty;
        OperatingSystemVersion = RuntimeInformation.OSDescription;
    }

    public string MachineName { get; }
    public string ProcessName { get; }
    public int ProcessId { get; }
    public string Assembly { get; }
    public string AssemblyVersion { get; }
    public string FrameworkVersion { get; }
    public string MassTransitVersion { get; }
    public string OperatingSystemVersion { get; }
}
