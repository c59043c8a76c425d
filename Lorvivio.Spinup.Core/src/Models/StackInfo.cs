/*
 * Records a deployed stack: its vendor, region, optional definition file, member resource names,
 * creation time and lifecycle status.
 */
namespace Lorvivio.Spinup.Core.Models;

public class StackInfo
{
    public required string Name { get; set; }
    public required CloudProvider CloudProvider { get; set; }
    public required string Region { get; set; }
    public string? DefinitionFile { get; set; }
    public required List<string> ResourceNames { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Starts as Creating, the first enum member, when not set.
    /// </summary>
    public StackStatus Status { get; set; }
}

public enum StackStatus
{
    Creating,
    Active,
    Failed,
    Destroying,
    Destroyed
}
