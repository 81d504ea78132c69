namespace Example.Orders;

using MassTransit;


/// <summary>
/// Allocates inventory for an order, and releases it when compensated.
/// </summary>
public class AllocateInventoryActivity :
    IExecuteActivity<AllocateInventoryArguments>,
    ICompensateActivity<AllocateInventoryLog>
{
}
