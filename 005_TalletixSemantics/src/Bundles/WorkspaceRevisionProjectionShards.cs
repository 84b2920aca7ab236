using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Bundles;

public static class WorkspaceRevisionExtractorCatalogShardConstants
{
    public const string Kind = "extractor-catalog-snapshot-shard-v1";
    public const string PathPrefix = ".talletix/enterprise/extractor-catalog/";
    /// <summary>Case-insensitive, so a differently cased path cannot reach the reserved folder.</summary>
    public static bool IsReservedPath(string path) => path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
    public static string ShardPath(int index) => $"{PathPrefix}{index:D4}.json";
}

public static class WorkspaceRevisionPipelinePreflightShardConstants
{
    public const string Kind = "pipeline-preflight-snapshot-shard-v1";
    public const string PathPrefix = ".talletix/enterprise/pipeline-preflight/";
    public static bool IsReservedPath(string path) => path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
}

public static class WorkspaceRevisionLinkedCertificationPlanningShardConstants
{
    public const string Kind = "linked-certification-planning-snapshot-shard-v1";
    public const string PathPrefix = ".talletix/enterprise/linked-certification-planning/";
    public static bool IsReservedPath(string path) => path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Up to 128 catalogue entries of one revision, ordered by id.</summary>
public sealed record WorkspaceRevisionExtractorCatalogShard(int SchemaVersion, WorkspaceRevisionKey Revision, int ShardIndex, IReadOnlyList<ExtractorCatalogEntry> Entries);

/// <summary>Up to 64 pipeline preflight snapshots of one revision, ordered by pipeline id.</summary>
public sealed record WorkspaceRevisionPipelinePreflightShard(int SchemaVersion, WorkspaceRevisionKey Revision, int ShardIndex, IReadOnlyList<PipelinePreflightSnapshot> Snapshots);

/// <summary>Up to 64 linked-certification plans of one revision, ordered by parent extractor id.</summary>
public sealed record WorkspaceRevisionLinkedCertificationPlanningShard(int SchemaVersion, WorkspaceRevisionKey Revision, int ShardIndex, IReadOnlyList<ExtractorLinkedCertificationPlanningRevisionRecord> Snapshots);

/// <summary>An extractor-catalogue shard together with the catalog entry and the exact bytes it was read from.</summary>
public sealed record WorkspaceRevisionExtractorCatalogShardPublication(WorkspaceRevisionProjectedEntry Entry, WorkspaceRevisionExtractorCatalogShard Shard, ReadOnlyMemory<byte> Content)
{
    public static bool TryCreate(WorkspaceRevisionProjectedEntry entry, ReadOnlyMemory<byte> content,
        out WorkspaceRevisionExtractorCatalogShardPublication? publication, out string? failure)
    {
        publication = null;
        if (!ProjectionShardCodec.TryRead(entry, content, WorkspaceRevisionExtractorCatalogShardConstants.Kind,
                WorkspaceRevisionExtractorCatalogShardConstants.PathPrefix, ExtractorCatalogSnapshotShardLimits.MaximumShardBytes,
                out WorkspaceRevisionExtractorCatalogShard? shard, out failure)) return false;
        if (shard!.SchemaVersion != ExtractorCatalogSnapshotShardLimits.CurrentSchemaVersion ||
            shard.Entries is not { Count: > 0 and <= ExtractorCatalogSnapshotShardLimits.MaximumEntriesPerShard } ||
            shard.Entries.Any(static item => item is null || item.ValidateImmutable().Count != 0) ||
            !ProjectionShardCodec.Ascending(shard.Entries.Select(static item => item.Id)))
        { failure = "extractor-catalog-shard-invalid"; return false; }
        publication = new(entry, shard, content);
        return true;
    }
}

public sealed record WorkspaceRevisionPipelinePreflightShardPublication(WorkspaceRevisionProjectedEntry Entry, WorkspaceRevisionPipelinePreflightShard Shard, ReadOnlyMemory<byte> Content)
{
    public static bool TryCreate(WorkspaceRevisionProjectedEntry entry, ReadOnlyMemory<byte> content,
        out WorkspaceRevisionPipelinePreflightShardPublication? publication, out string? failure)
    {
        publication = null;
        if (!ProjectionShardCodec.TryRead(entry, content, WorkspaceRevisionPipelinePreflightShardConstants.Kind,
                WorkspaceRevisionPipelinePreflightShardConstants.PathPrefix, PipelinePreflightSnapshotShardLimits.MaximumShardBytes,
                out WorkspaceRevisionPipelinePreflightShard? shard, out failure)) return false;
        if (shard!.SchemaVersion != PipelinePreflightSnapshotShardLimits.CurrentSchemaVersion ||
            shard.Snapshots is not { Count: > 0 and <= PipelinePreflightSnapshotShardLimits.MaximumSnapshotsPerShard } ||
            shard.Snapshots.Any(static item => item is null || item.Report.ValueKind != JsonValueKind.Object) ||
            !ProjectionShardCodec.Ascending(shard.Snapshots.Select(static item => item.PipelineId)))
        { failure = "pipeline-preflight-shard-invalid"; return false; }
        publication = new(entry, shard, content);
        return true;
    }
}

public sealed record WorkspaceRevisionLinkedCertificationPlanningShardPublication(WorkspaceRevisionProjectedEntry Entry, WorkspaceRevisionLinkedCertificationPlanningShard Shard, ReadOnlyMemory<byte> Content)
{
    public static bool TryCreate(WorkspaceRevisionProjectedEntry entry, ReadOnlyMemory<byte> content,
        out WorkspaceRevisionLinkedCertificationPlanningShardPublication? publication, out string? failure)
    {
        publication = null;
        if (!ProjectionShardCodec.TryRead(entry, content, WorkspaceRevisionLinkedCertificationPlanningShardConstants.Kind,
                WorkspaceRevisionLinkedCertificationPlanningShardConstants.PathPrefix, ExtractorLinkedCertificationPlanningSnapshotShardLimits.MaximumShardBytes,
                out WorkspaceRevisionLinkedCertificationPlanningShard? shard, out failure)) return false;
        if (shard!.SchemaVersion != ExtractorLinkedCertificationPlanningSnapshotShardLimits.CurrentSchemaVersion ||
            shard.Snapshots is not { Count: > 0 and <= ExtractorLinkedCertificationPlanningSnapshotShardLimits.MaximumSnapshotsPerShard } ||
            shard.Snapshots.Any(item => item is null || item.Revision != shard.Revision || string.IsNullOrWhiteSpace(item.PlanJson)) ||
            !ProjectionShardCodec.Ascending(shard.Snapshots.Select(static item => item.ParentExtractorId)))
        { failure = "linked-certification-shard-invalid"; return false; }
        publication = new(entry, shard, content);
        return true;
    }
}

/// <summary>The outcome of projecting a revision's catalogue entries into reserved shard files.</summary>
public sealed record WorkspaceRevisionExtractorCatalogShardProjection(bool Accepted, string? FailureCode, IReadOnlyList<WorkspaceRevisionExtractorCatalogShardPublication> Artifacts);

/// <summary>Writes a revision's catalogue entries as canonical shards of at most 128 entries, ordered by id.</summary>
public static class WorkspaceRevisionExtractorCatalogShardProjector
{
    public static WorkspaceRevisionExtractorCatalogShardProjection ProjectEntries(WorkspaceRevisionKey revision, IReadOnlyList<ExtractorCatalogEntry> entries)
    {
        if (revision is null || revision.Validate().Count != 0 || entries is null || entries.Count > ExtractorCatalogSnapshotShardLimits.MaximumEntriesPerRevision ||
            entries.Any(static entry => entry is null || entry.ValidateImmutable().Count != 0) ||
            entries.Select(static entry => entry.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != entries.Count)
            return new(false, "extractor-catalog-entries-invalid", []);
        var ordered = entries.Select(static entry => entry.NormalizeImmutable()).OrderBy(static entry => entry.Id, StringComparer.Ordinal).ToArray();
        var artifacts = new List<WorkspaceRevisionExtractorCatalogShardPublication>();
        foreach (var (chunk, index) in ordered.Chunk(ExtractorCatalogSnapshotShardLimits.MaximumEntriesPerShard).Select((chunk, index) => (chunk, index)))
        {
            var shard = new WorkspaceRevisionExtractorCatalogShard(ExtractorCatalogSnapshotShardLimits.CurrentSchemaVersion, revision.Normalize(), index, chunk);
            byte[] bytes = ProjectionShardCodec.Write(shard);
            var entry = new WorkspaceRevisionProjectedEntry(WorkspaceRevisionExtractorCatalogShardConstants.ShardPath(index),
                WorkspaceRevisionExtractorCatalogShardConstants.Kind, WorkspaceRevisionHash.Sha256(bytes), bytes.Length);
            if (bytes.Length > ExtractorCatalogSnapshotShardLimits.MaximumShardBytes ||
                !WorkspaceRevisionExtractorCatalogShardPublication.TryCreate(entry, bytes, out var publication, out var failure))
                return new(false, "extractor-catalog-shard-too-large", []);
            artifacts.Add(publication!);
        }
        return new(true, null, artifacts);
    }
}

/// <summary>Canonical JSON for projection shards: the bytes must match the entry and be what writing the shard again gives.</summary>
internal static class ProjectionShardCodec
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { MaxDepth = 64, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, PropertyNameCaseInsensitive = false };

    public static byte[] Write<T>(T shard) => EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(shard, Json));

    public static bool TryRead<T>(WorkspaceRevisionProjectedEntry entry, ReadOnlyMemory<byte> content, string kind, string prefix, int maximumBytes,
        out T? shard, out string? failure) where T : class
    {
        shard = null; failure = "projection-shard-binding-invalid";
        if (entry is null || entry.Kind != kind || !entry.Path.StartsWith(prefix, StringComparison.Ordinal) || content.Length is < 1 ||
            content.Length > maximumBytes || content.Length != entry.Length || WorkspaceRevisionHash.Sha256(content.Span) != entry.Sha256)
            return false;
        try
        {
            shard = JsonSerializer.Deserialize<T>(content.Span, Json);
            if (shard is null || !content.Span.SequenceEqual(Write(shard))) { shard = null; failure = "projection-shard-not-canonical"; return false; }
            failure = null;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            failure = "projection-shard-unreadable";
            return false;
        }
    }

    public static bool Ascending(IEnumerable<string> ids)
    {
        string? previous = null;
        foreach (string id in ids)
        {
            if (string.IsNullOrWhiteSpace(id) || previous is not null && string.CompareOrdinal(previous, id) >= 0) return false;
            previous = id;
        }
        return true;
    }
}
