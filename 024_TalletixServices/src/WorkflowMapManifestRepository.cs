/*
 * Loads the workspace's workflow map JSON into a manifest of systems, each holding pipelines and
 * module groups, and reports structural faults as issues instead of throwing. Load checks the root
 * shape, the version and the systems array, then reads each system. Items passes every pipeline or
 * group element that has an id to ReadPipeline or ReadModuleGroup. Text and List come from the
 * static WorkspaceManifestJson import. Every result carries the path, whether the file was found,
 * the manifest, the system list and the collected issues.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Processes;
using WorkflowMapIssueSeverity = Talletix.Semantics.Processes.WorkflowMapIssueSeverity;
using static Talletix.Services.WorkspaceManifestJson;

namespace Talletix.Services;

/// <summary>
/// Reads workflows/workflow-map.json: {"version": 1, "systems": [{"id", "title", "description",
/// "pipelines": [{"id", "title", "workflow", "ledgerWorkflow", "operations", "stages", "queues",
/// "workers", "moduleGroups", "modules", "handoffs": [{"from", "to", "viaQueue",
/// "description"}]}], "moduleGroups": [{"id", "title", "role", "description", "workflows",
/// "workflowPatterns", "excludeWorkflows"}]}]}. Systems, pipelines and groups without an id are
/// left out with an error issue.
/// </summary>
public sealed class WorkflowMapManifestRepository(IFileSystem? fileSystem = null)
{
    public const string RelativePath = "workflows/workflow-map.json";

    /// <summary>
    /// With no file system supplied, the class reads the real disk.
    /// </summary>
    private readonly IFileSystem _fileSystem = fileSystem ?? new PhysicalFileSystem();

    public WorkflowMapManifestLoadResult Load(Workspace? workspace)
    {
        // Without a workspace the relative path is still reported in the result.
        var path = workspace?.GetAbsolutePath(RelativePath) ?? RelativePath;
        var empty = new WorkflowMapManifest(0, []);
        // An absent workspace or file gives the found flag false and no issues, so a workspace
        // with no map is not an error.
        if (workspace is null || !_fileSystem.FileExists(path)) return new(path, false, empty, [], []);

        var issues = new List<WorkflowMapIssue>();
        try
        {
            // Only JsonException is caught below, so any other exception from reading or parsing
            // reaches the caller.
            using var doc = JsonDocument.Parse(_fileSystem.ReadAllText(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                issues.Add(Error("The workflow map must be a JSON object.", WorkflowMapIssueCodes.ManifestRootInvalid));
                return new(path, true, empty, [], issues);
            }
            // An absent, non-numeric or non-Int32 version becomes 0. For example, 1.5 fails
            // TryGetInt32 and yields 0, which then records the version error.
            var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
            // A wrong version is recorded but parsing goes on, so the systems are still returned
            // alongside the error.
            if (version != 1)
                issues.Add(Error("The workflow map version must be 1.", WorkflowMapIssueCodes.ManifestVersionInvalid));
            if (!root.TryGetProperty("systems", out var systemsElement) || systemsElement.ValueKind != JsonValueKind.Array)
            {
                issues.Add(Error("The workflow map needs a \"systems\" array.", WorkflowMapIssueCodes.ManifestSystemsInvalid));
                // The parsed version is kept even though no systems can be read.
                return new(path, true, new WorkflowMapManifest(version, []), [], issues);
            }

            var systems = new List<WorkflowMapSystemDefinition>();
            foreach (var system in systemsElement.EnumerateArray())
            {
                var id = Text(system, "id");
                if (id is null)
                {
                    issues.Add(Error("A system without an id was skipped.", WorkflowMapIssueCodes.DefinitionInvalid));
                    continue;
                }
                // The title falls back to the id and the description to an empty string.
                systems.Add(new WorkflowMapSystemDefinition(
                    id,
                    Text(system, "title") ?? id,
                    Text(system, "description") ?? "",
                    Items(system, "pipelines", id, "pipeline", issues, ReadPipeline),
                    Items(system, "moduleGroups", id, "module group", issues, ReadModuleGroup)));
            }
            // The same system list is stored in the manifest and also passed as a separate result
            // field.
            return new(path, true, new WorkflowMapManifest(version, systems), systems, issues);
        }
        catch (JsonException ex)
        {
            // The parser's message is appended so the issue points at the JSON fault.
            issues.Add(Error("The workflow map is not valid JSON: " + ex.Message, WorkflowMapIssueCodes.ManifestJsonInvalid));
            return new(path, true, empty, [], issues);
        }
    }

    private static WorkflowMapPipelineDefinition ReadPipeline(JsonElement pipeline, string id)
    {
        var workflow = Text(pipeline, "workflow") ?? "";
        // Handoffs lacking "from" or "to" are dropped silently, unlike pipelines without an id,
        // which produce an issue. viaQueue stays null when absent.
        var handoffs = pipeline.TryGetProperty("handoffs", out var h) && h.ValueKind == JsonValueKind.Array
            ? h.EnumerateArray()
                .Where(handoff => Text(handoff, "from") is not null && Text(handoff, "to") is not null)
                .Select(handoff => new WorkflowMapHandoffDefinition(Text(handoff, "from")!, Text(handoff, "to")!, Text(handoff, "viaQueue"), Text(handoff, "description") ?? ""))
                .ToList()
            : [];
        return new WorkflowMapPipelineDefinition(
            id,
            Text(pipeline, "title") ?? id,
            workflow,
            Text(pipeline, "ledgerWorkflow") ?? workflow,
            List(pipeline, "operations"),
            List(pipeline, "stages"),
            List(pipeline, "queues"),
            List(pipeline, "workers"),
            List(pipeline, "moduleGroups"),
            List(pipeline, "modules"),
            handoffs);
    }

    private static WorkflowMapModuleGroupDefinition ReadModuleGroup(JsonElement group, string id) => new(
        id,
        Text(group, "title") ?? id,
        Text(group, "role") ?? "",
        Text(group, "description") ?? "",
        List(group, "workflows"),
        List(group, "workflowPatterns"),
        List(group, "excludeWorkflows"));

    /// <summary>
    /// Reads an array of id-keyed definitions under a system. A missing or non-array property
    /// yields an empty list with no issue. Each element without an id is skipped and logged with
    /// the system id set through a with-expression.
    /// </summary>
    private static List<T> Items<T>(JsonElement parent, string name, string systemId, string kind, List<WorkflowMapIssue> issues, Func<JsonElement, string, T> read)
    {
        var items = new List<T>();
        if (!parent.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array) return items;
        foreach (var element in array.EnumerateArray())
        {
            if (Text(element, "id") is { } id) items.Add(read(element, id));
            else issues.Add(Error($"A {kind} without an id was skipped in system '{systemId}'.", WorkflowMapIssueCodes.DefinitionInvalid) with { SystemId = systemId });
        }
        return items;
    }

    /// <summary>
    /// Every issue built here has Error severity. The code is passed by name.
    /// </summary>
    private static WorkflowMapIssue Error(string message, string code) => new(WorkflowMapIssueSeverity.Error, message, Code: code);
}
