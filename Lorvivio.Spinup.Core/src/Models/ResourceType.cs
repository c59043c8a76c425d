/*
 * Lists the three resource kinds; each provider chooses its template and fill-in step from these.
 */
namespace Lorvivio.Spinup.Core.Models;

public enum ResourceType
{
    VM,
    Network,
    LoadBalancer
}
