/*
 * A vendor provider reports its vendor, checks for credentials, renders Terraform text from a
 * request and looks up a default image.
 */
using Lorvivio.Spinup.Core.Models;

namespace Lorvivio.Spinup.Core.Interfaces;

public interface ICloudProvider
{
    CloudProvider Provider { get; }
    Task<bool> ValidateCredentialsAsync();
    string GenerateTerraformConfig(ProvisionRequest request);
    Task<string?> GetDefaultImageIdAsync(string region, CancellationToken cancellationToken = default);
}
