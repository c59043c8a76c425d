/*
 * Wraps the Terraform command-line lifecycle for one workspace folder. It checks that the tool is
 * installed and meets the version requirement, then runs init, plan, apply or destroy, and reads
 * outputs as name-value text. Each lifecycle step returns a TerraformResult holding the exit code
 * and captured text. Apply and destroy also take an auto-approve flag.
 */
using Lorvivio.Spinup.Core.Models;

namespace Lorvivio.Spinup.Core.Interfaces;

public interface ITerraformRunner
{
    Task<bool> IsTerraformInstalledAsync();
    Task<string?> GetTerraformVersionAsync();

    /// <summary>
    /// Validates that the installed Terraform version meets minimum requirements.
    /// </summary>
    Task<(bool IsValid, string? Version, string? Error)> ValidateTerraformVersionAsync();

    Task<TerraformResult> InitAsync(string workspacePath, CancellationToken cancellationToken = default);
    Task<TerraformResult> PlanAsync(string workspacePath, CancellationToken cancellationToken = default);
    Task<TerraformResult> ApplyAsync(string workspacePath, bool autoApprove = false, CancellationToken cancellationToken = default);
    Task<TerraformResult> DestroyAsync(string workspacePath, bool autoApprove = false, CancellationToken cancellationToken = default);
    Task<Dictionary<string, string>> GetOutputsAsync(string workspacePath, CancellationToken cancellationToken = default);
}
