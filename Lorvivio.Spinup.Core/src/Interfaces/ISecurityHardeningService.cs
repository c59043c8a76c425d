using Lorvivio.Spinup.Core.Models;

namespace Lorvivio.Spinup.Core.Interfaces;

/// <summary>
/// Service for generating cloud-init configurations for VM security hardening.
/// </summary>
public interface ISecurityHardeningService
{
    /// <summary>
    /// Generates a cloud-init configuration script based on security options.
    /// The script is cloud-provider agnostic and works with any cloud-init enabled image.
    /// </summary>
    /// <param name="options">Security hardening options.</param>
    /// <param name="cloudProvider">Cloud provider for provider-specific defaults.</param>
    /// <returns>Base64-encoded cloud-init YAML configuration.</returns>
    string GenerateCloudInitConfig(SecurityHardeningOptions options, CloudProvider cloudProvider);

    /// <summary>
    /// Logs the security settings being applied.
    /// </summary>
    void LogSecuritySettings(SecurityHardeningOptions options);

    /// <summary>
    /// Validates security hardening options.
    /// </summary>
    /// <param name="options">Options to validate.</param>
    /// <returns>List of validation errors or empty if valid.</returns>
    IReadOnlyList<string> ValidateOptions(SecurityHardeningOptions options);

    /// <summary>
    /// Gets a display-friendly summary of the security settings.
    /// </summary>
    string GetSecuritySummary(SecurityHardeningOptions options);
}
