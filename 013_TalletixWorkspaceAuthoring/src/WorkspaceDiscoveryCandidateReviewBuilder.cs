/*
 * Turns a frozen source set into a candidate review. It plans the discovery inventory, maps each
 * planned file and its dependency edges into reviewed entries, and passes those to the shared
 * review document builder. It rejects generated review paths that collide with authored ones.
 * Content generated during planning is then merged into the generated file list. Both the planning
 * step and the collision check raise a conflict exception instead of returning a partial review.
 */
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>
/// A complete frozen source candidate plus the exact semantic library output.
/// </summary>
public sealed record WorkspaceDiscoveryCandidateReview(
    WorkspaceDiscoveryCandidatePlan Plan,
    WorkspaceCandidateReviewDocuments Review);

public static class WorkspaceDiscoveryCandidateReviewBuilder
{
    public static WorkspaceDiscoveryCandidateReview Build(
        WorkspaceAuthoringScope scope,
        string draftId,
        string draftVersion,
        string candidateId,
        string validationDigest,
        DateTimeOffset frozenAt,
        IReadOnlyList<WorkspaceDependencySourceFile> source,
        bool complete)
    {
        // Scope is validated before its tenant and workspace IDs form the revision key.
        scope.Validate();
        var plan = WorkspaceDiscoveryCandidateProjector.ProjectInventory(
            new WorkspaceRevisionKey(scope.TenantId, scope.WorkspaceId, candidateId),
            source,
            complete);
        // A missing inventory hash counts as not ready even when the plan is allowed, because the
        // document builder needs it.
        if (!plan.Allowed || plan.InventorySha256 is null)
        {
            throw new WorkspaceAuthoringConflictException(
                "The full discovery inventory is not ready for candidate review. Resolve the exact source planning blockers.");
        }

        // Static edges come before catalog-member edges, and then all edges are sorted by target
        // path. That gives each file a stable edge order.
        var reviewedSource = plan.Files
            .Select(static file => new WorkspaceCandidateReviewedFile(
                file.Entry.Path,
                file.Entry.Kind,
                file.Entry.Sha256,
                file.Entry.Length,
                null,
                file.Dependencies
                    .Select(path => new WorkspaceValidationDependency(file.Entry.Path, path, "static"))
                    .Concat((file.CatalogMembers ?? [])
                        .Select(path => new WorkspaceValidationDependency(
                            file.Entry.Path,
                            path,
                            "catalog-member")))
                    .OrderBy(static edge => edge.TargetPath, WorkspaceRevisionPortablePath.CanonicalComparer)
                    .ToArray()))
            .ToArray();

        // With 10 source files and 12 planned files, 9 of which have empty generated content, the
        // last argument is 10 - 9 = 1.
        var documents = WorkspaceCandidateReviewDocumentBuilder.Build(
            scope,
            draftId,
            draftVersion,
            candidateId,
            validationDigest,
            plan.InventorySha256,
            frozenAt,
            reviewedSource,
            source.Count - plan.Files.Count(static file => file.GeneratedContent.IsEmpty));
        // Matching ignores case, so "A.md" collides with "a.md".
        var authoredPaths = source.Select(static file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (documents.GeneratedFiles.Any(file => authoredPaths.Contains(file.Entry.Path)))
        {
            throw new WorkspaceAuthoringConflictException(
                "A generated discovery review path conflicts with authored source.");
        }

        // The lookup gives each generated file the same reviewed entry built above.
        var byPath = reviewedSource.ToDictionary(static file => file.Path, StringComparer.Ordinal);
        // The builder's generated files and the planner's generated files are merged and sorted by
        // canonical path.
        return new WorkspaceDiscoveryCandidateReview(
            plan,
            documents with
            {
                GeneratedFiles = documents.GeneratedFiles
                    .Concat(plan.Files
                        .Where(static file => !file.GeneratedContent.IsEmpty)
                        .Select(file => new WorkspaceCandidateGeneratedFile(
                            byPath[file.Entry.Path],
                            file.GeneratedContent.ToArray())))
                    .OrderBy(static file => file.Entry.Path, WorkspaceRevisionPortablePath.CanonicalComparer)
                    .ToArray()
            });
    }
}
