/*
 * Turns a provision request into Terraform text for an Azure VM, network or load balancer. It
 * loads an embedded template, or a file from a Templates folder under the app base directory, and
 * replaces brace placeholders. Region and sanitized name are filled first, and then a per-type
 * method fills its own values. The VM path draws cloud-init and summary text from the injected
 * security service. Credentials count as present with a full set of ARM service-principal
 * variables or an Azure CLI profile file.
 */
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Services;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvivio.Spinup.Core.Providers.Azure;

public class AzureProvider : ICloudProvider
{
    /// <summary>
    /// Used only on the VM path; the parameterless constructor supplies a default
    /// SecurityHardeningService.
    /// </summary>
    private readonly ISecurityHardeningService _securityService;

    public AzureProvider() : this(new SecurityHardeningService())
    {
    }

    public AzureProvider(ISecurityHardeningService securityService)
    {
        _securityService = securityService;
    }

    public CloudProvider Provider => CloudProvider.Azure;

    public Task<bool> ValidateCredentialsAsync()
    {
        // All four variables must be non-empty; for example, three of them set with ARM_TENANT_ID
        // missing makes this part false.
        var hasEnvCreds = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ARM_CLIENT_ID")) &&
                         !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ARM_CLIENT_SECRET")) &&
                         !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ARM_SUBSCRIPTION_ID")) &&
                         !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ARM_TENANT_ID"));

        // Check if Azure CLI is configured (simplified check)
        var azureProfilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".azure", "azureProfile.json");
        // Only checks that the profile file exists; no login state inside it is read.
        var hasAzureProfile = File.Exists(azureProfilePath);

        // Either source alone is enough for a true result.
        return Task.FromResult(hasEnvCreds || hasAzureProfile);
    }

    public string GenerateTerraformConfig(ProvisionRequest request)
    {
        // Picks one of three templates by resource type; any other type throws before any
        // substitution.
        var template = request.ResourceType switch
        {
            ResourceType.VM => GetEmbeddedTemplate("azure-vm.tf"),
            ResourceType.Network => GetEmbeddedTemplate("azure-network.tf"),
            ResourceType.LoadBalancer => GetEmbeddedTemplate("azure-loadbalancer.tf"),
            _ => throw new ArgumentException($"Unsupported resource type: {request.ResourceType}")
        };
        
        // Replace template variables
        var config = template
            .Replace("{region}", request.Region)
            .Replace("{resource_name}", SanitizeResourceName(request.ResourceName));

        // Add resource-specific configurations
        switch (request.ResourceType)
        {
            // Each branch receives text with region and name already filled; other types were
            // rejected by the earlier switch.
            case ResourceType.VM:
                config = GenerateVmConfig(config, request);
                break;
            case ResourceType.Network:
                config = GenerateNetworkConfig(config, request);
                break;
            case ResourceType.LoadBalancer:
                config = GenerateLoadBalancerConfig(config, request);
                break;
        }

        return config;
    }

    public Task<string> GetDefaultImageIdAsync(string region, CancellationToken cancellationToken = default)
    {
        // Default to latest Ubuntu LTS
        return Task.FromResult("Canonical:0001-com-ubuntu-server-jammy:22_04-lts-gen2:latest");
    }

    private string GenerateVmConfig(string template, ProvisionRequest request)
    {
        // A null instance type falls back to Standard_B2s; any given string is inserted unchanged.
        var instanceType = request.InstanceType ?? "Standard_B2s";

        // Apply security hardening
        var security = request.SkipSecurityHardening 
            ? SecurityHardeningOptions.None 
            : request.SecurityHardening ?? SecurityHardeningOptions.Default;

        // Skipping selects None even over supplied options, and null options mean Default, so the
        // port comes from whichever of the three was chosen.
        var sshPort = security.SshPort;
        
        // When hardening is skipped, the template gets a single comment line instead of
        // cloud-init.
        var cloudInitConfig = request.SkipSecurityHardening 
            ? "# Security hardening disabled"
            : _securityService.GenerateCloudInitConfig(security, CloudProvider.Azure);
        
        var securitySummary = _securityService.GetSecuritySummary(security);
        var securityHardened = request.SkipSecurityHardening ? "false" : "true";
        var allowedSshCidr = !string.IsNullOrEmpty(security.UserIpAddress) 
            ? $"{security.UserIpAddress}/32" 
            : "*";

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
        // Unlike the other providers, this network template takes both an address space and two
        // subnet ranges.
        var cidrBlock = request.CidrBlock ?? "10.0.0.0/16";
        var subnetCidrs = request.SubnetCidrs ?? new List<string> { "10.0.1.0/24", "10.0.2.0/24" };
        
        return template
            .Replace("{cidr_block}", cidrBlock)
            .Replace("{subnet_cidr_1}", subnetCidrs.ElementAtOrDefault(0) ?? "10.0.1.0/24")
            .Replace("{subnet_cidr_2}", subnetCidrs.ElementAtOrDefault(1) ?? "10.0.2.0/24");
    }

    private string GenerateLoadBalancerConfig(string template, ProvisionRequest request)
    {
        // A null port becomes 80.
        var port = request.Port ?? 80;
        
        return template.Replace("{port}", port.ToString());
    }

    private string GetEmbeddedTemplate(string templateName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The resource must be embedded under this namespace.folder.file name in the executing
        // assembly.
        var resourceName = $"Lorvivio.Spinup.Core.Templates.{templateName}";
        
        using var stream = assembly.GetManifestResourceStream(resourceName);
        // A null stream means the template is not embedded, so the code tries the Templates folder
        // under the app base directory.
        if (stream == null)
        {
            // Fallback to file system if embedded resource not found
            var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", templateName);
            
            if (File.Exists(templatePath))
            {
                return File.ReadAllText(templatePath);
            }
            
            // Thrown when neither the embedded resource nor the file is found.
            throw new FileNotFoundException($"Template not found: {templateName}");
        }
        
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Non-alphanumeric characters other than hyphens become underscores, but case is kept; for
    /// example, "My App" becomes "My_App".
    /// </summary>
    private string SanitizeResourceName(string name)
    {
        // Azure has specific naming requirements
        return new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
    }
}
