/*
 * Holds the optional start and end times of a trial.
 */
namespace MassTransit.Licensing;


public class LicenseTrial
{
    public DateTime? Starts { get; set; }
    public DateTime? Ends { get; set; }
}
