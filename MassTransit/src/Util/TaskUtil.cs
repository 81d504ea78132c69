namespace MassTransit.Util;


public static class TaskUtil
{
    /// <summary>
    /// A completion source whose continuations run asynchronously, so completing it never runs the
    /// awaiting code on the completing thread.
    /// </summary>
    public static TaskCompletionSource<T> GetTask<T>()
    {
        return new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
