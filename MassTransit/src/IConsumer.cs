namespace MassTransit;


/// <summary>
/// Marks a consumer class whose Consume methods are found by convention.
/// </summary>
public interface IConsumer
{
}
