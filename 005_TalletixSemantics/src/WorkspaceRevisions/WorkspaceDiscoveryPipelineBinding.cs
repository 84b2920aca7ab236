/*
 * Binds a discovery pipeline plan to the workspace source files it was built from. Validate checks
 * the plan against the parent stage's catalog entry, then checks every file's hash, size, kind and
 * dependencies, and throws the planner's Invalid exception on a mismatch. The converter reads
 * through options without itself and writes the record's canonical bytes raw.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Semantics.WorkspaceRevisions;
public sealed record WorkspaceDiscoveryPipelineBinding(DiscoveryPipelinePlan Plan, string GeneratorSourcePath, string TemplateSourcePath, IReadOnlyList<WorkspaceDependencyFile> SourceFiles)
{
public byte[] WriteCanonical() { return EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(this, WorkspaceDiscoveryRevisionStageContract.JsonOptions)); }
public void Validate(WorkspaceDiscoveryStageDefinition parent)
{
// Between 1 and 4096 source files are allowed.
if (Plan is null || SourceFiles is null || SourceFiles.Count is < 1 or > 4096) throw WorkspaceDiscoveryPipelinePlanner.Invalid();
Plan.Validate();
if (Plan.ExtractorId != parent.CatalogEntry.Id ||
Plan.SourceInputSchemaPath != parent.CatalogEntry.InputSchemaPath ||
Plan.DiscoverySchemaPath != parent.CatalogEntry.OutputSchemaPath)
    throw WorkspaceDiscoveryPipelinePlanner.Invalid();
DiscoveryPipelineProjector.Write(Plan);
WorkspaceRevisionPortablePath.RequireCanonicalOrder(SourceFiles.Select(static file => file.Path));
// ToDictionary throws ArgumentException, not Invalid, if two files share a path.
var known = SourceFiles.ToDictionary(static file => file.Path, StringComparer.Ordinal);
foreach (var file in SourceFiles)
    {
    WorkspaceRevisionHash.RequireSha256(file.ContentSha256);
    // Each file must be 1 byte to 4 MiB, and only schema files may list dependencies, at most 128,
    // all inside this file set.
    if (!file.Complete || file.Length is < 1 or > 4194304L ||
    file.Kind is not ("pipeline-catalog" or "pipeline-plan" or "schema") ||
    file.Dependencies is null || file.Dependencies.Count > 128 ||
    file.Dependencies.Any(path => !known.ContainsKey(path)) ||
    (file.Kind != "schema" && file.Dependencies.Count != 0)) throw WorkspaceDiscoveryPipelinePlanner.Invalid();
    WorkspaceRevisionPortablePath.RequireCanonicalOrder(file.Dependencies);
    }
// The total caps at 128 MiB, since 4096 files at 4 MiB each could reach 16 GiB.
if (SourceFiles.Sum(static file => file.Length) > 134217728L ||
!known.TryGetValue("pipelines.json", out var catalog) || catalog.Kind != "pipeline-catalog" ||
!known.TryGetValue(Plan.PayloadSchemaPath, out var schema) || schema.Kind != "schema") throw WorkspaceDiscoveryPipelinePlanner.Invalid();
foreach (var path in new[] { GeneratorSourcePath, TemplateSourcePath })
    if (!known.TryGetValue(path, out var file) || file.Kind != (path == "pipelines.json" ? "pipeline-catalog" : "pipeline-plan")) throw WorkspaceDiscoveryPipelinePlanner.Invalid();
}
}
/// <summary>Stable UTF-8 JSON boundary for pipeline bindings; the record remains the single executable shape.</summary>
public sealed class WorkspaceDiscoveryPipelineBindingJsonConverter : JsonConverter<WorkspaceDiscoveryPipelineBinding>
{
/// <summary>
/// Keeps one inner options object per caller options instance without keeping that instance alive.
/// </summary>
private static readonly ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> InnerOptions = new();
private static JsonSerializerOptions WithoutSelf(JsonSerializerOptions source)
{
    var inner = new JsonSerializerOptions(source);
    // Walks backward so that RemoveAt does not shift converters that are still unchecked.
    for (var i = inner.Converters.Count - 1; i >= 0; i--)
        if (inner.Converters[i] is WorkspaceDiscoveryPipelineBindingJsonConverter) inner.Converters.RemoveAt(i);
    return inner;
}
public override WorkspaceDiscoveryPipelineBinding Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    => JsonSerializer.Deserialize<WorkspaceDiscoveryPipelineBinding>(ref reader, InnerOptions.GetValue(options, WithoutSelf));
public override void Write(Utf8JsonWriter writer, WorkspaceDiscoveryPipelineBinding value, JsonSerializerOptions options)
    => writer.WriteRawValue(value.WriteCanonical(), false);
}
