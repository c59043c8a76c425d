/*
 * Identifies the four cloud vendors that requests and catalog tables are keyed by.
 */
namespace Lorvivio.Spinup.Core.Models;

public enum CloudProvider
{
    AWS,
    Azure,
    GCP,
    DigitalOcean
}
