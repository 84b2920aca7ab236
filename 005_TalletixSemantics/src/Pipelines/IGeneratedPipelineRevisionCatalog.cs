using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Read-only access to one immutable revision's catalog of generated source-to-output pipeline
/// projections.
/// </summary>
public interface IGeneratedPipelineRevisionCatalog
{
    bool IsConfigured { get; }

    string UnavailableReason { get; }

    Task<GeneratedPipelineCatalogPage> ListAsync(
        GeneratedPipelineCatalogQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no entry exists for the generator and extractor pair under that revision.
    /// </summary>
    Task<GeneratedPipelineCatalogEntry?> GetAsync(
        WorkspaceRevisionKey key,
        string generatorId,
        string extractorId,
        CancellationToken cancellationToken = default);
}
