namespace MassTransit.Logging;

using Microsoft.Extensions.Logging;


/// <summary>
/// A logger at a level that is enabled.
/// </summary>
public readonly struct EnabledLogger
{
    readonly ILogger _logger;
    readonly LogLevel _level;

    public EnabledLogger(ILogger logger, LogLevel level)
    {
        _logger = logger;
        _level = level;
    }

    public void Log(string message, params object?[] args)
    {
        _logger.Log(_level, message, args);
    }
}
