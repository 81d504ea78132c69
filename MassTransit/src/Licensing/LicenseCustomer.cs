/*
 * Holds the customer name of a license, which may be null.
 */
namespace MassTransit.Licensing;


public class LicenseCustomer
{
    public string? Name { get; set; }
}
