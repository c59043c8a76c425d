namespace Lorvivio.Spinup.Core.Models;

/// <summary>
/// Configuration options for VM security hardening during provisioning.
/// Applied via cloud-init (AWS/GCP), custom_data (Azure), or user_data (DigitalOcean).
/// </summary>
public class SecurityHardeningOptions
{
    /// <summary>
    /// Enable unattended upgrades for automatic security patches.
    /// </summary>
    public bool EnableAutomaticUpdates { get; set; } = true;

    /// <summary>
    /// Disable direct root SSH login. Root access must be via sudo from an admin user.
    /// </summary>
    public bool DisableRootSshLogin { get; set; } = true;

    /// <summary>
    /// Disable SSH password authentication (key-based only).
    /// </summary>
    public bool DisableSshPasswordAuth { get; set; } = true;

    /// <summary>
    /// Enable and configure UFW firewall with default-deny policy.
    /// </summary>
    public bool EnableFirewall { get; set; } = true;

    /// <summary>
    /// Install and configure fail2ban to ban IPs after failed login attempts.
    /// </summary>
    public bool EnableFail2Ban { get; set; } = true;

    /// <summary>
    /// Apply kernel-level security hardening via sysctl.
    /// </summary>
    public bool EnableKernelHardening { get; set; } = true;

    /// <summary>
    /// SSH port to use. Defaults to 22. Custom ports add minor obscurity.
    /// </summary>
    public int SshPort { get; set; } = 22;

    /// <summary>
    /// Admin username for the VM. If not specified, uses cloud provider defaults.
    /// </summary>
    public string? AdminUsername { get; set; }

    /// <summary>
    /// Whitelist the public IP of the machine running Spinup for SSH access.
    /// The IP is automatically detected and applied to allowed_ssh_cidr.
    /// </summary>
    public bool WhitelistUserIp { get; set; } = true;

    /// <summary>
    /// The public IP address of the machine running Spinup (auto-detected).
    /// </summary>
    public string? UserIpAddress { get; set; }

    /// <summary>
    /// Additional ports to allow through the firewall (beyond SSH).
    /// </summary>
    public List<int>? AllowedPorts { get; set; }

    /// <summary>
    /// Remove unnecessary packages like telnet, rsh-client, xinetd.
    /// </summary>
    public bool RemoveUnnecessaryPackages { get; set; } = false;

    /// <summary>
    /// Disable IPv6 via sysctl (if IPv6 is not needed).
    /// </summary>
    public bool DisableIPv6 { get; set; } = false;

    /// <summary>
    /// Enable process accounting for audit trails.
    /// </summary>
    public bool EnableProcessAccounting { get; set; } = false;

    /// <summary>
    /// Creates a default set of recommended security options.
    /// </summary>
    public static SecurityHardeningOptions Default => new()
    {
        EnableAutomaticUpdates = true,
        DisableRootSshLogin = true,
        DisableSshPasswordAuth = true,
        EnableFirewall = true,
        EnableFail2Ban = true,
        EnableKernelHardening = true,
        SshPort = 22
    };

    /// <summary>
    /// Creates a minimal set of security options for quick setup.
    /// </summary>
    public static SecurityHardeningOptions Minimal => new()
    {
        EnableAutomaticUpdates = true,
        DisableRootSshLogin = true,
        DisableSshPasswordAuth = false,
        EnableFirewall = true,
        EnableFail2Ban = false,
        EnableKernelHardening = false,
        SshPort = 22
    };

    /// <summary>
    /// Creates a maximum security options set for high-security environments.
    /// </summary>
    public static SecurityHardeningOptions Maximum => new()
    {
        EnableAutomaticUpdates = true,
        DisableRootSshLogin = true,
        DisableSshPasswordAuth = true,
        EnableFirewall = true,
        EnableFail2Ban = true,
        EnableKernelHardening = true,
        RemoveUnnecessaryPackages = true,
        DisableIPv6 = true,
        EnableProcessAccounting = true,
        SshPort = 22
    };

    /// <summary>
    /// Creates options with security hardening disabled (for testing).
    /// </summary>
    public static SecurityHardeningOptions None => new()
    {
        EnableAutomaticUpdates = false,
        DisableRootSshLogin = false,
        DisableSshPasswordAuth = false,
        EnableFirewall = false,
        EnableFail2Ban = false,
        EnableKernelHardening = false,
        SshPort = 22
    };
}
