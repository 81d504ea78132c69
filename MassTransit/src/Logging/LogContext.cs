namespace MassTransit.Logging;

using Microsoft.Extensions.Logging;


/// <summary>
/// The library's log: silent until the host hands it a logger factory, then each level writes through
/// Microsoft.Extensions.Logging.
/// </summary>
public static class LogContext
{
    static ILogger? _logger;

    public static EnabledLogger? Error => Get(LogLevel.Error);
    public static EnabledLogger? Warning => Get(LogLevel.Warning);
    public static EnabledLogger? Info => Get(LogLevel.Information);

    public static void ConfigureCurrentLogContext(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger("MassTransit");
    }

    static EnabledLogger? Get(LogLevel level)
    {
        var logger = _logger;

        return logger != null && logger.IsEnabled(level) ? new EnabledLogger(logger, level) : null;
    }
}
