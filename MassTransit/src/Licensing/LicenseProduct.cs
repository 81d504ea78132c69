/*
 * Holds the description of one product listed in a license.
 */
namespace MassTransit.Licensing;


public class LicenseProduct
{
    public string Description { get; set; }
}
