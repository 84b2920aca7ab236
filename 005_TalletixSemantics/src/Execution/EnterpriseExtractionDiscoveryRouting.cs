/*
 * Declares immutable records for discovery routing: per-route summaries collected into a page with
 * an optional next cursor, a review of one route with its state, counts and hashes, a selection
 * wrapper around that review, a consumer grant binding with a generation number, and a
 * revision-and-extractor cursor.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryRouteSummary(
    string RouteSha256,
    string State,
    string RecordCount,
    string PreparedRecordCount,
    string ConsumerId,
    string DestinationId,
    string CaptureProfile);

public sealed record EnterpriseDiscoveryRoutePage(
    int SchemaVersion,
    EnterpriseDiscoveryRouteScope Scope,
    IReadOnlyList<EnterpriseDiscoveryRouteSummary> Routes,
    string? NextCursor);

public sealed record EnterpriseDiscoveryRouteReview(
    EnterpriseDiscoveryHandoffRoute Route,
    string State,
    string RecordCount,
    string PreparedRecordCount,
    string SelectedRouteSha256,
    string TransferSha256)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print every property, so logging or
    /// interpolating a review shows only this fixed text.
    /// </summary>
    public override string ToString() =>
        "Discovery route review (bindings omitted)";
}

public sealed record EnterpriseDiscoveryRouteSelectionReview(
    int SchemaVersion,
    EnterpriseDiscoveryRouteReview Review,
    string SelectionStatus,
    string Confirmation);

public sealed record EnterpriseDiscoveryConsumerBinding(
    int SchemaVersion,
    EnterpriseDiscoveryConsumerGrant Grant,
    int Generation)
{
    /// <summary>
    /// Same reason as the review: the grant stays out of any printed text.
    /// </summary>
    public override string ToString() =>
        "Discovery consumer binding (identity omitted)";
}

public sealed record EnterpriseDiscoveryRoutingCursor(string RevisionId, string ExtractorId);
