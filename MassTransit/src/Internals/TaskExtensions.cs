namespace MassTransit.Internals;


public static class TaskExtensions
{
    /// <summary>
    /// Waits for the task until the token is canceled; cancellation ends only this wait, and the task
    /// itself keeps running.
    /// </summary>
    public static Task OrCanceled(this Task task, CancellationToken cancellationToken)
    {
        return cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;
    }
}
