namespace MassTransit;


/// <summary>
/// How long a request waits for its response.
/// </summary>
public readonly struct RequestTimeout
{
    public RequestTimeout(TimeSpan value)
    {
        Value = value;
    }

    public TimeSpan Value { get; }

    public static RequestTimeout After(int d = 0, int h = 0, int m = 0, int s = 0, int ms = 0)
    {
        return new RequestTimeout(new TimeSpan(d, h, m, s, ms));
    }
}
