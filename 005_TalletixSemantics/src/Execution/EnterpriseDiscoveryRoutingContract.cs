/*
 * Validates the data exchanged for recurring discovery routing: scopes, cursors, commands, paged
 * source listings, routing contexts, policy previews and mutation results. Every failed check
 * throws the same generic ArgumentException. Describe turns a published pipeline stage into a
 * source summary, and MatchesSource compares that summary with a stored policy's bindings, which
 * Context and Preview use to decide whether a policy still fits its source. Version strings are
 * read through EnterpriseDiscoveryTransferContract.Position, where long.MaxValue is always
 * rejected and 0 goes with having no stored policy.
 */
using System.Text.Json;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public static class EnterpriseDiscoveryRoutingOperatorContract {
    /// <summary>
    /// Upper bound on entries per page; a page that carries a NextCursor must hold exactly this
    /// many.
    /// </summary>
    public const int PageSize = 20;
    public const int MaximumResponseBytes = 262144;
    /// <summary>
    /// 2097152 bytes (2 MiB) is the largest stage artifact length Context accepts; the smallest is
    /// 1.
    /// </summary>
    const long MaximumStageArtifactLength = 2097152;

    /// <summary>
    /// Tenant and workspace are checked with RequireIdentity and limit argument 128; revision and
    /// the optional extractor go through Id, which uses 256.
    /// </summary>
    public static void Scope(WorkspaceRevisionKey revision, string? extractor = null) {
        if (revision is null) throw Invalid();
        Workspace(revision.TenantId, revision.WorkspaceId);
        Id(revision.RevisionId);
        if (extractor is not null) Id(extractor);
    }
    public static void Workspace(string tenant, string workspace) { Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionText.RequireIdentity(tenant, 128); Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionText.RequireIdentity(workspace, 128); }
    public static void Cursor(EnterpriseDiscoveryRoutingCursor? value) {
        // A null cursor means the listing starts at the beginning, so it passes.
        if (value is null) return;
        Id(value.RevisionId); Id(value.ExtractorId);
    }
    public static void Command(EnterpriseDiscoveryRoutingPolicyCommand command) {
        if (command is null) throw Invalid();
        EnterpriseDiscoveryOperatorContract.Proposal(command.Proposal);
        // Rewraps the command's version, confirmation and request id as a Control so commands and
        // bare controls share the same checks.
        Control(new(command.ExpectedVersion, command.Confirmation, command.RequestId));
    }
    public static void Control(EnterpriseDiscoveryRoutingPolicyControl command) {
        if (command is null || EnterpriseDiscoveryTransferContract.Position(command.ExpectedVersion) == long.MaxValue) throw Invalid();
        EnterpriseDiscoveryOperatorContract.Command(command.Confirmation, command.RequestId);
    }

    public static bool SameProposal(EnterpriseDiscoveryRouteProposal first, EnterpriseDiscoveryRouteProposal second) {
        EnterpriseDiscoveryOperatorContract.Proposal(first); EnterpriseDiscoveryOperatorContract.Proposal(second);
        // Both proposals are validated, then compared as canonical JSON bytes rather than by
        // record equality, so the result depends on serialized content.
        return EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(first)).AsSpan().SequenceEqual(EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(second)));
    }

    public static void Page(EnterpriseDiscoveryRoutingPage page, string tenant, string workspace, EnterpriseDiscoveryRoutingCursor? after) {
        Workspace(tenant, workspace); Cursor(after);
        // The page must belong to the requested tenant and workspace and hold at most PageSize
        // sources.
        if (page is null || page.SchemaVersion != 1 || page.TenantId != tenant || page.WorkspaceId != workspace || page.Sources is null || page.Sources.Count > PageSize) throw Invalid();
        // Tracks (revision, extractor) keys to reject a key that appears twice on one page.
        HashSet<EnterpriseDiscoveryRoutingCursor> seen = [];
        foreach (EnterpriseDiscoveryRoutingSummary summary in page.Sources) {
            if (summary is null) throw Invalid();
            EnterpriseDiscoveryRoutingCursor position = new(summary.RevisionId, summary.ExtractorId);
            Cursor(position);
            // An entry equal to the after cursor would repeat the previous page's last item; an
            // entry at version 0 cannot be enabled.
            if (!seen.Add(position) || position == after || (EnterpriseDiscoveryTransferContract.Position(summary.Version) == 0 && summary.Enabled)) throw Invalid();
        }
        Cursor(page.NextCursor);
        // A next cursor needs a full page and must equal the last entry's key: with 20 sources it
        // must match Sources[19], and a page of 19 with any cursor fails.
        if (page.NextCursor is not null && (page.Sources.Count != PageSize || page.NextCursor != new EnterpriseDiscoveryRoutingCursor(page.Sources[^1].RevisionId, page.Sources[^1].ExtractorId))) throw Invalid();
    }

    public static EnterpriseDiscoveryRoutingSourceSummary Describe(EnterpriseDiscoveryRoutingSource source) {
        // Validate ensures the stage belongs to this revision and has a pipeline, so the Pipeline
        // reads below do not hit null.
        source.Validate(); WorkspaceDiscoveryRevisionStage stage = source.Stage.Stage;
        // SingleOrDefault throws when a stage has more than one document target; no target yields
        // a null document and an empty domain list.
        WorkspaceDiscoveryDocumentTarget? target = stage.Definition.DocumentTargets.SingleOrDefault();
        string family = stage.Definition.CatalogEntry.ExecutionFamily;
        string revisionRoot = source.RevisionRootSha256, plan = stage.PlanSha256, artifact = source.Stage.Entry.Sha256;
        long artifactLength = source.Stage.Entry.Length;
        string pipeline = DiscoveryPipelineProjector.Identity(stage.Pipeline.Plan);
        string destination = stage.Pipeline.Plan.DestinationId;
        EnterpriseDiscoveryDocumentRoute? document = target is null ? null : new EnterpriseDiscoveryDocumentRoute(target.ExtractorId, target.SourceClosureSha256);
        // Ordinal sorting gives the same domain set the same order each time.
        string[] domains = target is null ? [] : [.. target.Definition.CatalogEntry.TargetDomains.Order(StringComparer.Ordinal)];
        return new(family, revisionRoot, plan, artifact, artifactLength, pipeline, destination, document, domains);
    }

    public static void Context(EnterpriseDiscoveryRoutingContext value, WorkspaceRevisionKey revision, string extractor) {
        Scope(revision, extractor);
        if (value is null || value.SchemaVersion != 1 || value.Approval is null || value.Approval.SchemaVersion != 1 || value.Approval.Revision != revision || value.Approval.ExtractorId != extractor) throw Invalid();
        EnterpriseDiscoveryRoutingPolicyView approval = value.Approval;
        long version = EnterpriseDiscoveryTransferContract.Position(approval.Version);
        // Without a policy, the view must be at version 0, disabled and reported as "unreviewed".
        if (approval.Policy is null) {
            if (version != 0 || approval.Enabled || value.PolicyStatus != "unreviewed") throw Invalid();
        }
        else {
            EnterpriseDiscoveryRoutingPolicyContract.Validate(approval.Policy);
            if (version == 0 || approval.Policy.Revision != revision || approval.Policy.ExtractorId != extractor || value.PolicyStatus is not ("current" or "review-required" or "consumer-unavailable" or "source-unavailable")) throw Invalid();
        }
        // An enabled view must carry the disable confirmation computed with false; a disabled one
        // carries null. Policy cannot be null here when Enabled is true, because that case already
        // threw.
        if (value.DisableConfirmation != (approval.Enabled ? EnterpriseDiscoveryRoutingPolicyContract.Confirmation(approval.Policy!, approval.Version, false) : null)) throw Invalid();
        if (value.Source is { } source) {
            // Source summaries allow only the api and browser families, an artifact length from 1
            // to 2097152, and at most 256 domains.
            if (source.ExecutionFamily is not ("api" or "browser") || source.StageArtifactLength is < 1 or > MaximumStageArtifactLength
               || source.DocumentDomains is null || source.DocumentDomains.Count > 256) throw Invalid();
            foreach (string sha in new[] { source.RevisionRootSha256, source.StagePlanSha256, source.StageArtifactSha256, source.PipelineSha256 }) WorkspaceRevisionHash.RequireSha256(sha);
            Id(source.DestinationId);
            if (source.Document is not null) { Id(source.Document.ExtractorId); WorkspaceRevisionHash.RequireSha256(source.Document.SourceClosureSha256); }
            else if (source.DocumentDomains.Count != 0) throw Invalid();
            // Domains must be distinct and already in normalized form; one whose TryNormalize
            // result differs from the stored text is rejected.
            if (source.DocumentDomains.Distinct(StringComparer.Ordinal).Count() != source.DocumentDomains.Count || source.DocumentDomains.Any(domain => !CampaignTargetDomain.TryNormalize(domain, out string normalized) || normalized != domain)) throw Invalid();
        }
        // "current" can only be reached with a stored policy, and it requires a source whose
        // bindings match that policy.
        if (value.PolicyStatus == "current" && (value.Source is null || !MatchesSource(approval.Policy!, value.Source))) throw Invalid();
        // "source-unavailable" must not carry a source.
        if (value.PolicyStatus == "source-unavailable" && value.Source is not null) throw Invalid();
    }

    /// <summary>
    /// Unlike Context, the confirmation here is computed with true, matching the enabling path.
    /// </summary>
    public static void Preview(EnterpriseDiscoveryRoutingPolicyPreview value, WorkspaceRevisionKey revision, string extractor, EnterpriseDiscoveryRouteProposal proposal, EnterpriseDiscoveryRoutingContext? context = null) {
        Scope(revision, extractor);
        if (value is null || value.SchemaVersion != 1) throw Invalid();
        EnterpriseDiscoveryRoutingPolicyContract.Validate(value.Policy);
        if (value.Policy.Revision != revision || value.Policy.ExtractorId != extractor || !SameProposal(value.Policy.Proposal, proposal) || EnterpriseDiscoveryTransferContract.Position(value.ExpectedVersion) == long.MaxValue
            || value.Confirmation != EnterpriseDiscoveryRoutingPolicyContract.Confirmation(value.Policy, value.ExpectedVersion, true)) throw Invalid();
        // When a context is passed, it is fully validated and its source must match the previewed
        // policy.
        if (context is not null) {
            Context(context, revision, extractor);
            if (context.Source is null || !MatchesSource(value.Policy, context.Source)) throw Invalid();
        }
    }

    public static void Mutation(EnterpriseDiscoveryRoutingMutation value, string expectedVersion, bool enable, string? expectedPolicy = null) {
        // The returned version must be exactly one past the expected one, for example expected
        // position 4 and returned position 5. Rejecting long.MaxValue first keeps the addition
        // from overflowing.
        if (value is null || value.Status is not ("accepted" or "replayed") || value.Enabled != enable || EnterpriseDiscoveryTransferContract.Position(expectedVersion) == long.MaxValue
            || EnterpriseDiscoveryTransferContract.Position(value.Version) != EnterpriseDiscoveryTransferContract.Position(expectedVersion) + 1) throw Invalid();
        WorkspaceRevisionHash.RequireSha256(value.PolicySha256);
        // When the caller supplies an expected policy hash, the mutation must report that same
        // hash.
        if (expectedPolicy is not null && expectedPolicy != value.PolicySha256) throw Invalid();
    }

    /// <summary>
    /// Compares every binding field; Document is compared with ==. ExecutionFamily and
    /// DocumentDomains play no part in the match.
    /// </summary>
    static bool MatchesSource(EnterpriseDiscoveryRoutingPolicy policy, EnterpriseDiscoveryRoutingSourceSummary source)
        => policy.RevisionRootSha256 == source.RevisionRootSha256 && policy.StagePlanSha256 == source.StagePlanSha256 && policy.StageArtifactSha256 == source.StageArtifactSha256
            && policy.StageArtifactLength == source.StageArtifactLength && policy.PipelineSha256 == source.PipelineSha256 && policy.DestinationId == source.DestinationId && policy.Document == source.Document;
    static void Id(string value) => Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionText.RequireIdentity(value, 256);
    /// <summary>
    /// All checks share this one message, so callers cannot tell from it which rule failed.
    /// </summary>
    static ArgumentException Invalid() => new("Invalid recurring discovery routing contract.");
}

public sealed record EnterpriseDiscoveryRoutingSource(WorkspaceRevisionKey Revision, string RevisionRootSha256, WorkspaceDiscoveryRevisionStageRecord Stage) {
    public void Validate() {
        if (Revision is null || Stage is null) throw new ArgumentException("Missing routing source.");
        // Tenant and workspace use limit argument 128 and the revision id uses 256, matching
        // Scope.
        foreach (string value in new[] { Revision.TenantId, Revision.WorkspaceId }) Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionText.RequireIdentity(value, 128);
        Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionText.RequireIdentity(Revision.RevisionId, 256);
        WorkspaceRevisionHash.RequireSha256(RevisionRootSha256); Stage.Validate();
        // The stage must belong to exactly this revision and have a pipeline; Describe depends on
        // both.
        if (Stage.Stage.Revision != Revision || Stage.Stage.Pipeline is null) throw new ArgumentException("Routing requires an exact published pipeline stage.");
    }
    /// <summary>
    /// Returns fixed text so printing or logging the record leaves out its hashes and stage.
    /// </summary>
    public override string ToString() => "Discovery routing source (bindings omitted)";
}

public sealed record EnterpriseDiscoveryRoutingPolicy(
    int SchemaVersion,
    WorkspaceRevisionKey Revision,
    string ExtractorId,
    string RevisionRootSha256,
    string StagePlanSha256,
    string StageArtifactSha256,
    long StageArtifactLength,
    string PipelineSha256,
    string DestinationId,
    EnterpriseDiscoveryDocumentRoute? Document,
    EnterpriseDiscoveryRouteProposal Proposal,
    EnterpriseDiscoveryConsumerBinding Consumer) {
    /// <summary>
    /// The fixed text keeps the bindings, proposal and consumer out of printed or logged output.
    /// </summary>
    public override string ToString() => "Discovery recurring routing policy (bindings omitted)";
}
