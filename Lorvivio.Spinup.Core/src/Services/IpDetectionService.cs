/*
 * Finds the public IP address of the machine running Spinup by asking an IP-echo web service,
 * which answers a GET with the caller's address as plain text. The service's URL is a setting:
 * the SPINUP_IP_SERVICE_URL environment variable, or a public echo service when it is unset. Any
 * failure, or an answer that is not an IP address, gives null.
 */
using System.Net;

namespace Lorvivio.Spinup.Core.Services;

/// <summary>
/// Detects the caller's public IP address for SSH whitelisting.
/// </summary>
public class IpDetectionService
{
    /// <summary>
    /// Used when SPINUP_IP_SERVICE_URL is not set.
    /// </summary>
    public const string DefaultServiceUrl = "https://api.ipify.org";

    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Returns the trimmed answer of the echo service when it parses as an IP address, else null.
    /// </summary>
    public async Task<string?> GetPublicIpAddressAsync()
    {
        var url = Environment.GetEnvironmentVariable("SPINUP_IP_SERVICE_URL");
        if (string.IsNullOrWhiteSpace(url))
            url = DefaultServiceUrl;

        try
        {
            var answer = (await HttpClient.GetStringAsync(url)).Trim();
            return IPAddress.TryParse(answer, out _) ? answer : null;
        }
        catch (Exception)
        {
            // Unreachable service, refused connection, timeout or bad URL: no address.
            return null;
        }
    }
}
