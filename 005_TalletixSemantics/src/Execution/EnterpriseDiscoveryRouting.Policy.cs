/*
 * Builds, checks, serializes and reads back a recurring discovery routing policy that ties a route
 * proposal to one workspace revision stage and to the consumer's current grant. FromSource derives
 * the policy from a routing source, a consumer policy and a proposal. Write turns a policy into
 * canonical JSON bytes, which Identity hashes and Confirmation folds into a review digest. TryRead
 * accepts bytes only when they re-serialize to exactly themselves. Route rebuilds the policy from
 * current inputs and demands the approved identity before returning a handoff route.
 */
namespace Talletix.Semantics.Execution;

using Talletix.Semantics.Catalog;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;

public sealed record EnterpriseDiscoveryRoutingPolicyView(int SchemaVersion, WorkspaceRevisionKey Revision, string ExtractorId, string Version, bool Enabled, EnterpriseDiscoveryRoutingPolicy Policy);
public sealed record EnterpriseDiscoveryRoutingPolicyPreview(int SchemaVersion, EnterpriseDiscoveryRoutingPolicy Policy, string ExpectedVersion, string Confirmation);
/// <summary>
/// ToString is overridden so logging a command prints fixed text instead of the proposal, version,
/// confirmation and request values.
/// </summary>
public sealed record EnterpriseDiscoveryRoutingPolicyCommand(EnterpriseDiscoveryRouteProposal Proposal, string ExpectedVersion, string Confirmation, string RequestId) { public override string ToString() => "Discovery routing policy command (bindings omitted)"; }
public sealed record EnterpriseDiscoveryRoutingPolicyControl(string ExpectedVersion, string Confirmation, string RequestId) { public override string ToString() => "Discovery routing policy control (bindings omitted)"; }
public static class EnterpriseDiscoveryRoutingPolicyContract
{
    /// <summary>
    /// 128 KiB, or 131,072 bytes; Write rejects larger output and TryRead uses it as its read
    /// limit.
    /// </summary>
    public const int MaximumBytes = 128 * 1024;
    public static EnterpriseDiscoveryRoutingPolicy FromSource(EnterpriseDiscoveryRoutingSource source, EnterpriseDiscoveryConsumerPolicy consumer, EnterpriseDiscoveryRouteProposal proposal)
    {
        // The source and proposal are validated before any stage or plan data is taken from them.
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(consumer); source.Validate(); EnterpriseDiscoveryOperatorContract.Proposal(proposal); var head = source.Stage.Stage; var plan = head.Pipeline.Plan;
        // The consumer must allow this proposal for the revision's tenant and workspace and the
        // plan's destination.
        if (!consumer.AllowsProposal(source.Revision.TenantId, source.Revision.WorkspaceId, plan.DestinationId, proposal)) throw Invalid();
        // SingleOrDefault throws InvalidOperationException when the stage has more than one
        // document target.
        var document = head.Definition.DocumentTargets.SingleOrDefault();
        // With a document target, every allowed domain of every capture route must be one of the
        // catalog entry's target domains, compared ordinally. Without a target, domains are not
        // checked here.
        if (document is not null && proposal.CaptureRoutes.SelectMany(route => route.AllowedDomains).Any(domain => !document.Definition.CatalogEntry.TargetDomains.Contains(domain, StringComparer.Ordinal))) throw Invalid();
        // Each route gets a fresh allowed-domain array and frozen query rules. The consumer
        // binding records the grant and generation in force now.
        var policy = new EnterpriseDiscoveryRoutingPolicy(1, source.Revision, head.Definition.CatalogEntry.Id, source.RevisionRootSha256, head.PlanSha256, source.Stage.Entry.Sha256, source.Stage.Entry.Length, DiscoveryPipelineProjector.Identity(plan), plan.DestinationId, document is null ? null : new(document.ExtractorId, document.SourceClosureSha256), proposal with { CaptureRoutes = proposal.CaptureRoutes.Select(route => new EnterpriseDiscoveryCaptureRoute(route.TargetDomain, [.. route.AllowedDomains], EnterpriseDiscoveryPublicQuery.Freeze(route.PublicQueryRules))).ToArray() }, new(1, consumer.Grant(), consumer.Generation));
        // Write runs only for its validation and size check; its bytes are discarded.
        Write(policy); return policy;
    }
    public static void Validate(EnterpriseDiscoveryRoutingPolicy? policy)
    {
        // The stage artifact must be between 1 and 2,097,152 bytes long.
        if (policy is null || policy.SchemaVersion != 1 || policy.Revision is null || policy.StageArtifactLength is < 1 or > 2 * 1024 * 1024) throw Invalid();
        foreach (var value in new[] { policy.Revision.TenantId, policy.Revision.WorkspaceId }) WorkspaceRevisionText.RequireIdentity(value, 128);
        foreach (var value in new[] { policy.Revision.RevisionId, policy.ExtractorId, policy.DestinationId }) WorkspaceRevisionText.RequireIdentity(value, 256);
        foreach (var value in new[] { policy.RevisionRootSha256, policy.StagePlanSha256, policy.StageArtifactSha256, policy.PipelineSha256 }) WorkspaceRevisionHash.RequireSha256(value);
        // The consumer binding must match the revision's tenant and workspace and the proposal's
        // consumer id.
        EnterpriseDiscoveryOperatorContract.Proposal(policy.Proposal); EnterpriseDiscoveryOperatorContract.Binding(policy.Consumer, policy.Revision.TenantId, policy.Revision.WorkspaceId, policy.Proposal.ConsumerId);
        if (policy.Document is not null) { WorkspaceRevisionText.RequireIdentity(policy.Document.ExtractorId, 256); WorkspaceRevisionHash.RequireSha256(policy.Document.SourceClosureSha256); }
    }
    public static byte[] Write(EnterpriseDiscoveryRoutingPolicy policy)
    {
        Validate(policy);
        // Canonical bytes give equal policies equal bytes, which Identity and the TryRead round
        // trip depend on.
        var bytes = EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(policy, Json));
        return bytes.Length <= MaximumBytes ? bytes : throw Invalid();
    }
    public static bool TryRead(ReadOnlyMemory<byte> bytes, out EnterpriseDiscoveryRoutingPolicy? policy)
    {
        // Parsing alone is not enough: any input that differs from what Write produces for the
        // parsed value is refused.
        policy = null; try { if (!EnterpriseDocumentJson.TryReadObject(bytes, MaximumBytes, 16, 32 * 1024, 8 * 1024, 256, 256, out var element)) return false; var value = JsonSerializer.Deserialize<EnterpriseDiscoveryRoutingPolicy>(element, Json); if (value is null || !bytes.Span.SequenceEqual(Write(value))) return false; policy = value; return true; }
        catch (Exception exception) when (exception is ArgumentException or JsonException or WorkspaceRevisionContractException or InvalidOperationException) { return false; }
    }
    public static string Identity(EnterpriseDiscoveryRoutingPolicy policy) => WorkspaceRevisionHash.Sha256(Write(policy));
    /// <summary>
    /// The digest covers the policy identity, the expected version and the action, so a
    /// confirmation made to enable cannot be used to disable.
    /// </summary>
    public static string Confirmation(EnterpriseDiscoveryRoutingPolicy policy, string expectedVersion, bool enable) { EnterpriseDiscoveryTransferContract.Position(expectedVersion); return WorkspaceRevisionWorkInputDigest.Compute("discovery-recurring-routing-review-v1", Identity(policy), expectedVersion, enable ? "enable" : "disable"); }
    public static EnterpriseDiscoveryHandoffRoute Route(EnterpriseDiscoveryRoutingPolicy approved, EnterpriseDiscoveryProposalSource source, EnterpriseDiscoveryConsumerPolicy currentConsumer)
    {
        ArgumentNullException.ThrowIfNull(approved); ArgumentNullException.ThrowIfNull(source);
        // A change in revision, stage, plan, consumer grant or generation since approval yields a
        // different identity.
        var current = FromSource(new(source.Preparation.Work.Revision, source.Preparation.Work.RevisionRootSha256, source.Preparation.Stage), currentConsumer, approved.Proposal);
        if (Identity(current) != Identity(approved)) throw Invalid();
        return EnterpriseDiscoveryRouteProposalPlanner.Preview(source, currentConsumer, approved.Proposal).Route;
    }
    private static ArgumentException Invalid() => new("Recurring routing does not match the exact signed source and current consumer policy.");
    /// <summary>
    /// MaxDepth matches the depth of 16 that TryRead passes, names are case-sensitive, and unknown
    /// members or missing required constructor values fail deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 16, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true };
}
