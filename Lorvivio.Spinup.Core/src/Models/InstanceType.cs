/*
 * Holds a fixed catalog of machine sizes per vendor. Each entry pairs the vendor's size code with
 * a display label and its vendor. InstanceTypes.Types groups the entries by vendor, and each list
 * keeps the order written here. The table is built once, when the class is first used.
 */
namespace Lorvivio.Spinup.Core.Models;

public class InstanceType
{
    /// <summary>
    /// The exact size string a vendor expects, such as t3.medium, which is also the size
    /// AwsProvider falls back to.
    /// </summary>
    public required string Code { get; set; }
    /// <summary>
    /// Display text that repeats the code and adds vCPU and memory, e.g. "t3.large (2 vCPU, 8 GB
    /// RAM)".
    /// </summary>
    public required string Name { get; set; }
    /// <summary>
    /// Repeats the dictionary key, so an entry still knows its vendor once it is taken out of its
    /// list.
    /// </summary>
    public required CloudProvider Provider { get; set; }
}

public static class InstanceTypes
{
    /// <summary>
    /// Every CloudProvider member has a list: 9 AWS, 4 Azure, 6 GCP and 4 DigitalOcean sizes. The
    /// field is readonly, but the dictionary and its lists are mutable, so a change made at runtime
    /// is seen by every reader.
    /// </summary>
    public static readonly Dictionary<CloudProvider, List<InstanceType>> Types = new()
    {
        [CloudProvider.AWS] = [
            new InstanceType { Code = "t2.micro", Name = "t2.micro (1 vCPU, 1 GB RAM)", Provider = CloudProvider.AWS },
            new InstanceType { Code = "t2.small", Name = "t2.small (1 vCPU, 2 GB RAM)", Provider = CloudProvider.AWS },
            new InstanceType { Code = "t2.medium", Name = "t2.medium (2 vCPU, 4 GB RAM)", Provider = CloudProvider.AWS },
            new InstanceType { Code = "t3.micro", Name = "t3.micro (2 vCPU, 1 GB RAM)", Provider = CloudProvider.AWS },
            new InstanceType { Code = "t3.small", Name = "t3.small (2 vCPU, 2 GB RAM)", Provider = CloudProvider.AWS },
            new InstanceType { Code = "t3.medium", Name = "t3.medium (2 vCPU, 4 GB RAM)", Provider = CloudProvider.AWS },
            new InstanceType { Code = "t3.large", Name = "t3.large (2 vCPU, 8 GB RAM)", Provider = CloudProvider.AWS },
            new InstanceType { Code = "m5.large", Name = "m5.large (2 vCPU, 8 GB RAM)", Provider = CloudProvider.AWS },
            new InstanceType { Code = "m5.xlarge", Name = "m5.xlarge (4 vCPU, 16 GB RAM)", Provider = CloudProvider.AWS }
        ],
        [CloudProvider.Azure] = [
            new InstanceType { Code = "Standard_B1s", Name = "Standard_B1s (1 vCPU, 1 GB RAM)", Provider = CloudProvider.Azure },
            new InstanceType { Code = "Standard_B2s", Name = "Standard_B2s (2 vCPU, 4 GB RAM)", Provider = CloudProvider.Azure },
            new InstanceType { Code = "Standard_D2s_v3", Name = "Standard_D2s_v3 (2 vCPU, 8 GB RAM)", Provider = CloudProvider.Azure },
            new InstanceType { Code = "Standard_D4s_v3", Name = "Standard_D4s_v3 (4 vCPU, 16 GB RAM)", Provider = CloudProvider.Azure }
        ],
        [CloudProvider.GCP] = [
            new InstanceType { Code = "e2-micro", Name = "e2-micro (0.25-2 vCPU, 1 GB RAM)", Provider = CloudProvider.GCP },
            new InstanceType { Code = "e2-small", Name = "e2-small (0.5-2 vCPU, 2 GB RAM)", Provider = CloudProvider.GCP },
            new InstanceType { Code = "e2-medium", Name = "e2-medium (1-2 vCPU, 4 GB RAM)", Provider = CloudProvider.GCP },
            new InstanceType { Code = "n1-standard-1", Name = "n1-standard-1 (1 vCPU, 3.75 GB RAM)", Provider = CloudProvider.GCP },
            new InstanceType { Code = "n1-standard-2", Name = "n1-standard-2 (2 vCPU, 7.5 GB RAM)", Provider = CloudProvider.GCP },
            new InstanceType { Code = "n1-standard-4", Name = "n1-standard-4 (4 vCPU, 15 GB RAM)", Provider = CloudProvider.GCP }
        ],
        [CloudProvider.DigitalOcean] = [
            new InstanceType { Code = "s-1vcpu-1gb", Name = "s-1vcpu-1gb (1 vCPU, 1 GB RAM)", Provider = CloudProvider.DigitalOcean },
            new InstanceType { Code = "s-1vcpu-2gb", Name = "s-1vcpu-2gb (1 vCPU, 2 GB RAM)", Provider = CloudProvider.DigitalOcean },
            new InstanceType { Code = "s-2vcpu-2gb", Name = "s-2vcpu-2gb (2 vCPU, 2 GB RAM)", Provider = CloudProvider.DigitalOcean },
            new InstanceType { Code = "s-2vcpu-4gb", Name = "s-2vcpu-4gb (2 vCPU, 4 GB RAM)", Provider = CloudProvider.DigitalOcean }
        ]
    };
}
