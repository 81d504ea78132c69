/*
 * Gives the address of a ready host and its string properties.
 */
namespace MassTransit;

using System.Collections.Generic;


public interface HostReady
{
    Uri HostAddress { get; }
    IReadOnlyDictionary<string, string> HostProperties { get; }
}
