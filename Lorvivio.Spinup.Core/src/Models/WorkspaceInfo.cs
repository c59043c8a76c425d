/*
 * Describes one single-resource workspace: its name, vendor, region, kind, folder path and
 * creation time, plus an optional identifier and output values.
 */
namespace Lorvivio.Spinup.Core.Models;

public class WorkspaceInfo
{
    public required string Name { get; set; }
    public required CloudProvider CloudProvider { get; set; }
    public required string Region { get; set; }
    public required ResourceType ResourceType { get; set; }
    public required string WorkspacePath { get; set; }
    public required DateTime CreatedAt { get; set; }
    public string? ResourceId { get; set; }
    public Dictionary<string, string>? Outputs { get; set; }
}
