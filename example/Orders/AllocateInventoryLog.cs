/*
 * Compensation log for AllocateInventoryActivity, naming the allocation to release.
 */
namespace Example.Orders;


public record AllocateInventoryLog(Guid AllocationId);
