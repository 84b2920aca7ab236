using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Pipelines;

namespace Talletix.Services;

/// <summary>
/// Reads pipelines.json at the workspace root: {"version": 1, "pipelines": [{"id", "label",
/// "description", "workflowName"|"workflow", "status", "tags", "stages": [{"id", "kind", "label",
/// "extractorId", "mapperId", "destinationId", "input", "output", "schemaPath", "queueName", ...}]}]}
/// and normalizes each definition into a <see cref="PipelineRecord"/>. A stage's "input"/"output"
/// is a schema path or an object {"schemaPath"|"schema", "type", "itemType", "collectionType",
/// "aliases"}; a schema path must stay inside the workspace.
/// </summary>
public sealed class PipelineManifestRepository(IFileSystem? fileSystem = null)
{
    public const string RelativePath = "pipelines.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly IFileSystem _fileSystem = fileSystem ?? new PhysicalFileSystem();

    public PipelineManifestLoadResult Load(Workspace? workspace)
    {
        // Without a workspace, the path is just the relative file name and the result reports the
        // file as absent.
        var path = workspace?.GetAbsolutePath(RelativePath) ?? RelativePath;
        // A missing manifest is not an error. It yields no pipelines and no diagnostics.
        if (workspace is null || !_fileSystem.FileExists(path)) return new(path, false, null, [], [], []);

        var issues = new List<PipelineDiagnostic>();
        PipelineManifest? manifest;
        try
        {
            // Only JSON errors become diagnostics here. Other exceptions from reading the file
            // propagate to the caller.
            manifest = JsonSerializer.Deserialize<PipelineManifest>(_fileSystem.ReadAllText(path), JsonOptions);
        }
        catch (JsonException ex)
        {
            issues.Add(new(PipelineDiagnosticSeverity.Error, "pipelines.json is not valid JSON: " + ex.Message, "", Field: "manifest"));
            // The file exists but yields nothing, so the result is Exists true with one error and
            // no pipelines.
            return new(path, true, null, [], issues, []);
        }

        // A wrong version is reported, but the pipelines are still read. A JSON "null" document
        // also lands here and yields none.
        if (manifest is null || manifest.Version != 1)
            issues.Add(new(PipelineDiagnosticSeverity.Error, "The pipeline manifest version must be 1.", "", Field: "version"));
        var pipelines = new List<PipelineRecord>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var definition in manifest?.Pipelines ?? [])
        {
            // The index advances for skipped entries too, so it stays the entry's position in the
            // "pipelines" array.
            var pipelineIndex = index++;
            if (definition is null || string.IsNullOrWhiteSpace(definition.Id))
            {
                issues.Add(new(PipelineDiagnosticSeverity.Error, "A pipeline without an id was skipped.", "", pipelineIndex, Field: "id"));
                continue;
            }
            // Ids are compared trimmed and case-insensitively. A duplicate is reported but still
            // added, so both records are kept.
            if (!ids.Add(definition.Id.Trim()))
                issues.Add(new(PipelineDiagnosticSeverity.Error, $"Pipeline id '{definition.Id}' is used more than once.", definition.Id.Trim(), pipelineIndex, Field: "id"));
            pipelines.Add(ToRecord(workspace, definition, pipelineIndex, issues));
        }
        return new(path, true, manifest, pipelines, issues, []);
    }

    private PipelineRecord ToRecord(Workspace workspace, PipelineDefinition definition, int pipelineIndex, List<PipelineDiagnostic> issues)
    {
        var id = definition.Id.Trim();
        var extra = definition.ExtensionData;
        var stages = new List<PipelineStageRecord>();
        var stageIndex = 0;
        foreach (var stage in definition.Stages ?? [])
        {
            var at = stageIndex++;
            var stageIssues = new List<PipelineDiagnostic>();
            if (string.IsNullOrWhiteSpace(stage.Id))
                stageIssues.Add(new(PipelineDiagnosticSeverity.Error, "A stage needs an id.", id, pipelineIndex, "", at, "id"));
            if (string.IsNullOrWhiteSpace(stage.Kind))
                stageIssues.Add(new(PipelineDiagnosticSeverity.Error, "A stage needs a kind.", id, pipelineIndex, stage.Id, at, "kind"));
            var stageExtra = stage.ExtensionData;
            // A stage without an id gets a 1-based placeholder: the third stage becomes "stage-3".
            var stageId = string.IsNullOrWhiteSpace(stage.Id) ? $"stage-{at + 1}" : stage.Id.Trim();
            var input = Endpoint(workspace, "input", stage.Input, stage.InputSchema, id, pipelineIndex, stageId, at, stageIssues);
            var output = Endpoint(workspace, "output", stage.Output, stage.OutputSchema, id, pipelineIndex, stageId, at, stageIssues);
            // Stage issues go both into the manifest-wide list and onto the stage record itself.
            issues.AddRange(stageIssues);
            stages.Add(new PipelineStageRecord(
                stageId,
                stage.Kind?.Trim() ?? "",
                Text(stageExtra, "label") ?? stageId,
                Blank(stage.ExtractorId),
                Blank(stage.MapperId) ?? (stage.Mapper is { ValueKind: JsonValueKind.String } m ? Blank(m.GetString()) : null),
                Blank(stage.DestinationId),
                input,
                output,
                Blank(stage.SchemaPath) ?? Blank(stage.Schema),
                Blank(stage.PayloadSchema),
                Blank(stage.QueueName) ?? Blank(stage.Queue),
                Blank(stage.CollectionName) ?? Blank(stage.Collection),
                Blank(stage.IndexName) ?? Blank(stage.Index),
                Blank(stage.Target) ?? Blank(stage.TargetName),
                Text(stageExtra, "expectedMutationKind") ?? Text(stageExtra, "mutation"),
                List(stageExtra, "requiredCapabilities"),
                List(stageExtra, "requiredPolicyCategories"),
                stageIssues));
        }

        return new PipelineRecord(
            id,
            Text(extra, "label") ?? id,
            Text(extra, "description"),
            Blank(definition.WorkflowName) ?? Blank(definition.Workflow),
            Text(extra, "status") ?? "active",
            List(extra, "tags"),
            RelativePath,
            "manual",
            Text(extra, "templateId"),
            null,
            null,
            stages);
    }

    private PipelineStageEndpoint? Endpoint(Workspace workspace, string role, JsonElement? value, string? schema, string pipelineId, int pipelineIndex, string stageId, int stageIndex, List<PipelineDiagnostic> issues)
    {
        // An explicit inputSchema/outputSchema takes precedence over any path inside the endpoint
        // value.
        string? schemaPath = Blank(schema), type = null, itemType = null, collectionType = null;
        IReadOnlyList<string> aliases = [];
        var inline = false;
        if (value is { ValueKind: JsonValueKind.String } text) schemaPath ??= Blank(text.GetString());
        else if (value is { ValueKind: JsonValueKind.Object } obj)
        {
            var props = obj.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // "schema" as an object is an inline schema. As a string it is read as a path, but
            // only when no inline schema is present.
            inline = props.TryGetValue("schema", out var s) && s.ValueKind == JsonValueKind.Object;
            schemaPath ??= Text(props, "schemaPath") ?? (inline ? null : Text(props, "schema"));
            type = Text(props, "type");
            itemType = Text(props, "itemType");
            collectionType = Text(props, "collectionType");
            aliases = List(props, "aliases");
        }
        // Aliases or a collection type alone do not make an endpoint.
        if (schemaPath is null && type is null && itemType is null && !inline) return null;

        var safe = true;
        var exists = false;
        if (schemaPath is not null)
        {
            var full = workspace.GetAbsolutePath(schemaPath);
            // The trailing separator keeps a sibling directory whose name merely starts with the
            // root's name from passing the prefix test.
            var root = Path.GetFullPath(workspace.RootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rooted paths are rejected even when they point inside the workspace.
            safe = !Path.IsPathRooted(schemaPath) && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            // The file system is consulted only for paths that passed the containment check.
            exists = safe && _fileSystem.FileExists(full);
            // An escaping path is an error. A contained but missing file is only a warning.
            if (!safe)
                issues.Add(new(PipelineDiagnosticSeverity.Error, $"The {role} schema path must stay inside the workspace.", pipelineId, pipelineIndex, stageId, stageIndex, role, schemaPath));
            else if (!exists)
                issues.Add(new(PipelineDiagnosticSeverity.Warning, $"The {role} schema '{schemaPath}' was not found.", pipelineId, pipelineIndex, stageId, stageIndex, role, schemaPath));
        }
        return new PipelineStageEndpoint(role, schemaPath, type, itemType, collectionType, aliases, safe, exists, inline);
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Text(IReadOnlyDictionary<string, JsonElement>? values, string name) =>
        values is not null && TryGet(values, name, out var v) && v.ValueKind == JsonValueKind.String ? Blank(v.GetString()) : null;

    private static IReadOnlyList<string> List(IReadOnlyDictionary<string, JsonElement>? values, string name) =>
        values is not null && TryGet(values, name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.String).Select(i => i.GetString()!.Trim()).Where(i => i.Length > 0).ToArray()
            : [];

    /// <summary>
    /// This is a linear case-insensitive scan, so lookups ignore case whatever comparer the
    /// dictionary was built with. The first matching key wins.
    /// </summary>
    private static bool TryGet(IReadOnlyDictionary<string, JsonElement> values, string name, out JsonElement value)
    {
        foreach (var pair in values)
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) { value = pair.Value; return true; }
        value = default;
        return false;
    }
}
