namespace MassTransit.Configuration;


/// <summary>
/// What a receive endpoint offers to connect a pipe that each consumed message of a type is sent to.
/// </summary>
public interface IConsumePipeConnector
{
    ConnectHandle ConnectConsumePipe<T>(IPipe<ConsumeContext<T>> pipe)
        where T : class;
}
