/*
 * Immutable data for a proposal: extractor, execution family, destination, the document's domains,
 * and a record count held as a string.
 */
namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryProposalContext(
    int SchemaVersion,
    EnterpriseDiscoveryRouteScope Scope,
    string ExtractorId,
    string ExecutionFamily,
    string RecordCount,
    string DestinationId,
    string DocumentExtractorId,
    IReadOnlyList<string> DocumentDomains);
