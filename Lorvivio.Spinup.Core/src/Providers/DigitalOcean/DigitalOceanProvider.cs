/*
 * Turns a provision request into Terraform text for a DigitalOcean droplet, network or load
 * balancer. It loads an embedded template, or a file from a Templates folder under the app base
 * directory, and replaces brace placeholders. Region and sanitized name are filled first, and then
 * a per-type method adds its own values. The VM path draws cloud-init and summary text from the
 * injected security service. Credential validation only checks for token variables or a doctl
 * config file.
 */
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Services;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvivio.Spinup.Core.Providers.DigitalOcean;

public class DigitalOceanProvider : ICloudProvider
{
    /// <summary>
    /// Used only on the VM path; the parameterless constructor supplies a default
    /// SecurityHardeningService.
    /// </summary>
    private readonly ISecurityHardeningService _securityService;

    public DigitalOceanProvider() : this(new SecurityHardeningService())
    {
    }

    public DigitalOceanProvider(ISecurityHardeningService securityService)
    {
        _securityService = securityService;
    }

    public CloudProvider Provider => CloudProvider.DigitalOcean;

    public Task<bool> ValidateCredentialsAsync()
    {
        // Either of the two variable names is enough, provided it is non-empty.
        var hasEnvToken = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DIGITALOCEAN_TOKEN")) ||
                         !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DIGITALOCEAN_ACCESS_TOKEN"));
        
        var doctlConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config", "doctl", "config.yaml");
        // Only checks that the file exists; no token inside it is read or verified.
        var hasDoctlConfig = File.Exists(doctlConfigPath);

        return Task.FromResult(hasEnvToken || hasDoctlConfig);
    }

    public string GenerateTerraformConfig(ProvisionRequest request)
    {
        // Picks one of three templates by resource type; any other type throws before any
        // placeholder work.
        var template = request.ResourceType switch
        {
            ResourceType.VM => GetEmbeddedTemplate("digitalocean-vm.tf"),
            ResourceType.Network => GetEmbeddedTemplate("digitalocean-network.tf"),
            ResourceType.LoadBalancer => GetEmbeddedTemplate("digitalocean-loadbalancer.tf"),
            _ => throw new ArgumentException($"Unsupported resource type: {request.ResourceType}")
        };
        
        // Replace template variables
        var config = template
            .Replace("{region}", request.Region)
            .Replace("{resource_name}", SanitizeResourceName(request.ResourceName));

        // Add resource-specific configurations
        switch (request.ResourceType)
        {
            // Each branch receives text with region and name already filled; the earlier switch
            // has already rejected other types.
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
        // DigitalOcean uses droplet slugs
        return Task.FromResult("ubuntu-22-04-x64");
    }

    private string GenerateVmConfig(string template, ProvisionRequest request)
    {
        // Null falls back to a default image slug and size; empty strings are substituted as
        // given.
        var imageId = request.ImageId ?? "ubuntu-22-04-x64";
        var instanceType = request.InstanceType ?? "s-1vcpu-2gb";

        // Apply security hardening
        var security = request.SkipSecurityHardening 
            ? SecurityHardeningOptions.None 
            : request.SecurityHardening ?? SecurityHardeningOptions.Default;

        // Skipping selects None even if options were supplied, and null options mean Default, so
        // the port always comes from one of those three.
        var sshPort = security.SshPort;
        
        // When hardening is skipped, the template gets a single comment line in place of
        // cloud-init.
        var cloudInitConfig = request.SkipSecurityHardening 
            ? "# Security hardening disabled"
            : _securityService.GenerateCloudInitConfig(security, CloudProvider.DigitalOcean);
        
        // The summary is generated from whichever options were selected, including None.
        var securitySummary = _securityService.GetSecuritySummary(security);
        var securityHardened = request.SkipSecurityHardening ? "false" : "true";
        var allowedSshCidr = !string.IsNullOrEmpty(security.UserIpAddress) 
            ? $"{security.UserIpAddress}/32" 
            : "0.0.0.0/0";

        return template
            .Replace("{image_id}", imageId)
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
        
        return template.Replace("{cidr_block}", cidrBlock);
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
        // The resource name must match the namespace.folder.file pattern of embedded resources in
        // this assembly.
        var resourceName = $"Lorvivio.Spinup.Core.Templates.{templateName}";
        
        using var stream = assembly.GetManifestResourceStream(resourceName);
        // A null stream means the template is not embedded, so the code tries a Templates folder
        // next to the application.
        if (stream == null)
        {
            // Fallback to file system if embedded resource not found
            var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", templateName);
            
            if (File.Exists(templatePath))
            {
                return File.ReadAllText(templatePath);
            }
            
            // Thrown when the template is found in neither place.
            throw new FileNotFoundException($"Template not found: {templateName}");
        }
        
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Characters other than letters, digits and hyphens become underscores before lowercasing; for
    /// example, "Web Server#1" becomes "web_server_1".
    /// </summary>
    private string SanitizeResourceName(string name)
    {
        // DigitalOcean has specific naming requirements
        return new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray())
            .ToLowerInvariant();
    }
}
