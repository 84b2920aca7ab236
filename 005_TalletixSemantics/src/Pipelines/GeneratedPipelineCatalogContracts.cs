using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Pipelines;

public sealed record GeneratedPipelineCatalogQuery(WorkspaceRevisionKey Revision, string? GeneratorId = null, int Take = 100, string? Cursor = null);

/// <summary>A pipeline that a generator produced from one extractor in one revision.</summary>
public sealed record GeneratedPipelineCatalogEntry(WorkspaceRevisionKey Revision, string GeneratorId, string ExtractorId, string PipelineId, string PipelineSha256);

public sealed record GeneratedPipelineCatalogPage(IReadOnlyList<GeneratedPipelineCatalogEntry> Items, string? NextCursor);
