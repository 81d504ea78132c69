namespace MassTransit.Metadata;


/// <summary>
/// An execute activity carries its arguments type (and, when it compensates, the compensate address);
/// a compensate activity carries its log type.
/// </summary>
public class ActivityMetadata
{
    public ActivityMetadata(Type activityType, string activityTypeName, MessageMetadata arguments, Uri? compensateAddress)
    {
        ActivityTypeName = activityTypeName;
        Arguments = arguments;
        CompensationAddress = compensateAddress;
    }

    public ActivityMetadata(Type activityType, string activityTypeName, MessageMetadata log)
    {
        ActivityTypeName = activityTypeName;
        Log = log;
    }

    public string ActivityTypeName { get; }
    public MessageMetadata? Arguments { get; }
    public MessageMetadata? Log { get; }
    public Uri? CompensationAddress { get; }
}
