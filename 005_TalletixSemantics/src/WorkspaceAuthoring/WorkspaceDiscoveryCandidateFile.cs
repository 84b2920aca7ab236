/*
 * Bundles a projected workspace entry with its dependency names, generated bytes and optional
 * catalog members.
 */
using System.Collections.Generic;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>
/// CatalogMembers is null, not an empty list, when the caller leaves it out.
/// </summary>
public sealed record WorkspaceDiscoveryCandidateFile(WorkspaceRevisionProjectedEntry Entry, IReadOnlyList<string> Dependencies, ReadOnlyMemory<byte> GeneratedContent, IReadOnlyList<string> CatalogMembers = null);
