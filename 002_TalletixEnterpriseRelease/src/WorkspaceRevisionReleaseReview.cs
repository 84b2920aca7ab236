/*
 * Reads a reviewed release request, then replays its shard files and modeled closures through
 * caller callbacks while recomputing what the reviewer signed off. ReadRequestAsync comes first:
 * it checks schema, identities, digest shapes, lifetime, shard names and counts, and the request
 * it returns is what InspectAsync replays. InspectAsync streams shards in listed order, validates
 * each entry, enforces strictly ascending paths across all shards and feeds every entry into one
 * running SHA-256; totals and the record-set digest are compared only after the last shard, then
 * closures go through the same pattern. Contract failures from the shared validation helpers are
 * rewrapped as release exceptions carrying a release-* code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Release;

/// <summary>
/// One reviewed file: its path, deployable kind and role, the digest and length the reviewer saw,
/// its dependency edges, whether it is generated, and whether it may be stored standalone.
/// </summary>
public sealed record WorkspaceRevisionReleaseReviewEntry(
    string Path,
    string Kind,
    string Role,
    string ContentSha256,
    long Length,
    IReadOnlyList<WorkspaceRevisionDependencyReference>? Dependencies = null,
    bool Generated = false,
    bool StandaloneBlobAllowed = false)
{
    /// <summary>
    /// Checks shape only: a canonical path, kind and role as identities within their UTF-8 byte
    /// bounds, and a well-formed digest; whether the file really matches is checked elsewhere.
    /// </summary>
    public void Validate()
    {
        WorkspaceRevisionPortablePath.RequireCanonical(Path);
        WorkspaceRevisionText.RequireIdentity(Kind, WorkspaceRevisionSafetyLimits.MaximumKindUtf8Bytes);
        WorkspaceRevisionText.RequireIdentity(Role, WorkspaceRevisionSafetyLimits.MaximumContractTokenUtf8Bytes);
        WorkspaceRevisionHash.RequireSha256(ContentSha256);
        // A zero length is accepted, and a null Dependencies list passes here and is treated as
        // empty in the loop below.
        if (Length < 0 || Dependencies is { Count: > WorkspaceRevisionSafetyLimits.MaximumDependenciesPerCatalogRecord })
            throw new WorkspaceRevisionReleaseException("release-review-entry-invalid", "A reviewed entry is out of bounds.");
        foreach (WorkspaceRevisionDependencyReference dependency in Dependencies ?? [])
        {
            WorkspaceRevisionPortablePath.RequireCanonical(dependency?.Path);
            // Each dependency's mode is held to the same contract-token bound as the entry's Role.
            WorkspaceRevisionText.RequireIdentity(dependency!.Mode, WorkspaceRevisionSafetyLimits.MaximumContractTokenUtf8Bytes);
        }
    }
}

/// <summary>One review shard file: reviewed entries in canonical path order.</summary>
public sealed record WorkspaceRevisionReleaseReviewShard(IReadOnlyList<WorkspaceRevisionReleaseReviewEntry> Entries);

/// <summary>A modeled unit of work: the exact paths it would fetch, used to compare packing strategies.</summary>
public sealed record WorkspaceRevisionReleaseModeledClosure(string ClosureId, IReadOnlyList<string> Paths)
{
    /// <summary>
    /// Requires between 1 and MaximumClosureFiles paths, already in canonical order.
    /// </summary>
    public void Validate()
    {
        WorkspaceRevisionText.RequireIdentity(ClosureId);
        if (Paths is not { Count: > 0 and <= WorkspaceRevisionSafetyLimits.MaximumClosureFiles })
            throw new WorkspaceRevisionReleaseException("release-review-modeled-closure-invalid", "A modeled closure must list between 1 and 4096 paths.");
        WorkspaceRevisionPortablePath.RequireCanonicalOrder(Paths);
    }
}

/// <summary>
/// The reviewed release request: the revision identity and lifetime, the shard files (beside the
/// request) with their reviewed totals and record-set digest, and the modeled closures with
/// their digest and the largest closure's file count and bytes.
/// </summary>
public sealed record WorkspaceRevisionReleaseReviewRequest(
    string Schema,
    string TenantId,
    string WorkspaceId,
    string RevisionId,
    string ReleaseId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? NotAfter,
    IReadOnlyList<string> Shards,
    long LogicalFileCount,
    long DependencyCount,
    long GeneratedFileCount,
    string RecordSetSha256,
    IReadOnlyList<WorkspaceRevisionReleaseModeledClosure> ModeledClosures,
    string ModeledClosureSetSha256,
    int LargestModeledClosureFiles,
    long LargestModeledClosureBytes)
{
    /// <summary>
    /// Feeds the closure count into the inspection result.
    /// </summary>
    public int ModeledClosureCount => ModeledClosures.Count;
}

/// <summary>
/// Reads a review request and replays its shards and modeled closures, checking that what is
/// replayed is exactly what was reviewed: counts, path order and the two set digests.
/// </summary>
public sealed class WorkspaceRevisionReleaseReviewReader
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// records for both set digests, so the digests depend on these names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The 16 MiB bound applies to the request file and to each shard on its own.
    /// </summary>
    private const int MaximumRequestBytes = 16 * 1024 * 1024;

    public async Task<WorkspaceRevisionReleaseReviewRequest> ReadRequestAsync(string path, CancellationToken cancellationToken = default)
    {
        byte[] bytes = await ReadBoundedAsync(path, MaximumRequestBytes, cancellationToken).ConfigureAwait(false);
        WorkspaceRevisionReleaseReviewRequest request = Deserialize<WorkspaceRevisionReleaseReviewRequest>(bytes, "release-review-request-invalid");
        // Only contract exceptions from the shared helpers are rewrapped; release exceptions
        // raised by Error pass straight through.
        try
        {
            if (request.Schema != WorkspaceRevisionReleaseSchema.ReviewRequestSchema) throw Error("release-review-schema-invalid", "The review request schema is not supported.");
            // All four identities share the revision-id byte bound.
            foreach (string? identity in new[] { request.TenantId, request.WorkspaceId, request.RevisionId, request.ReleaseId })
                WorkspaceRevisionText.RequireIdentity(identity, WorkspaceRevisionSafetyLimits.MaximumRevisionIdUtf8Bytes);
            WorkspaceRevisionHash.RequireSha256(request.RecordSetSha256);
            WorkspaceRevisionHash.RequireSha256(request.ModeledClosureSetSha256);
            // A CreatedAt left at its default counts as missing; NotAfter is optional but must be
            // strictly later, so NotAfter equal to CreatedAt is refused.
            if (request.CreatedAt == default || request.NotAfter is { } end && end <= request.CreatedAt)
                throw Error("release-review-lifetime-invalid", "The reviewed revision lifetime is invalid.");
            // A name such as "sub/a.json" fails because GetFileName returns "a.json"; "." and ".."
            // need their own test because GetFileName returns them unchanged. A repeated shard
            // name passes here but its replay breaks the strict path order in InspectAsync.
            if (request.Shards is not { Count: > 0 and <= WorkspaceRevisionReleaseSchema.MaximumReviewShards } ||
                request.Shards.Any(static shard => string.IsNullOrEmpty(shard) || Path.GetFileName(shard) != shard || shard is "." or ".."))
                throw Error("release-review-shards-invalid", "Review shards must be file names beside the request.");
            // LargestModeledClosureFiles is not checked here; it is compared against the replay in
            // InspectAsync.
            if (request.LogicalFileCount < 1 || request.DependencyCount < 0 || request.GeneratedFileCount < 0 || request.LargestModeledClosureBytes < 0 ||
                request.ModeledClosures is not { Count: > 0 and <= WorkspaceRevisionReleaseSchema.MaximumModeledClosures } || request.ModeledClosures.Any(static closure => closure is null))
                throw Error("release-review-counts-invalid", "The reviewed counts are invalid.");
        }
        catch (WorkspaceRevisionContractException exception) { throw new WorkspaceRevisionReleaseException("release-review-request-invalid", exception.Message, exception); }
        return request;
    }

    /// <summary>
    /// The review passed in should be one returned by ReadRequestAsync, whose checks this method
    /// does not repeat.
    /// </summary>
    public async Task<WorkspaceRevisionReleaseReviewInspection> InspectAsync(
        string requestPath,
        WorkspaceRevisionReleaseReviewRequest review,
        Func<WorkspaceRevisionReleaseReviewShard, CancellationToken, ValueTask> onShard,
        Func<WorkspaceRevisionReleaseModeledClosure, CancellationToken, ValueTask> onModeledClosure,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(review); ArgumentNullException.ThrowIfNull(onShard); ArgumentNullException.ThrowIfNull(onModeledClosure);
        // Shard names resolve against the request's own directory; the full path makes a relative
        // requestPath work.
        string directory = Path.GetDirectoryName(Path.GetFullPath(requestPath))!;
        using IncrementalHash records = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long files = 0, dependencies = 0, generated = 0;
        // Kept across shards, so order is enforced over shard boundaries too.
        string? previous = null;
        foreach (string shardName in review.Shards)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] bytes = await ReadBoundedAsync(Path.Combine(directory, shardName), MaximumRequestBytes, cancellationToken).ConfigureAwait(false);
            WorkspaceRevisionReleaseReviewShard shard = Deserialize<WorkspaceRevisionReleaseReviewShard>(bytes, "release-review-shard-invalid");
            if (shard.Entries is not { Count: > 0 and <= WorkspaceRevisionReleaseSchema.MaximumShardEntries })
                throw Error("release-review-shard-invalid", "A review shard must hold between 1 and 65536 entries.");
            foreach (WorkspaceRevisionReleaseReviewEntry entry in shard.Entries)
            {
                // A null entry skips validation here and is refused by the order check below.
                try { entry?.Validate(); }
                catch (WorkspaceRevisionContractException exception) { throw new WorkspaceRevisionReleaseException("release-review-entry-invalid", exception.Message, exception); }
                // Paths ascend strictly across all shards, so the replay is already in path order.
                if (entry is null || previous is not null && WorkspaceRevisionPortablePath.CanonicalComparer.Compare(previous, entry.Path) >= 0)
                    throw Error("release-review-path-order-invalid", "Reviewed paths are duplicated or out of canonical order.");
                previous = entry.Path;
                // Entries are hashed in replay order regardless of shard boundaries, so the same
                // records split differently across shards give the same record-set digest.
                AppendRecord(records, entry);
                // An entry with three dependencies and Generated true adds 1 file, 3 dependencies
                // and 1 generated file.
                files++; dependencies += entry.Dependencies?.Count ?? 0; generated += entry.Generated ? 1 : 0;
            }
            // The callback sees a shard whose entries passed validation and ordering but before
            // totals and the record-set digest are known, so nothing it received counts as
            // verified until this method returns.
            await onShard(shard, cancellationToken).ConfigureAwait(false);
        }
        if (files != review.LogicalFileCount || dependencies != review.DependencyCount || generated != review.GeneratedFileCount)
            throw Error("release-review-count-mismatch", "The review shards do not match the reviewed counts.");
        // The comparison below is ordinal, so the reviewed digest must be lowercase hex to match.
        string recordSet = Convert.ToHexStringLower(records.GetHashAndReset());
        if (recordSet != review.RecordSetSha256) throw Error("release-review-record-set-mismatch", "The review shards are not the reviewed record set.");

        using IncrementalHash closures = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int largestFiles = 0;
        foreach (WorkspaceRevisionReleaseModeledClosure closure in review.ModeledClosures)
        {
            // Closures were checked non-null by ReadRequestAsync, so Validate is called directly.
            try { closure.Validate(); }
            catch (WorkspaceRevisionContractException exception) { throw new WorkspaceRevisionReleaseException("release-review-modeled-closure-invalid", exception.Message, exception); }
            AppendRecord(closures, closure);
            largestFiles = Math.Max(largestFiles, closure.Paths.Count);
            // As with shards, the callback runs before the closure-set digest is compared.
            await onModeledClosure(closure, cancellationToken).ConfigureAwait(false);
        }
        string closureSet = Convert.ToHexStringLower(closures.GetHashAndReset());
        if (closureSet != review.ModeledClosureSetSha256 || largestFiles != review.LargestModeledClosureFiles)
            throw Error("release-review-modeled-closure-set-mismatch", "The modeled closures are not the reviewed set.");
        return new WorkspaceRevisionReleaseReviewInspection(review.Shards.Count, files, dependencies, generated, recordSet, review.ModeledClosureCount, closureSet);
    }

    /// <summary>
    /// The digest a reviewer signs off: SHA-256 over each record's compact web JSON followed by a
    /// line feed, in order.
    /// </summary>
    public static string ComputeSetSha256<T>(IEnumerable<T> records)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // An empty sequence yields the SHA-256 of empty input.
        foreach (T record in records) AppendRecord(hash, record);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Serializes against the static type T, so properties appear in record declaration order;
    /// reordering or renaming a record's properties changes every set digest.
    /// </summary>
    private static void AppendRecord<T>(IncrementalHash hash, T record)
    {
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions));
        // The line feed follows every record, including the last.
        hash.AppendData("\n"u8);
    }

    /// <summary>
    /// The length is checked before the buffer is allocated, so an oversized file is refused
    /// without reading it; an empty file yields no bytes and fails later as malformed JSON.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(string path, int maximum, CancellationToken cancellationToken)
    {
        try
        {
            await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > maximum) throw Error("release-review-too-large", "A review file exceeds its size bound.");
            byte[] bytes = new byte[stream.Length];
            await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            return bytes;
        }
        catch (IOException exception) { throw new WorkspaceRevisionReleaseException("release-review-unreadable", "A review file cannot be read.", exception); }
    }

    /// <summary>
    /// A document that is the JSON literal null deserializes to null and is refused with the
    /// caller's code.
    /// </summary>
    private static T Deserialize<T>(byte[] bytes, string code) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(bytes, JsonOptions) ?? throw Error(code, "A review document is empty."); }
        catch (JsonException exception) { throw new WorkspaceRevisionReleaseException(code, "A review document is malformed.", exception); }
    }

    private static WorkspaceRevisionReleaseException Error(string code, string message) => new(code, message);
}
