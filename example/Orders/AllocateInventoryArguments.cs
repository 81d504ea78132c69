/*
 * Execute arguments for AllocateInventoryActivity: the order and the quantity to allocate.
 */
namespace Example.Orders;


public record AllocateInventoryArguments(Guid OrderId, int Quantity);
