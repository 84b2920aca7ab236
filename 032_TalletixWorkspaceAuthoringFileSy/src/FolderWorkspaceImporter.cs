/*
 * Applies a confirmed folder import to a mutable draft. ApplyAsync validates the request and
 * re-runs the inspector preview, which must be applicable and match the confirmed fingerprint. It
 * then hands a rechecking source to an import target. That source yields the folder's files and
 * previews the folder again once enumeration ends, so a change during the copy fails the import.
 * When the importer is built from a draft writer, the adapter target opens one mutation, streams
 * each file into it under count and byte caps, compares the totals with the preview, and only then
 * commits.
 */
using System.IO;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring.FileSystem;

/// <summary>
/// Applies a user-confirmed folder-import preview through an authoring writer.
/// </summary>
public sealed class FolderWorkspaceImporter
{
    private readonly FolderWorkspaceImportInspector _inspector;
    /// <summary>
    /// Either supplied directly or the DraftWriterImportTarget adapter created by the second
    /// constructor.
    /// </summary>
    private readonly IWorkspaceDraftImportTarget _importTarget;

    /// <summary>
    /// Creates a folder importer around an inspector and an atomic
    /// draft-import boundary.
    /// </summary>
    /// <param name="inspector">The confirmed-folder inspector.</param>
    /// <param name="importTarget">The atomic authoring import boundary.</param>
    public FolderWorkspaceImporter(
        FolderWorkspaceImportInspector inspector,
        IWorkspaceDraftImportTarget importTarget)
    {
        _inspector = inspector;
        _importTarget = importTarget;
    }

    /// <summary>
    /// Creates a folder importer around an inspector and a mutable-draft
    /// authoring writer.
    /// </summary>
    /// <param name="inspector">The confirmed-folder inspector.</param>
    /// <param name="draftWriter">The authoring writer.</param>
    public FolderWorkspaceImporter(
        FolderWorkspaceImportInspector inspector,
        IWorkspaceDraftWriter draftWriter)
        : this(
            inspector,
            new DraftWriterImportTarget(draftWriter))
    {
    }

    /// <summary>
    /// Applies one bounded import into an existing mutable draft.
    /// </summary>
    /// <param name="request">The confirmed apply request.</param>
    /// <param name="cancellationToken">A cancellation signal.</param>
    /// <returns>The draft mutation receipt.</returns>
    public async ValueTask<WorkspaceDraftMutationReceipt> ApplyAsync(
        FolderImportApplyRequest request,
        CancellationToken cancellationToken = default)
    {
        // Request shape is checked before any folder access, so a malformed request fails without
        // running a preview.
        ArgumentNullException.ThrowIfNull(request);
        request.Scope.Validate();
        WorkspaceRevisionText.RequireIdentity(request.DraftId, 256);
        WorkspaceRevisionText.RequireIdentity(request.ExpectedDraftVersion, 256);
        WorkspaceRevisionText.RequireIdentity(request.IdempotencyKey, 128);
        WorkspaceRevisionHash.RequireSha256(
            request.ExpectedSourceFingerprint);

        // The preview is recomputed from the live folder instead of trusting the one the user saw;
        // the expected fingerprint is what ties the two together.
        FolderImportPreview preview =
            await _inspector.PreviewAsync(
                request.SourceRoot,
                request.ClassificationOverrides,
                cancellationToken).ConfigureAwait(false);
        RequireApplicablePreview(
            preview,
            request.ExpectedSourceFingerprint);

        // The import source is built from the validated root and overrides, while the inspector
        // calls receive the raw request values.
        string sourceRoot = FolderWorkspaceImportInspector.ValidateRoot(
            request.SourceRoot);
        var overrides = FolderWorkspaceImportInspector.ValidateOverrides(
            request.ClassificationOverrides);
        var importSource = new FolderWorkspaceImportSource(
            sourceRoot,
            overrides);
        // Disposing this wrapper disposes the underlying folder source once the target returns or
        // throws.
        await using var recheckingSource = new RecheckingImportSource(
            importSource,
            _inspector,
            request.SourceRoot,
            request.ClassificationOverrides,
            request.ExpectedSourceFingerprint);

        // The preview's file count and byte total become the expected aggregates, and the
        // confirmed fingerprint is passed as the request digest.
        return await _importTarget.ApplyAsync(
            request.Scope,
            request.DraftId,
            request.ExpectedDraftVersion,
            request.IdempotencyKey,
            request.ExpectedSourceFingerprint,
            preview.IncludedFileCount,
            preview.IncludedBytes,
            recheckingSource,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both failures use the code "folder-import-source-changed", including the case where the
    /// preview reports blockers.
    /// </summary>
    private static void RequireApplicablePreview(
        FolderImportPreview preview,
        string expectedFingerprint)
    {
        if (!preview.CanApply)
        {
            throw new FolderImportException(
                "folder-import-source-changed",
                "A folder import cannot apply while its preview contains blockers.");
        }

        if (!string.Equals(
                preview.SourceFingerprint,
                expectedFingerprint,
                StringComparison.Ordinal))
        {
            throw new FolderImportException(
                "folder-import-source-changed",
                "The folder-import source no longer matches the confirmed preview.");
        }
    }

    /// <summary>
    /// Adds a final preview after the last file has been yielded. With DraftWriterImportTarget this
    /// runs inside its loop, before the aggregate check and before CommitAsync.
    /// </summary>
    private sealed class RecheckingImportSource
        : IWorkspaceImportSource
    {
        private readonly FolderWorkspaceImportSource _source;
        private readonly FolderWorkspaceImportInspector _inspector;
        private readonly string _sourceRoot;
        private readonly IReadOnlyDictionary<string, string> _classificationOverrides;
        private readonly string _expectedFingerprint;

        public RecheckingImportSource(
            FolderWorkspaceImportSource source,
            FolderWorkspaceImportInspector inspector,
            string sourceRoot,
            IReadOnlyDictionary<string, string> classificationOverrides,
            string expectedFingerprint)
        {
            _source = source;
            _inspector = inspector;
            _sourceRoot = sourceRoot;
            _classificationOverrides = classificationOverrides;
            _expectedFingerprint = expectedFingerprint;
        }

        public async IAsyncEnumerable<WorkspaceInterchangeFile> EnumerateFilesAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken cancellationToken = default)
        {
            await foreach (var file in _source.EnumerateFilesAsync(
                               cancellationToken).ConfigureAwait(false))
            {
                // Files are yielded one at a time without buffering, and the consumer opens each
                // through OpenFileAsync between yields.
                yield return file;
            }

            // This recheck runs only if the consumer enumerates to the end; a consumer that stops
            // early or throws never reaches it.
            FolderImportPreview preview =
                await _inspector.PreviewAsync(
                    _sourceRoot,
                    _classificationOverrides,
                    cancellationToken).ConfigureAwait(false);
            RequireApplicablePreview(preview, _expectedFingerprint);
        }

        /// <summary>
        /// Opening and disposal are delegated unchanged to the wrapped folder source.
        /// </summary>
        public ValueTask<Stream> OpenFileAsync(
            WorkspaceInterchangeFile file,
            CancellationToken cancellationToken = default) =>
            _source.OpenFileAsync(file, cancellationToken);

        public ValueTask DisposeAsync() => _source.DisposeAsync();
    }

    /// <summary>
    /// Adapts an IWorkspaceDraftWriter to the import-target contract by driving a single mutation
    /// per apply.
    /// </summary>
    private sealed class DraftWriterImportTarget : IWorkspaceDraftImportTarget
    {
        private readonly IWorkspaceDraftWriter _draftWriter;

        public DraftWriterImportTarget(IWorkspaceDraftWriter draftWriter)
        {
            _draftWriter = draftWriter;
        }

        public async ValueTask<WorkspaceDraftMutationReceipt> ApplyAsync(
            WorkspaceAuthoringScope scope,
            string draftId,
            string expectedDraftVersion,
            string idempotencyKey,
            string requestDigest,
            long expectedFileCount,
            long expectedBytes,
            IWorkspaceImportSource source,
            CancellationToken cancellationToken = default)
        {
            // The constructor accepts null, so a missing writer is reported here, at apply time.
            ArgumentNullException.ThrowIfNull(_draftWriter, "draftWriter");
            ArgumentNullException.ThrowIfNull(source);
            // The mutation is disposed on every exit path, including a throw that skips
            // CommitAsync.
            await using IWorkspaceDraftMutation mutation =
                await _draftWriter.BeginMutationAsync(
                    scope,
                    draftId,
                    expectedDraftVersion,
                    idempotencyKey,
                    requestDigest,
                    cancellationToken).ConfigureAwait(false);

            long writtenCount = 0;
            long writtenBytes = 0;
            await foreach (var file in source.EnumerateFilesAsync(
                               cancellationToken).ConfigureAwait(false))
            {
                file.Validate();
                // The checked arithmetic throws OverflowException instead of wrapping the running
                // totals.
                writtenCount = checked(writtenCount + 1);
                writtenBytes = checked(writtenBytes + file.Length);
                // Counting happens before the test, so exactly 100,000 files pass but the
                // 100,001st throws before it is opened. The same holds for a running total above
                // 2,147,483,648 bytes.
                if (writtenCount > 100_000
                    || writtenBytes > 2_147_483_648L)
                {
                    throw new FolderImportException(
                        "folder-import-entry-limit",
                        "A single folder-import mutation exceeds its bounded write batch.");
                }

                // Each file's stream is disposed at the end of its own iteration, so at most one
                // is open at a time.
                await using Stream content = await source.OpenFileAsync(
                    file,
                    cancellationToken).ConfigureAwait(false);
                await mutation.WriteFileAsync(
                    file.Path,
                    file.DeployableKind,
                    file.Length,
                    file.ContentSha256,
                    content,
                    cancellationToken,
                    "deployable").ConfigureAwait(false);
                // This extra completeness check runs only for streams of this type; other Stream
                // implementations skip it.
                if (content is VerifyingFileReadStream verifyingContent)
                {
                    await verifyingContent.RequireCompleteAsync(
                        cancellationToken).ConfigureAwait(false);
                }
            }

            // For example, if the preview counted 3 files and 300 bytes but one file grew by 10
            // bytes, writtenBytes ends at 310 and this throws before the commit.
            if (writtenCount != expectedFileCount
                || writtenBytes != expectedBytes)
            {
                throw new FolderImportException(
                    "folder-import-source-changed",
                    "The folder-import source aggregate changed after preview.");
            }

            // Reached only after every file has been written, the final preview has passed, and
            // both totals match.
            return await mutation.CommitAsync(
                cancellationToken).ConfigureAwait(false);
        }
    }
}
