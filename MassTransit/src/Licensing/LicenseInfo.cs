/*
 * Holds a license: when it expires, an optional trial and customer, and products by key.
 */
namespace MassTransit.Licensing;

using System.Collections.Generic;


public class LicenseInfo
{
    public DateTime Expires { get; set; }
    public LicenseTrial? Trial { get; set; }
    public LicenseCustomer? Customer { get; set; }
    public Dictionary<string, LicenseProduct>? Products { get; set; }
}
