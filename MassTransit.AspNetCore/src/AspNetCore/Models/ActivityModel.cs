/*
 * Copies activity metadata into plain string properties, reducing the compensation address to its
 * endpoint name.
 */
namespace MassTransit.AspNetCore.Models
{
    using MassTransit.Metadata;
    using MassTransit.Transports;


    public class ActivityModel
    {
        public ActivityModel(ActivityMetadata metadata)
        {
            ActivityTypeName = metadata.ActivityTypeName;
            // A missing arguments, log or compensation address leaves the matching property null
            // rather than throwing.
            ArgumentsTypeName = metadata.Arguments?.TypeName;
            LogTypeName = metadata.Log?.TypeName;
            CompensationAddress = metadata.CompensationAddress?.GetEndpointName();
        }

        public string ActivityTypeName { get; init; }
        public string ArgumentsTypeName { get; init; }
        public string LogTypeName { get; init; }
        public string CompensationAddress { get; init; }
    }
}
