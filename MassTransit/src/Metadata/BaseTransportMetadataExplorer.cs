namespace MassTransit.Metadata;


public abstract class BaseTransportMetadataExplorer
{
    const int MaxPageSize = 1000;

    /// <summary>
    /// Turns a one-based page and its size into an offset and a count; a page below 1 reads as the
    /// first page, and the size is kept between 1 and 1000.
    /// </summary>
    protected static (int offset, int count) NormalizePaging(int page, int pageSize)
    {
        var count = Math.Clamp(pageSize, 1, MaxPageSize);
        var offset = (Math.Max(page, 1) - 1) * count;

        return (offset, count);
    }
}
