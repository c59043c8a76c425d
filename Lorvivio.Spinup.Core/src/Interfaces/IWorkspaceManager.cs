/*
 * Manages workspace folders keyed by resource name. It creates one from a ProvisionRequest, lists,
 * fetches and deletes them, and stores Terraform outputs against an existing workspace.
 */
using Lorvivio.Spinup.Core.Models;

namespace Lorvivio.Spinup.Core.Interfaces;

public interface IWorkspaceManager
{
    string GetWorkspacesDirectory();
    string GetWorkspacePath(string resourceName);
    Task<WorkspaceInfo> CreateWorkspaceAsync(ProvisionRequest request);
    Task<List<WorkspaceInfo>> ListWorkspacesAsync();
    Task<WorkspaceInfo?> GetWorkspaceAsync(string resourceName);
    Task DeleteWorkspaceAsync(string resourceName);
    Task UpdateWorkspaceOutputsAsync(string resourceName, Dictionary<string, string> outputs);
}
