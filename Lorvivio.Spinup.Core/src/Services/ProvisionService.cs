/*
 * Drives one resource through its whole life: ProvisionAsync checks the name, completes the VM
 * hardening options with the caller's public IP, renders the provider's Terraform text, creates
 * the workspace, writes main.tf there and runs init, plan and apply, then stores the outputs in
 * the workspace index. PlanAsync and DestroyAsync look a resource up by name and run Terraform in
 * its workspace; a successful destroy also deletes the workspace. Each step is announced through
 * OnProgress before it starts, with the words Initializing, Planning and Applying.
 */
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;

namespace Lorvivio.Spinup.Core.Services;

/// <summary>
/// Service that provisions, plans and destroys single resources.
/// </summary>
public class ProvisionService
{
    private readonly ITerraformRunner _terraformRunner;
    private readonly IWorkspaceManager _workspaceManager;
    private readonly ISecurityHardeningService _securityService;
    private readonly IpDetectionService _ipDetectionService;

    /// <summary>
    /// Raised before each Terraform step with a message naming it.
    /// </summary>
    public event Action<string>? OnProgress;

    /// <summary>
    /// Services not handed in are created here.
    /// </summary>
    public ProvisionService(
        ITerraformRunner terraformRunner,
        IWorkspaceManager workspaceManager,
        ISecurityHardeningService? securityService = null,
        IpDetectionService? ipDetectionService = null)
    {
        _terraformRunner = terraformRunner;
        _workspaceManager = workspaceManager;
        _securityService = securityService ?? new SecurityHardeningService();
        _ipDetectionService = ipDetectionService ?? new IpDetectionService();
    }

    /// <summary>
    /// Provisions the requested resource; the result of the first failing step is returned as is.
    /// </summary>
    public async Task<TerraformResult> ProvisionAsync(ProvisionRequest request, CancellationToken cancellationToken = default)
    {
        var (isNameValid, nameError) = InputValidator.ValidateResourceName(request.ResourceName);
        if (!isNameValid)
        {
            return new TerraformResult { Success = false, ExitCode = 1, Error = nameError ?? "Invalid resource name" };
        }

        var security = request.SecurityHardening;
        if (request.ResourceType == ResourceType.VM && security != null && !request.SkipSecurityHardening)
        {
            // Without a detected address the providers leave SSH open to any source.
            if (security.WhitelistUserIp && string.IsNullOrEmpty(security.UserIpAddress))
            {
                security.UserIpAddress = await _ipDetectionService.GetPublicIpAddressAsync();
            }

            if (!request.SuppressOutput)
            {
                _securityService.LogSecuritySettings(security);
                foreach (var warning in _securityService.ValidateOptions(security))
                {
                    Console.WriteLine($"  {warning}");
                }
            }
        }

        // Rendered before the workspace exists, so a provider error leaves no folder behind.
        var config = CloudProviderFactory.GetProvider(request.CloudProvider).GenerateTerraformConfig(request);
        var workspace = await _workspaceManager.CreateWorkspaceAsync(request);
        await File.WriteAllTextAsync(Path.Combine(workspace.WorkspacePath, "main.tf"), config, cancellationToken);

        // Stacks show their own progress, so Terraform's lines are kept off the console there.
        var console = Console.Out;
        if (request.SuppressOutput) Console.SetOut(TextWriter.Null);
        TerraformResult applyResult;
        try
        {
            OnProgress?.Invoke($"Initializing Terraform for {request.ResourceName}...");
            var initResult = await _terraformRunner.InitAsync(workspace.WorkspacePath, cancellationToken);
            if (!initResult.Success) return initResult;

            OnProgress?.Invoke($"Planning changes for {request.ResourceName}...");
            var planResult = await _terraformRunner.PlanAsync(workspace.WorkspacePath, cancellationToken);
            if (!planResult.Success) return planResult;

            OnProgress?.Invoke($"Applying changes for {request.ResourceName}...");
            applyResult = await _terraformRunner.ApplyAsync(workspace.WorkspacePath, request.AutoApprove, cancellationToken);
            if (!applyResult.Success) return applyResult;
        }
        finally
        {
            Console.SetOut(console);
        }

        applyResult.Outputs ??= await _terraformRunner.GetOutputsAsync(workspace.WorkspacePath, cancellationToken);
        await _workspaceManager.UpdateWorkspaceOutputsAsync(request.ResourceName, applyResult.Outputs);
        return applyResult;
    }

    /// <summary>
    /// Shows Terraform's plan for an existing resource.
    /// </summary>
    public async Task<TerraformResult> PlanAsync(string resourceName, CancellationToken cancellationToken = default)
    {
        var workspace = await _workspaceManager.GetWorkspaceAsync(resourceName);
        if (workspace == null) return NotFound(resourceName);

        return await _terraformRunner.PlanAsync(workspace.WorkspacePath, cancellationToken);
    }

    /// <summary>
    /// Destroys an existing resource and, on success, deletes its workspace.
    /// </summary>
    public async Task<TerraformResult> DestroyAsync(string resourceName, bool autoApprove = false, CancellationToken cancellationToken = default)
    {
        var workspace = await _workspaceManager.GetWorkspaceAsync(resourceName);
        if (workspace == null) return NotFound(resourceName);

        var result = await _terraformRunner.DestroyAsync(workspace.WorkspacePath, autoApprove, cancellationToken);
        if (result.Success)
        {
            await _workspaceManager.DeleteWorkspaceAsync(workspace.Name);
        }

        return result;
    }

    private static TerraformResult NotFound(string resourceName) =>
        new() { Success = false, ExitCode = 1, Error = $"Resource '{resourceName}' not found" };
}
