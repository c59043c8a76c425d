/*
 * Holds a fixed catalog of regions per vendor, each pairing the vendor's region code with a
 * readable location name. CloudRegions.Regions groups the entries by vendor, and each list keeps
 * the order written here. The table is built once, when the class is first used.
 */
namespace Lorvivio.Spinup.Core.Models;

public class RegionInfo
{
    /// <summary>
    /// The identifier a vendor expects, e.g. us-east-1 or nyc3. The providers put a request's region
    /// into templates unchanged and does not check it against this table.
    /// </summary>
    public required string Code { get; set; }
    /// <summary>
    /// Human-readable location for display, e.g. "Europe (Frankfurt)".
    /// </summary>
    public required string Name { get; set; }
    /// <summary>
    /// Repeats the dictionary key, so an entry keeps its vendor outside its list.
    /// </summary>
    public required CloudProvider Provider { get; set; }
}

/// <summary>
/// Entries are grouped by vendor, so a code only has meaning together with its vendor.
/// Similar-looking codes still differ, e.g. AWS us-east-1 against GCP us-east1.
/// </summary>
public static class CloudRegions
{
    /// <summary>
    /// Covers all four vendors: 8 AWS, 8 Azure, 7 GCP and 7 DigitalOcean regions. The field is
    /// readonly, but the dictionary and its lists can still be changed at runtime, and every reader
    /// sees the change.
    /// </summary>
    public static readonly Dictionary<CloudProvider, List<RegionInfo>> Regions = new()
    {
        [CloudProvider.AWS] = [
            new RegionInfo { Code = "us-east-1", Name = "US East (N. Virginia)", Provider = CloudProvider.AWS },
            new RegionInfo { Code = "us-east-2", Name = "US East (Ohio)", Provider = CloudProvider.AWS },
            new RegionInfo { Code = "us-west-1", Name = "US West (N. California)", Provider = CloudProvider.AWS },
            new RegionInfo { Code = "us-west-2", Name = "US West (Oregon)", Provider = CloudProvider.AWS },
            new RegionInfo { Code = "eu-west-1", Name = "Europe (Ireland)", Provider = CloudProvider.AWS },
            new RegionInfo { Code = "eu-central-1", Name = "Europe (Frankfurt)", Provider = CloudProvider.AWS },
            new RegionInfo { Code = "ap-south-1", Name = "Asia Pacific (Mumbai)", Provider = CloudProvider.AWS },
            new RegionInfo { Code = "ap-southeast-1", Name = "Asia Pacific (Singapore)", Provider = CloudProvider.AWS }
        ],
        [CloudProvider.Azure] = [
            new RegionInfo { Code = "eastus", Name = "East US", Provider = CloudProvider.Azure },
            new RegionInfo { Code = "eastus2", Name = "East US 2", Provider = CloudProvider.Azure },
            new RegionInfo { Code = "westus", Name = "West US", Provider = CloudProvider.Azure },
            new RegionInfo { Code = "westus2", Name = "West US 2", Provider = CloudProvider.Azure },
            new RegionInfo { Code = "centralus", Name = "Central US", Provider = CloudProvider.Azure },
            new RegionInfo { Code = "northeurope", Name = "North Europe", Provider = CloudProvider.Azure },
            new RegionInfo { Code = "westeurope", Name = "West Europe", Provider = CloudProvider.Azure },
            new RegionInfo { Code = "southeastasia", Name = "Southeast Asia", Provider = CloudProvider.Azure }
        ],
        [CloudProvider.GCP] = [
            new RegionInfo { Code = "us-central1", Name = "US Central (Iowa)", Provider = CloudProvider.GCP },
            new RegionInfo { Code = "us-east1", Name = "US East (South Carolina)", Provider = CloudProvider.GCP },
            new RegionInfo { Code = "us-west1", Name = "US West (Oregon)", Provider = CloudProvider.GCP },
            new RegionInfo { Code = "europe-west1", Name = "Europe West (Belgium)", Provider = CloudProvider.GCP },
            new RegionInfo { Code = "europe-west2", Name = "Europe West (London)", Provider = CloudProvider.GCP },
            new RegionInfo { Code = "asia-east1", Name = "Asia East (Taiwan)", Provider = CloudProvider.GCP },
            new RegionInfo { Code = "asia-southeast1", Name = "Asia Southeast (Singapore)", Provider = CloudProvider.GCP }
        ],
        [CloudProvider.DigitalOcean] = [
            new RegionInfo { Code = "nyc1", Name = "New York 1", Provider = CloudProvider.DigitalOcean },
            new RegionInfo { Code = "nyc3", Name = "New York 3", Provider = CloudProvider.DigitalOcean },
            new RegionInfo { Code = "sfo3", Name = "San Francisco 3", Provider = CloudProvider.DigitalOcean },
            new RegionInfo { Code = "ams3", Name = "Amsterdam 3", Provider = CloudProvider.DigitalOcean },
            new RegionInfo { Code = "sgp1", Name = "Singapore 1", Provider = CloudProvider.DigitalOcean },
            new RegionInfo { Code = "lon1", Name = "London 1", Provider = CloudProvider.DigitalOcean },
            new RegionInfo { Code = "fra1", Name = "Frankfurt 1", Provider = CloudProvider.DigitalOcean }
        ]
    };
}
