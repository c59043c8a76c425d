/*
 * Keeps one directory per resource under the user's home at .spinup/workspaces, plus a JSON index
 * file beside that folder holding each workspace's metadata and outputs. Every index change
 * follows the same cycle: read the whole list through ListWorkspacesAsync, change it in memory,
 * then rewrite the whole file through SaveWorkspacesIndexAsync. CreateWorkspaceAsync makes the
 * folder before it appends the record, and DeleteWorkspaceAsync removes both.
 * UpdateWorkspaceOutputsAsync attaches outputs to an existing entry. Name lookups in the index
 * ignore case.
 */
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lorvivio.Spinup.Core.Services;

public class WorkspaceManager : IWorkspaceManager
{
    /// <summary>
    /// Parent of every per-resource folder; the constructor creates it, so callers of
    /// GetWorkspacePath can assume it exists.
    /// </summary>
    private readonly string _workspacesDirectory;
    /// <summary>
    /// Sits in .spinup beside the workspaces folder, not inside it, and does not exist until the
    /// first save.
    /// </summary>
    private readonly string _workspacesIndexFile;

    public WorkspaceManager()
    {
        var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _workspacesDirectory = Path.Combine(userHome, ".spinup", "workspaces");
        _workspacesIndexFile = Path.Combine(userHome, ".spinup", "workspaces.json");
        
        // CreateDirectory also creates the .spinup parent, which the index write in
        // SaveWorkspacesIndexAsync depends on, and it does nothing if the folders already exist.
        Directory.CreateDirectory(_workspacesDirectory);
    }

    public string GetWorkspacesDirectory()
    {
        return _workspacesDirectory;
    }

    public string GetWorkspacePath(string resourceName)
    {
        return Path.Combine(_workspacesDirectory, resourceName);
    }

    public async Task<WorkspaceInfo> CreateWorkspaceAsync(ProvisionRequest request)
    {
        var workspacePath = GetWorkspacePath(request.ResourceName);
        
        // The check looks at the folder, not the index, so a leftover folder with no index entry
        // still blocks reuse of the name.
        if (Directory.Exists(workspacePath))
        {
            throw new InvalidOperationException($"Workspace '{request.ResourceName}' already exists. Use a different name or destroy the existing resource first.");
        }

        Directory.CreateDirectory(workspacePath);

        var workspace = new WorkspaceInfo
        {
            Name = request.ResourceName,
            CloudProvider = request.CloudProvider,
            Region = request.Region,
            ResourceType = request.ResourceType,
            WorkspacePath = workspacePath,
            CreatedAt = DateTime.UtcNow
        };

        // The folder already exists at this point, so if this write throws, a retry with the same
        // name fails at the existence check above.
        await SaveWorkspaceToIndexAsync(workspace);
        return workspace;
    }

    public async Task<List<WorkspaceInfo>> ListWorkspacesAsync()
    {
        // A missing file means nothing has been created yet and yields an empty list.
        if (!File.Exists(_workspacesIndexFile))
        {
            return new List<WorkspaceInfo>();
        }

        try
        {
            var json = await File.ReadAllTextAsync(_workspacesIndexFile);
            var workspaces = JsonSerializer.Deserialize<List<WorkspaceInfo>>(json);
            return workspaces ?? new List<WorkspaceInfo>();
        }
        catch
        {
            // Any read or parse failure also yields an empty list, so the next save replaces an
            // unreadable file with only the entries changed after it.
            return new List<WorkspaceInfo>();
        }
    }

    public async Task<WorkspaceInfo?> GetWorkspaceAsync(string resourceName)
    {
        var workspaces = await ListWorkspacesAsync();
        // Matching ignores case; if duplicate names exist, the first one in file order is
        // returned.
        return workspaces.FirstOrDefault(w => w.Name.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
    }

    public async Task DeleteWorkspaceAsync(string resourceName)
    {
        var workspacePath = GetWorkspacePath(resourceName);
        if (Directory.Exists(workspacePath))
        {
            // The recursive delete removes everything under the folder; a missing folder is
            // tolerated and the index entry is still removed.
            Directory.Delete(workspacePath, true);
        }
        
        await RemoveWorkspaceFromIndexAsync(resourceName);
    }

    public async Task UpdateWorkspaceOutputsAsync(string resourceName, Dictionary<string, string> outputs)
    {
        var workspaces = await ListWorkspacesAsync();
        var workspace = workspaces.FirstOrDefault(w => w.Name.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
        
        // An unknown name is a silent no-op, and the file is not rewritten.
        if (workspace != null)
        {
            // The whole dictionary is replaced, not merged with earlier outputs.
            workspace.Outputs = outputs;
            
            // Update resource ID from outputs if available
            if (outputs.TryGetValue("resource_id", out var resourceId))
            {
                // "resource_id" takes priority over "id"; for example, outputs {id: "a",
                // resource_id: "b"} give ResourceId "b". With neither key, the previous ResourceId
                // is kept.
                workspace.ResourceId = resourceId;
            }
            else if (outputs.TryGetValue("id", out var id))
            {
                workspace.ResourceId = id;
            }
            
            await SaveWorkspacesIndexAsync(workspaces);
        }
    }

    private async Task SaveWorkspaceToIndexAsync(WorkspaceInfo workspace)
    {
        var workspaces = await ListWorkspacesAsync();
        // The record is appended without a name check, so the index can hold duplicates if it and
        // the folders disagree.
        workspaces.Add(workspace);
        await SaveWorkspacesIndexAsync(workspaces);
    }

    private async Task RemoveWorkspaceFromIndexAsync(string resourceName)
    {
        var workspaces = await ListWorkspacesAsync();
        // Every entry matching the name, ignoring case, is removed together.
        workspaces.RemoveAll(w => w.Name.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
        await SaveWorkspacesIndexAsync(workspaces);
    }

    private async Task SaveWorkspacesIndexAsync(List<WorkspaceInfo> workspaces)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(workspaces, options);
        // The given list fully overwrites the file each time.
        await File.WriteAllTextAsync(_workspacesIndexFile, json);
    }
}
