/*
 * Walks a revision's signed catalog tree through a caller-supplied resolver and picks out the
 * records whose reserved path and deployable kind mark them as authoritative projections. It
 * parses them into extractor, pipeline, linked-certification and discovery collections. Every
 * fetched artifact is checked against its descriptor's length and SHA-256, and every record's
 * content against its catalog hash and length, before any parsing. Shards must carry the root's
 * normalized revision key, and merged results are sorted ordinally before validation. When
 * discovery stages exist, a second catalog walk binds their required files and loads handoff
 * source text so that each pipelined stage can be verified.
 */
namespace Talletix.Enterprise.Bundles;

using System.Linq;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;
using Bundles = Talletix.Semantics.Bundles;

/// <summary>Reads immutable extractor, pipeline, and discovery projections from one resolver-verified revision root.</summary>
public static class WorkspaceRevisionAuthoritativeProjectionReader
{
    /// <summary>Loads and validates the authoritative projections referenced by the revision's signed catalog.</summary>
    public static async ValueTask<WorkspaceRevisionAuthoritativeProjections> ReadAsync(WorkspaceRevisionRoot root,
        Func<WorkspaceRevisionArtifactDescriptor, CancellationToken, ValueTask<ReadOnlyMemory<byte>>> resolver,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(root); ArgumentNullException.ThrowIfNull(resolver);
        root.Validate();
        List<Candidate> candidates = [];
        // Fills candidates through AddCandidate, starting at depth 0; the full inventory and its
        // limits are settled before any content artifact is resolved.
        await CollectAsync(root.CatalogRoot, 0).ConfigureAwait(false);
        List<Bundles.WorkspaceRevisionExtractorCatalogShardPublication> extractorShards = [];
        List<Bundles.WorkspaceRevisionPipelinePreflightShardPublication> pipelineShards = [];
        List<Bundles.WorkspaceRevisionLinkedCertificationPlanningShardPublication> linkedShards = [];
        List<WorkspaceDiscoveryRevisionStageRecord> discoveryRecords = [];
        // Grouping by content artifact resolves and hashes each artifact once, even when several
        // records point into the same content pack.
        foreach (System.Linq.IGrouping<WorkspaceRevisionArtifactDescriptor, Candidate> group in candidates.GroupBy(candidate => candidate.Record.ContentArtifact))
        {
            cancellationToken.ThrowIfCancellationRequested();
            WorkspaceRevisionArtifactDescriptor descriptor = group.Key;
            ReadOnlyMemory<byte> artifactBytes = await resolver(descriptor, cancellationToken).ConfigureAwait(false);
            RequireArtifactBytes(descriptor, artifactBytes.Span);
            // Only a content pack is parsed into entries; for raw content the pack stays null and
            // ReadContent treats the whole artifact as the record's bytes.
            WorkspaceRevisionContentPack? pack = descriptor.Kind == WorkspaceRevisionArtifactKind.ContentPack
                ? WorkspaceRevisionCanonical.ReadContentPack(artifactBytes.Span) : null;
            // Sorting by pack entry index gives a fixed processing order within an artifact,
            // whatever order the catalog listed the records in.
            foreach (Candidate candidate in group.OrderBy(item => item.Record.PackEntryIndex))
            {
                ReadOnlyMemory<byte> content = ReadContent(candidate.Record, artifactBytes, pack);
                // The projection is built from the signed catalog record, not from pack metadata,
                // so shard parsers see the catalog's path, kind, hash and length.
                var projection = new WorkspaceRevisionProjectedEntry(candidate.Record.Path, candidate.Record.DeployableKind,
                    candidate.Record.ContentSha256, candidate.Record.ContentLength);
                switch (candidate.Kind)
                {
                    case ProjectionKind.Extractor:
                        // The parser's failure detail is discarded; any invalid shard becomes the
                        // same contract exception, and the non-null assertion on the next line
                        // relies on TryCreate having returned true.
                        if (!Bundles.WorkspaceRevisionExtractorCatalogShardPublication.TryCreate(projection, content,
                            out Bundles.WorkspaceRevisionExtractorCatalogShardPublication? extractorShard, out _))
                            throw Failure("An extractor-catalog projection shard is invalid.");
                        extractorShards.Add(extractorShard!); break;
                    case ProjectionKind.Pipeline:
                        if (!Bundles.WorkspaceRevisionPipelinePreflightShardPublication.TryCreate(projection, content,
                            out Bundles.WorkspaceRevisionPipelinePreflightShardPublication? pipelineShard, out _))
                            throw Failure("A pipeline-preflight projection shard is invalid.");
                        pipelineShards.Add(pipelineShard!); break;
                    case ProjectionKind.Linked:
                        if (!Bundles.WorkspaceRevisionLinkedCertificationPlanningShardPublication.TryCreate(projection, content,
                            out Bundles.WorkspaceRevisionLinkedCertificationPlanningShardPublication? linkedShard, out _))
                            throw Failure("A linked-certification projection shard is invalid.");
                        linkedShards.Add(linkedShard!); break;
                    case ProjectionKind.Discovery:
                        discoveryRecords.Add(new WorkspaceDiscoveryRevisionStageRecord(projection,
                            WorkspaceDiscoveryRevisionStageContract.Read(projection, content))); break;
                    // Covers any value outside the four enum members that AddCandidate can assign.
                    default: throw Failure("An authoritative projection kind is invalid.");
                }
            }
        }
        // Both sides are normalized so that a shard's revision is compared in the same normalized
        // form as the root's tenant, workspace and revision identifiers.
        WorkspaceRevisionKey key = new WorkspaceRevisionKey(root.TenantId, root.WorkspaceId, root.RevisionId).Normalize();
        // Only the three shard kinds are compared against the key here; discovery records are not
        // part of this check, and the key is handed on to projections.Validate.
        if (extractorShards.Any(shard => shard.Shard.Revision.Normalize() != key)
            || pipelineShards.Any(shard => shard.Shard.Revision.Normalize() != key)
            || linkedShards.Any(shard => shard.Shard.Revision.Normalize() != key))
            throw Failure("An authoritative projection shard is bound to a different workspace revision.");
        // Entries and snapshots from all shards are flattened and sorted ordinally by id, so the
        // result does not depend on shard or catalog order.
        WorkspaceRevisionAuthoritativeProjections projections = new WorkspaceRevisionAuthoritativeProjections(
            extractorShards.SelectMany(shard => shard.Shard.Entries).OrderBy(entry => entry.Id, StringComparer.Ordinal).ToArray(),
            pipelineShards.SelectMany(shard => shard.Shard.Snapshots).OrderBy(snapshot => snapshot.PipelineId, StringComparer.Ordinal).ToArray(),
            linkedShards.SelectMany(shard => shard.Shard.Snapshots).OrderBy(snapshot => snapshot.ParentExtractorId, StringComparer.Ordinal).ToArray());
        // Discovery stages are sorted by their catalog entry id and assigned before Validate(key)
        // is called.
        projections.DiscoveryStages = discoveryRecords.OrderBy(record => record.Stage.Definition.CatalogEntry.Id, StringComparer.Ordinal).ToArray();
        projections.Validate(key);
        if (discoveryRecords.Count > 0)
        {
            // Required files act as a to-do list: the walk removes each one it binds, so anything
            // left afterwards was never found in the catalog.
            Dictionary<string, WorkspaceDependencyFile> requiredFiles =
                WorkspaceDiscoveryRevisionStageContract.CollectRequiredFiles(discoveryRecords);
            HashSet<string> handoffPaths = discoveryRecords.SelectMany(
                static record => WorkspaceDiscoveryPipelinePlanner.RequiredSourcePaths(record.Stage))
                .ToHashSet(StringComparer.Ordinal);
            // Filled by CollectDiscoverySourcesAsync through the closure, keyed by path so that
            // each handoff source has exactly one catalog record.
            Dictionary<string, WorkspaceRevisionCatalogRecord> handoffRecords = new(StringComparer.Ordinal);
            // The second walk re-resolves the catalog from its root; the first walk kept only
            // projection records, not the source records needed here.
            await CollectDiscoverySourcesAsync(root.CatalogRoot, 0, requiredFiles).ConfigureAwait(false);
            if (requiredFiles.Count != 0) throw Failure("A discovery plan references source absent from the signed catalog.");
            Dictionary<string, WorkspaceDependencySourceFile> source = new(StringComparer.Ordinal);
            // Running total of handoff content bytes across all artifacts, checked against
            // 134217728; for example, two 70,000,000-byte sources reach 140,000,000 and fail on
            // the second.
            long handoffBytes = 0;
            foreach (System.Linq.IGrouping<WorkspaceRevisionArtifactDescriptor, WorkspaceRevisionCatalogRecord> group in
                handoffRecords.Values.GroupBy(static record => record.ContentArtifact))
            {
                ReadOnlyMemory<byte> artifactBytes = await resolver(group.Key, cancellationToken).ConfigureAwait(false);
                RequireArtifactBytes(group.Key, artifactBytes.Span);
                WorkspaceRevisionContentPack? pack = group.Key.Kind == WorkspaceRevisionArtifactKind.ContentPack
                    ? WorkspaceRevisionCanonical.ReadContentPack(artifactBytes.Span) : null;
                foreach (WorkspaceRevisionCatalogRecord record in group)
                {
                    ReadOnlyMemory<byte> content = ReadContent(record, artifactBytes, pack);
                    // Checked addition turns a long overflow into an OverflowException instead of
                    // a wrapped total that could pass the budget.
                    handoffBytes = checked(handoffBytes + content.Length);
                    if (handoffBytes > 134217728L)
                        throw Failure("Discovery handoff source exceeds its budget.");
                    // A strict UTF-8 decoder (no BOM, throw on invalid bytes) raises
                    // DecoderFallbackException on malformed input, which is converted to a
                    // contract failure; paths cannot collide here because handoffRecords is keyed
                    // by path.
                    try { source.Add(record.Path, new WorkspaceDependencySourceFile(record.Path, record.ContentSha256, record.ContentLength,
                        record.DeployableKind, new System.Text.UTF8Encoding(false, true).GetString(content.Span), false)); }
                    catch (System.Text.DecoderFallbackException) { throw Failure("Discovery handoff source must be UTF-8."); }
                }
            }
            // Only stages that declare a pipeline are verified, each given its source files in the
            // order the planner lists its required paths.
            foreach (WorkspaceDiscoveryRevisionStageRecord record in discoveryRecords.Where(
                static record => record.Stage.Pipeline is not null))
                WorkspaceDiscoveryPipelinePlanner.Verify(record.Stage, WorkspaceDiscoveryPipelinePlanner.RequiredSourcePaths(record.Stage).Select(
                    path => source[path]).ToArray());

            // Mirrors CollectAsync with the same depth bound and kind rules, but binds required
            // files and gathers handoff records instead of projection candidates.
            async ValueTask CollectDiscoverySourcesAsync(WorkspaceRevisionArtifactDescriptor descriptor, int level,
                Dictionary<string, WorkspaceDependencyFile> requiredFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (level > 3) throw Failure("Discovery binding catalog depth is invalid.");
                ReadOnlyMemory<byte> bytes = await resolver(descriptor, cancellationToken).ConfigureAwait(false);
                RequireArtifactBytes(descriptor, bytes.Span);
                if (descriptor.Kind == WorkspaceRevisionArtifactKind.CatalogLeaf)
                    foreach (WorkspaceRevisionCatalogRecord record in WorkspaceRevisionCanonical.ReadCatalogLeaf(bytes.Span).Records)
                    {
                        // Removing the file means it is bound and verified against only the first
                        // catalog record with that path.
                        if (requiredFiles.Remove(record.Path, out WorkspaceDependencyFile? file))
                            WorkspaceDiscoveryRevisionStageContract.VerifyBinding(file, record);
                        // A second record for the same handoff path fails rather than silently
                        // replacing the first.
                        if (handoffPaths.Contains(record.Path) && !handoffRecords.TryAdd(record.Path, record))
                            throw Failure("Duplicate handoff source.");
                    }
                else if (descriptor.Kind == WorkspaceRevisionArtifactKind.CatalogIndex)
                    foreach (WorkspaceRevisionCatalogChild child in WorkspaceRevisionCanonical.ReadCatalogIndex(bytes.Span).Children)
                        await CollectDiscoverySourcesAsync(child.Artifact, checked(level + 1), requiredFiles).ConfigureAwait(false);
                else throw Failure("A discovery binding catalog reference has an invalid kind.");
            }
        }
        return projections;
        // Depth-first walk: an index's children are awaited one after another, and levels 0 to 3
        // are allowed, so a leaf can sit at most three indexes below the root.
        async ValueTask CollectAsync(WorkspaceRevisionArtifactDescriptor descriptor, int level)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (level > 3) throw Failure("The authoritative projection catalog exceeds its depth bound.");
            ReadOnlyMemory<byte> bytes = await resolver(descriptor, cancellationToken).ConfigureAwait(false);
            RequireArtifactBytes(descriptor, bytes.Span);
            // A leaf contributes its records; an index recurses into children; any other artifact
            // kind in the catalog tree is rejected.
            if (descriptor.Kind == WorkspaceRevisionArtifactKind.CatalogLeaf)
                foreach (WorkspaceRevisionCatalogRecord record in WorkspaceRevisionCanonical.ReadCatalogLeaf(bytes.Span).Records) AddCandidate(record);
            else if (descriptor.Kind == WorkspaceRevisionArtifactKind.CatalogIndex)
                foreach (WorkspaceRevisionCatalogChild child in WorkspaceRevisionCanonical.ReadCatalogIndex(bytes.Span).Children)
                    await CollectAsync(child.Artifact, checked(level + 1)).ConfigureAwait(false);
            else throw Failure("An authoritative projection catalog reference has an invalid kind.");
        }
        // Classifies a catalog record by both its reserved path and its deployable kind; records
        // matching neither are ignored.
        void AddCandidate(WorkspaceRevisionCatalogRecord record)
        {
            bool extractor = Bundles.WorkspaceRevisionExtractorCatalogShardConstants.IsReservedPath(record.Path);
            bool pipeline = Bundles.WorkspaceRevisionPipelinePreflightShardConstants.IsReservedPath(record.Path);
            bool linked = Bundles.WorkspaceRevisionLinkedCertificationPlanningShardConstants.IsReservedPath(record.Path);
            bool discovery = WorkspaceDiscoveryRevisionStageContract.IsReservedPath(record.Path);
            bool extractorKind = string.Equals(record.DeployableKind, "extractor-catalog-snapshot-shard-v1", StringComparison.Ordinal);
            bool pipelineKind = string.Equals(record.DeployableKind, "pipeline-preflight-snapshot-shard-v1", StringComparison.Ordinal);
            bool linkedKind = string.Equals(record.DeployableKind, "linked-certification-planning-snapshot-shard-v1", StringComparison.Ordinal);
            bool discoveryKind = record.DeployableKind == "discovery-stage-plan-v1";
            if (!(extractor || pipeline || linked || discovery || extractorKind || pipelineKind || linkedKind || discoveryKind)) return;
            // Path and kind must agree, and exactly one kind may apply; for example, an extractor
            // reserved path carrying discovery-stage-plan-v1 gives extractor true and
            // extractorKind false, so it fails.
            if (extractor != extractorKind || pipeline != pipelineKind || linked != linkedKind || discovery != discoveryKind ||
                (extractorKind ? 1 : 0) + (pipelineKind ? 1 : 0) + (linkedKind ? 1 : 0) + (discoveryKind ? 1 : 0) != 1)
                throw Failure("A reserved authoritative projection path and kind do not match.");
            ProjectionKind kind = extractorKind ? ProjectionKind.Extractor : pipelineKind ? ProjectionKind.Pipeline : linkedKind ? ProjectionKind.Linked : ProjectionKind.Discovery;
            candidates.Add(new Candidate(kind, record));
            // Limits are recounted after every addition, so the inventory fails as soon as it
            // crosses one: 128 extractor, 256 pipeline or 128 linked records, 33554432 declared
            // linked bytes, 10000 discovery records or 134217728 declared discovery bytes; the
            // byte limits use catalog-declared lengths, before any content is read.
            if (candidates.Count(candidate => candidate.Kind == ProjectionKind.Extractor) > 128
                || candidates.Count(candidate => candidate.Kind == ProjectionKind.Pipeline) > 256
                || candidates.Count(candidate => candidate.Kind == ProjectionKind.Linked) > 128
                || candidates.Where(candidate => candidate.Kind == ProjectionKind.Linked).Sum(candidate => candidate.Record.ContentLength) > 33554432L
                || candidates.Count(candidate => candidate.Kind == ProjectionKind.Discovery) > 10000
                || candidates.Where(candidate => candidate.Kind == ProjectionKind.Discovery).Sum(candidate => candidate.Record.ContentLength) > 134217728L)
                throw Failure("The authoritative projection shard inventory exceeds its bounded revision limits.");
        }
    }

    /// <summary>
    /// Returns the record's bytes either as the whole raw artifact or as one pack entry, and in
    /// both cases rechecks length and SHA-256 against the catalog record.
    /// </summary>
    private static ReadOnlyMemory<byte> ReadContent(WorkspaceRevisionCatalogRecord record, ReadOnlyMemory<byte> artifactBytes, WorkspaceRevisionContentPack? pack)
    {
        ReadOnlyMemory<byte> content;
        if (record.ContentArtifact.Kind == WorkspaceRevisionArtifactKind.RawContent) content = artifactBytes;
        else
        {
            // A non-raw record needs a parsed pack and an in-range entry index; a record whose
            // artifact kind is neither raw content nor a content pack arrives with a null pack and
            // fails here.
            if (pack is null || record.PackEntryIndex < 0 || record.PackEntryIndex >= pack.Entries.Count) throw Failure("An authoritative projection pack reference is invalid.");
            WorkspaceRevisionPackEntry entry = pack.Entries[record.PackEntryIndex];
            // The pack entry's own path, hash and length must match the catalog record before its
            // content is used.
            if (!string.Equals(entry.Path, record.Path, StringComparison.Ordinal) || !string.Equals(entry.ContentSha256, record.ContentSha256, StringComparison.Ordinal) || entry.Length != record.ContentLength)
                throw Failure("An authoritative projection pack entry does not match its catalog record.");
            content = entry.Content;
        }
        // The final hash is computed over the bytes actually returned, so a pack entry whose
        // metadata matches but whose content does not is still rejected.
        if (content.Length != record.ContentLength || !string.Equals(WorkspaceRevisionHash.Sha256(content.Span), record.ContentSha256, StringComparison.Ordinal))
            throw Failure("Authoritative projection content does not match its signed catalog record.");
        return content;
    }

    /// <summary>
    /// Every resolved artifact, whether catalog leaf, index, pack or raw content, must match its
    /// descriptor's stored length and SHA-256 before it is parsed.
    /// </summary>
    private static void RequireArtifactBytes(WorkspaceRevisionArtifactDescriptor descriptor, ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != descriptor.StoredLength || !string.Equals(WorkspaceRevisionHash.Sha256(bytes), descriptor.Sha256, StringComparison.Ordinal))
            throw Failure("An authoritative projection artifact does not match its immutable descriptor.");
    }

    /// <summary>
    /// All failures in this reader share the workspace-revision-artifact-reference code and differ
    /// only in message.
    /// </summary>
    private static WorkspaceRevisionContractException Failure(string message) => new("workspace-revision-artifact-reference", message, null);
    private enum ProjectionKind { Extractor, Pipeline, Linked, Discovery }
    /// <summary>
    /// Pairs the kind chosen in AddCandidate with its catalog record until the content is resolved
    /// and parsed.
    /// </summary>
    private sealed record Candidate(ProjectionKind Kind, WorkspaceRevisionCatalogRecord Record);
}
