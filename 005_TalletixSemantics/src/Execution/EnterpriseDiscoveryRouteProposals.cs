/*
 * Turns an operator's route proposal for a discovery job into a preview that is checked against
 * the job's signed source and the consumer's current policy. Describe checks the job, the seal
 * hash, and that the job's fields agree with the prepared work and stage, then returns the scope,
 * ids, record count and sorted destination domains. Preview runs Describe first, then checks the
 * proposal's shape, builds a handoff route and requires both the routing check and the policy to
 * accept it. Only after that does it bind the policy's grant and compute the confirmation digest.
 * Every rejection in the planner throws the same ArgumentException.
 */
using System.Linq;

namespace Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Semantics.Pipelines;

/// <summary>The operator-visible part of a durable route candidate.</summary>
public sealed record EnterpriseDiscoveryRouteProposal(
	string ConsumerId,
	string UrlField,
	string CaptureProfile,
	IReadOnlyList<EnterpriseDiscoveryCaptureRoute> CaptureRoutes)
{
	public override string ToString() => "Discovery route proposal (policy omitted)";
}

/// <summary>The exact consumer-owned evaluation to hash and persist.</summary>
public sealed record EnterpriseDiscoveryRouteProposalPreview(
	int SchemaVersion,
	EnterpriseDiscoveryHandoffRoute Route,
	string RecordCount,
	EnterpriseDiscoveryConsumerBinding Consumer,
	string Confirmation)
{
	public override string ToString() => "Discovery proposal preview (bindings omitted)";
}

/// <summary>Tenant-scoped command that binds a proposal to the authenticated source job.</summary>
public sealed record EnterpriseDiscoveryRouteProposalCommand(
	EnterpriseDiscoveryRouteProposal Proposal,
	string Confirmation,
	string RequestId)
{
	public override string ToString() => "Discovery proposal command (bindings omitted)";
}

/// <summary>Descriptive-only discovery projection mirrored by the semantic preview topology.</summary>
public static class EnterpriseDiscoveryRouteProposalPlanner
{
	public static EnterpriseDiscoveryProposalContext Describe(EnterpriseDiscoveryProposalSource source)
	{
		source.Job.Validate();
		WorkspaceRevisionHash.RequireSha256(source.SealSha256);
		var prepared = source.Preparation;
		var work = prepared.Work;
		var stage = prepared.Stage.Stage;
		// The job must agree with the prepared work on revision, campaign, work unit, work input
		// hash and pipeline identity, and the stage needs a pipeline. Rejecting stages with more
		// than one document target means SingleOrDefault below cannot throw on duplicates.
		if (!EnterpriseDiscoveryWorkContract.MatchesStage(work, prepared.Stage) || stage.Pipeline is null || stage.Definition.DocumentTargets.Count > 1
			|| source.Job.Revision != work.Revision || source.Job.CampaignId != work.CampaignId || source.Job.WorkUnitId != work.WorkUnitId
			|| source.Job.WorkInputSha256 != EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work)
			|| source.Job.PipelineSha256 != DiscoveryPipelineProjector.Identity(stage.Pipeline.Plan))
			throw Invalid();
		// This is null when the stage has no document target, which leaves documentExtractorId
		// null and the domain list empty.
		var document = stage.Definition.DocumentTargets.SingleOrDefault();
		int schemaVersion = 1;
		var scope = new EnterpriseDiscoveryRouteScope(work.Revision.TenantId, work.Revision.WorkspaceId, work.CampaignId, work.WorkUnitId, source.Job.AttemptNumber);
		string executionId = work.ExtractorId;
		string executionFamily = work.ExecutionFamily;
		string recordCount = EnterpriseDiscoveryTransferContract.Decimal(source.RecordCount);
		string destinationId = stage.Pipeline.Plan.DestinationId;
		string? documentExtractorId = document?.ExtractorId;
		// Ordinal sorting fixes the order regardless of catalog order, so {"b.org", "a.com"}
		// always becomes ["a.com", "b.org"].
		string[] destinationDomains = document is null ? Array.Empty<string>() : document.Definition.CatalogEntry.TargetDomains.Order(StringComparer.Ordinal).ToArray();
		return new EnterpriseDiscoveryProposalContext(
			schemaVersion,
			scope,
			executionId,
			executionFamily,
			recordCount,
			destinationId,
			documentExtractorId,
			(IReadOnlyList<string>)destinationDomains);
	}

	public static EnterpriseDiscoveryRouteProposalPreview Preview(EnterpriseDiscoveryProposalSource source, EnterpriseDiscoveryConsumerPolicy policy, EnterpriseDiscoveryRouteProposal proposal)
	{
		// Describe repeats every source check, so Preview rejects exactly the sources Describe
		// rejects, and it also supplies DestinationId and RecordCount.
		var context = Describe(source);
		var prepared = source.Preparation;
		var record = prepared.Stage;
		// A proposal must name the policy's consumer and carry 1 to 256 capture routes, each with
		// 1 to 256 allowed domains; a null route or a null domain list is rejected.
		if (proposal is null || proposal.ConsumerId != policy.ConsumerId || proposal.CaptureRoutes is null
			|| proposal.CaptureRoutes.Count is < 1 or > 256
			|| proposal.CaptureRoutes.Any(item => item is null || item.AllowedDomains is null || item.AllowedDomains.Count is < 1 or > 256))
			throw Invalid();
		var document = record.Stage.Definition.DocumentTargets.SingleOrDefault();
		// Capture routes are rebuilt with AllowedDomains copied into new arrays and query rules
		// passed through Freeze, so the route holds its own lists rather than the proposal's.
		var route = new EnterpriseDiscoveryHandoffRoute(
			1,
			source.Job,
			prepared.Work.RevisionRootSha256,
			record.Stage.PlanSha256,
			record.Entry.Sha256,
			source.SealSha256,
			policy.ConsumerId,
			policy.EvaluationPolicySha256,
			context.DestinationId,
			proposal.UrlField,
			proposal.CaptureProfile,
			proposal.CaptureRoutes
				.Select(item => new EnterpriseDiscoveryCaptureRoute(
					item.TargetDomain,
					item.AllowedDomains.ToArray(),
					EnterpriseDiscoveryPublicQuery.Freeze(item.PublicQueryRules)))
				.ToArray(),
			document is null ? null : new EnterpriseDiscoveryDocumentRoute(document.ExtractorId, document.SourceClosureSha256));
		// The route must match the prepared source and also be allowed by the policy before any
		// grant is issued.
		if (!EnterpriseDiscoveryHandoffRouting.Matches(route, prepared) || !policy.Allows(route)) throw Invalid();
		var grant = policy.Grant();
		var boundConsumer = new EnterpriseDiscoveryConsumerBinding(1, grant, policy.Generation);
		// The confirmation digest covers a fixed label, the route identity and the grant identity,
		// so any change to the route or the grant yields a different confirmation.
		return new EnterpriseDiscoveryRouteProposalPreview(
			1,
			route,
			context.RecordCount,
			boundConsumer,
			WorkspaceRevisionWorkInputDigest.Compute(new[] { "discovery-operator-proposal-v1", EnterpriseDiscoveryHandoffRouting.Identity(route), grant.Identity() }));
	}

	static ArgumentException Invalid() => new("Discovery proposal does not match its signed source and current consumer policy.");
}

/// <summary>Immutable discovery job scope; identity-bearing fields stay out of ordinary text.</summary>
public sealed record EnterpriseDiscoveryRouteScope(
	string TenantId,
	string WorkspaceId,
	string CampaignId,
	string WorkUnitId,
	int AttemptNumber)
{
	public void Validate()
	{
		// Each of the four identity fields is checked with a limit of 128, and attempts are
		// numbered from 1.
		foreach (var value in new[] { TenantId, WorkspaceId, CampaignId, WorkUnitId }) WorkspaceRevisionText.RequireIdentity(value, 128);
		if (AttemptNumber < 1) throw new ArgumentException("Invalid discovery attempt.");
	}

	/// <summary>
	/// Tenant and workspace are compared through job.Revision, and the other three fields directly;
	/// all five must be equal.
	/// </summary>
	public bool Matches(EnterpriseDiscoveryHandoffJob job) => job.Revision.TenantId == TenantId && job.Revision.WorkspaceId == WorkspaceId && job.CampaignId == CampaignId && job.WorkUnitId == WorkUnitId && job.AttemptNumber == AttemptNumber;
	public override string ToString() => "Discovery route scope (identity omitted)";
}
