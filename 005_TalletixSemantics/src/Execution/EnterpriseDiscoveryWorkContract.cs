/*
 * Checks discovery work bindings on their own and against the campaign requests, leases, lease
 * authorizations, signed stage records and exact execution closures they must agree with. IsValid
 * checks only the binding's own fields, and each Matches method joins the binding with one other
 * record. ComputeWorkInputSha256 folds the binding into one digest that the lease, authorization
 * and closure checks compare with the stored WorkInputSha256. CreateClosurePlan builds the
 * authoritative plan for the stage's files, and ReadVerifiedStage parses stage bytes and returns
 * them only when MatchesClosure accepts them. The checks return false on failure, while the
 * methods that build or read results throw the exception made by Invalid.
 */
using Talletix.Semantics.Execution;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Shared trust boundary for discovery work. Client input remains inert until it is
/// joined with signed campaign/extractor catalog state and a revision-stage record.
/// </summary>
public static class EnterpriseDiscoveryWorkContract
{
    /// <summary>
    /// A binding's Operation and a campaign request's Kind must equal this string, and it is the
    /// first value hashed into the work-input digest.
    /// </summary>
    public const string Operation = "talletix.discovery-execution.v1";
    public const string Capability = "discovery-execution-v1";
    /// <summary>
    /// Upper bound on the AllowedDomains count that IsValid accepts.
    /// </summary>
    public const int MaximumDomains = 256;

    /// <summary>
    /// The switch is case-sensitive: "api" needs only Capability, "browser" needs three entries,
    /// and any other family gets an empty list, which makes HasExactCapabilities false for it.
    /// </summary>
    public static IReadOnlyList<string> RequiredCapabilities(string family) => family switch
    {
        "api" => [Capability],
        "browser" => ["browser-domain-policy-v1", Capability, "headed-browser-v1"],
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Trims each entry and ignores case, so " Discovery-Execution-V1 " counts, and null entries
    /// are skipped through the null-conditional trim; the Matches methods use this to reject
    /// non-discovery work that still claims the discovery capability.
    /// </summary>
    public static bool HasCapability(IReadOnlyList<string>? capabilities)
        => capabilities is not null
        && capabilities.Any(value =>
            string.Equals(value?.Trim(), Capability, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A binding is valid when it names this operation, a normalized revision, sound digests and
    /// identities, a supported family, a target domain inside its ordered, distinct, normalized
    /// allowed domains, a stage artifact within bounds and a source input already in normal form.
    /// </summary>
    public static bool IsValid(EnterpriseDiscoveryWorkBinding? work)
    {
        // The cheap field checks run first. The revision must have no validation errors and must
        // already equal its own normalized form, so a non-normalized revision is rejected, not
        // repaired.
        if (work is null || work.Operation != Operation || work.Revision is null || work.Revision.Validate().Count != 0 ||
            work.Revision != work.Revision.Normalize() || !EnterpriseExecutionFamilies.IsSupported(work.ExecutionFamily) ||
            work.AllowedDomains is not { Count: > 0 and <= MaximumDomains } ||
            work.StageArtifactLength is < 1 or > WorkspaceDiscoveryRevisionStageContract.MaximumArtifactBytes) return false;
        // RequireSha256 and RequireIdentity report failure by throwing
        // WorkspaceRevisionContractException, which the catch below turns into false.
        try
        {
            foreach (var hash in new[] { work.RevisionRootSha256, work.StagePlanSha256, work.StageArtifactSha256 })
                WorkspaceRevisionHash.RequireSha256(hash);
            foreach (var identity in new[] { work.CampaignId, work.BatchId, work.WorkUnitId, work.ExtractorId })
                WorkspaceRevisionText.RequireIdentity(identity, 256);
        }
        catch (WorkspaceRevisionContractException) { return false; }
        // Each domain must already be normalized, and the list must equal its distinct, ordinally
        // sorted form, so ["b.example","a.example"] or a repeated entry fails. The source input
        // must come back from normalization with identical raw text, so the text hashed in
        // ComputeWorkInputSha256 is stable.
        return work.AllowedDomains.All(domain => CampaignTargetDomain.TryNormalize(domain, out var normalized) && normalized == domain)
            && work.AllowedDomains.SequenceEqual(work.AllowedDomains.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            && work.AllowedDomains.Contains(work.TargetDomain, StringComparer.Ordinal)
            && TryNormalizeSourceInput(work.SourceInput, out var input)
            && input.GetRawText() == work.SourceInput.GetRawText();
    }

    public static bool TryNormalizeSourceInput(JsonElement input, out JsonElement normalized)
    {
        // Left as default on every false return.
        normalized = default;
        try
        {
            // Only JSON objects are accepted, and duplicate names at any depth reject the input
            // before it is normalized.
            if (input.ValueKind != JsonValueKind.Object
                || EnterpriseWorkInput.Validate(input).Count != 0
                || HasDuplicateProperties(input)) return false;
            // If Normalize returns null, .Value throws InvalidOperationException, which the filter
            // below catches and turns into false.
            normalized = EnterpriseWorkInput.Normalize(input)!.Value;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or JsonException) { return false; }
    }

    public static bool HasExactCapabilities(string family, IReadOnlyList<string>? capabilities)
    {
        var required = RequiredCapabilities(family);
        // The counts must match and each required value must be present under ordinal comparison.
        // For "api", ["discovery-execution-v1"] passes, while adding any extra entry or changing
        // the case fails.
        return required.Count > 0 && capabilities is not null && required.Count == capabilities.Count
            && required.All(value => capabilities.Contains(value, StringComparer.Ordinal));
    }

    public static bool IsValidWork(EnterpriseCampaignWorkSpec work)
    {
        var discovery = work.Discovery;
        if (discovery is null)
            return work.DiscoverySchemas is null && !HasCapability(work.RequiredCapabilities);
        // Discovery work must mirror the binding's identity fields, and its document, capture,
        // output and input slots must all be empty, since the binding's SourceInput holds its
        // input.
        return discovery.IsValid
            && work.WorkUnitId == discovery.WorkUnitId
            && work.ExtractorId == discovery.ExtractorId
            && work.ExecutionFamily == discovery.ExecutionFamily
            && work.TargetDomain == discovery.TargetDomain
            && HasExactCapabilities(discovery.ExecutionFamily, work.RequiredCapabilities)
            && work.Document is null && work.DocumentSchemaUtf8 is null
            && work.Capture is null && work.OutputBinding is null && work.Input is null;
    }

    public static bool MatchesCampaign(
        EnterpriseDiscoveryWorkBinding work,
        EnterpriseCampaignCreateRequest request)
        => work.IsValid && request.Kind == Operation && work.Revision == request.Key
            && work.CampaignId == request.CampaignId && work.BatchId == request.BatchId;

    public static string ComputeWorkInputSha256(EnterpriseDiscoveryWorkBinding work)
    {
        if (!work.IsValid) throw Invalid();
        // The element order is part of the digest. Allowed domains are joined with newlines and
        // hashed, the source input's raw text is hashed, and the length is written in invariant
        // culture, so changing any element or the order breaks comparison with stored closures.
        return WorkspaceRevisionWorkInputDigest.Compute([
            Operation, work.Revision.TenantId, work.Revision.WorkspaceId,
            work.Revision.RevisionId, work.RevisionRootSha256, work.CampaignId,
            work.BatchId, work.WorkUnitId, work.ExtractorId, work.ExecutionFamily,
            work.TargetDomain, WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes(
                string.Join('\n', work.AllowedDomains))), work.StagePlanSha256,
            work.StageArtifactSha256,
            work.StageArtifactLength.ToString(CultureInfo.InvariantCulture),
            WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes(work.SourceInput.GetRawText()))]);
    }

    public static bool MatchesStage(
        EnterpriseDiscoveryWorkBinding work, WorkspaceDiscoveryRevisionStageRecord? record)
    {
        // Each exception that record.Validate may raise in the listed set, including
        // NullReferenceException and OverflowException, is turned into false.
        if (!work.IsValid || record is null) return false;
        try { record.Validate(); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or WorkspaceRevisionContractException or NullReferenceException or OverflowException
            or JsonException) { return false; }
        var entry = record.Stage.Definition.CatalogEntry;
        // Every allowed domain must be among the catalog entry's target domains, so a binding may
        // narrow the catalog's domains but not add to them.
        return record.Stage.Revision == work.Revision
            && record.Stage.PlanSha256 == work.StagePlanSha256
            && record.Entry.Sha256 == work.StageArtifactSha256
            && record.Entry.Length == work.StageArtifactLength
            && entry.Id == work.ExtractorId && entry.ExecutionFamily == work.ExecutionFamily
            && work.AllowedDomains.All(domain => entry.TargetDomains.Contains(domain, StringComparer.Ordinal));
    }

    public static bool MatchesLease(string tenantId, EnterpriseLeaseGrant lease)
    {
        // A lease without discovery passes only if it does not claim the discovery capability.
        if (lease.Discovery is null) return !HasCapability(lease.RequiredCapabilities);
        var work = lease.Discovery;
        // Rebuilds a work spec from the lease to reuse IsValidWork, passing zero and null for
        // slots the lease lacks. The lease must then match the revision's tenant, workspace and
        // revision ids and the campaign and batch, with attempt at least 1, a set acquisition time
        // and an expiry strictly after it.
        if (!IsValidWork(new EnterpriseCampaignWorkSpec(lease.WorkUnitId, lease.ExtractorId,
                lease.ExecutionFamily, 0, null, lease.RequiredCapabilities,
                lease.OutputBinding, lease.TargetDomain, lease.Input, null, lease.Document,
                null, work, null, lease.Capture))
            || work.Revision.TenantId != tenantId || work.Revision.WorkspaceId != lease.WorkspaceId
            || work.Revision.RevisionId != lease.RevisionId || work.CampaignId != lease.CampaignId
            || work.BatchId != lease.BatchId || lease.AttemptNumber < 1
            || lease.AcquiredAt == default || lease.ExpiresAt <= lease.AcquiredAt
            || lease.WorkspaceRevisionClosure is null) return false;
        // Validate reports failure by throwing, and that becomes false.
        try { lease.WorkspaceRevisionClosure.Validate(); }
        catch (WorkspaceRevisionContractException) { return false; }
        // The stored root and work-input digest must equal the binding's root and a freshly
        // computed digest.
        return lease.WorkspaceRevisionClosure.RevisionRootSha256 == work.RevisionRootSha256
            && lease.WorkspaceRevisionClosure.WorkInputSha256 == ComputeWorkInputSha256(work);
    }

    /// <summary>Same authority binding after the lease has been durably accepted.</summary>
    public static bool MatchesAuthorization(EnterpriseLeaseWorkAuthorization lease)
    {
        if (lease.Discovery is null) return !HasCapability(lease.RequiredCapabilities);
        var work = lease.Discovery;
        // Compares the binding's Revision with the authorization Key directly, and checks the
        // empty document, capture and output slots here instead of through IsValidWork.
        if (!work.IsValid || work.Revision != lease.Key || work.CampaignId != lease.CampaignId
            || work.BatchId != lease.BatchId || work.WorkUnitId != lease.WorkUnitId
            || work.ExtractorId != lease.ExtractorId || work.ExecutionFamily != lease.ExecutionFamily
            || lease.AttemptNumber < 1 || lease.Document is not null || lease.Capture is not null
            || lease.OutputBinding is not null
            || !HasExactCapabilities(work.ExecutionFamily, lease.RequiredCapabilities)
            || lease.WorkspaceRevisionClosure is null) return false;
        try
        {
            // ValidateAndRead returns the closure whose digests are compared, and it throws the
            // contract exception caught below.
            var closure = lease.WorkspaceRevisionClosure.ValidateAndRead();
            return closure.RevisionRootSha256 == work.RevisionRootSha256
                && closure.WorkInputSha256 == ComputeWorkInputSha256(work);
        }
        catch (WorkspaceRevisionContractException) { return false; }
    }

    public static bool MatchesDescriptor(
        EnterpriseDiscoveryWorkBinding work,
        WorkspaceDiscoveryRevisionStageRecord? stage,
        ExtractorCatalogEntry descriptor)
        => MatchesStage(work, stage)
            && WorkspaceDiscoveryRevisionStageContract.SameCatalogEntry(stage!.Stage.Definition.CatalogEntry, descriptor);

    public static WorkspaceRevisionAuthoritativeWorkPlan CreateClosurePlan(
        EnterpriseDiscoveryWorkBinding work,
        WorkspaceDiscoveryRevisionStageRecord? stage,
        IReadOnlyList<string> availableCapabilities,
        bool policyAllowed)
    {
        // Throws unless the stage record agrees with the binding.
        if (!MatchesStage(work, stage)) throw Invalid();
        var files = stage!.Stage.Definition.ExecutionFiles;
        // The content bindings hold every execution file plus the stage entry, sorted by canonical
        // path, and the final list names only the stage entry's path.
        var plan = new WorkspaceRevisionAuthoritativeWorkPlan("discovery",
            ComputeWorkInputSha256(work),
            Kinds("extractor-manifest", "extractor-descriptor"),
            Kinds("script-module"), Kinds("schema"),
            [], [], [], RequiredCapabilities(work.ExecutionFamily),
            availableCapabilities, policyAllowed, true, 4096,
            128L * 1024L * 1024L,
            files.Select(file => new WorkspaceRevisionRequiredContentBinding(
                    file.Path, file.Kind, file.ContentSha256, file.Length))
                .Append(new(stage.Entry.Path, stage.Entry.Kind,
                    stage.Entry.Sha256, stage.Entry.Length))
                .OrderBy(file => file.Path, WorkspaceRevisionPortablePath.CanonicalComparer)
                .ToArray(),
            [stage.Entry.Path]);
        // Also rejects plans whose file lengths plus the stage entry exceed the plan's
        // MaximumExpandedBytes: with the 128 MiB argument, 100 MiB of files plus a 30 MiB stage
        // fails.
        if (plan.Validate().Count != 0
            || files.Sum(file => file.Length) + stage.Entry.Length > plan.MaximumExpandedBytes)
            throw Invalid();
        return plan;

        // Returns the canonically ordered paths of the execution files whose Kind is one of the
        // given kinds.
        string[] Kinds(params string[] kinds) => [.. files
            .Where(file => kinds.Contains(file.Kind, StringComparer.Ordinal))
            .OrderBy(file => file.Path, WorkspaceRevisionPortablePath.CanonicalComparer).Select(file => file.Path)];
    }

    public static bool MatchesClosure(
        EnterpriseDiscoveryWorkBinding work,
        WorkspaceDiscoveryRevisionStageRecord? stage,
        WorkspaceRevisionExactClosure? closure)
    {
        if (!MatchesStage(work, stage) || closure is null) return false;
        try
        {
            closure.Validate();
            // FileCount must be the execution files plus one for the stage entry.
            if (closure.RevisionRootSha256 != work.RevisionRootSha256
                || closure.WorkInputSha256 != ComputeWorkInputSha256(work)
                || closure.FileCount != stage!.Stage.Definition.ExecutionFiles.Count + 1) return false;
            // Duplicate execution paths make ToDictionary throw ArgumentException, which becomes
            // false.
            var files = stage.Stage.Definition.ExecutionFiles.ToDictionary(file => file.Path,
                StringComparer.Ordinal);
            foreach (var entry in closure.Entries)
            {
                if (entry.Path == stage.Entry.Path)
                {
                    // The stage entry must match the signed record exactly and have no
                    // dependencies.
                    if (entry.DeployableKind != stage.Entry.Kind
                        || entry.ContentSha256 != stage.Entry.Sha256
                        || entry.ContentLength != stage.Entry.Length
                        || entry.Dependencies?.Count > 0) return false;
                    continue;
                }
                // A signed catalog must make a closure member authoritative. Filesystem
                // name membership is not authority and redundant member edges are allowed.
                var edges = (entry.Dependencies ?? [])
                    .Where(edge => edge.Mode != "catalog-member")
                    .ToArray();
                // Each other entry must be a listed execution file with the same kind, digest and
                // length. Its remaining edges must all be static without a generated binding, and
                // their paths must equal the expected dependencies in order.
                if (!files.TryGetValue(entry.Path, out var expected)
                    || entry.DeployableKind != expected.Kind
                    || entry.ContentSha256 != expected.ContentSha256
                    || entry.ContentLength != expected.Length
                    || edges.Any(edge => edge.Mode != "static" || edge.GeneratedBinding is not null)
                    || !edges.Select(edge => edge.Path)
                            .SequenceEqual(expected.Dependencies, StringComparer.Ordinal)) return false;
            }
            // The loop passes even when the stage entry is absent, so this final check requires
            // it.
            return closure.Entries.Any(entry => entry.Path == stage.Entry.Path);
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException
                or WorkspaceRevisionContractException)
        {
            return false;
        }
    }

    public static WorkspaceDiscoveryRevisionStageRecord ReadVerifiedStage(
        EnterpriseDiscoveryWorkBinding work,
        WorkspaceRevisionExactClosure closure,
        ReadOnlyMemory<byte> stageBytes)
    {
        // A null work also fails here, since the null-conditional yields null, which is not true.
        if (work?.IsValid != true) throw Invalid();
        // The entry is rebuilt from the binding's digest and length and a path derived from the
        // extractor id, so Read parses the bytes against values the binding fixes.
        var entry = new WorkspaceRevisionProjectedEntry(
            WorkspaceDiscoveryRevisionStageContract.EntryPath(work.ExtractorId),
            "discovery-stage-plan-v1",
            work.StageArtifactSha256, work.StageArtifactLength);
        var record = new WorkspaceDiscoveryRevisionStageRecord(entry,
            WorkspaceDiscoveryRevisionStageContract.Read(entry, stageBytes));
        // The parsed record is returned only if the closure agrees with it.
        if (!MatchesClosure(work, record, closure)) throw Invalid();
        return record;
    }

    /// <summary>
    /// Names are compared ignoring case, so {"a":1,"A":2} counts as a duplicate, and the check
    /// recurses into nested objects and arrays.
    /// </summary>
    private static bool HasDuplicateProperties(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().Select(property => property.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.GetPropertyCount()
            || value.EnumerateObject().Any(property => HasDuplicateProperties(property.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(HasDuplicateProperties),
        _ => false
    };
    /// <summary>
    /// Every failure uses one code and message, so callers cannot tell which check failed.
    /// </summary>
    private static WorkspaceRevisionContractException Invalid() => new(
        "discovery-work-binding-invalid", "The discovery work, signed stage and exact execution closure must agree.", null);
}
