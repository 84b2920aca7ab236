/*
 * Keeps two tool lists read from tools.json files: one from the workspace root and one from the
 * active workflow's folder. Lookups try the workflow list first, then the global list, comparing
 * names case-insensitively. Each load reads and filters its file outside the lock and then swaps
 * the whole list under it. The getters return copies, so readers never see a list being built. The
 * workspace reference is set by the global load and cleared by UnloadAll; ResolveScriptPath needs
 * it.
 */
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Workspace tools from the root tools.json (global) and the active workflow's tools.json. A
/// workflow tool hides a global tool of the same name.
/// </summary>
public sealed class WorkspaceToolRegistry : IWorkspaceToolRegistry
{
    private readonly IConsoleLogger? _log;
    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// Guards the two list fields; _workspace is assigned outside it.
    /// </summary>
    private readonly object _gate = new();
    private Workspace? _workspace;
    private List<WorkspaceToolDefinition> _global = [];
    private List<WorkspaceToolDefinition> _workflow = [];

    public WorkspaceToolRegistry(IConsoleLogger? log = null, IFileSystem? fileSystem = null)
    {
        _log = log;
        _fileSystem = fileSystem ?? new PhysicalFileSystem();
    }

    public int ToolCount
    {
        // Sums both lists, so a workflow tool hiding a global one is counted twice. For example,
        // global [a, b] and workflow [a] give 3, though GetTool resolves only two names.
        get { lock (_gate) return _global.Count + _workflow.Count; }
    }

    public IReadOnlyList<WorkspaceToolDefinition> GlobalTools
    {
        // A copy, so callers can enumerate without holding the lock.
        get { lock (_gate) return _global.ToList(); }
    }

    public IReadOnlyList<WorkspaceToolDefinition> WorkflowToolDefinitions
    {
        get { lock (_gate) return _workflow.ToList(); }
    }

    public WorkspaceToolDefinition? GetTool(string name)
    {
        lock (_gate)
        {
            // "Search" finds a tool named "search". A workflow match wins over a global one.
            return _workflow.FirstOrDefault(tool => string.Equals(tool.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? _global.FirstOrDefault(tool => string.Equals(tool.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public string ResolveScriptPath(WorkspaceToolDefinition tool)
    {
        // Throws until a global config has been loaded, and again after UnloadAll.
        var workspace = _workspace ?? throw new InvalidOperationException("No workspace is open.");
        return workspace.ResolveScriptPath(tool.Script, tool.BasePath);
    }

    /// <summary>A new workspace drops the previous workspace's workflow tools.</summary>
    public void LoadConfig(Workspace workspace)
    {
        // Workflow tools are cleared first, so none from the previous workspace survive the global
        // reload.
        UnloadWorkflow();
        LoadGlobalConfig(workspace);
    }

    public void LoadGlobalConfig(Workspace workspace)
    {
        _workspace = workspace;
        // Global tools resolve their scripts against the workspace root.
        var tools = Read(workspace.GetAbsolutePath("tools.json"), workspace.RootPath, "workspace");
        lock (_gate) _global = tools;
    }

    public void LoadWorkflowConfig(string workflowPath)
    {
        // Workflow tools resolve their scripts against the workflow folder.
        var tools = Read(Path.Combine(workflowPath, "tools.json"), workflowPath, "workflow");
        lock (_gate) _workflow = tools;
    }

    public void UnloadWorkflow()
    {
        lock (_gate) _workflow = [];
    }

    public void UnloadAll()
    {
        lock (_gate)
        {
            _global = [];
            _workflow = [];
        }
        _workspace = null;
    }

    /// <summary>Copy the tools.json schema to the output directory.</summary>
    public static string CopySchemaTo(string outputDirectory)
    {
        // Copied from the schema that sits beside the application binaries, using File directly
        // rather than the injected file system; an existing copy is replaced.
        var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripting", "tools.schema.json");
        var dest = Path.Combine(outputDirectory, "tools.schema.json");
        File.Copy(source, dest, overwrite: true);
        return dest;
    }

    /// <summary>
    /// A missing file gives no tools; a malformed file is logged and gives no tools; entries
    /// without a name or script are skipped, and a repeated name keeps the first entry.
    /// </summary>
    private List<WorkspaceToolDefinition> Read(string path, string basePath, string tier)
    {
        // An empty result still replaces the previous list, so deleting the file and reloading
        // removes its tools.
        if (!_fileSystem.FileExists(path)) return [];
        try
        {
            var config = JsonSerializer.Deserialize<WorkspaceToolsConfig>(_fileSystem.ReadAllText(path));
            var tools = new List<WorkspaceToolDefinition>();
            // A file that parses to null, or has no "tools" array, gives no tools.
            foreach (var tool in config?.Tools ?? [])
            {
                if (string.IsNullOrWhiteSpace(tool.Name) || string.IsNullOrWhiteSpace(tool.Script))
                {
                    _log?.Log("WARN", $"[Tools] Tool without name or script skipped ({tier})");
                    continue;
                }
                // Duplicates are found case-insensitively: with "Run" then "run", only "Run" is
                // kept.
                if (tools.Any(existing => string.Equals(existing.Name, tool.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    _log?.Log("WARN", $"[Tools] Duplicate tool '{tool.Name}' skipped ({tier})");
                    continue;
                }
                // Only kept entries get their base folder.
                tool.BasePath = basePath;
                tools.Add(tool);
            }
            _log?.Log("INFO", $"[Tools] Loaded {tools.Count} tool(s) from tools.json ({tier})");
            return tools;
        }
        catch (Exception ex)
        {
            // Read errors land here as well as parse errors, and either way the tier's list
            // becomes empty.
            _log?.Log("ERROR", $"[Tools] Failed to parse tools.json ({tier}): {ex.Message}");
            return [];
        }
    }
}
