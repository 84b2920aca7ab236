using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Extractors;

/// <summary>
/// Read-only, revision-scoped source/model extractor catalogue.
/// This contract inventories decoded extractor descriptors only; it does not run
/// source extraction, publish data products, certify runtime parity, execute pipelines,
/// or mutate authoring state.
/// </summary>
public interface IExtractorRevisionCatalog
{
    /// <summary>
    /// When false, callers show UnavailableReason instead of listing or getting entries.
    /// </summary>
    bool IsConfigured { get; }
    string UnavailableReason { get; }
    Task<ExtractorCatalogPage> ListAsync(ExtractorCatalogQuery query, CancellationToken cancellationToken = default);
    Task<ExtractorCatalogEntry> GetAsync(WorkspaceRevisionKey key, string extractorId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Upper bounds on a decoded descriptor. Search text is capped at 200 characters, while ids and
/// filters are capped at 256.
/// </summary>
public static class ExtractorCatalogLimits
{
    public const int DefaultTake = 100;
    public const int MaximumTake = 500;
    public const int MaximumIdLength = 256;
    public const int MaximumFilterLength = 256;
    public const int MaximumSearchLength = 200;
    public const int MaximumLabelLength = 512;
    public const int MaximumTextLength = 2048;
    public const int MaximumPathLength = 1024;
    public const int MaximumCollectionItems = 128;
    public const int MaximumLinkedCertificationRoles = 32;
    public const int MaximumIssueCount = 100000;
    public const int MaximumMonitoringSources = 32;
    public const int MaximumMonitoringFallbackReasons = 64;
    /// <summary>
    /// 512000 bytes is 500 KiB, the ceiling for one serialized immutable catalogue entry.
    /// </summary>
    public const int MaximumImmutableEntryBytes = 512000;
}

/// <summary>
/// Severities are ordered, so Error compares greater than Warning, which compares greater than
/// Info.
/// </summary>
public enum ExtractorDescriptorIssueSeverity
{
    Info = 0,
    Warning,
    Error
}
