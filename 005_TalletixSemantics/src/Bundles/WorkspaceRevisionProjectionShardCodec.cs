using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Bundles;

/// <summary>
/// Shared reading and writing of projection shards: strict web JSON at a reserved path under its
/// deployable kind, the exact signed digest and length, and only the bytes Write gives back.
/// </summary>
internal static class WorkspaceRevisionProjectionShardCodec
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32,
        PropertyNameCaseInsensitive = false
    };

    public static byte[] Write<TShard>(TShard shard, int maximumBytes, Func<TShard, IReadOnlyList<string>> validate)
    {
        ArgumentNullException.ThrowIfNull(shard);
        IReadOnlyList<string> errors = validate(shard);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(shard, JsonOptions);
        if (errors.Count > 0 || bytes.Length > maximumBytes)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Schema, "A projection shard is invalid or too large.");
        return bytes;
    }

    public static bool TryRead<TShard>(WorkspaceRevisionProjectedEntry projection, ReadOnlyMemory<byte> content, string kind,
        Func<string, bool> isReservedPath, int maximumBytes, Func<TShard, IReadOnlyList<string>> validate,
        out TShard? shard, out IReadOnlyList<string> errors) where TShard : class
    {
        shard = null;
        if (projection is null || projection.Kind != kind || !isReservedPath(projection.Path))
        {
            errors = ["projection"];
            return false;
        }
        if (content.Length is < 1 || content.Length > maximumBytes || content.Length != projection.Length ||
            WorkspaceRevisionHash.Sha256(content.Span) != projection.Sha256)
        {
            errors = ["content"];
            return false;
        }
        try { shard = JsonSerializer.Deserialize<TShard>(content.Span, JsonOptions); }
        catch (JsonException) { shard = null; }
        if (shard is null) { errors = ["json"]; return false; }
        errors = validate(shard);
        // Only the canonical spelling is accepted, so one shard has one digest.
        if (errors.Count == 0 && !content.Span.SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(shard, JsonOptions))) errors = ["canonical"];
        if (errors.Count == 0) return true;
        shard = null;
        return false;
    }

    /// <summary>Checks the common shard head: schema version, a normalized valid revision and a bounded item count.</summary>
    public static void ValidateHead(List<string> errors, int schemaVersion, int currentVersion, WorkspaceRevisionKey? revision, int count, int maximumCount)
    {
        if (schemaVersion != currentVersion) errors.Add("schemaVersion");
        if (revision is null || revision.Validate().Count != 0 || revision != revision.Normalize()) errors.Add("revision");
        if (count < 1 || count > maximumCount) errors.Add("count");
    }

    /// <summary>Ids must be valid identities in strictly ascending ordinal order.</summary>
    public static void ValidateIds(List<string> errors, IEnumerable<string?> ids)
    {
        string? previous = null;
        foreach (string? id in ids)
        {
            try { WorkspaceRevisionText.RequireIdentity(id, 256); }
            catch (WorkspaceRevisionContractException) { errors.Add("id"); return; }
            if (previous is not null && string.CompareOrdinal(previous, id) >= 0) { errors.Add("order"); return; }
            previous = id;
        }
    }
}
