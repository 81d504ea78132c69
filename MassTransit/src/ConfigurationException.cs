/*
 * An exception whose only constructor takes the message text.
 */
namespace MassTransit;


public class ConfigurationException :
    Exception
{
    public ConfigurationException(string message)
        : base(message)
    {
    }
}
