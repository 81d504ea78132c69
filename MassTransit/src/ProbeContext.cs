namespace MassTransit;


/// <summary>
/// Handed to a pipe that describes itself.
/// </summary>
public interface ProbeContext
{
}
