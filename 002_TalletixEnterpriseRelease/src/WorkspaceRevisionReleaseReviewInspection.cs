/*
 * Immutable positional record grouping shard, file, dependency and closure counts with two digest
 * strings.
 */
namespace Talletix.Enterprise.Release;

using System.Text.Json;

/// <summary>
/// Record equality compares every positional field, so two inspections with identical values are
/// equal.
/// </summary>
public sealed record WorkspaceRevisionReleaseReviewInspection(
    int ShardCount,
    long LogicalFileCount,
    long DependencyCount,
    long GeneratedFileCount,
    string RecordSetSha256,
    int ModeledClosureCount,
    string ModeledClosureSetSha256);
