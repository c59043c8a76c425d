/*
 * Turns a provisioning request into AWS Terraform text. GenerateTerraformConfig picks a template
 * by resource type and loads it from the assembly's embedded resources, or from a Templates folder
 * beside the app. It fills the shared region and name placeholders, then hands the text to one
 * per-type method that fills the rest. The VM step also asks the hardening service for a
 * cloud-init script and a summary. Credential checking only looks for environment variables or a
 * credentials file and never reads what they contain.
 */
using System.Reflection;
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Services;

namespace Lorvivio.Spinup.Core.Providers.AWS;

public class AwsProvider(ISecurityHardeningService securityService) : ICloudProvider
{
    private readonly ISecurityHardeningService _securityService = securityService;

    public CloudProvider Provider => CloudProvider.AWS;

    /// <summary>
    /// Used where no service is injected; it builds its own SecurityHardeningService.
    /// </summary>
    public AwsProvider() : this(new SecurityHardeningService()) { }

    public Task<bool> ValidateCredentialsAsync()
    {
        // Both variables must be non-empty; one without the other does not count.
        var hasEnvVars = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID")) &&
                        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY"));
        // Only the file's existence under the user profile is checked, e.g. ~/.aws/credentials on
        // Linux, so an empty file still passes.
        var hasCredentialsFile = File.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".aws",
            "credentials"));

        return Task.FromResult(hasEnvVars || hasCredentialsFile);
    }

    public string GenerateTerraformConfig(ProvisionRequest request)
    {
        // Unknown enum values throw here, before any template is read, so the fallback arm of the
        // second switch is never reached.
        var templateName = request.ResourceType switch
        {
            ResourceType.VM => "aws-vm.tf",
            ResourceType.Network => "aws-network.tf",
            ResourceType.LoadBalancer => "aws-loadbalancer.tf",
            _ => throw new ArgumentException($"Unsupported resource type: {request.ResourceType}")
        };

        var templateContent = GetEmbeddedTemplate(templateName);
        // Shared placeholders are filled before the per-type ones, and string.Replace swaps every
        // occurrence; a placeholder the template lacks leaves the text unchanged.
        var config = templateContent
            .Replace("{region}", request.Region)
            .Replace("{resource_name}", SanitizeResourceName(request.ResourceName));

        // Generate resource-specific configuration
        config = request.ResourceType switch
        {
            ResourceType.VM => GenerateVmConfig(config, request),
            ResourceType.Network => GenerateNetworkConfig(config, request),
            ResourceType.LoadBalancer => GenerateLoadBalancerConfig(config, request),
            _ => config
        };

        return config;
    }

    public Task<string?> GetDefaultImageIdAsync(string region, CancellationToken cancellationToken = default)
    {
        return Task.FromResult<string?>(null);
    }

    private string GenerateVmConfig(string template, ProvisionRequest request)
    {
        // Falls back to t3.medium when no type is given; the value is not checked against
        // InstanceTypes.
        var instanceType = request.InstanceType ?? "t3.medium";

        // Get security hardening options
        var securityOptions = request.SkipSecurityHardening ? SecurityHardeningOptions.None :
                             (request.SecurityHardening ?? SecurityHardeningOptions.Default);
        // With hardening skipped, the None preset supplies port 22; otherwise the request's
        // options decide, or Default's 22 when the request has none.
        var sshPort = securityOptions.SshPort;

        // Generate cloud-init config for security hardening
        var cloudInitConfig = request.SkipSecurityHardening
            ? "# Security hardening disabled"
            : _securityService.GenerateCloudInitConfig(securityOptions, CloudProvider.AWS);

        // Get security summary
        var securitySummary = _securityService.GetSecuritySummary(securityOptions);

        // Security settings for output
        var securityHardened = request.SkipSecurityHardening ? "false" : "true";
        var allowedSshCidr = !string.IsNullOrEmpty(securityOptions.UserIpAddress)
            ? $"{securityOptions.UserIpAddress}/32"
            : "0.0.0.0/0";

        return template
            .Replace("{instance_type}", instanceType)
            .Replace("{ssh_port}", sshPort.ToString())
            .Replace("{cloud_init_config}", cloudInitConfig)
            .Replace("{security_summary}", securitySummary)
            .Replace("{security_hardened}", securityHardened)
            .Replace("{allowed_ssh_cidr}", allowedSshCidr);
    }

    private string GenerateNetworkConfig(string template, ProvisionRequest request)
    {
        var cidrBlock = request.CidrBlock ?? "10.0.0.0/16";
        var subnetCidrs = request.SubnetCidrs ?? new List<string> { "10.0.1.0/24", "10.0.2.0/24" };

        return template
            .Replace("{cidr_block}", cidrBlock)
            .Replace("{subnet_cidr_1}", subnetCidrs.ElementAtOrDefault(0) ?? "10.0.1.0/24")
            .Replace("{subnet_cidr_2}", subnetCidrs.ElementAtOrDefault(1) ?? "10.0.2.0/24");
    }

    private string GenerateLoadBalancerConfig(string template, ProvisionRequest request)
    {
        // A missing port becomes 80; port 443 renders as "443".
        var port = request.Port ?? 80;
        return template.Replace("{port}", port.ToString());
    }

    private string GetEmbeddedTemplate(string templateName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Embedded resources are found by their namespace-qualified name, e.g.
        // Lorvivio.Spinup.Core.Templates.aws-vm.tf.
        var resourceName = $"Lorvivio.Spinup.Core.Templates.{templateName}";

        using var stream = assembly.GetManifestResourceStream(resourceName);
        // The disk fallback reads AppContext.BaseDirectory/Templates/<name>; if neither source has
        // the template, FileNotFoundException stops config generation.
        if (stream == null)
        {
            // Fallback to file-based template
            var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", templateName);

            if (File.Exists(templatePath))
            {
                return File.ReadAllText(templatePath);
            }

            throw new FileNotFoundException($"Template not found: {templateName}");
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Maps every character that is not a letter, digit or hyphen to an underscore and keeps the
    /// length, e.g. "web server.1" becomes "web_server_1". char.IsLetterOrDigit also accepts
    /// non-ASCII letters.
    /// </summary>
    private string SanitizeResourceName(string name)
    {
        // Remove invalid characters for Terraform resource names
        return new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
    }
}
