namespace MassTransit;


public interface ITransactionalOutbox
{
    /// <summary>
    /// Delivers the messages held by the outbox.
    /// </summary>
    Task Commit(CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops the messages held by the outbox.
    /// </summary>
    Task Abort(CancellationToken cancellationToken = default);
}
