/*
 * Checks discovery operator payloads against the request that produced them, and throws the same
 * ArgumentException on any mismatch. Each public method covers one kind of input or response:
 * proposals, commands, attempt and route pages, proposal context, consumer bindings, previews,
 * selection reviews, and preparation or transfer results. Page checks walk the items in order and
 * carry the previous key forward, so they can enforce ordering and tie NextCursor to the last
 * item. Preview and Review recompute the route identity and compare it with the supplied hashes.
 * RouteState holds the state and count rule shared by route summaries and reviews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public static class EnterpriseDiscoveryOperatorContract
{
  /// <summary>
  /// 262144 bytes is 256 KiB.
  /// </summary>
  public const int MaximumResponseBytes = 262144;

  /// <summary>
  /// Checks that the proposal is not null, that its consumer id is at most 128 long, and that its
  /// capture policy passes the routing check.
  /// </summary>
  public static void Proposal(EnterpriseDiscoveryRouteProposal proposal)
  {
    if (proposal is null) throw Invalid();
    WorkspaceRevisionText.RequireIdentity(proposal.ConsumerId, 128);
    EnterpriseDiscoveryHandoffRouting.ValidateCapturePolicy(proposal.UrlField, proposal.CaptureProfile, proposal.CaptureRoutes);
  }

  public static void Command(string confirmation, string request)
  {
    WorkspaceRevisionHash.RequireSha256(confirmation);
    WorkspaceRevisionText.RequireIdentity(request, 128);
  }

  /// <summary>
  /// Accepts at most 20 summaries. No cursor may repeat, and within one work unit the attempt
  /// numbers must strictly increase. For example, after (w1,2), the items (w1,3),(w2,1) pass, while
  /// (w1,2) fails as a duplicate and (w1,1) fails the ordering.
  /// </summary>
  public static void Attempts(EnterpriseDiscoveryAttemptPage page, EnterpriseDiscoveryCampaignScope scope, EnterpriseDiscoveryAttemptCursor? after)
  {
    scope.Validate();
    after?.Validate();
    if (page is null || page.SchemaVersion != 1 || page.Scope != scope || page.Attempts is null || page.Attempts.Count > 20) throw Invalid();
    EnterpriseDiscoveryAttemptCursor? previous = after;
    HashSet<EnterpriseDiscoveryAttemptCursor> identities = [];
    // Seeding the set with the caller's cursor rejects a page that restarts at that same attempt.
    if (after is not null) identities.Add(after);
    foreach (EnterpriseDiscoveryAttemptSummary summary in page.Attempts)
    {
      if (summary is null) throw Invalid();
      EnterpriseDiscoveryAttemptCursor current = new(summary.WorkUnitId, summary.AttemptNumber);
      current.Validate();
      WorkspaceRevisionText.RequireIdentity(summary.ExtractorId, 256);
      // A mapping state is only allowed on sealed attempts, and an input state requires the
      // mapping to be "validated". The mapped count may not exceed the record count.
      if (!identities.Add(current) || previous is not null && current.WorkUnitId == previous.WorkUnitId && current.AttemptNumber <= previous.AttemptNumber ||
        summary.ExecutionFamily is not ("api" or "browser") || summary.MappingState is not null and not ("mapping" or "validated" or "invalid") ||
        summary.InputState is not null and not ("pending" or "owned") ||
        summary.CurrentWorkState is not ("queued" or "leased" or "failed" or "completed" or "cancelled" or "quarantined" or "recovery-required") ||
        EnterpriseDiscoveryTransferContract.Position(summary.MappedRecordCount) > EnterpriseDiscoveryTransferContract.Position(summary.RecordCount) ||
        ((!summary.Sealed && summary.MappingState is not null) || (summary.InputState is not null && summary.MappingState != "validated"))) throw Invalid();
      previous = current;
    }
    // A NextCursor is only allowed on a full page of 20 and must equal the last item's cursor. A
    // full page may still omit it.
    if (page.NextCursor is not null && (page.Attempts.Count != 20 || page.NextCursor != previous)) throw Invalid();
  }

  /// <summary>
  /// Accepts at most 8 route summaries, whose RouteSha256 values must rise strictly in ordinal
  /// order past the after hash.
  /// </summary>
  public static void Routes(EnterpriseDiscoveryRoutePage page, EnterpriseDiscoveryRouteScope scope, string? after)
  {
    scope.Validate();
    if (after != null) WorkspaceRevisionHash.RequireSha256(after);
    if (page is null || page.SchemaVersion != 1 || page.Scope != scope || page.Routes is null || page.Routes.Count > 8) throw Invalid();
    // An empty baseline compares below any non-empty hash, so with no cursor the first route
    // passes the ordering test.
    string previous = after ?? "";
    foreach (EnterpriseDiscoveryRouteSummary summary in page.Routes)
    {
      if (summary is null) throw Invalid();
      WorkspaceRevisionHash.RequireSha256(summary.RouteSha256);
      // The "<= 0" test rejects both duplicates and out-of-order hashes.
      if (string.CompareOrdinal(summary.RouteSha256, previous) <= 0) throw Invalid();
      previous = summary.RouteSha256;
      RouteState(summary.State, summary.RecordCount, summary.PreparedRecordCount);
      WorkspaceRevisionText.RequireIdentity(summary.ConsumerId, 128);
      WorkspaceRevisionText.RequireIdentity(summary.DestinationId, 256);
      if (summary.CaptureProfile is not ("http-document-capture-v1" or "headed-document-capture-v1")) throw Invalid();
    }
    // This is the same cursor rule as for attempts, with a page size of 8.
    if (page.NextCursor is not null && (page.Routes.Count != 8 || page.NextCursor != previous)) throw Invalid();
  }

  public static void Context(EnterpriseDiscoveryProposalContext value, EnterpriseDiscoveryRouteScope scope)
  {
    scope.Validate();
    if (value is null || value.SchemaVersion != 1 || value.Scope != scope || value.ExecutionFamily is not ("api" or "browser") ||
      value.DocumentDomains is null || value.DocumentDomains.Count > 256) throw Invalid();
    WorkspaceRevisionText.RequireIdentity(value.ExtractorId, 256);
    WorkspaceRevisionText.RequireIdentity(value.DestinationId, 256);
    // The parsed count is discarded; the call only serves to reject an invalid value.
    EnterpriseDiscoveryTransferContract.Position(value.RecordCount);
    if (value.DocumentExtractorId is not null) WorkspaceRevisionText.RequireIdentity(value.DocumentExtractorId, 256);
    else if (value.DocumentDomains.Count != 0) throw Invalid();
    // The domains must already be distinct, ordinal-sorted and normalized. For example,
    // ["b.com","a.com"] fails because its sorted form differs.
    if (!value.DocumentDomains.SequenceEqual(value.DocumentDomains.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)) ||
      value.DocumentDomains.Any(domain => !CampaignTargetDomain.TryNormalize(domain, out string? normalized) || normalized != domain)) throw Invalid();
  }

  /// <summary>
  /// Requires generation 1 or higher and a grant whose tenant, workspace and consumer match
  /// exactly.
  /// </summary>
  public static void Binding(EnterpriseDiscoveryConsumerBinding value, string tenant, string workspace, string consumer)
  {
    if (value is null || value.SchemaVersion != 1 || value.Generation < 1 || value.Grant is null ||
      value.Grant.TenantId != tenant || value.Grant.WorkspaceId != workspace || value.Grant.ConsumerId != consumer) throw Invalid();
    // The result is discarded; the call is kept so that any failure it raises rejects the binding.
    _ = value.Grant.Identity();
  }

  public static void Preview(EnterpriseDiscoveryRouteProposalPreview value, EnterpriseDiscoveryRouteScope scope, EnterpriseDiscoveryRouteProposal proposal)
  {
    // The proposal is validated before it is used for comparisons below.
    scope.Validate(); Proposal(proposal);
    if (value is null || value.SchemaVersion != 1 || value.Route is null) throw Invalid();
    string route = EnterpriseDiscoveryHandoffRouting.Identity(value.Route);
    EnterpriseDiscoveryTransferContract.Position(value.RecordCount);
    if (!scope.Matches(value.Route.Job)) throw Invalid();
    Binding(value.Consumer, scope.TenantId, scope.WorkspaceId, proposal.ConsumerId);
    EnterpriseDiscoveryHandoffRoute candidate = value.Route;
    // Capture routes are compared by index, so the order matters: target domain, allowed domains
    // in order, and public query rules. The confirmation must equal the digest over the fixed tag,
    // the route identity and the grant identity.
    if (!value.Consumer.Grant.Matches(candidate) || candidate.UrlField != proposal.UrlField ||
      candidate.CaptureProfile != proposal.CaptureProfile || candidate.CaptureRoutes.Count != proposal.CaptureRoutes.Count ||
      candidate.CaptureRoutes.Where((item, i) => item.TargetDomain != proposal.CaptureRoutes[i].TargetDomain ||
      !item.AllowedDomains.SequenceEqual(proposal.CaptureRoutes[i].AllowedDomains) ||
      !EnterpriseDiscoveryPublicQuery.Same(item.PublicQueryRules, proposal.CaptureRoutes[i].PublicQueryRules)).Any() ||
      value.Confirmation != WorkspaceRevisionWorkInputDigest.Compute("discovery-operator-proposal-v1", route, value.Consumer.Grant.Identity())) throw Invalid();
  }

  public static void Review(EnterpriseDiscoveryRouteSelectionReview value, EnterpriseDiscoveryRouteScope scope, string hash)
  {
    scope.Validate(); WorkspaceRevisionHash.RequireSha256(hash);
    // The supplied hash must be the recomputed identity of the reviewed route.
    if (value is null || value.SchemaVersion != 1 || value.Review?.Route is null || EnterpriseDiscoveryHandoffRouting.Identity(value.Review.Route) != hash || !scope.Matches(value.Review.Route.Job)) throw Invalid();
    EnterpriseDiscoveryRouteReview review = value.Review;
    RouteState(review.State, review.RecordCount, review.PreparedRecordCount);
    // The selected-route hash and the transfer hash must be present together or absent together.
    if ((review.SelectedRouteSha256 is null) != (review.TransferSha256 is null)) throw Invalid();
    if (review.SelectedRouteSha256 is not null) { WorkspaceRevisionHash.RequireSha256(review.SelectedRouteSha256); WorkspaceRevisionHash.RequireSha256(review.TransferSha256!); }
    // "ready" requires a confirmation hash, a prepared route and no selection yet. Every other
    // status must carry no confirmation.
    if (value.SelectionStatus == "ready") { WorkspaceRevisionHash.RequireSha256(value.Confirmation!); if (review.State != "prepared" || review.SelectedRouteSha256 is not null) throw Invalid(); }
    else if (value.Confirmation is not null || value.SelectionStatus is not ("unavailable" or "consumer-policy-denied" or "selected" or "another-route-selected")) throw Invalid();
    // "selected" requires the selection to be this route, and "another-route-selected" requires a
    // different, non-null route.
    if (value.SelectionStatus == "selected" && review.SelectedRouteSha256 != hash ||
      value.SelectionStatus == "another-route-selected" && (review.SelectedRouteSha256 is null || review.SelectedRouteSha256 == hash)) throw Invalid();
  }

  /// <summary>
  /// If expected is provided, it pins the route hash, for example to the hash a caller is waiting
  /// on.
  /// </summary>
  public static void Prepared(EnterpriseDiscoveryHandoffRoutePreparation value, string? expected = null)
  {
    if (value is null || value.Status is not ("accepted" or "replayed")) throw Invalid();
    WorkspaceRevisionHash.RequireSha256(value.RouteSha256);
    if (expected is not null && value.RouteSha256 != expected) throw Invalid();
  }

  public static void Selected(EnterpriseDiscoveryTransferResult value)
  {
    if (value is null || value.Status is not ("accepted" or "replayed")) throw Invalid();
    WorkspaceRevisionHash.RequireSha256(value.TransferSha256);
  }

  /// <summary>
  /// Both counts go through Position. The prepared count may not exceed the total, and "prepared"
  /// requires the two to be equal. With total 10 and prepared 7, "preparing" passes and "prepared"
  /// fails.
  /// </summary>
  private static void RouteState(string state, string total, string prepared)
  {
    long records = EnterpriseDiscoveryTransferContract.Position(total);
    long count = EnterpriseDiscoveryTransferContract.Position(prepared);
    if (state is not ("preparing" or "prepared" or "invalid") || count > records || (state == "prepared" && count != records)) throw Invalid();
  }

  /// <summary>
  /// One fixed message is used, so it does not reveal which check failed.
  /// </summary>
  private static ArgumentException Invalid() => new("Discovery operator response does not match its bounded request.");
}
