/*
 * Turns a workspace source inventory into a candidate revision plan without running any pipeline.
 * Root keys are planned in ordinal batches of 16, and extractors that need a web source are routed
 * to document qualification, whose results are cached in inventory.Documents for later batches.
 * Stage and document execution files, then pipeline source files, are merged by path and checked
 * for conflicts. A catalog shard is projected, each stage is serialized into its own entry, and
 * the canonically ordered files are hashed into an identity. Most failures return a blocked plan
 * with a code; an invalid revision key throws instead.
 */
namespace Talletix.Semantics.WorkspaceAuthoring;

using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Semantics.Bundles;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Result of a projection. When Allowed is false, InventorySha256 is null and Files and Stages are
/// empty, while the counts show how far planning got. DiscoveryCount holds the number of ready
/// stage plans.
/// </summary>
public sealed record WorkspaceDiscoveryCandidatePlan(
        bool Allowed,
        string? BlockerCode,
        int SourceFileCount,
        int ExtractorCount,
        int DiscoveryCount,
        int DocumentCount,
        string? InventorySha256,
        IReadOnlyList<WorkspaceDiscoveryCandidateFile> Files,
        IReadOnlyList<WorkspaceDiscoveryRevisionStageRecord> Stages);

/// <summary>
/// Builds a complete source-revision candidate from a workspace source
/// inventory. The output is a plan; no pipeline is executed.
/// </summary>
public static class WorkspaceDiscoveryCandidateProjector
{
    public const string ContractIdentity = "workspace-discovery-candidate-v1";
    /// <summary>
    /// Equals 128 × 1024 × 1024. It caps both the running total of serialized stage bytes and the
    /// summed length of all candidate file entries.
    /// </summary>
    public const long MaximumBytes = 134_217_728L;

    public static WorkspaceDiscoveryCandidatePlan ProjectInventory(
            WorkspaceRevisionKey revision,
            IReadOnlyList<WorkspaceDependencySourceFile> source,
            bool inventoryComplete)
    {
        // Validation runs before Normalize. A null key, or one with any validation error, throws
        // instead of returning a blocked plan.
        if (revision == null || revision.Validate().Count != 0)
        {
            throw WorkspaceDiscoveryRevisionStageContract.Invalid();
        }

        revision = revision.Normalize();
        var inventory = WorkspaceDiscoveryStagePlanner.Prepare(
                source,
                inventoryComplete);
        var stages = new List<WorkspaceDiscoveryStagePlan>();
        var documents = new List<WorkspaceDocumentQualificationPlan>();

        // Reads stages and documents when it is called, not when it is declared, so a blocked plan
        // reports the counts gathered up to the failure.
        WorkspaceDiscoveryCandidatePlan Blocked(string code) =>
                new(false, code,
                        inventory.SourceFileCount,
                        inventory.ExtractorCount,
                        stages.Count,
                        documents.Count,
                        null,
                        Array.Empty<WorkspaceDiscoveryCandidateFile>(),
                        Array.Empty<
                                WorkspaceDiscoveryRevisionStageRecord>());

        // Ordinal ordering makes the batches deterministic. For example, 40 root keys give batches
        // of 16, 16 and 8.
        foreach (var batch in inventory.Roots.Keys.Order(
                StringComparer.Ordinal).Chunk(16))
        {
            var informationBatch = WorkspaceDiscoveryStagePlanner
                    .ProjectBatch(inventory, batch);
            // A plan that is not ready blocks the whole candidate unless its only blocker is the
            // web-source code. Those plans are handled by the document qualification path below.
            if (informationBatch.Plans.Any(plan =>
                    !plan.ReadyForCandidate &&
                    plan.BlockerCode !=
                            "discovery-web-source-required"))
            {
                return Blocked("discovery-candidate-source-blocked");
            }

            stages.AddRange(informationBatch.Plans.Where(plan =>
                    plan.ReadyForCandidate));
            var documentIds = informationBatch.Plans.Where(plan =>
                    plan.BlockerCode ==
                            "discovery-web-source-required")
                    .Select(plan => plan.ExtractorId)
                    .ToArray();
            // Only ids not already cached are sent to qualification. Frozen results are stored in
            // inventory.Documents, so a later batch with the same id reuses them.
            var missingDocumentIds = documentIds.Where(id =>
                    !inventory.Documents.ContainsKey(id)).ToArray();
            if (missingDocumentIds.Length != 0)
            {
                var qualifications = WorkspaceDocumentQualificationPlanner
                        .ProjectBatch(inventory.Source,
                                inventory.InventoryComplete,
                                missingDocumentIds);
                foreach (var qualification
                        in qualifications.Plans)
                {
                    inventory.Documents.Add(
                            qualification.ExtractorId,
                            WorkspaceDiscoveryStageInventory
                                    .Freeze(qualification));
                }
            }
            // Adds one document plan per web-source id in this batch, in batch order, looked up
            // from the shared cache.
            documents.AddRange(documentIds.Select(id =>
                    inventory.Documents[id]));
        }

        // Every extractor must end up as exactly one stage or one document. For example, 10
        // extractors with 7 stages and 3 documents pass, but 7 and 2 block. At least one stage is
        // required, and every document must be ready and have a definition.
        if (stages.Count == 0 ||
                documents.Any(plan =>
                        !plan.ReadyForCandidate ||
                        plan.Definition is null) ||
                stages.Count + documents.Count !=
                        inventory.ExtractorCount)
        {
            return Blocked("discovery-candidate-source-blocked");
        }

        // Execution files are keyed by path with ordinal comparison. A repeated path is accepted
        // only if SameFile matches, and then the later file replaces the earlier one.
        var candidateFiles = new Dictionary<string,
                WorkspaceDependencyFile>(
                StringComparer.Ordinal);
        foreach (var file in stages.SelectMany(
                    plan => plan.Definition!.ExecutionFiles)
                .Concat(documents.SelectMany(
                    plan => plan.Definition!.ExecutionFiles)))
        {
            if (candidateFiles.TryGetValue(file.Path, out var prior) &&
                    !WorkspaceDiscoveryRevisionStageContract.SameFile(
                        prior,
                        file))
            {
                return Blocked("discovery-candidate-source-conflict");
            }
            candidateFiles[file.Path] = file;
        }

        // Catalog entries go in as stage entries first, then document entries. A rejected shard
        // blocks the candidate.
        var catalog = WorkspaceRevisionExtractorCatalogShardProjector
                .ProjectEntries(
                        revision,
                        stages.Select(plan =>
                                plan.Definition!.CatalogEntry)
                                .Concat(documents.Select(plan =>
                                        plan.Definition!.CatalogEntry))
                                .ToArray());
        if (!catalog.Accepted)
        {
            return Blocked("discovery-candidate-catalog-blocked");
        }

        // Bindings are keyed by extractor id so the stage serialization loop can find them. A
        // binding may be null, in which case it adds no source files.
        var stageBindings = new Dictionary<string,
                WorkspaceDiscoveryPipelineBinding>(StringComparer.Ordinal);
        WorkspaceDiscoveryPipelinePlanner pipelinePlanner;
        try
        {
            pipelinePlanner = new WorkspaceDiscoveryPipelinePlanner(
                    inventory.Source);
            foreach (var plan in stages)
            {
                var binding = pipelinePlanner.Project(plan.Definition!);
                stageBindings.Add(plan.ExtractorId, binding);
                // Pipeline source files join the same path map and pass the same SameFile conflict
                // check as execution files.
                foreach (var file in binding?.SourceFiles ??
                        Array.Empty<WorkspaceDependencyFile>())
                {
                    if (candidateFiles.TryGetValue(file.Path, out var prior) &&
                            !WorkspaceDiscoveryRevisionStageContract
                                    .SameFile(prior, file))
                    {
                        return Blocked(
                                "discovery-candidate-source-conflict");
                    }
                    candidateFiles[file.Path] = file;
                }
            }
        }
        catch (Exception exception)
                when (exception is JsonException or
                        WorkspaceRevisionContractException or
                        ArgumentException or
                        InvalidOperationException)
        {
            return Blocked("discovery-candidate-pipeline-blocked");
        }

        // Files taken from the source carry no generated content. extractors.json lists every
        // other definition path, deduplicated and in canonical order, as its catalog members.
        // pipelines.json lists the planner's members, and every other file lists none.
        var files = candidateFiles.Values.Select(file =>
                new WorkspaceDiscoveryCandidateFile(
                        new WorkspaceRevisionProjectedEntry(
                                file.Path,
                                file.Kind,
                                file.ContentSha256,
                                file.Length),
                        file.Dependencies,
                        ReadOnlyMemory<byte>.Empty,
                        file.Path == "extractors.json"
                                ? inventory.Roots.Values
                                        .SelectMany(root =>
                                                root.DefinitionPaths)
                                        .Where(path =>
                                                path !=
                                                        "extractors.json")
                                        .Distinct(StringComparer.Ordinal)
                                        .Order(
                                                WorkspaceRevisionPortablePath
                                                        .CanonicalComparer)
                                        .ToArray()
                                : file.Path == "pipelines.json"
                                ? pipelinePlanner.CatalogMembers
                                : Array.Empty<string>()))
                .ToList();
        var stageRecords =
                new List<WorkspaceDiscoveryRevisionStageRecord>();
        long stageBytes = 0;
        long stageSourceFiles = 0;
        // Stages are serialized in ordinal extractor-id order, so the budget check and the stage
        // records are deterministic.
        foreach (var plan in stages.OrderBy(
                plan => plan.ExtractorId, StringComparer.Ordinal))
        {
            var definition = plan.Definition!;
            var binding = stageBindings[plan.ExtractorId];
            var identity = WorkspaceDiscoveryRevisionStageContract
                    .ComputeIdentity(definition, binding);
            var staged = new WorkspaceDiscoveryRevisionStage(
                    1,
                    revision,
                    identity,
                    definition,
                    binding);
            var bytes = WorkspaceDiscoveryRevisionStageContract.Write(
                    staged);
            // The budget is cumulative across stages. Going over 128 MiB of serialized plans, or
            // over one million required files, blocks the whole candidate.
            stageBytes += bytes.Length;
            stageSourceFiles += staged.RequiredFiles().LongCount();
            if (stageBytes > MaximumBytes ||
                    stageSourceFiles > 1_000_000L)
            {
                return Blocked("discovery-candidate-plan-budget");
            }
            // The entry records the hash and length of the serialized stage bytes. That is how the
            // stage content reaches the identity hash.
            var entry = new WorkspaceRevisionProjectedEntry(
                    WorkspaceDiscoveryRevisionStageContract.EntryPath(
                            plan.ExtractorId),
                    "discovery-stage-plan-v1",
                    WorkspaceRevisionHash.Sha256(bytes),
                    bytes.Length);
            files.Add(new WorkspaceDiscoveryCandidateFile(
                    entry,
                    Array.Empty<string>(),
                    bytes,
                    null));
            stageRecords.Add(
                    new WorkspaceDiscoveryRevisionStageRecord(
                            entry,
                            staged));
        }
        files.AddRange(catalog.Artifacts.Select(artifact =>
                new WorkspaceDiscoveryCandidateFile(
                        artifact.Entry,
                        Array.Empty<string>(),
                        artifact.Content,
                        null)));
        // Any file with generated content must not reuse a source path. The comparison ignores
        // case, so paths differing only in case also count as conflicts.
        var originalPaths = source.Select(file => file.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (files.Where(file => !file.GeneratedContent.IsEmpty)
                .Any(file => originalPaths.Contains(file.Entry.Path)))
        {
            return Blocked("discovery-candidate-generated-path-conflict");
        }
        // Caps the candidate at 110,128 files and at MaximumBytes of summed entry lengths. The
        // length cap covers source, stage and catalog entries together.
        if (files.Count > 110_128 ||
                files.Sum(file => file.Entry.Length) > MaximumBytes)
        {
            return Blocked(
                    "discovery-candidate-size-limit");
        }
        // Canonical path order makes the identity independent of the order in which files were
        // collected.
        var orderedFiles = files.OrderBy(
                file => file.Entry.Path,
                WorkspaceRevisionPortablePath.CanonicalComparer).ToArray();

        // The identity covers the contract string, the revision, and each file's entry,
        // dependencies and catalog members. Content bytes are not appended directly; they reach
        // the identity only through what each entry records.
        using var identityHash = IncrementalHash.CreateHash(
                HashAlgorithmName.SHA256);
        WriteIdentityValue(identityHash, ContractIdentity);
        WriteIdentityValue(identityHash, revision);
        foreach (var file in orderedFiles)
        {
            WriteIdentityValue(identityHash, file.Entry);
            WriteIdentityValue(identityHash, file.Dependencies);
            WriteIdentityValue(
                    identityHash,
                    file.CatalogMembers ?? Array.Empty<string>());
        }

        return new WorkspaceDiscoveryCandidatePlan(
                true,
                null,
                inventory.SourceFileCount,
                inventory.ExtractorCount,
                stages.Count,
                documents.Count,
                Convert.ToHexStringLower(identityHash.GetHashAndReset()),
                orderedFiles,
                stageRecords);
    }

    /// <summary>
    /// Each value is framed as a 4-byte big-endian length followed by its JSON bytes. For example,
    /// a 10-byte payload is preceded by 00 00 00 0A, so neighbouring values cannot run together
    /// into the same hash input.
    /// </summary>
    private static void WriteIdentityValue<T>(IncrementalHash hash, T value)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        Span<byte> length = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(
                length,
                payload.Length);
        hash.AppendData(length);
        hash.AppendData(payload);
    }
}
