/*
 * Builds a signed release directory from a reviewed workspace snapshot. It reads the review
 * request and inspects each listed file into a spool of facts, then plans packing under two
 * orderings and keeps the strategy the packing engine selects. It then writes content artifacts, a
 * catalog tree of leaves and indexes over those artifacts, and a signed root. Everything is
 * written into a temporary sibling of the output directory; OwnedReleasePublication creates that
 * directory with a marker file and later either moves it into place or deletes it. Before
 * publishing, the root is reopened and checked against the provider's public key and the artifact
 * graph, the review summary is written, and the .work spool subdirectory is removed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Release;

/// <summary>
/// Converts one reviewed immutable workspace snapshot into deterministic release bytes under a caller-provided P-256 key.
/// <para>
/// Writes are no-overwrite and confined to one owned sibling temporary directory; the completed output must reopen
/// to the exact signed root and referenced byte objects before it is published.
/// </para>
/// </summary>
public sealed class WorkspaceRevisionReleaseBuilder
{
    /// <summary>
    /// Web defaults give camelCase property names. Indented output with the Never ignore condition
    /// writes every summary property, including null ones, so the summary JSON always has the same
    /// set of keys.
    /// </summary>
    private static readonly JsonSerializerOptions SummaryJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// Upper bound on records per catalog leaf. BuildCatalog closes the current leaf when it
    /// already holds this many records, before adding the next one.
    /// </summary>
    private const int CatalogLeafRecordLimit = 1024;

    /// <summary>
    /// Upper bound on children per catalog index node. Each index level above the leaves reduces
    /// the node count by up to this factor, rounding up.
    /// </summary>
    private const int CatalogIndexChildrenLimit = 256;

    /// <summary>
    /// Byte budget for a leaf's estimated canonical length (4,194,304 bytes). The same value is
    /// also the cap on any single record's estimate in GetCatalogRecordCanonicalLength.
    /// </summary>
    private const int CatalogLevelTargetBytes = 4194304;

    /// <summary>
    /// Number of index levels BuildCatalog may build above the leaves. With 256 children per index,
    /// three levels reach at most 256 × 256 × 256 = 16,777,216 leaves before the depth error.
    /// </summary>
    private const int MaximumCatalogDepth = 3;

    /// <summary>
    /// Used here only for its UTF-8 byte count. Framed by two Int32-sized fields, that count forms
    /// the fixed prefix of each leaf's length estimate in BuildCatalog.
    /// </summary>
    private const string CatalogLeafDigestDomain = "talletix.enterprise.workspace-revision.mvp.catalog-leaf";

    /// <summary>
    /// Schema tag passed as the first field of the review summary.
    /// </summary>
    public const string ReviewSummarySchema = "talletix.enterprise.workspace-revision-release-summary.mvp";

    /// <summary>
    /// Name of the canonical signed root envelope file. The root is written here and reopened from
    /// here by VerifyCompletedRelease.
    /// </summary>
    public const string RootFileName = "root.bin";

    public const string ReviewSummaryFileName = "review-summary.json";

    /// <summary>
    /// Runs the build as a strict sequence: each step reads spool files that the previous step
    /// wrote into the work directory, so the steps cannot be reordered. Any exception after the
    /// publication is created reaches the finally block, whose Dispose deletes the temporary
    /// directory unless Publish has already moved it into place.
    /// </summary>
    public async Task<WorkspaceRevisionReleaseBuildResult> BuildAsync(
        WorkspaceRevisionReleaseBuildRequest buildRequest,
        IWorkspaceRevisionRootSigningProvider signingProvider,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(buildRequest);
        ArgumentNullException.ThrowIfNull(signingProvider);
        // A blank key id is rejected here with its own error code, before RequireIdentity applies
        // its 128 limit.
        if (String.IsNullOrWhiteSpace(signingProvider.KeyId))
        {
            throw ReleaseError("release-signing-key-id-invalid", "A bounded root-signing key id is required.");
        }
        WorkspaceRevisionText.RequireIdentity(signingProvider.KeyId, 128);

        // The same reader parses the request here and later streams that request's shards and
        // closures in InspectAsync.
        WorkspaceRevisionReleaseReviewReader reviewReader = new();
        WorkspaceRevisionReleaseReviewRequest review = await reviewReader.ReadRequestAsync(
            buildRequest.ReviewRequestPath,
            cancellationToken).ConfigureAwait(false);
        WorkspaceRevisionWorkspaceInspector workspaceInspector = new(buildRequest.WorkspaceRoot);
        // Create validates the output path and creates the owned temporary directory. This call
        // sits outside the try block, so a failure here leaves nothing to dispose.
        OwnedReleasePublication publication = OwnedReleasePublication.Create(
            buildRequest.OutputDirectory,
            buildRequest.WorkspaceRoot);

        try
        {
            string workDirectory = publication.CreateWorkDirectory();
            // Fact spool in the order the review shards deliver their entries. It is later planned
            // under the "path-sorted" strategy and kept unchanged beside the semantic copy.
            string factsByPathPath = Path.Combine(workDirectory, "facts-path.bin");
            // Closures are held in memory for CompareAndSelect; the review's closure count only
            // presizes the list.
            List<WorkspaceRevisionReleaseModeledClosure> modeledClosures = new(review.ModeledClosureCount);
            WorkspaceRevisionReleaseReviewInspection inspection;
            // The writer is disposed when this block ends, so the fact spool is complete before
            // SortFacts and WriteAssignments reopen it.
            using (WorkspaceRevisionReleaseFactWriter factWriter =
                       WorkspaceRevisionReleaseSpool.CreateFactWriter(factsByPathPath))
            {
                inspection = await reviewReader.InspectAsync(
                    buildRequest.ReviewRequestPath,
                    review,
                    async (shard, token) =>
                    {
                        // Each entry is inspected and its fact written before the next entry, so
                        // facts keep shard-entry order. Cancellation is checked once per file.
                        foreach (WorkspaceRevisionReleaseReviewEntry entry in shard.Entries)
                        {
                            token.ThrowIfCancellationRequested();
                            factWriter.Write(await workspaceInspector.InspectAsync(entry, token)
                                .ConfigureAwait(false));
                        }
                    },
                    (closure, _) =>
                    {
                        // Nothing here is asynchronous, so the callback returns an
                        // already-completed task.
                        modeledClosures.Add(closure);
                        return ValueTask.CompletedTask;
                    },
                    cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Writes a second copy of the facts, sorted with the semantic comparer. The original
            // spool stays in its own order so both orderings can be planned and either can feed
            // content building.
            string orderedFactsPath = WorkspaceRevisionReleaseSpool.SortFacts(
                factsByPathPath,
                Path.Combine(workDirectory, "facts-semantic.bin"),
                Path.Combine(workDirectory, "sort-facts"),
                WorkspaceRevisionReleaseFileFactSemanticComparer.Instance,
                cancellationToken);
            string pathAssignmentsPath = Path.Combine(workDirectory, "assignments-path.bin");
            // The path-order stats also supply ExpandedBytes for the root aggregates, whichever
            // strategy is finally selected.
            WorkspaceRevisionReleasePackingPlanStats pathPackingStats = WorkspaceRevisionReleasePackingEngine
                .WriteAssignments(
                factsByPathPath,
                pathAssignmentsPath,
                "path-sorted",
                cancellationToken);
            string semanticAssignmentsPath = Path.Combine(
                workDirectory,
                "assignments-semantic-unsorted.bin");
            WorkspaceRevisionReleasePackingPlanStats semanticPackingStats = WorkspaceRevisionReleasePackingEngine
                .WriteAssignments(
                orderedFactsPath,
                semanticAssignmentsPath,
                "kind-role-dependency-local",
                cancellationToken);
            // Semantic assignments were produced in semantic order. They are re-sorted by path so
            // that both assignment spools share one order when CompareAndSelect reads them side by
            // side.
            string semanticAssignmentsByPath = WorkspaceRevisionReleaseSpool.SortAssignmentsByPath(
                semanticAssignmentsPath,
                Path.Combine(workDirectory, "assignments-semantic.bin"),
                Path.Combine(workDirectory, "sort-assignments"),
                cancellationToken);
            // Selection weighs both plans against the modeled closures and the largest closure
            // size. Its per-strategy metrics are also copied into the review summary.
            WorkspaceRevisionReleasePackingSelection selection = WorkspaceRevisionReleasePackingEngine
                .CompareAndSelect(
                    pathAssignmentsPath,
                    pathPackingStats,
                    semanticAssignmentsByPath,
                    semanticPackingStats,
                    modeledClosures,
                    review.LargestModeledClosureBytes);
            // Any strategy value other than "kind-role-dependency-local" falls back to the
            // path-ordered facts. The same strategy string goes to VisitUnits, so the spool and
            // the strategy must stay paired as they were when planned.
            string orderedContentPath = selection.Strategy == "kind-role-dependency-local"
                ? orderedFactsPath
                : factsByPathPath;

            // Writes artifacts under the temporary directory's artifacts folder and counts each
            // distinct object by kind for the aggregates.
            ArtifactAccumulator artifacts = new(publication.ArtifactsDirectory);
            string unsortedCatalogRecordsPath = Path.Combine(
                workDirectory,
                "catalog-records-unsorted.bin");
            BuildContentArtifacts(
                orderedContentPath,
                selection.Strategy,
                workspaceInspector,
                artifacts,
                unsortedCatalogRecordsPath,
                cancellationToken);
            // Catalog records come out in packing order. They must be sorted by path here because
            // BuildCatalog rejects any duplicated or out-of-order path.
            string catalogRecordsPath = WorkspaceRevisionReleaseSpool.SortCatalogRecordsByPath(
                unsortedCatalogRecordsPath,
                Path.Combine(workDirectory, "catalog-records.bin"),
                Path.Combine(workDirectory, "sort-catalog"),
                cancellationToken);
            // Besides returning the root descriptor, BuildCatalog requires that the record count
            // equal the reviewed logical-file count.
            WorkspaceRevisionArtifactDescriptor catalogRoot = BuildCatalog(
                catalogRecordsPath,
                review.LogicalFileCount,
                artifacts,
                workDirectory,
                cancellationToken);
            // The counts come from the accumulator, which skips repeated content-addressed
            // objects, so they count distinct stored artifacts rather than writes.
            WorkspaceRevisionAggregateFacts aggregates = artifacts.CreateAggregateFacts(
                review.LogicalFileCount,
                pathPackingStats.ExpandedBytes);
            WorkspaceRevisionRoot root = new(
                "talletix.enterprise.workspace-revision.mvp",
                review.TenantId,
                review.WorkspaceId,
                review.RevisionId,
                review.ReleaseId,
                "talletix.enterprise.workspace-projection.mvp",
                review.CreatedAt,
                review.NotAfter,
                catalogRoot,
                aggregates);
            // The root digest recorded in the signature and the hash handed to the provider come
            // from two separate canonical helpers. The provider signs only the hash, never the
            // root bytes.
            string rootSha256 = WorkspaceRevisionCanonical.ComputeRootSha256(root);
            byte[] signature = await signingProvider.SignSha256HashAsync(
                WorkspaceRevisionCanonical.ComputeRootSigningHash(root),
                cancellationToken).ConfigureAwait(false);
            // The envelope is serialized once, and VerifyCompletedRelease later re-serializes this
            // same envelope and compares the result byte for byte with the file on disk.
            WorkspaceRevisionRootEnvelope envelope = new(
                root,
                new WorkspaceRevisionRootSignature(
                    signingProvider.KeyId,
                    "ecdsa-p256-sha256-p1363",
                    rootSha256,
                    signature));
            byte[] rootBytes = WorkspaceRevisionCanonical.WriteRootEnvelope(envelope);
            // CreateNew makes this write fail rather than replace an existing root file.
            WriteNewFile(Path.Combine(publication.TemporaryDirectory, RootFileName), rootBytes);
            // The public key is used only to verify the signature on the written root; it is not
            // written into the release.
            byte[] subjectPublicKeyInfo = await signingProvider.ExportSubjectPublicKeyInfoAsync(
                cancellationToken).ConfigureAwait(false);
            // Verification runs against the files on disk before the summary exists. If it throws,
            // the finally block deletes the whole temporary directory.
            VerifyCompletedRelease(publication.TemporaryDirectory, envelope, subjectPublicKeyInfo);

            // Combines reviewed counts, inspection counts, aggregates taken from the written
            // artifacts, and per-strategy fetch and amplification metrics from the selection.
            WorkspaceRevisionReleaseReviewSummary summary = new(
                ReviewSummarySchema,
                selection.Strategy,
                review.LogicalFileCount,
                aggregates.ExpandedBytes,
                inspection.DependencyCount,
                inspection.GeneratedFileCount,
                0,
                aggregates.CatalogArtifactCount,
                aggregates.CatalogStoredBytes,
                aggregates.ContentPackCount,
                aggregates.ContentPackStoredBytes,
                aggregates.StandaloneBlobCount,
                aggregates.StandaloneBlobStoredBytes,
                inspection.ModeledClosureCount,
                review.LargestModeledClosureFiles,
                review.LargestModeledClosureBytes,
                selection.PathSorted.TotalModeledFetchedBytes,
                selection.SemanticLocal.TotalModeledFetchedBytes,
                selection.PathSorted.MaximumAmplificationRatio,
                selection.SemanticLocal.MaximumAmplificationRatio,
                0,
                0);
            byte[] summaryBytes = JsonSerializer.SerializeToUtf8Bytes(summary, SummaryJsonOptions);
            WriteNewFile(Path.Combine(publication.TemporaryDirectory, ReviewSummaryFileName), summaryBytes);

            // Removes the spool files so they are not part of the published directory.
            // RemoveWorkDirectory re-checks ownership before it deletes anything.
            publication.RemoveWorkDirectory();
            // Last cancellation point. After Publish moves the directory into place, cancellation
            // no longer undoes the release.
            cancellationToken.ThrowIfCancellationRequested();
            publication.Publish();
            return new WorkspaceRevisionReleaseBuildResult(
                publication.OutputDirectory,
                rootSha256,
                summary);
        }
        finally
        {
            // Deletes the temporary directory after any failure. After a successful Publish this
            // does nothing.
            publication.Dispose();
        }
    }

    /// <summary>
    /// VisitUnits yields each planned unit as its facts, a standalone flag and the planned stored
    /// size. For each unit, the file bytes are re-read and hash-checked, one artifact is written,
    /// and then one catalog record per file is written pointing at that artifact. A stored size
    /// that differs from the plan aborts the build, because the bytes no longer match what the
    /// packing plan assumed.
    /// </summary>
    private static void BuildContentArtifacts(
        string orderedFactsPath,
        string strategy,
        WorkspaceRevisionWorkspaceInspector workspaceInspector,
        ArtifactAccumulator artifacts,
        string catalogRecordsPath,
        CancellationToken cancellationToken)
    {
        using WorkspaceRevisionReleaseCatalogRecordWriter catalogWriter =
            WorkspaceRevisionReleaseSpool.CreateCatalogRecordWriter(catalogRecordsPath);
        WorkspaceRevisionReleasePackingEngine.VisitUnits(
            orderedFactsPath,
            strategy,
            (facts, standalone, plannedStoredBytes) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (standalone)
                {
                    // A standalone unit uses only its first fact. Its record gets -1 as the
                    // in-pack index, whereas pack members get their 0-based position.
                    WorkspaceRevisionReleaseFileFact fact = facts[0];
                    byte[] content = ReadVerifiedContent(workspaceInspector, fact, cancellationToken);
                    WorkspaceRevisionArtifactDescriptor blob = WorkspaceRevisionCanonical
                        .CreateArtifactDescriptor(
                        WorkspaceRevisionArtifactKind.StandaloneBlob,
                        content,
                        logicalFileCount: 1);
                    // The blob's stored length must equal the size the plan computed, or the plan
                    // and the bytes have drifted apart.
                    if (blob.StoredLength != plannedStoredBytes)
                    {
                        throw ReleaseError(
                            "release-pack-plan-drift",
                            "A standalone artifact no longer matches its deterministic packing plan.");
                    }
                    artifacts.Write(blob, content);
                    catalogWriter.Write(new WorkspaceRevisionCatalogRecord(
                        fact.Path,
                        fact.Kind,
                        fact.ContentSha256,
                        fact.Length,
                        blob,
                        -1,
                        fact.Dependencies));
                    return;
                }

                // Entries keep unit order, so entry i in the pack matches catalog record index i
                // written below.
                WorkspaceRevisionPackEntry[] entries = new WorkspaceRevisionPackEntry[facts.Count];
                for (int i = 0; i < facts.Count; i++)
                {
                    WorkspaceRevisionReleaseFileFact fact = facts[i];
                    entries[i] = new WorkspaceRevisionPackEntry(
                        fact.Path,
                        fact.ContentSha256,
                        ReadVerifiedContent(workspaceInspector, fact, cancellationToken));
                }
                // The length check runs before the descriptor is created, so a pack that has
                // drifted from the plan is never written.
                byte[] packBytes = WorkspaceRevisionCanonical.WriteContentPack(
                    new WorkspaceRevisionContentPack(entries));
                if (packBytes.Length != plannedStoredBytes)
                {
                    throw ReleaseError(
                        "release-pack-plan-drift",
                        "A canonical content pack no longer matches its deterministic packing plan.");
                }
                WorkspaceRevisionArtifactDescriptor pack = WorkspaceRevisionCanonical.CreateArtifactDescriptor(
                    WorkspaceRevisionArtifactKind.ContentPack,
                    packBytes,
                    entries.Length);
                artifacts.Write(pack, packBytes);
                // Records are written only after the pack artifact has been stored, so every
                // record points at an artifact that already exists.
                for (int i = 0; i < facts.Count; i++)
                {
                    WorkspaceRevisionReleaseFileFact fact = facts[i];
                    catalogWriter.Write(new WorkspaceRevisionCatalogRecord(
                        fact.Path,
                        fact.Kind,
                        fact.ContentSha256,
                        fact.Length,
                        pack,
                        i,
                        fact.Dependencies));
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Works in two phases. First, path-sorted records are grouped into leaves, each limited by
    /// record count and estimated bytes, and a node per leaf is spooled to catalog-level-0.bin.
    /// Second, each level is grouped into index nodes of up to 256 children until a single node
    /// remains, and its descriptor is returned. For example, 300,000 small records make 293 leaves,
    /// then 2 index nodes (256 and 37 children), then 1 root. With a single leaf, that leaf is the
    /// root.
    /// </summary>
    internal static WorkspaceRevisionArtifactDescriptor BuildCatalog(
        string orderedCatalogRecordsPath,
        long expectedRecordCount,
        IWorkspaceRevisionReleaseArtifactWriter artifacts,
        string workDirectory,
        CancellationToken cancellationToken)
    {
        string levelZeroPath = Path.Combine(workDirectory, "catalog-level-0.bin");
        long recordCount = 0;
        long leafCount = 0;
        string? previousPath = null;
        using (WorkspaceRevisionReleaseCatalogRecordReader recordReader =
                   WorkspaceRevisionReleaseSpool.OpenCatalogRecordReader(orderedCatalogRecordsPath))
        using (WorkspaceRevisionReleaseCatalogNodeWriter levelZeroWriter =
                   WorkspaceRevisionReleaseSpool.CreateCatalogNodeWriter(levelZeroPath))
        {
            List<WorkspaceRevisionCatalogRecord> currentRecords = new(CatalogLeafRecordLimit);
            // Fixed prefix of the leaf estimate: 4 + the domain's byte count + 4.
            int currentCanonicalLength = sizeof(int)
                + Encoding.UTF8.GetByteCount(CatalogLeafDigestDomain)
                + sizeof(int);
            while (recordReader.TryRead(out WorkspaceRevisionCatalogRecord? record))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Paths must strictly increase under the canonical comparer; a comparison result
                // of 0 means a duplicated path.
                if (previousPath is not null
                    && WorkspaceRevisionPortablePath.CanonicalComparer.Compare(previousPath, record.Path) >= 0)
                {
                    throw ReleaseError(
                        "release-catalog-path-order-invalid",
                        "Constructed catalog paths are duplicated or reordered.");
                }
                // The next record's path must then sort strictly after this one.
                previousPath = record.Path;
                int recordCapacity = GetCatalogRecordCanonicalLength(record);
                // Written as current > target − recordCapacity so the test cannot overflow. The
                // subtraction is never negative because every record's estimate is at most the
                // target. For example, current 4,190,000 with a record of 5,000 gives 4,190,000 >
                // 4,189,304, so the leaf is closed first. The Count > 0 guard means a single
                // record always fits into an empty leaf.
                bool wouldExceedRecords = currentRecords.Count == CatalogLeafRecordLimit;
                bool wouldExceedBytes = currentRecords.Count > 0
                    && currentCanonicalLength
                    > CatalogLevelTargetBytes - recordCapacity;
                if (wouldExceedRecords || wouldExceedBytes)
                {
                    WriteCatalogLeaf(currentRecords, levelZeroWriter, artifacts);
                    leafCount = CheckedAdd(leafCount, 1, "release-catalog-overflow");
                    currentRecords.Clear();
                    currentCanonicalLength = sizeof(int)
                        + Encoding.UTF8.GetByteCount(CatalogLeafDigestDomain)
                        + sizeof(int);
                }
                currentRecords.Add(record);
                currentCanonicalLength = checked(currentCanonicalLength + recordCapacity);
                recordCount = CheckedAdd(recordCount, 1, "release-catalog-overflow");
            }
            // Flushes the final partial leaf. Empty input writes no leaf at all.
            if (currentRecords.Count > 0)
            {
                WriteCatalogLeaf(currentRecords, levelZeroWriter, artifacts);
                leafCount = CheckedAdd(leafCount, 1, "release-catalog-overflow");
            }
        }
        // The leafCount < 1 check rejects an empty catalog even when the expected count is also 0.
        if (recordCount != expectedRecordCount || leafCount < 1)
        {
            throw ReleaseError(
                "release-catalog-count-mismatch",
                "The constructed catalog does not match the reviewed logical-file count.");
        }

        string currentLevel = levelZeroPath;
        long currentCount = leafCount;
        int level = 0;
        // Each pass reads one level's node spool and writes the next level. The loop ends once a
        // level holds a single node.
        while (currentCount > 1)
        {
            // Levels 0 through 2 may each build a level above them; a fourth index level is
            // refused.
            if (level >= MaximumCatalogDepth)
            {
                throw ReleaseError(
                    "release-catalog-depth-exceeded",
                    "The constructed catalog exceeds its production depth bound.");
            }
            string nextLevelPath = Path.Combine(
                workDirectory,
                $"catalog-level-{level + 1}.bin");
            long nextCount = 0;
            using (WorkspaceRevisionReleaseCatalogNodeReader reader =
                       WorkspaceRevisionReleaseSpool.OpenCatalogNodeReader(currentLevel))
            using (WorkspaceRevisionReleaseCatalogNodeWriter writer =
                       WorkspaceRevisionReleaseSpool.CreateCatalogNodeWriter(nextLevelPath))
            {
                List<WorkspaceRevisionReleaseCatalogNode> buffer = new(CatalogIndexChildrenLimit);
                while (reader.TryRead(out WorkspaceRevisionReleaseCatalogNode? node))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Nodes arrive in path order, so each index covers a contiguous path range. A
                    // full buffer of 256 becomes one index node.
                    buffer.Add(node!);
                    if (buffer.Count == CatalogIndexChildrenLimit)
                    {
                        WriteCatalogIndex(buffer, writer, artifacts);
                        nextCount = CheckedAdd(nextCount, 1, "release-catalog-overflow");
                        buffer.Clear();
                    }
                }
                if (buffer.Count > 0)
                {
                    WriteCatalogIndex(buffer, writer, artifacts);
                    nextCount = CheckedAdd(nextCount, 1, "release-catalog-overflow");
                }
            }
            currentLevel = nextLevelPath;
            currentCount = nextCount;
            level++;
        }
        using WorkspaceRevisionReleaseCatalogNodeReader rootReader =
            WorkspaceRevisionReleaseSpool.OpenCatalogNodeReader(currentLevel);
        // The final level must contain exactly one node, so a second successful read is also an
        // error.
        if (!rootReader.TryRead(out WorkspaceRevisionReleaseCatalogNode? root)
            || rootReader.TryRead(out _))
        {
            throw ReleaseError(
                "release-catalog-root-invalid",
                "The constructed catalog does not have exactly one root.");
        }
        return root!.Descriptor;
    }

    /// <summary>
    /// Estimates a record's canonical size by adding length-prefixed UTF-8 strings and fixed-width
    /// fields. For example, path "a/b.cs" (6 bytes), kind "x" (1 byte) and no dependencies give
    /// 4+6+4+1+32+8+1+32+8+8+4+4 = 112. Each dependency adds three Int32 prefixes (12 bytes) plus
    /// its three strings' byte counts.
    /// </summary>
    private static int GetCatalogRecordCanonicalLength(WorkspaceRevisionCatalogRecord record)
    {
        record.Validate();
        int length = checked(sizeof(int)
            + Encoding.UTF8.GetByteCount(record.Path)
            + sizeof(int)
            + Encoding.UTF8.GetByteCount(record.DeployableKind)
            + 32
            + sizeof(long)
            + sizeof(byte)
            + 32
            + sizeof(long)
            + sizeof(long)
            + sizeof(int)
            + sizeof(int));
        // Null Dependencies counts as none, and a null GeneratedBinding counts as zero bytes.
        foreach (WorkspaceRevisionDependencyReference dependency in record.Dependencies
                     ?? Array.Empty<WorkspaceRevisionDependencyReference>())
        {
            length = checked(length
                + sizeof(int)
                + Encoding.UTF8.GetByteCount(dependency.Path)
                + sizeof(int)
                + Encoding.UTF8.GetByteCount(dependency.Mode)
                + sizeof(int)
                + Encoding.UTF8.GetByteCount(dependency.GeneratedBinding ?? String.Empty));
        }
        // This cap is what keeps the subtraction in BuildCatalog non-negative and guarantees that
        // every record fits in some leaf.
        if (length > CatalogLevelTargetBytes)
        {
            throw ReleaseError(
                "release-catalog-record-too-large",
                "One reviewed catalog record cannot fit inside a bounded catalog leaf.");
        }
        return length;
    }

    /// <summary>
    /// Serializes one leaf, stores it as a catalog artifact whose logical file count is the number
    /// of records, and spools a node holding the first and last path plus the descriptor. It needs
    /// a non-empty, path-sorted list; BuildCatalog only calls it with at least one record.
    /// </summary>
    private static void WriteCatalogLeaf(
        IReadOnlyList<WorkspaceRevisionCatalogRecord> records,
        WorkspaceRevisionReleaseCatalogNodeWriter writer,
        IWorkspaceRevisionReleaseArtifactWriter artifacts)
    {
        // ToArray copies the records, because the caller clears its list right after this call
        // returns.
        byte[] bytes = WorkspaceRevisionCanonical.WriteCatalogLeaf(
            new WorkspaceRevisionCatalogLeaf(records.ToArray()));
        WorkspaceRevisionArtifactDescriptor descriptor = WorkspaceRevisionCanonical.CreateArtifactDescriptor(
            WorkspaceRevisionArtifactKind.CatalogLeaf,
            bytes,
            records.Count);
        artifacts.Write(descriptor, bytes);
        writer.Write(new WorkspaceRevisionReleaseCatalogNode(
            records[0].Path,
            records[^1].Path,
            descriptor));
    }

    /// <summary>
    /// Builds one index over up to 256 nodes. Each child records the logical index of its first
    /// file, taken as the running sum of earlier children's counts. For example, children with
    /// 1024, 1024 and 500 files get first indexes 0, 1024 and 2048, and the index itself covers
    /// 2548 files.
    /// </summary>
    private static void WriteCatalogIndex(
        IReadOnlyList<WorkspaceRevisionReleaseCatalogNode> nodes,
        WorkspaceRevisionReleaseCatalogNodeWriter writer,
        IWorkspaceRevisionReleaseArtifactWriter artifacts)
    {
        // After the loop this holds the total file count, which becomes the index's logical file
        // count.
        long firstLogicalIndex = 0;
        WorkspaceRevisionCatalogChild[] children = new WorkspaceRevisionCatalogChild[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
            WorkspaceRevisionReleaseCatalogNode node = nodes[i];
            children[i] = new WorkspaceRevisionCatalogChild(
                firstLogicalIndex,
                node.FirstPath,
                node.LastPath,
                node.Descriptor);
            firstLogicalIndex = CheckedAdd(
                firstLogicalIndex,
                node.Descriptor.LogicalFileCount,
                "release-catalog-overflow");
        }
        byte[] bytes = WorkspaceRevisionCanonical.WriteCatalogIndex(
            new WorkspaceRevisionCatalogIndex(children));
        WorkspaceRevisionArtifactDescriptor descriptor = WorkspaceRevisionCanonical.CreateArtifactDescriptor(
            WorkspaceRevisionArtifactKind.CatalogIndex,
            bytes,
            firstLogicalIndex);
        artifacts.Write(descriptor, bytes);
        writer.Write(new WorkspaceRevisionReleaseCatalogNode(
            nodes[0].FirstPath,
            nodes[^1].LastPath,
            descriptor));
    }

    /// <summary>
    /// Re-opens the file through the inspector and reads exactly the inspected length. It then
    /// requires end of file and a matching SHA-256, so a file that grew, shrank or changed since
    /// inspection is rejected. If the file is too short, ReadExactly throws instead.
    /// </summary>
    private static byte[] ReadVerifiedContent(
        WorkspaceRevisionWorkspaceInspector inspector,
        WorkspaceRevisionReleaseFileFact fact,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The whole file is buffered in one array, which limits a file to Int32.MaxValue bytes.
        if (fact.Length > Int32.MaxValue)
        {
            throw ReleaseError(
                "release-source-file-length-invalid",
                "A source file cannot be buffered safely.");
        }
        // An uninitialized buffer is enough because ReadExactly either fills every byte or throws.
        byte[] content = GC.AllocateUninitializedArray<byte>(checked((int)fact.Length));
        using FileStream stream = inspector.OpenVerifiedFile(fact);
        stream.ReadExactly(content);
        // Reading one more byte detects a file that is longer than its recorded length.
        if (stream.ReadByte() != -1
            || !String.Equals(
                WorkspaceRevisionHash.Sha256(content),
                fact.ContentSha256,
                StringComparison.Ordinal))
        {
            throw ReleaseError(
                "release-source-file-changed",
                "A reviewed source file changed after inspection.");
        }
        return content;
    }

    /// <summary>
    /// Reopens the written root and requires its bytes to equal a fresh serialization of the
    /// expected envelope. It then imports the provider's public key, verifies the signature on the
    /// reopened root, and has the graph verifier load every referenced artifact from disk by kind
    /// and hash.
    /// </summary>
    private static void VerifyCompletedRelease(
        string releaseDirectory,
        WorkspaceRevisionRootEnvelope expectedEnvelope,
        ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        byte[] rootBytes = File.ReadAllBytes(Path.Combine(releaseDirectory, RootFileName));
        WorkspaceRevisionRootEnvelope reopened = WorkspaceRevisionCanonical.ReadRootEnvelope(rootBytes);
        // Parsing happens first, so malformed bytes fail in ReadRootEnvelope before the byte
        // comparison runs.
        if (!rootBytes.AsSpan().SequenceEqual(WorkspaceRevisionCanonical.WriteRootEnvelope(expectedEnvelope)))
        {
            throw ReleaseError(
                "release-root-reopen-mismatch",
                "The reopened signed root does not match the release build.");
        }
        using ECDsa ecdsa = ECDsa.Create();
        try
        {
            // Requiring bytesRead to equal the full span rejects trailing data after the key. The
            // key size must be 256 bits.
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out int bytesRead);
            if (bytesRead != subjectPublicKeyInfo.Length || ecdsa.KeySize != 256)
            {
                throw ReleaseError(
                    "release-signing-public-key-invalid",
                    "The root-signing provider did not return one exact P-256 public key.");
            }
        }
        catch (WorkspaceRevisionReleaseException)
        {
            // Lets the release error thrown above pass through unchanged, so only
            // CryptographicException is wrapped.
            throw;
        }
        catch (CryptographicException exception)
        {
            throw new WorkspaceRevisionReleaseException(
                "release-signing-public-key-invalid",
                "The root-signing provider returned an invalid public key.",
                exception);
        }
        // The signature is checked on the envelope parsed from disk, not on the in-memory one.
        WorkspaceRevisionCanonical.VerifyRootSignature(reopened, ecdsa);
        WorkspaceRevisionPublicationGraphVerifier.Verify(
            reopened.Root,
            descriptor => File.ReadAllBytes(ArtifactPath(releaseDirectory, descriptor)));
    }

    /// <summary>
    /// Builds the same artifacts/&lt;kind&gt;/&lt;sha256&gt;.bin layout that ArtifactAccumulator
    /// writes under the temporary directory.
    /// </summary>
    private static string ArtifactPath(
        string releaseDirectory,
        WorkspaceRevisionArtifactDescriptor descriptor)
        => Path.Combine(
            releaseDirectory,
            "artifacts",
            ArtifactKindDirectory(descriptor.Kind),
            $"{descriptor.Sha256}.bin");

    private static string ArtifactKindDirectory(WorkspaceRevisionArtifactKind kind)
        => kind switch
        {
            WorkspaceRevisionArtifactKind.CatalogLeaf => "catalog-leaf",
            WorkspaceRevisionArtifactKind.CatalogIndex => "catalog-index",
            WorkspaceRevisionArtifactKind.ContentPack => "content-pack",
            WorkspaceRevisionArtifactKind.StandaloneBlob => "standalone-blob",
            _ => throw ReleaseError("release-artifact-kind-invalid", "An artifact kind is invalid.")
        };

    /// <summary>
    /// Creates the parent directory as needed. CreateNew fails if the file already exists, so no
    /// file is ever overwritten.
    /// </summary>
    private static void WriteNewFile(string path, ReadOnlySpan<byte> bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using FileStream stream = new(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        stream.Write(bytes);
        // Flush(true) also asks the OS to flush its buffers to disk before the stream closes.
        stream.Flush(true);
    }

    /// <summary>
    /// Turns Int64 overflow into a release error that carries the caller's code.
    /// </summary>
    private static long CheckedAdd(long left, long right, string code)
    {
        try
        {
            return checked(left + right);
        }
        catch (OverflowException exception)
        {
            throw new WorkspaceRevisionReleaseException(
                code,
                "A release aggregate overflows Int64.",
                exception);
        }
    }

    private static WorkspaceRevisionReleaseException ReleaseError(string code, string message)
        => new(code, message, null);

    /// <summary>
    /// Content-addressed store keyed by kind and SHA-256. It verifies bytes against their
    /// descriptor, writes each distinct object once, and tallies counts and stored bytes per kind
    /// for CreateAggregateFacts.
    /// </summary>
    private sealed class ArtifactAccumulator(string artifactsDirectory)
        : IWorkspaceRevisionReleaseArtifactWriter
    {
        public long CatalogArtifactCount { get; private set; }

        public long CatalogStoredBytes { get; private set; }

        public long ContentPackCount { get; private set; }

        public long ContentPackStoredBytes { get; private set; }

        public long StandaloneBlobCount { get; private set; }

        public long StandaloneBlobStoredBytes { get; private set; }

        public void Write(WorkspaceRevisionArtifactDescriptor descriptor, ReadOnlySpan<byte> bytes)
        {
            // Checks the bytes against their descriptor before anything touches disk.
            WorkspaceRevisionCanonical.VerifyArtifact(descriptor, bytes);
            string path = Path.Combine(
                artifactsDirectory,
                ArtifactKindDirectory(descriptor.Kind),
                $"{descriptor.Sha256}.bin");
            if (File.Exists(path))
            {
                // Content-addressed objects may repeat; verify the existing object and
                // skip it without counting it twice.
                WorkspaceRevisionCanonical.VerifyArtifact(descriptor, File.ReadAllBytes(path));
                return;
            }

            WriteNewFile(path, bytes);
            // Counters change only after a new file has been written. Leaves and indexes share the
            // catalog counters.
            switch (descriptor.Kind)
            {
                case WorkspaceRevisionArtifactKind.CatalogLeaf:
                case WorkspaceRevisionArtifactKind.CatalogIndex:
                    CatalogArtifactCount = CheckedAdd(
                        CatalogArtifactCount,
                        1,
                        "release-artifact-overflow");
                    CatalogStoredBytes = CheckedAdd(
                        CatalogStoredBytes,
                        descriptor.StoredLength,
                        "release-artifact-overflow");
                    break;
                case WorkspaceRevisionArtifactKind.ContentPack:
                    ContentPackCount = CheckedAdd(
                        ContentPackCount,
                        1,
                        "release-artifact-overflow");
                    ContentPackStoredBytes = CheckedAdd(
                        ContentPackStoredBytes,
                        descriptor.StoredLength,
                        "release-artifact-overflow");
                    break;
                case WorkspaceRevisionArtifactKind.StandaloneBlob:
                    StandaloneBlobCount = CheckedAdd(
                        StandaloneBlobCount,
                        1,
                        "release-artifact-overflow");
                    StandaloneBlobStoredBytes = CheckedAdd(
                        StandaloneBlobStoredBytes,
                        descriptor.StoredLength,
                        "release-artifact-overflow");
                    break;
                default:
                    throw ReleaseError(
                        "release-artifact-kind-invalid",
                        "An artifact kind is invalid.");
            }
        }

        public WorkspaceRevisionAggregateFacts CreateAggregateFacts(
            long logicalFileCount,
            long expandedBytes)
            => new(
                logicalFileCount,
                expandedBytes,
                CatalogArtifactCount,
                CatalogStoredBytes,
                ContentPackCount,
                ContentPackStoredBytes,
                StandaloneBlobCount,
                StandaloneBlobStoredBytes);
    }

    /// <summary>
    /// Owns the temporary directory named ".&lt;leaf&gt;.talletix-release-&lt;guid&gt;" beside the
    /// output path. Placing it in the same parent lets Publish finish with one directory move. A
    /// marker file inside it, together with the path and reparse-point checks, must pass before any
    /// recursive delete or publish.
    /// </summary>
    private sealed class OwnedReleasePublication : IDisposable
    {
        private const string MarkerFileName = ".talletix-owned-release-temp";

        /// <summary>
        /// Set only after the move succeeds, so Dispose never deletes a published release.
        /// </summary>
        private bool _published;

        private OwnedReleasePublication(string outputDirectory, string temporaryDirectory)
        {
            OutputDirectory = outputDirectory;
            TemporaryDirectory = temporaryDirectory;
            ArtifactsDirectory = Path.Combine(temporaryDirectory, "artifacts");
        }

        /// <summary>
        /// Paths are compared case-insensitively on Windows and case-sensitively elsewhere.
        /// </summary>
        private static StringComparison FilePathComparison => OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        public string OutputDirectory { get; }

        public string TemporaryDirectory { get; }

        public string ArtifactsDirectory { get; }

        /// <summary>
        /// Spool area inside the temporary directory; RemoveWorkDirectory deletes it before
        /// Publish.
        /// </summary>
        public string WorkDirectory => Path.Combine(TemporaryDirectory, ".work");

        /// <summary>
        /// Checks run in this order: non-blank path, not inside the workspace, output absent,
        /// parent present and not a reparse point. Only then are the temporary directory and its
        /// marker created.
        /// </summary>
        public static OwnedReleasePublication Create(string outputDirectory, string workspaceRoot)
        {
            if (String.IsNullOrWhiteSpace(outputDirectory))
            {
                throw ReleaseError(
                    "release-output-path-invalid",
                    "A release output directory is required.");
            }
            string fullOutput = Path.GetFullPath(outputDirectory);
            string fullWorkspace = Path.GetFullPath(workspaceRoot);
            // For example, output /ws/out with workspace /ws is rejected, while /ws2 is accepted
            // because the prefix includes the separator.
            if (IsSameOrChild(fullOutput, fullWorkspace))
            {
                throw ReleaseError(
                    "release-output-inside-workspace",
                    "The release output directory must not be inside the reviewed workspace.");
            }
            if (Directory.Exists(fullOutput) || File.Exists(fullOutput))
            {
                throw ReleaseError(
                    "release-output-exists",
                    "Release publication is no-overwrite and the output path already exists.");
            }
            string? parent = Path.GetDirectoryName(fullOutput);
            if (parent is null || !Directory.Exists(parent))
            {
                throw ReleaseError(
                    "release-output-parent-invalid",
                    "The release output parent directory does not exist.");
            }
            if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
            {
                throw ReleaseError(
                    "release-output-parent-link-rejected",
                    "The release output parent must not be a link or reparse point.");
            }
            string leaf = Path.GetFileName(fullOutput);
            // The N format gives 32 hex digits with no hyphens, so each build gets its own
            // temporary name.
            string temp = Path.Combine(parent, $".{leaf}.talletix-release-{Guid.NewGuid():N}");
            Directory.CreateDirectory(temp);
            // The empty using body only creates the marker file. CreateNew fails if a file with
            // that name already exists.
            using (new FileStream(
                Path.Combine(temp, MarkerFileName),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
            }
            return new OwnedReleasePublication(fullOutput, temp);
        }

        public string CreateWorkDirectory()
        {
            Directory.CreateDirectory(WorkDirectory);
            return WorkDirectory;
        }

        public void RemoveWorkDirectory()
        {
            RequireOwnedTemporaryDirectory();
            if (Directory.Exists(WorkDirectory))
            {
                // Refuses to delete recursively through a work directory that has become a reparse
                // point.
                if ((File.GetAttributes(WorkDirectory) & FileAttributes.ReparsePoint) != 0)
                {
                    throw ReleaseError(
                        "release-temp-ownership-invalid",
                        "The owned release work directory became a reparse point.");
                }
                Directory.Delete(WorkDirectory, recursive: true);
            }
        }

        public void Publish()
        {
            RequireOwnedTemporaryDirectory();
            // The output path is checked again because it could have appeared while the build ran.
            if (Directory.Exists(OutputDirectory) || File.Exists(OutputDirectory))
            {
                throw ReleaseError(
                    "release-output-exists",
                    "Release publication is no-overwrite and the output path already exists.");
            }
            // The marker is removed first so the published directory does not carry it.
            File.Delete(Path.Combine(TemporaryDirectory, MarkerFileName));
            Directory.Move(TemporaryDirectory, OutputDirectory);
            _published = true;
        }

        public void Dispose()
        {
            // Does nothing after Publish, or when the temporary directory is already gone.
            if (_published || !Directory.Exists(TemporaryDirectory))
            {
                return;
            }
            RequireOwnedTemporaryDirectory();
            Directory.Delete(TemporaryDirectory, recursive: true);
        }

        /// <summary>
        /// Requires the temporary directory to sit under the output's parent, differ from the
        /// output path, not be a reparse point, and still contain the marker. Any failure throws
        /// instead of allowing a delete or a move.
        /// </summary>
        private void RequireOwnedTemporaryDirectory()
        {
            string parent = Path.GetDirectoryName(OutputDirectory)!;
            string parentPrefix = parent.EndsWith(Path.DirectorySeparatorChar)
                ? parent
                : parent + Path.DirectorySeparatorChar;
            string fullTemp = Path.GetFullPath(TemporaryDirectory);
            if (!fullTemp.StartsWith(parentPrefix, FilePathComparison)
                || String.Equals(fullTemp, OutputDirectory, StringComparison.OrdinalIgnoreCase)
                || (File.GetAttributes(fullTemp) & FileAttributes.ReparsePoint) != 0
                || !File.Exists(Path.Combine(fullTemp, MarkerFileName)))
            {
                throw ReleaseError(
                    "release-temp-ownership-invalid",
                    "The release temporary directory no longer passes its ownership guard.");
            }
        }

        /// <summary>
        /// Adding a trailing separator to the parent prevents a sibling that only shares a name
        /// prefix from counting as a child.
        /// </summary>
        private static bool IsSameOrChild(string candidate, string parent)
        {
            StringComparison comparison = FilePathComparison;
            if (String.Equals(candidate, parent, comparison))
            {
                return true;
            }
            string parentPrefix = parent.EndsWith(Path.DirectorySeparatorChar)
                ? parent
                : parent + Path.DirectorySeparatorChar;
            return candidate.StartsWith(parentPrefix, comparison);
        }
    }
}
