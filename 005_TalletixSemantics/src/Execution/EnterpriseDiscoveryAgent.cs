/*
 * Defines the enrollment policy for a discovery consumer, plus records for destination transfer
 * lists and for recovering lost results. The policy checks its own fields and folds them into a
 * grant digest. Allows and AllowsProposal repeat that check, then test a route's destination,
 * capture profile and hosts against the enrolled lists. A recovery offer derives its expected
 * checkpoint by resealing its completion's seal. Its identity combines the lease's tenant, node
 * and lease IDs with that checkpoint. Three records override ToString with fixed text.
 */
using System.Globalization;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>Durable outbound enrollment for one isolated HTTP or headed capture consumer.</summary>
public sealed record EnterpriseDiscoveryConsumerPolicy(
    string TenantId,
    string WorkspaceId,
    string ConsumerId,
    string EvaluationPolicySha256,
    int Generation,
    IReadOnlyList<string> DestinationIds,
    IReadOnlyList<string> CaptureProfiles,
    IReadOnlyList<string> AllowedDomains)
{
    /// <summary>Binds the complete polling/capture enrollment into one authorized digest.</summary>
    public EnterpriseDiscoveryConsumerGrant Grant()
    {
        // Tenant, workspace and consumer IDs go through the shared identity check, with 128 as the
        // bound.
        foreach (string value in new[] { TenantId, WorkspaceId, ConsumerId })
            WorkspaceRevisionText.RequireIdentity(value, 128);
        WorkspaceRevisionHash.RequireSha256(EvaluationPolicySha256);
        // Allowed ranges are a generation of at least 1, 1 to 4096 destinations, 1 or 2 profiles
        // and 1 to 4096 domains. Each null list is rejected before its Count is read.
        if (Generation < 1 || DestinationIds is null ||
            DestinationIds.Count is < 1 or > 4096 ||
            CaptureProfiles is null || CaptureProfiles.Count is < 1 or > 2 ||
            AllowedDomains is null ||
            AllowedDomains.Count is < 1 or > 4096)
            throw Invalid();
        foreach (string destination in DestinationIds)
            WorkspaceRevisionText.RequireIdentity(destination, 128);
        // Each profile must be one of the two literal names, and duplicates are refused, so at
        // most two can appear. A domain that TryNormalize would change is rejected rather than
        // rewritten. Any ordinal duplicate in any list fails the whole enrollment.
        if (CaptureProfiles.Any(profile => profile is not ("http-document-capture-v1" or "headed-document-capture-v1")) ||
            AllowedDomains.Any(domain => !CampaignTargetDomain.TryNormalize(domain, out string normalized) || domain != normalized) ||
            new[] { DestinationIds, CaptureProfiles, AllowedDomains }
                .Any(values => values.Distinct(StringComparer.Ordinal).Count() != values.Count))
            throw Invalid();

        // The digest input has a fixed tag, the identities, the generation as invariant digits and
        // the destination count. Each list then follows its label.
        List<string> values = ["discovery-consumer-policy-v1", TenantId, WorkspaceId, ConsumerId,
            EvaluationPolicySha256, Generation.ToString(CultureInfo.InvariantCulture),
            "destinations", DestinationIds.Count.ToString(CultureInfo.InvariantCulture)];
        // Ordinal sorting makes the digest independent of input order, so destinations ["b","a"]
        // and ["a","b"] give the same grant.
        values.AddRange(DestinationIds.Order(StringComparer.Ordinal));
        values.Add("profiles");
        values.AddRange(CaptureProfiles.Order(StringComparer.Ordinal));
        values.Add("domains");
        values.AddRange(AllowedDomains.Order(StringComparer.Ordinal));
        return new EnterpriseDiscoveryConsumerGrant(TenantId, WorkspaceId, ConsumerId, EvaluationPolicySha256,
            WorkspaceRevisionWorkInputDigest.Compute(values.ToArray()));
    }

    /// <summary>Allows one exact assigned, capture, and validated destination-boundary proposal.</summary>
    public bool Allows(EnterpriseDiscoveryHandoffRoute route) =>
        Grant().Matches(route) && AllowsCapture(route.DestinationId, route.CaptureProfile, route.CaptureRoutes);

    /// <summary>Allows a redeemed worker proposal before it becomes an issuer lease.</summary>
    public bool AllowsProposal(string tenant, string workspace, string destination,
        EnterpriseDiscoveryRouteProposal proposal)
    {
        // The grant is built only for its validation and the result is discarded. An invalid
        // enrollment therefore throws here instead of returning false.
        Grant();
        EnterpriseDiscoveryOperatorContract.Proposal(proposal);
        return TenantId == tenant && WorkspaceId == workspace && ConsumerId == proposal.ConsumerId &&
               AllowsCapture(destination, proposal.CaptureProfile, proposal.CaptureRoutes);
    }

    /// <summary>
    /// Each route contributes its AllowedDomains plus its TargetDomain, and every such host needs
    /// an exact ordinal match in the enrollment. An empty route list passes the host test.
    /// </summary>
    private bool AllowsCapture(string destination, string profile,
        IReadOnlyList<EnterpriseDiscoveryCaptureRoute> routes) =>
        DestinationIds.Contains(destination, StringComparer.Ordinal) &&
        CaptureProfiles.Contains(profile, StringComparer.Ordinal) &&
        routes.SelectMany(row => row.AllowedDomains.Append(row.TargetDomain)).All(host =>
            AllowedDomains.Contains(host, StringComparer.Ordinal));

    /// <summary>Prevents grant material from entering logs through record <c>ToString()</c>.</summary>
    public override string ToString() => "Discovery consumer enrollment (policy omitted)";

    private static ArgumentException Invalid() => new("Invalid discovery consumer enrollment.");
}

/// <summary>Exact durable delivery found in the destination-signed list slice.</summary>
public sealed record EnterpriseDiscoveryTransferList(
    int SchemaVersion,
    string GrantSha256,
    IReadOnlyList<string> Transfers,
    string? NextCursor);

/// <summary>Optional custom recovery for a result whose local courier was lost.</summary>
public sealed record EnterpriseDiscoveryDeliveryRecoveryOffer(EnterpriseDiscoveryResultSubmission Completion)
{
    /// <summary>
    /// IsValid is false for a null Completion through the null-conditional. It also requires a
    /// valid completion that carries no batch but does carry a seal.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    /// <summary>Whether this is a complete checkpoint-only completion.</summary>
    public bool IsValid => Completion?.IsValid == true && Completion.Batch is null && Completion.Seal is not null;

    [System.Text.Json.Serialization.JsonIgnore]
    /// <summary>Exact checkpoint promised to the destination.</summary>
    public EnterpriseDiscoveryResultCheckpoint Expected
    {
        get
        {
            // Offers that are not checkpoint-only completions throw here, so Identity throws for
            // them as well.
            if (!IsValid) throw new ArgumentException("Invalid discovery recovery offer.");
            // A checkpoint is rebuilt from the seal's work input, counts and head, the
            // completion's attempt number and a final null. It is then sealed again with the same
            // seal, and only its Checkpoint is kept.
            return EnterpriseDiscoveryResultContract.Seal(new(
                Completion.Seal!.WorkInputSha256, Completion.AttemptNumber, Completion.Seal.BatchCount,
                Completion.Seal.RecordCount, Completion.Seal.HeadSha256, null), Completion.Seal).Checkpoint;
        }
    }

    /// <summary>Identity returned by the provider acceptance request.</summary>
    public string Identity() => EnterpriseDiscoveryDeliveryRecoveryContract.OfferIdentity(
        Completion.Lease.TenantId, Completion.Lease.NodeId, Completion.Lease.LeaseId, Expected);

    /// <summary>Prevents the locally sealed checkpoint from entering logs.</summary>
    public override string ToString() => "Discovery delivery recovery offer (authority omitted)";
}

/// <summary>Destination result for a provider-supplied recovery identity.</summary>
public sealed record EnterpriseDiscoveryDeliveryRecoveryAcceptance(
    string OfferSha256, string Status, EnterpriseDiscoveryResultCheckpoint? Checkpoint = null,
    string? GrantSha256 = null, DateTimeOffset? ExpiresAt = null)
{
    /// <summary>Prevents durable-grant and checkpoint material from entering logs.</summary>
    public override string ToString() => "Discovery recovery acceptance (identities omitted)";
}
