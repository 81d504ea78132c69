namespace MassTransit;


/// <summary>
/// An activity that executes with its arguments.
/// </summary>
public interface IExecuteActivity<in TArguments>
    where TArguments : class
{
}
