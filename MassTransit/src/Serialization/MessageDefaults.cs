namespace MassTransit.Serialization;

using System.Text;


public static class MessageDefaults
{
    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    public static Encoding Encoding { get; } = new UTF8Encoding(false);
}
