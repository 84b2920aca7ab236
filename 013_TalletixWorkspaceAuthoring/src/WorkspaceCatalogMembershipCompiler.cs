/*
 * Rewrites reviewed files that have too many dependencies so their catalog-member edges point at
 * generated index files instead of at each target. Compile passes small files through unchanged.
 * For large files it packs the sorted targets into indexes of at most 128 each, then stacks
 * further index levels until the top level fits beside the authored edges. Generated paths share
 * one case-insensitive set with the input, and count, byte and depth budgets are checked as each
 * index is made. Digest hashes the combined, path-sorted result.
 */
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>
/// Files holds the rewritten input plus every generated index entry, sorted by canonical path;
/// Digest is null when the input had no catalog-member edges.
/// </summary>
internal sealed record WorkspaceCatalogMembershipCompilation(
    IReadOnlyList<WorkspaceCandidateReviewedFile> Files,
    IReadOnlyList<WorkspaceCandidateGeneratedFile> GeneratedFiles,
    string? Digest);

internal static class WorkspaceCatalogMembershipCompiler
{
    private const string MemberMode = "catalog-member";
    private const string IndexMediaType = "catalog-membership-index";
    private const int MaximumDirectMembers = 128;
    private const long MaxCatalogMembers = 1000000L;
    private const int MaxCatalogDepth = 3;
    private const int MaximumGeneratedFiles = 16384;
    private const long MaximumAggregateBytes = 134217728L;
    private const long MaximumFiles = 1000000L;
    private const string CatalogCompilationRecordType = "workspace-catalog-membership-compilation.v1";
    private const string CandidateDependencyGraphInvalid = "workspace-authoring-candidate";

    public static WorkspaceCatalogMembershipCompilation Compile(
        IReadOnlyList<WorkspaceCandidateReviewedFile> files)
    {
        // Seeded with every input path and ignoring case, so a generated index may collide neither
        // with authored source nor with another index.
        var paths = files.Select(static (file) => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var compiledFiles = new List<WorkspaceCandidateReviewedFile>(files.Count);
        var generated = new List<WorkspaceCandidateGeneratedFile>();
        long generatedBytes = 0;
        long totalMembers = 0;
        foreach (var file in files)
        {
            // Members are counted for every file, passed-through ones included, and checked
            // arithmetic makes overflow throw instead of wrapping.
            totalMembers = checked(totalMembers + file.Dependencies.Count((edge) => edge.Mode == MemberMode));
            if (totalMembers > MaxCatalogMembers)
                throw Invalid();
            // The test covers all dependencies, so 100 authored plus 20 member edges passes
            // through untouched.
            if (file.Dependencies.Count <= MaximumDirectMembers)
            {
                // Files within the direct member limit need no generated index layers.
                compiledFiles.Add(file);
                continue;
            }
            var authored = file.Dependencies.Where((edge) => edge.Mode != MemberMode).ToArray();
            var members = file.Dependencies
                .Where((edge) => edge.Mode == MemberMode)
                .OrderBy((edge) => edge.TargetPath, WorkspaceRevisionPortablePath.CanonicalComparer)
                .ToArray();
            // Slots left for member edges beside the authored ones; 128 or more authored edges
            // leaves none and the file is rejected.
            int authoredRoom = MaximumDirectMembers - authored.Length;
            // Members must all start at this file, carry no generated binding and name distinct
            // targets ignoring case.
            if (!WorkspaceRevisionCatalogMembership.AllowsMembership(file.DeployableKind) ||
                authoredRoom < 1 || members.Length == 0 ||
                members.Any((edge) => edge.SourcePath != file.Path || edge.GeneratedBinding is not null) ||
                members.Select((edge) => edge.TargetPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() != members.Length)
                throw Invalid();
            int depth = 0;
            // Example: 300 members and no authored edges give room 128; depth 0 writes indexes of
            // 128, 128 and 44 targets, leaving 3 parent edges, which fit, so the loop ends.
            while (members.Length > authoredRoom)
            {
                // Checked at the top of each level, so depths 0 through 3 can be built and a fifth
                // level is rejected.
                if (depth > MaxCatalogDepth)
                    throw Invalid();
                var parent = new List<WorkspaceValidationDependency>();
                for (int offset = 0; offset < members.Length;)
                {
                    int take = Math.Min(MaximumDirectMembers, members.Length - offset);
                    int ordinal = parent.Count;
                    string effectivePath = WorkspaceRevisionCatalogMembership.IndexPath(file.Path, depth, ordinal);
                    byte[] content;
                    while (true)
                    {
                        // Shrink the local fan-out one member at a time until the index
                        // can be written, without changing other files or levels.
                        try
                        {
                            content = WorkspaceRevisionCatalogMembership.WriteIndex(file.Path, depth, ordinal,
                                members.Skip(offset).Take(take).Select((edge) => edge.TargetPath).ToArray());
                            break;
                        }
                        catch (WorkspaceRevisionContractException)
                        {
                            // A smaller take leaves the rest of the chunk to the next index at
                            // this level, because offset advances only by the count actually
                            // written.
                            if (--take < 1)
                                throw Invalid();
                        }
                    }
                    // The byte budget is tested by subtracting from the maximum so the running sum
                    // cannot overflow.
                    if (!paths.Add(effectivePath) || generated.Count >= MaximumGeneratedFiles ||
                        generatedBytes > MaximumAggregateBytes - content.Length)
                        throw Invalid();
                    generatedBytes += content.Length;
                    var entry = new WorkspaceCandidateReviewedFile(
                        effectivePath,
                        IndexMediaType,
                        WorkspaceRevisionHash.Sha256(content),
                        content.Length,
                        null,
                        [.. members.Skip(offset).Take(take).Select((edge) => new WorkspaceValidationDependency(
                            effectivePath, edge.TargetPath, MemberMode))]);
                    generated.Add(new WorkspaceCandidateGeneratedFile(entry, content));
                    parent.Add(new WorkspaceValidationDependency(file.Path, effectivePath,
                        MemberMode));
                    offset += take;
                }
                // A parent level that does not reduce the member count is rejected.
                if (parent.Count >= members.Length)
                    throw Invalid();
                // The next level's members are the file-to-index edges just built, so higher
                // indexes list index paths rather than original targets.
                members = parent.ToArray();
                depth++;
            }
            // The kept member edges are either the original members, when they already fit, or the
            // top index level; they are sorted with the authored edges by canonical target path,
            // then ordinal mode.
            compiledFiles.Add(file with
            {
                Dependencies = [.. authored.Concat(members).OrderBy((edge) => edge.TargetPath, WorkspaceRevisionPortablePath.CanonicalComparer)
                    .ThenBy((edge) => edge.Mode, StringComparer.Ordinal)]
            });
        }
        // Checked once all files are done: indexes count toward the file cap, and each counts
        // twice against the member budget.
        if ((long)compiledFiles.Count + generated.Count > MaximumFiles ||
            totalMembers + 2L * generated.Count > MaxCatalogMembers)
            throw Invalid();
        var ordered = compiledFiles.Concat(generated.Select((file) => file.Entry))
            .OrderBy((file) => file.Path, WorkspaceRevisionPortablePath.CanonicalComparer).ToArray();
        return new WorkspaceCatalogMembershipCompilation(
            ordered, generated, totalMembers == 0 ? null : Digest(ordered));
    }

    private static string Digest(IReadOnlyList<WorkspaceCandidateReviewedFile> files)
    {
        // Each field is written as a 4-byte big-endian length followed by its UTF-8 bytes, so
        // adjacent fields cannot run together.
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        void Append(string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            Span<byte> length = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
        Append(CatalogCompilationRecordType);
        Append(files.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        foreach (var file in files)
        {
            Append(file.Path);
            Append(file.DeployableKind);
            Append(file.ContentSha256);
            Append(file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Append(file.GeneratedBinding ?? string.Empty);
            Append(file.Dependencies.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Edges are re-sorted so the hash does not depend on their stored order.
            foreach (var edge in file.Dependencies.OrderBy((edge) => edge.TargetPath, WorkspaceRevisionPortablePath.CanonicalComparer)
                         .ThenBy((edge) => edge.Mode, StringComparer.Ordinal)
                         .ThenBy((edge) => edge.GeneratedBinding, StringComparer.Ordinal))
            {
                Append(edge.TargetPath);
                Append(edge.Mode);
                Append(edge.GeneratedBinding ?? string.Empty);
            }
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static WorkspaceAuthoringContractException Invalid() =>
        new(CandidateDependencyGraphInvalid,
            "Catalog membership cannot be represented within the bounded signed index graph, or a generated path conflicts with authored source.",
            null);
}
