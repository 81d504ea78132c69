/*
 * Declares no members; saga types in these interfaces must implement it.
 */
namespace MassTransit;


public interface ISaga
{
}
