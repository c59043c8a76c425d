/*
 * Turns a provision request into Terraform text for a GCP VM, network or load balancer. It loads a
 * template that is embedded in the assembly, or from a Templates folder under the app base
 * directory, and replaces brace placeholders in it. Region, sanitized name and project ID are
 * filled first. Then a per-type method fills its own placeholders, and the VM path takes
 * cloud-init and summary text from the injected security service. The project ID comes from
 * environment variables or the gcloud default configuration file, and both credential validation
 * and config generation require one.
 */
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Services;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvivio.Spinup.Core.Providers.GCP;

public class GcpProvider : ICloudProvider
{
    /// <summary>
    /// Used only on the VM path; the parameterless constructor supplies a default
    /// SecurityHardeningService.
    /// </summary>
    private readonly ISecurityHardeningService _securityService;

    public GcpProvider() : this(new SecurityHardeningService())
    {
    }

    public GcpProvider(ISecurityHardeningService securityService)
    {
        _securityService = securityService;
    }

    public CloudProvider Provider => CloudProvider.GCP;

    public Task<bool> ValidateCredentialsAsync()
    {
        // Only checks that the variable is set and non-empty; the file it names is not checked.
        var hasEnvCredentials = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS"));
        
        // Check if gcloud auth is configured (simplified check)
        var defaultCredentialsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config", "gcloud", "application_default_credentials.json");
        // Only checks that the file exists; its content is not read.
        var hasDefaultCredentials = File.Exists(defaultCredentialsPath);

        var hasCredentials = hasEnvCredentials || hasDefaultCredentials;
        
        // Also check for project ID
        var projectId = GetProjectId();
        var hasProjectId = !string.IsNullOrEmpty(projectId);
        
        // Both parts are required; for example, a default credentials file with no project ID
        // anywhere returns false.
        return Task.FromResult(hasCredentials && hasProjectId);
    }

    public string GenerateTerraformConfig(ProvisionRequest request)
    {
        // The template loads before the project check, so a missing template raises
        // FileNotFoundException ahead of the project error.
        var template = request.ResourceType switch
        {
            ResourceType.VM => GetEmbeddedTemplate("gcp-vm.tf"),
            ResourceType.Network => GetEmbeddedTemplate("gcp-network.tf"),
            ResourceType.LoadBalancer => GetEmbeddedTemplate("gcp-loadbalancer.tf"),
            _ => throw new ArgumentException($"Unsupported resource type: {request.ResourceType}")
        };
        
        // Get project ID
        var projectId = GetProjectId();
        // Failing here avoids returning a config that still contains a literal {project_id}.
        if (string.IsNullOrEmpty(projectId))
        {
            throw new InvalidOperationException("GCP project ID not found. Please set the GOOGLE_CLOUD_PROJECT or GCLOUD_PROJECT environment variable, or configure it with: gcloud config set project YOUR_PROJECT_ID");
        }
        
        // Replace template variables
        var config = template
            .Replace("{region}", request.Region)
            .Replace("{resource_name}", SanitizeResourceName(request.ResourceName))
            .Replace("{project_id}", projectId);

        // Add resource-specific configurations
        switch (request.ResourceType)
        {
            // Each branch receives text with the common placeholders already filled. No default
            // case is needed because the first switch already threw for other types.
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
        // A fixed value regardless of region, and the same value GenerateVmConfig falls back to.
        return Task.FromResult("debian-cloud/debian-11");
    }

    private string GenerateVmConfig(string template, ProvisionRequest request)
    {
        // Only null falls back to the default; an empty string is substituted as given.
        var imageId = request.ImageId ?? "debian-cloud/debian-11";
        var instanceType = request.InstanceType ?? "e2-medium";

        // Apply security hardening
        var security = request.SkipSecurityHardening 
            ? SecurityHardeningOptions.None 
            : request.SecurityHardening ?? SecurityHardeningOptions.Default;

        // SkipSecurityHardening overrides any supplied options with None, and null options fall
        // back to Default, so the port always comes from one of those three.
        var sshPort = security.SshPort;
        
        // When hardening is skipped, the template receives a single comment line instead of
        // cloud-init content.
        var cloudInitConfig = request.SkipSecurityHardening 
            ? "# Security hardening disabled"
            : _securityService.GenerateCloudInitConfig(security, CloudProvider.GCP);
        
        // The summary is built even when hardening is skipped, in that case from the None options.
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
        var subnetCidrs = request.SubnetCidrs ?? new List<string> { "10.0.1.0/24", "10.0.2.0/24" };
        
        return template
            .Replace("{subnet_cidr_1}", subnetCidrs.ElementAtOrDefault(0) ?? "10.0.1.0/24")
            .Replace("{subnet_cidr_2}", subnetCidrs.ElementAtOrDefault(1) ?? "10.0.2.0/24");
    }

    private string GenerateLoadBalancerConfig(string template, ProvisionRequest request)
    {
        // A null port becomes 80; any value given is inserted as is.
        var port = request.Port ?? 80;
        
        return template.Replace("{port}", port.ToString());
    }

    private string GetEmbeddedTemplate(string templateName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Embedded resource names follow the namespace.folder.file pattern, so a template must sit
        // in the Templates folder of this assembly.
        var resourceName = $"Lorvivio.Spinup.Core.Templates.{templateName}";
        
        using var stream = assembly.GetManifestResourceStream(resourceName);
        // A null stream means the resource is not embedded, so the code falls back to a file
        // beside the application.
        if (stream == null)
        {
            // Fallback to file system if embedded resource not found
            var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", templateName);
            
            if (File.Exists(templatePath))
            {
                return File.ReadAllText(templatePath);
            }
            
            // Thrown only when neither the embedded resource nor the file exists.
            throw new FileNotFoundException($"Template not found: {templateName}");
        }
        
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Any character other than a letter, digit or hyphen becomes an underscore, and the result is
    /// lowercased; for example, "My App.v2" becomes "my_app_v2". char.IsLetterOrDigit also keeps
    /// non-ASCII letters.
    /// </summary>
    private string SanitizeResourceName(string name)
    {
        // GCP has specific naming requirements
        return new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray())
            .ToLowerInvariant();
    }

    private string? GetProjectId()
    {
        // Check environment variables first
        var projectId = Environment.GetEnvironmentVariable("GOOGLE_CLOUD_PROJECT") ?? 
                       Environment.GetEnvironmentVariable("GCLOUD_PROJECT") ??
                       Environment.GetEnvironmentVariable("GCP_PROJECT");
        
        // Because ?? skips only null, a GOOGLE_CLOUD_PROJECT that is set but empty ends the chain.
        // In that case the later variables are not consulted, and the config file is read instead.
        if (!string.IsNullOrEmpty(projectId))
        {
            return projectId;
        }
        
        // Try to read from gcloud config file
        try
        {
            string gcloudConfigPath;
            
            if (OperatingSystem.IsWindows())
            {
                // Windows: %APPDATA%\gcloud\configurations\config_default
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                gcloudConfigPath = Path.Combine(appData, "gcloud", "configurations", "config_default");
            }
            else
            {
                // Unix: ~/.config/gcloud/configurations/config_default
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                gcloudConfigPath = Path.Combine(userProfile, ".config", "gcloud", "configurations", "config_default");
            }
            
            // Only the file for the default configuration is read, not other named configurations.
            if (File.Exists(gcloudConfigPath))
            {
                var lines = File.ReadAllLines(gcloudConfigPath);
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    // Look for line starting with "project = " (with optional spaces)
                    if (trimmedLine.StartsWith("project = ", StringComparison.OrdinalIgnoreCase) || 
                        trimmedLine.StartsWith("project=", StringComparison.OrdinalIgnoreCase))
                    {
                        // A limit of 2 keeps any further '=' inside the value; "project = my-proj"
                        // gives "my-proj". The first matching line in any section wins.
                        var parts = trimmedLine.Split('=', 2);
                        if (parts.Length == 2)
                        {
                            return parts[1].Trim();
                        }
                    }
                }
            }
        }
        catch
        {
            // If reading config fails, continue to return null
        }
        
        // Reached when no variable or config line supplies a value, or when reading the file
        // threw.
        return null;
    }
}
