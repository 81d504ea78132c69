/*
 * One page of items with its number, size and total; Items starts empty, not null.
 */
namespace MassTransit.Metadata;


public class PaginatedResult<T>
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public List<T> Items { get; set; } = [];
}
