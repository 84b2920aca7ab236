/*
 * Read contract for one revision's linked-certification planning record. It is looked up by
 * workspace revision key and parent extractor id and sits behind an availability flag and reason.
 */
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Extractors;

/// <summary>Estate plan-owned access to immutable parent-alias planning snapshots.</summary>
public interface IExtractorLinkedCertificationPlanningRevisionCatalog
{
    bool IsConfigured { get; }
    string UnavailableReason { get; }
    Task<ExtractorLinkedCertificationPlanningRevisionRecord> GetAsync(
        WorkspaceRevisionKey key,
        string parentExtractorId,
        CancellationToken cancellationToken = default);
}
