namespace Example.Orders;


/// <summary>
/// A job that archives the orders submitted before the given date.
/// </summary>
public record ArchiveOrders(DateTime Before);
