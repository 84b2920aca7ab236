using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>Shared rules of discovery-stage planning: its JSON reading, stage identity and document-target roles.</summary>
public static class WorkspaceDiscoveryStagePlanner
{
    /// <summary>Authored definitions may carry comments and trailing commas; members the model does not name are ignored.</summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 64
    };

    /// <summary>A discovery stage launches document jobs only in the "detail" role.</summary>
    public static bool IsDocumentTargetRole(string? role) => role == "detail";

    /// <summary>The SHA-256 of the definition's serialized form under its own schema name.</summary>
    public static string ComputeIdentity(WorkspaceDiscoveryStageDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return WorkspaceRevisionHash.Sha256(JsonSerializer.SerializeToUtf8Bytes(
            new { schema = "workspace-discovery-stage-plan-v1", definition }, WorkspaceDiscoveryRevisionStageContract.JsonOptions));
    }

    internal static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value);
    }

    internal static WorkspaceRevisionContractException Invalid() => new(
        "workspace-discovery-stage-invalid", "The discovery stage inventory or definition is inconsistent.");
}

/// <summary>Rules binding a discovery stage's pipeline to the exact source files it was compiled from.</summary>
public static class WorkspaceDiscoveryPipelinePlanner
{
    /// <summary>The source files a stage's pipeline handoff needs: the pipeline catalogue and the plan template.</summary>
    public static IReadOnlyList<string> RequiredSourcePaths(WorkspaceDiscoveryRevisionStage stage) =>
        stage?.Pipeline is not { } pipeline ? [] :
            new[] { pipeline.GeneratorSourcePath, pipeline.TemplateSourcePath }.Distinct(StringComparer.Ordinal)
                .Order(WorkspaceRevisionPortablePath.CanonicalComparer).ToArray();

    /// <summary>Each required source must be present and be byte-for-byte the file the pipeline binding names.</summary>
    public static void Verify(WorkspaceDiscoveryRevisionStage stage, IReadOnlyList<WorkspaceDependencySourceFile> sources)
    {
        if (stage?.Pipeline is not { } pipeline || sources is null) throw Invalid();
        pipeline.Validate(stage.Definition);
        var bound = pipeline.SourceFiles.ToDictionary(static file => file.Path, StringComparer.Ordinal);
        foreach (string path in RequiredSourcePaths(stage))
        {
            var source = sources.SingleOrDefault(file => file.Path == path);
            if (source?.Text is null || !bound.TryGetValue(path, out var file) || file.ContentSha256 != source.ContentSha256 ||
                file.Length != source.Length || file.Kind != source.Kind)
                throw Invalid();
        }
    }

    internal static WorkspaceRevisionContractException Invalid() => new(
        "workspace-discovery-pipeline-invalid", "The discovery pipeline binding does not match its exact sources.");
}
