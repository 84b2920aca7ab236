/*
 * Defines the data for script usage analysis: an input bundle of script files, workers, triggers,
 * tools, view configs and catalogs from global and workflow scope, a per-file result whose roles
 * render as badge and tooltip text, and catalog entries mapped from JSON.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Models;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels;

public sealed record ScriptUsageRole(
    ScriptUsageRoleKind Kind,
    string Label,
    string Description);

public sealed class ScriptUsageInfo
{
    public string FilePath { get; }
    public List<ScriptUsageRole> Roles { get; } = [];

    public ScriptUsageInfo(string filePath)
    {
        // GetFullPath makes a relative path absolute against the current directory; it throws on
        // an empty or null path.
        FilePath = Path.GetFullPath(filePath);
    }

    /// <summary>
    /// Labels are deduplicated ignoring case, keeping the first spelling: labels "Worker",
    /// "worker", "Tool" give "Worker, Tool". No roles gives an empty string.
    /// </summary>
    public string BadgeText => string.Join(
        ", ",
        Roles.Select(role => role.Label).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Descriptions are deduplicated the same way, one per line.
    /// </summary>
    public string TooltipText => string.Join(
        Environment.NewLine,
        Roles.Select(role => role.Description).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Matches on kind alone, whatever the label or description.
    /// </summary>
    public bool HasRole(ScriptUsageRoleKind kind)
        => Roles.Any(role => role.Kind == kind);
}

public sealed class ScriptUsageAnalysisInput
{
    public string ActiveWorkflowPath { get; init; }
    public string WorkspaceRootPath { get; init; } = "";
    public IReadOnlyList<string> ScriptFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<WorkerPoolDefinition> GlobalWorkers { get; init; } = Array.Empty<WorkerPoolDefinition>();
    public IReadOnlyList<WorkerPoolDefinition> WorkflowWorkers { get; init; } = Array.Empty<WorkerPoolDefinition>();
    public IReadOnlyList<EventTrigger> GlobalTriggers { get; init; } = Array.Empty<EventTrigger>();
    public IReadOnlyList<EventTrigger> WorkflowTriggers { get; init; } = Array.Empty<EventTrigger>();
    public IReadOnlyList<WorkspaceToolDefinition> GlobalTools { get; init; } = Array.Empty<WorkspaceToolDefinition>();
    public IReadOnlyList<WorkspaceToolDefinition> WorkflowTools { get; init; } = Array.Empty<WorkspaceToolDefinition>();
    /// <summary>
    /// The default is an empty dictionary with case-sensitive keys.
    /// </summary>
    public IReadOnlyDictionary<string, QueueViewConfig> ViewConfigs { get; init; } = new Dictionary<string, QueueViewConfig>();
    public IReadOnlyList<ScriptUsageCatalogSource> Catalogs { get; init; } = Array.Empty<ScriptUsageCatalogSource>();
}

public sealed class ScriptUsageCatalogConfig
{
    [JsonPropertyName("scripts")]
    public Dictionary<string, ScriptUsageCatalogEntry> Scripts { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ScriptUsageCatalogEntry
{
    [JsonPropertyName("label")]
    public string Label { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("role")]
    public string Role { get; set; } = "";
}

public sealed record ScriptUsageCatalogSource(
    string BasePath,
    IReadOnlyDictionary<string, ScriptUsageCatalogEntry> Scripts);
