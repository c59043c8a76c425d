/*
 * Maps a CloudProvider value to its ICloudProvider implementation. Each provider is built through
 * its parameterless constructor, which creates its own SecurityHardeningService.
 */
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Providers.AWS;
using Lorvivio.Spinup.Core.Providers.Azure;
using Lorvivio.Spinup.Core.Providers.DigitalOcean;
using Lorvivio.Spinup.Core.Providers.GCP;

namespace Lorvivio.Spinup.Core.Services;

/// <summary>
/// Creates the provider implementation for a cloud.
/// </summary>
public static class CloudProviderFactory
{
    /// <summary>
    /// Returns a new provider for the given cloud; an undefined enum value throws.
    /// </summary>
    public static ICloudProvider GetProvider(CloudProvider provider)
    {
        return provider switch
        {
            CloudProvider.AWS => new AwsProvider(),
            CloudProvider.Azure => new AzureProvider(),
            CloudProvider.GCP => new GcpProvider(),
            CloudProvider.DigitalOcean => new DigitalOceanProvider(),
            _ => throw new ArgumentException($"Unsupported cloud provider: {provider}")
        };
    }
}
