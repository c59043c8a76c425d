/*
 * Carries one provisioning order. Vendor, region, kind and name are required. The optional size,
 * network and port fields may be left null, and the provider then substitutes its defaults.
 */
namespace Lorvivio.Spinup.Core.Models;

public class ProvisionRequest
{
    public required CloudProvider CloudProvider { get; set; }
    public required string Region { get; set; }
    public required ResourceType ResourceType { get; set; }
    /// <summary>
    /// Each provider rewrites this into a Terraform-safe name before filling templates.
    /// </summary>
    public required string ResourceName { get; set; }
    public string? InstanceType { get; set; }
    public string? ImageId { get; set; }
    public string? CidrBlock { get; set; }
    /// <summary>
    /// The providers that use it read at most the first two entries.
    /// </summary>
    public List<string>? SubnetCidrs { get; set; }
    public int? Port { get; set; }
    public bool AutoApprove { get; set; }

    /// <summary>
    /// Security hardening configuration - applies to all cloud providers.
    /// </summary>
    public SecurityHardeningOptions? SecurityHardening { get; set; }

    /// <summary>
    /// When true, skip all security hardening (for testing purposes).
    /// </summary>
    public bool SkipSecurityHardening { get; set; }

    /// <summary>
    /// When true, suppress detailed output (used for stacks that show their own summary).
    /// </summary>
    public bool SuppressOutput { get; set; }
}
