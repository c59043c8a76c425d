/*
 * Describes the JSON shape of a multi-resource stack file. The lower-camel property names map onto
 * a root object holding the shared cloud, region, security level and SSH port, plus a list of
 * resources. System.Text.Json fills these classes, and keys missing from the JSON keep the
 * defaults written here.
 */
using System.Text.Json.Serialization;

namespace Lorvivio.Spinup.Core.Models;

/// <summary>
/// Root definition for a multi-resource stack deployment.
/// </summary>
public class StackDefinition
{
    /// <summary>
    /// Members marked required make System.Text.Json reject a stack file that lacks name, cloud,
    /// region or resources.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Kept as text rather than the CloudProvider enum, so its value is not checked when the file
    /// is read.
    /// </summary>
    [JsonPropertyName("cloud")]
    public required string Cloud { get; set; }

    [JsonPropertyName("region")]
    public required string Region { get; set; }

    /// <summary>
    /// When the key is absent this stays "default", just as sshPort stays 22.
    /// </summary>
    [JsonPropertyName("securityLevel")]
    public string SecurityLevel { get; set; } = "default";

    [JsonPropertyName("sshPort")]
    public int SshPort { get; set; } = 22;

    [JsonPropertyName("resources")]
    public required List<StackResource> Resources { get; set; }
}

/// <summary>
/// Individual resource within a stack deployment.
/// </summary>
public class StackResource
{
    /// <summary>
    /// Kept as text, such as vm, network or loadbalancer per the comments below, rather than the
    /// ResourceType enum.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; set; }

    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>
    /// Number of instances to deploy. Defaults to 1.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; } = 1;

    /// <summary>
    /// VM size/instance type (for type: vm).
    /// </summary>
    [JsonPropertyName("instanceType")]
    public string? InstanceType { get; set; }

    /// <summary>
    /// Network CIDR block (for type: network).
    /// </summary>
    [JsonPropertyName("cidr")]
    public string? Cidr { get; set; }

    /// <summary>
    /// Network port (for type: loadbalancer).
    /// </summary>
    [JsonPropertyName("port")]
    public int? Port { get; set; }

    /// <summary>
    /// Role tag for the resource (e.g., WEB, DB, APP) - included in naming.
    /// </summary>
    [JsonPropertyName("role")]
    public string? Role { get; set; }
}
