/*
 * Turns a stack definition, parsed from a JSON file or from a template file beside the assembly,
 * into individually provisioned resources, and keeps a JSON dictionary of created stacks keyed by
 * stack name in the user's profile folder. LoadStackDefinitionAsync validates and normalises a
 * definition. CreateStackAsync then orders resources with networks first, expands counts into
 * named instances, and provisions each one through the provision service. The stack is recorded
 * only after every instance succeeds; on failure, the instances already created are destroyed in
 * reverse order before the exception is rethrown. DestroyStackAsync walks the recorded names
 * backwards and drops the record only when none of them failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;

namespace Lorvivio.Spinup.Core.Services;

/// <summary>
/// Service for managing stack deployments
/// </summary>
public class StackService
{
    private readonly ProvisionService _provisionService;
    private readonly WorkspaceManager _workspaceManager;
    private readonly IpDetectionService _ipDetectionService;
    /// <summary>
    /// Full path to .spinup/stacks.json under the user profile; every read and write goes through
    /// LoadStacksAsync and SaveStacksAsync, which load and rewrite the whole file.
    /// </summary>
    private readonly string _stacksFilePath;

    public event Action<string>? OnProgress;
    public event Action<string>? OnError;
    public event Action<string>? OnWarning;
    /// <summary>
    /// The two ints are the running 1-based instance index and the total instance count across all
    /// resources; the strings are the instance name and a step label.
    /// </summary>
    public event Action<int, int, string, string>? OnResourceStepStart;
    public event Action<int, int, string, string>? OnResourceStepComplete;
    public event Action<string, string, string>? OnTerraformStep;

    public StackService(ProvisionService provisionService, WorkspaceManager workspaceManager, IpDetectionService ipDetectionService)
    {
        _provisionService = provisionService;
        _workspaceManager = workspaceManager;
        _ipDetectionService = ipDetectionService;
        _provisionService.OnProgress += ReportProgress;
        _stacksFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".spinup",
            "stacks.json");
    }

    /// <summary>
    /// Each reporter uses a null-conditional invoke, so an event with no subscribers is simply
    /// skipped.
    /// </summary>
    private void ReportProgress(string message) => OnProgress?.Invoke(message);
    private void ReportError(string message) => OnError?.Invoke(message);
    private void ReportWarning(string message) => OnWarning?.Invoke(message);
    private void ReportResourceStepStart(int index, int total, string name, string step) => OnResourceStepStart?.Invoke(index, total, name, step);
    private void ReportResourceStepComplete(int index, int total, string name, string step) => OnResourceStepComplete?.Invoke(index, total, name, step);
    private void ReportTerraformStep(string name, string step, string detail) => OnTerraformStep?.Invoke(name, step, detail);

    /// <summary>
    /// Load a stack definition from a JSON file
    /// </summary>
    public async Task<StackDefinition> LoadStackDefinitionAsync(string filePath)
    {
        // Checked up front so a missing file gives a message naming the path instead of the
        // exception from the read.
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Stack definition file not found: {filePath}");

        var json = await File.ReadAllTextAsync(filePath);
        // Case-insensitive matching lets JSON keys such as "name" or "Name" bind to the model's
        // properties.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        var definition = JsonSerializer.Deserialize<StackDefinition>(json, options);
        // Deserialize yields null when the file's JSON is the literal null.
        if (definition == null)
            throw new InvalidOperationException("Failed to parse stack definition file");

        // Validation also mutates the definition (counts below 1 become 1), so callers receive a
        // normalised object.
        ValidateStackDefinition(definition);
        return definition;
    }

    /// <summary>
    /// Validate a stack definition
    /// </summary>
    public void ValidateStackDefinition(StackDefinition definition)
    {
        // Checks run in order and stop at the first failure with an ArgumentException; the name is
        // checked for blankness before the resource-name rules are applied.
        if (string.IsNullOrWhiteSpace(definition.Name))
            throw new ArgumentException("Stack name is required");

        // Validate stack name using InputValidator
        var (isNameValid, nameError) = InputValidator.ValidateResourceName(definition.Name);
        if (!isNameValid)
            throw new ArgumentException($"Invalid stack name: {nameError}");

        if (string.IsNullOrWhiteSpace(definition.Cloud))
            throw new ArgumentException("Cloud provider is required");

        // The parse ignores case, so "AWS" and "aws" both pass.
        if (!Enum.TryParse<CloudProvider>(definition.Cloud, true, out _))
            throw new ArgumentException($"Invalid cloud provider: {definition.Cloud}. Valid values: aws, azure, gcp, digitalocean");

        if (string.IsNullOrWhiteSpace(definition.Region))
            throw new ArgumentException("Region is required");

        if (definition.Resources == null || definition.Resources.Count == 0)
            throw new ArgumentException("At least one resource is required in the stack");

        foreach (var resource in definition.Resources)
        {
            if (string.IsNullOrWhiteSpace(resource.Type))
                throw new ArgumentException("Resource type is required");

            if (!Enum.TryParse<ResourceType>(resource.Type, true, out _))
                throw new ArgumentException($"Invalid resource type: {resource.Type}. Valid values: vm, network, loadbalancer");

            if (string.IsNullOrWhiteSpace(resource.Name))
                throw new ArgumentException("Resource name is required");

            // A count of 0 or below is raised to 1, so each listed resource yields at least one
            // instance.
            if (resource.Count < 1)
                resource.Count = 1;
        }
    }

    /// <summary>
    /// Auto-detect the user's current IP address for security hardening
    /// </summary>
    public async Task<string?> DetectUserIpAsync()
    {
        // Any failure during lookup becomes null, letting callers proceed without an IP to
        // whitelist.
        try
        {
            return await _ipDetectionService.GetPublicIpAddressAsync();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Create a stack from a definition
    /// </summary>
    /// <param name="definition">Stack definition</param>
    /// <param name="autoApprove">Skip confirmation prompts</param>
    /// <param name="userIp">Optional user IP for security hardening</param>
    /// <param name="suppressOutput">Suppress Terraform output</param>
    public async Task<StackInfo> CreateStackAsync(
        StackDefinition definition,
        bool autoApprove,
        string? userIp = null,
        bool suppressOutput = false)
    {
        // Parse rather than TryParse, because the definition is expected to have passed
        // ValidateStackDefinition; an invalid value would throw here before anything is
        // provisioned.
        var cloudProvider = Enum.Parse<CloudProvider>(definition.Cloud, true);
        // resourceNames records every instance attempted, while createdResources holds only the
        // successful ones that cleanup must undo.
        var resourceNames = new List<string>();
        var createdResources = new List<string>();

        // Order resources: network > vm > loadbalancer
        var orderedResources = OrderResources(definition.Resources);

        // The total counts instances, not entries: a network with Count 1 plus a vm with Count 3
        // gives 4.
        var totalResources = orderedResources.Sum(r => r.Count);
        ReportProgress($"Creating stack '{definition.Name}' with {totalResources} resource(s)...");

        try
        {
            int currentResourceIndex = 0;
            foreach (var resource in orderedResources)
            {
                var resourceType = Enum.Parse<ResourceType>(resource.Type, true);

                // Create multiple instances if count > 1
                for (int i = 1; i <= resource.Count; i++)
                {
                    currentResourceIndex++;
                    // A numeric suffix is added only when Count > 1: stack "web", resource "app",
                    // Count 2 gives "web-app-1" and "web-app-2"; Count 1 gives "web-app".
                    string resourceName = resource.Count > 1
                        ? $"{definition.Name}-{resource.Name}-{i}"
                        : $"{definition.Name}-{resource.Name}";

                    resourceNames.Add(resourceName);
                    ReportResourceStepStart(currentResourceIndex, totalResources, resourceName, "Provisioning");
                    ReportProgress($"Creating {resource.Type}: {resourceName}");

                    // Get security hardening options for VMs
                    SecurityHardeningOptions? securityHardeningOptions = null;
                    // Only VMs get hardening options; for other types the options stay null, which
                    // sets SkipSecurityHardening to true in the request. A missing or unrecognised
                    // SecurityLevel falls back to Default, and "none" still yields an options
                    // object but sets SkipSecurityHardening to true.
                    if (resourceType == ResourceType.VM)
                    {
                        // Convert security level to options
                        securityHardeningOptions = definition.SecurityLevel?.ToLowerInvariant() switch
                        {
                            "minimal" => SecurityHardeningOptions.Minimal,
                            "default" => SecurityHardeningOptions.Default,
                            "maximum" => SecurityHardeningOptions.Maximum,
                            "none" => SecurityHardeningOptions.None,
                            _ => SecurityHardeningOptions.Default // Default for VMs
                        };

                        // Apply custom SSH port if specified
                        if (definition.SshPort != 22)
                        {
                            // The custom port is written into the options object just selected;
                            // port 22 leaves the preset's own setting untouched.
                            securityHardeningOptions.SshPort = definition.SshPort;
                        }

                        // Apply provided user IP for whitelisting
                        if (!string.IsNullOrEmpty(userIp))
                        {
                            // A supplied IP switches on whitelisting for that address; a null or
                            // empty IP leaves the preset's whitelist settings as they are.
                            securityHardeningOptions.UserIpAddress = userIp;
                            securityHardeningOptions.WhitelistUserIp = true;
                        }
                    }

                    // Create resource using ProvisionService
                    var request = new ProvisionRequest
                    {
                        CloudProvider = cloudProvider,
                        Region = definition.Region,
                        ResourceType = resourceType,
                        ResourceName = resourceName,
                        InstanceType = resource.InstanceType,
                        CidrBlock = resource.Cidr ?? "10.0.0.0/16",
                        Port = resource.Port ?? 80,
                        AutoApprove = autoApprove,
                        SecurityHardening = securityHardeningOptions,
                        SkipSecurityHardening = securityHardeningOptions == null ||
                                               definition.SecurityLevel?.ToLowerInvariant() == "none",
                        SuppressOutput = suppressOutput
                    };

                    var result = await _provisionService.ProvisionAsync(request);

                    if (!result.Success)
                    {
                        // A reported failure is turned into an exception so that the catch below
                        // handles reported and thrown failures the same way.
                        throw new Exception($"Failed to create {resourceName}: {result.Error}");
                    }

                    // Added only after success, so the cleanup list never contains the instance
                    // that just failed.
                    createdResources.Add(resourceName);
                    ReportResourceStepComplete(currentResourceIndex, totalResources, resourceName, "Provisioning");
                    ReportProgress($"Created {resourceName}");
                }
            }

            // Save stack info
            var stackInfo = new StackInfo
            {
                Name = definition.Name,
                CloudProvider = cloudProvider,
                Region = definition.Region,
                DefinitionFile = null,
                ResourceNames = resourceNames,
                CreatedAt = DateTime.UtcNow,
                Status = StackStatus.Active
            };

            // Reached only when every instance succeeded; an existing record with the same stack
            // name is replaced.
            await SaveStackInfoAsync(stackInfo);

            ReportProgress($"Stack '{definition.Name}' created successfully with {createdResources.Count} resource(s)");
            return stackInfo;
        }
        catch (Exception ex)
        {
            ReportError($"Stack creation failed: {ex.Message}");

            // Cleanup partially created resources
            if (createdResources.Count > 0)
            {
                ReportWarning($"Attempting to clean up created resources...");
                // Undoing in reverse creation order removes load balancers and VMs before the
                // networks they were created after; names with no workspace are skipped.
                foreach (var resourceName in createdResources.AsEnumerable().Reverse())
                {
                    try
                    {
                        var workspace = await _workspaceManager.GetWorkspaceAsync(resourceName);
                        if (workspace != null)
                        {
                            // Cleanup always auto-approves whatever the caller passed. A failure
                            // on one instance becomes a warning, so the remaining instances are
                            // still attempted.
                            await _provisionService.DestroyAsync(resourceName, autoApprove: true);
                            ReportProgress($"Cleaned up: {resourceName}");
                        }
                    }
                    catch
                    {
                        ReportWarning($"Could not clean up {resourceName}");
                    }
                }
            }

            // Rethrows the original exception after cleanup; nothing is written to stacks.json on
            // this path.
            throw;
        }
    }

    /// <summary>
    /// Order resources by dependency: network > vm > loadbalancer
    /// </summary>
    private List<StackResource> OrderResources(List<StackResource> resources)
    {
        // Builds four case-insensitive groups: network, vm, loadbalancer, then everything else.
        // Together they cover every resource exactly once, and definition order is kept within
        // each group.
        var ordered = new List<StackResource>();

        // First, add network resources
        ordered.AddRange(resources.Where(r => r.Type.ToLowerInvariant() == "network"));

        // Then, add VM resources
        ordered.AddRange(resources.Where(r => r.Type.ToLowerInvariant() == "vm"));

        // Finally, add load balancer resources
        ordered.AddRange(resources.Where(r => r.Type.ToLowerInvariant() == "loadbalancer"));

        // Add any other resource types
        ordered.AddRange(resources.Where(r =>
            r.Type.ToLowerInvariant() != "network" &&
            r.Type.ToLowerInvariant() != "vm" &&
            r.Type.ToLowerInvariant() != "loadbalancer"));

        return ordered;
    }

    /// <summary>
    /// Destroy a stack and all its resources
    /// </summary>
    public async Task DestroyStackAsync(string stackName, bool autoApprove)
    {
        // The lookup matches the stack name exactly, as stored in stacks.json.
        var stackInfo = await GetStackInfoAsync(stackName);
        if (stackInfo == null)
            throw new ArgumentException($"Stack '{stackName}' not found");

        ReportProgress($"Destroying stack '{stackName}' with {stackInfo.ResourceNames.Count} resource(s)...");

        // Destroy in reverse order: loadbalancer > vm > network
        var reversedResources = stackInfo.ResourceNames.AsEnumerable().Reverse().ToList();

        // The recorded names are in creation order, so the reversed list puts load balancers
        // first, then VMs, then networks.
        var failedResources = new List<string>();
        foreach (var resourceName in reversedResources)
        {
            try
            {
                var workspace = await _workspaceManager.GetWorkspaceAsync(resourceName);
                if (workspace != null)
                {
                    ReportProgress($"Destroying: {resourceName}");
                    // The caller's autoApprove flag is passed through here, unlike the cleanup
                    // path in CreateStackAsync.
                    var result = await _provisionService.DestroyAsync(resourceName, autoApprove);
                    if (!result.Success)
                    {
                        // A reported failure is turned into an exception so that the catch below
                        // handles reported and thrown failures the same way.
                        throw new Exception(result.Error);
                    }
                    ReportProgress($"Destroyed {resourceName}");
                }
                else
                {
                    ReportProgress($"Skipping {resourceName} (not found)");
                }
            }
            catch (Exception ex)
            {
                // A failure on one resource warns and the loop continues with the others.
                ReportWarning($"Failed to destroy {resourceName}: {ex.Message}");
                failedResources.Add(resourceName);
            }
        }

        // The record stays while any resource failed, so a later destroy can retry it; names
        // already destroyed are then skipped as not found.
        if (failedResources.Count > 0)
            throw new Exception($"Stack '{stackName}' kept: failed to destroy {string.Join(", ", failedResources)}");

        // Remove stack info
        await RemoveStackInfoAsync(stackName);
        ReportProgress($"Stack '{stackName}' destroyed successfully");
    }

    /// <summary>
    /// List all stacks
    /// </summary>
    public async Task<List<StackInfo>> ListStacksAsync()
    {
        // Order follows the deserialised dictionary's enumeration.
        var stacks = await LoadStacksAsync();
        return stacks.Values.ToList();
    }

    /// <summary>
    /// Get info for a specific stack
    /// </summary>
    public async Task<StackInfo?> GetStackInfoAsync(string stackName)
    {
        var stacks = await LoadStacksAsync();
        return stacks.TryGetValue(stackName, out var stackInfo) ? stackInfo : null;
    }

    /// <summary>
    /// Load all stacks from stacks.json
    /// </summary>
    private async Task<Dictionary<string, StackInfo>> LoadStacksAsync()
    {
        // A missing file means no stacks have been saved yet, so an empty dictionary is returned
        // instead of an error.
        if (!File.Exists(_stacksFilePath))
            return new Dictionary<string, StackInfo>();

        var json = await File.ReadAllTextAsync(_stacksFilePath);
        // The default options read back exactly the property names that SaveStacksAsync writes; a
        // file containing the literal null also yields an empty dictionary.
        var stacks = JsonSerializer.Deserialize<Dictionary<string, StackInfo>>(json);
        return stacks ?? new Dictionary<string, StackInfo>();
    }

    /// <summary>
    /// Save a stack info to stacks.json
    /// </summary>
    private async Task SaveStackInfoAsync(StackInfo stackInfo)
    {
        // Read-modify-write of the whole file: reloading just before writing keeps entries saved
        // since the last read.
        var stacks = await LoadStacksAsync();
        stacks[stackInfo.Name] = stackInfo;
        await SaveStacksAsync(stacks);
    }

    /// <summary>
    /// Remove a stack from stacks.json
    /// </summary>
    private async Task RemoveStackInfoAsync(string stackName)
    {
        var stacks = await LoadStacksAsync();
        // Removing an absent name is a no-op, but the file is still rewritten.
        stacks.Remove(stackName);
        await SaveStacksAsync(stacks);
    }

    /// <summary>
    /// Save stacks to stacks.json
    /// </summary>
    private async Task SaveStacksAsync(Dictionary<string, StackInfo> stacks)
    {
        var stacksDir = Path.GetDirectoryName(_stacksFilePath);
        // Creates the .spinup folder on the first save.
        if (!string.IsNullOrEmpty(stacksDir) && !Directory.Exists(stacksDir))
        {
            Directory.CreateDirectory(stacksDir);
        }

        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        var json = JsonSerializer.Serialize(stacks, options);
        // Replaces the entire file with the serialised dictionary.
        await File.WriteAllTextAsync(_stacksFilePath, json);
    }

    /// <summary>
    /// Get a built-in template by size
    /// </summary>
    public static StackDefinition? GetBuiltInTemplate(string size, string cloud, string region, string stackName)
    {
        // Returns null when the assembly folder is unknown or the file is absent. The template is
        // not validated, and the caller's name, cloud and region overwrite whatever the file held.
        var templatePath = GetTemplateFilePath(size, cloud);
        if (templatePath == null || !File.Exists(templatePath))
            return null;

        var json = File.ReadAllText(templatePath);
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        var definition = JsonSerializer.Deserialize<StackDefinition>(json, options);
        if (definition != null)
        {
            definition.Name = stackName;
            definition.Cloud = cloud;
            definition.Region = region;
        }

        return definition;
    }

    private static string? GetTemplateFilePath(string size, string cloud)
    {
        // Templates are looked up in a Stacks folder next to the assembly; Location is an empty
        // string for single-file apps, which gives null here.
        var baseDir = Path.GetDirectoryName(typeof(StackService).Assembly.Location);
        if (string.IsNullOrEmpty(baseDir))
            return null;

        // Both parts are lower-cased, so size "Small" with cloud "AWS" resolves to
        // Stacks/aws-small.json.
        var filename = $"{cloud.ToLowerInvariant()}-{size.ToLowerInvariant()}.json";
        return Path.Combine(baseDir, "Stacks", filename);
    }

    /// <summary>
    /// Get available templates for all cloud providers
    /// </summary>
    public static List<string> GetAvailableTemplates()
    {
        // Names come from fixed arrays without checking that the files exist: 16 names in
        // cloud-major order, "aws-small" through "digitalocean-xl".
        var sizes = new[] { "small", "medium", "large", "xl" };
        var clouds = new[] { "aws", "azure", "gcp", "digitalocean" };
        var templates = new List<string>();

        foreach (var cloud in clouds)
        {
            foreach (var size in sizes)
            {
                templates.Add($"{cloud}-{size}");
            }
        }

        return templates;
    }
}
