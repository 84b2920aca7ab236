/*
 * Builds a map from each script's full path to the roles under which it is invoked, for a panel to
 * show. Analyze first registers every installed script, then adds roles from catalogs, workers,
 * triggers, tools and view buttons, each resolved to a full path. It finishes by giving any script
 * still without a role an explicit unclassified role. GetInfo normalizes its argument the same
 * way, so lookups match the stored keys.
 */
using System.IO;
using System.Text.Json;
using Talletix.Models;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels;

public static class ScriptUsageAnalyzer
{
    public static IReadOnlyDictionary<string, ScriptUsageInfo> Analyze(ScriptUsageAnalysisInput input)
    {
        // Keys are compared ignoring case, so paths that differ only in letter case share one
        // entry.
        var result = new Dictionary<string, ScriptUsageInfo>(StringComparer.OrdinalIgnoreCase);

        // Register all installed scripts first so UI can show an explicit
        // "unclassified" state instead of silently treating missing binding as unused.
        foreach (var file in input.ScriptFiles)
            if (!string.IsNullOrWhiteSpace(file))
                GetOrAdd(result, file);

        AddCatalogs(result, input.Catalogs);
        AddWorkers(result, input.GlobalWorkers, input.WorkspaceRootPath);
        // Workflow-scoped workers, triggers and tools resolve against the active workflow path, or
        // against the workspace root when there is none.
        AddWorkers(result, input.WorkflowWorkers, input.ActiveWorkflowPath ?? input.WorkspaceRootPath);
        AddTriggers(result, input.GlobalTriggers, input.WorkspaceRootPath);
        AddTriggers(result, input.WorkflowTriggers, input.ActiveWorkflowPath ?? input.WorkspaceRootPath);
        AddTools(result, input.GlobalTools, input.WorkspaceRootPath);
        AddTools(result, input.WorkflowTools, input.ActiveWorkflowPath ?? input.WorkspaceRootPath);
        AddViews(result, input.ViewConfigs);
        // This must run last: it checks for entries that have no roles, so running it earlier
        // would mark scripts that later sources classify.
        AddUnclassifiedRoles(result);

        return result;
    }

    /// <summary>
    /// Returns null when the file does not exist or its JSON has no Scripts. The basePath is stored
    /// with the scripts so their relative names can be resolved later. Property names match
    /// regardless of case.
    /// </summary>
    public static ScriptUsageCatalogSource? LoadCatalogFile(string catalogPath, string basePath)
    {
        if (!File.Exists(catalogPath))
            return null;

        var json = File.ReadAllText(catalogPath);
        var catalog = JsonSerializer.Deserialize<ScriptUsageCatalogConfig>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });
        return catalog?.Scripts is { } scripts
            ? new ScriptUsageCatalogSource(basePath, scripts)
            : null;
    }

    public static ScriptUsageInfo? GetInfo(IReadOnlyDictionary<string, ScriptUsageInfo>? analysis, string filePath)
    {
        if (analysis == null || string.IsNullOrWhiteSpace(filePath))
            return null;

        // Uses the same full-path normalization as GetOrAdd, so a relative or differently
        // formatted path still finds its entry.
        var normalized = Path.GetFullPath(filePath);
        return analysis.TryGetValue(normalized, out var info) ? info : null;
    }

    private static void AddCatalogs(
        Dictionary<string, ScriptUsageInfo> result,
        IReadOnlyList<ScriptUsageCatalogSource> catalogs)
    {
        foreach (var catalog in catalogs)
        {
            foreach (var (script, entry) in catalog.Scripts)
            {
                if (string.IsNullOrWhiteSpace(script))
                    continue;

                var role = CatalogRoleToUsageRole(entry);
                // Catalog entries carry no base path of their own, so passing null makes Resolve
                // fall back to the catalog's BasePath.
                var path = Resolve(catalog.BasePath, null, script);
                AddRole(result, path, role);
            }
        }
    }

    private static ScriptUsageRole CatalogRoleToUsageRole(ScriptUsageCatalogEntry entry)
    {
        // Matching ignores surrounding spaces and case: " Manual " maps to ManualEntrypoint, while
        // a role such as "worker" falls through to Unclassified.
        var normalizedRole = entry.Role.Trim().ToLowerInvariant();
        var kind = normalizedRole switch
        {
            "manual" => ScriptUsageRoleKind.ManualEntrypoint,
            "diagnostic" => ScriptUsageRoleKind.Diagnostic,
            "internal" => ScriptUsageRoleKind.Internal,
            _ => ScriptUsageRoleKind.Unclassified,
        };

        // A non-blank label or description from the entry wins after trimming. Otherwise a default
        // based on the kind is used. The unknown-role description quotes the raw role text.
        var label = !string.IsNullOrWhiteSpace(entry.Label)
            ? entry.Label.Trim()
            : kind switch
            {
                ScriptUsageRoleKind.ManualEntrypoint => "manual",
                ScriptUsageRoleKind.Diagnostic => "diagnostic",
                ScriptUsageRoleKind.Internal => "internal",
                _ => "unclassified",
            };

        var description = !string.IsNullOrWhiteSpace(entry.Description)
            ? entry.Description.Trim()
            : kind switch
            {
                ScriptUsageRoleKind.ManualEntrypoint => "Manual entrypoint declared in scripts.json.",
                ScriptUsageRoleKind.Diagnostic => "Diagnostic script declared in scripts.json.",
                ScriptUsageRoleKind.Internal => "Internal script declared in scripts.json.",
                _ => $"Unknown scripts.json role '{entry.Role}'.",
            };

        return new ScriptUsageRole(kind, label, description);
    }

    private static void AddWorkers(
        Dictionary<string, ScriptUsageInfo> result,
        IReadOnlyList<WorkerPoolDefinition> workers,
        string basePath)
    {
        foreach (var worker in workers)
        {
            if (string.IsNullOrWhiteSpace(worker.Script))
                continue;

            // A non-blank BasePath on the worker overrides the base path passed in.
            var path = Resolve(basePath, worker.BasePath, worker.Script);
            // The label includes the queue name, so a script used by two queues gets two roles. A
            // second worker on the same queue is dropped as a duplicate.
            AddRole(result, path, new ScriptUsageRole(
                ScriptUsageRoleKind.QueueWorker,
                $"worker: {worker.Queue}",
                $"Queue worker for '{worker.Queue}'. Run through the Workers pane, Queue Processor run-one path, or workers_run_one."));
        }
    }

    private static void AddTriggers(
        Dictionary<string, ScriptUsageInfo> result,
        IReadOnlyList<EventTrigger> triggers,
        string basePath)
    {
        foreach (var trigger in triggers)
        {
            // One trigger can add up to two roles: one for its script and one for its source. They
            // share the EventScript kind but have different labels, so both survive deduplication
            // even when they resolve to the same file.
            if (!string.IsNullOrWhiteSpace(trigger.Script))
            {
                var path = Resolve(basePath, trigger.BasePath, trigger.Script);
                AddRole(result, path, new ScriptUsageRole(
                    ScriptUsageRoleKind.EventScript,
                    "event",
                    $"Event script for '{trigger.Event}'. It is normally invoked by the event dispatcher."));
            }

            // A trigger without a source contributes only its script role.
            if (string.IsNullOrWhiteSpace(trigger.Source))
                continue;

            var sourcePath = Resolve(basePath, trigger.BasePath, trigger.Source);
            AddRole(result, sourcePath, new ScriptUsageRole(
                ScriptUsageRoleKind.EventScript,
                "event source",
                $"External queue source script for '{trigger.Event}'. It is normally invoked by the event dispatcher."));
        }
    }

    private static void AddTools(
        Dictionary<string, ScriptUsageInfo> result,
        IReadOnlyList<WorkspaceToolDefinition> tools,
        string basePath)
    {
        foreach (var tool in tools)
        {
            if (string.IsNullOrWhiteSpace(tool.Script))
                continue;

            var path = Resolve(basePath, tool.BasePath, tool.Script);
            AddRole(result, path, new ScriptUsageRole(
                ScriptUsageRoleKind.ToolBacked,
                $"tool: {tool.Name}",
                $"Workspace tool script for '{tool.Name}'. It is normally invoked through the custom tool/MCP path."));
        }
    }

    private static void AddViews(
        Dictionary<string, ScriptUsageInfo> result,
        IReadOnlyDictionary<string, QueueViewConfig> views)
    {
        foreach (var (viewName, view) in views)
        {
            // Buttons come from the view's Actions plus the review buttons when a Review section
            // exists.
            var buttons = view.Actions.Concat(view.Review?.Buttons ?? Enumerable.Empty<QueueViewAction>());
            foreach (var button in buttons)
            {
                if (string.IsNullOrWhiteSpace(button.Script))
                    continue;

                // With no view base path, Path.Combine leaves the script name alone, and
                // GetFullPath resolves it against the process's current directory.
                var path = Resolve(view.BasePath ?? "", null, button.Script!);
                AddRole(result, path, new ScriptUsageRole(
                    ScriptUsageRoleKind.ReviewAction,
                    $"view action: {viewName}",
                    $"Queue view action for '{viewName}'. It is invoked by clicking the view/review button, not as a standalone script."));
            }
        }
    }

    private static void AddUnclassifiedRoles(Dictionary<string, ScriptUsageInfo> result)
    {
        // Only the roles lists inside existing entries change here, so the dictionary is not
        // modified during enumeration.
        foreach (var info in result.Values)
            if (info.Roles.Count == 0)
                AddRole(info, new ScriptUsageRole(
                    ScriptUsageRoleKind.Unclassified,
                    "unclassified",
                    "No scripts.json entry or workflow wiring declares how this script is invoked."));
    }

    /// <summary>
    /// Returns the entry stored under the normalized path, creating it when missing. Repeated
    /// registrations of one file all land on a single entry.
    /// </summary>
    private static ScriptUsageInfo GetOrAdd(Dictionary<string, ScriptUsageInfo> result, string filePath)
    {
        var normalized = Path.GetFullPath(filePath);
        if (result.TryGetValue(normalized, out var info))
            return info;

        info = new ScriptUsageInfo(normalized);
        result[normalized] = info;
        return info;
    }

    private static void AddRole(Dictionary<string, ScriptUsageInfo> result, string filePath, ScriptUsageRole role)
        => AddRole(GetOrAdd(result, filePath), role);

    private static void AddRole(ScriptUsageInfo info, ScriptUsageRole role)
    {
        // Two roles are duplicates when their kind matches and their labels match ignoring case.
        // Descriptions are not compared, so the first description added is kept.
        if (info.Roles.Any(existing => existing.Kind == role.Kind &&
            string.Equals(existing.Label, role.Label, StringComparison.OrdinalIgnoreCase)))
            return;

        info.Roles.Add(role);
    }

    /// <summary>
    /// Path.Combine returns the script path unchanged when it is absolute, so absolute script paths
    /// ignore both base paths. GetFullPath also collapses segments such as "..".
    /// </summary>
    private static string Resolve(string basePath, string? configuredBasePath, string script)
        => Path.GetFullPath(Path.Combine(
            string.IsNullOrWhiteSpace(configuredBasePath) ? basePath : configuredBasePath,
            script));
}
