/*
 * Builds and checks the canonical binding for one retained-capture work unit. The binding is
 * derived from a discovery work binding and a capture plan, and it is tied to campaigns, leases,
 * lease authorizations and workspace revision closures. Create fills the record from the original
 * binding and the validated plan, checks it with MatchesInput, then round-trips it through Write
 * and Read. ComputeWorkInputSha256 hashes the canonical bytes. BindClosure stores that hash in the
 * closure, and the lease and authorization checks compare against it through
 * MatchesClosureIdentity. The capability helpers keep capture capabilities off work specs that
 * carry no capture binding.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseCaptureWorkBinding(
    string Operation, WorkspaceRevisionKey Revision,
    string RevisionRootSha256,
    string CampaignId,
    string BatchId,
    string WorkUnitId,
    string ExtractorId,
    string ExecutionFamily,
    string TargetDomain,
    string CaptureSha256,
    string PlanSha256,
    string GrantSha256,
    string ConsumerId,
    int ConsumerGeneration,
    string OriginalWorkInputSha256,
    string StagePlanSha256,
    string StageArtifactSha256,
    long StageArtifactLength,
    string CaptureProfile)
{
    /// <summary>
    /// Returns fixed text in place of the record's generated ToString, so logging the record does
    /// not print its hashes, domain or identifiers.
    /// </summary>
    public override string ToString() => "Enterprise capture work (source omitted)";
}

public static partial class EnterpriseCaptureWorkContract
{
    /// <summary>
    /// This value fills the record's Operation member in Create and is also the campaign Kind that
    /// MatchesCampaign requires.
    /// </summary>
    public const string Operation = "talletix.retained-capture.v1";
    public const string Capability = "retained-capture-v1";
    public const string HttpCapability = "retained-http-capture-v1";
    public const string BrowserCapability = "retained-headed-capture-v1";
    /// <summary>
    /// Caps both the canonical output of Write and the input that Read will parse.
    /// </summary>
    public const int MaximumBindingBytes = 8192;
    /// <summary>
    /// Case-sensitive property matching plus disallowing unmapped members means Read rejects JSON
    /// with extra or differently cased properties; MaxDepth bounds nesting.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 4 };

    /// <summary>
    /// Maps a capture profile to its execution family; for example "headed-document-capture-v1"
    /// gives "browser". Any other profile throws, and Create lets that ArgumentException propagate.
    /// </summary>
    public static string Family(string profile) => profile switch
    {
        "http-document-capture-v1" => "api",
        "headed-document-capture-v1" => "browser",
        _ => throw new ArgumentException("Invalid capture profile."),
    };

    /// <summary>
    /// An unknown family yields an empty list, which makes HasExactCapabilities return false
    /// because it requires at least one entry.
    /// </summary>
    public static IReadOnlyList<string> RequiredCapabilities(string family) => family switch
    {
        "api" => [Capability, HttpCapability],
        "browser" => ["browser-domain-policy-v1", "headed-browser-v1", Capability, BrowserCapability],
        _ => [],
    };

    /// <summary>
    /// True if any entry, after trimming and a case-insensitive comparison, is one of the three
    /// capture capabilities. For example " RETAINED-CAPTURE-V1 " counts. Null entries never match.
    /// </summary>
    public static bool HasCapability(IEnumerable<string>? capabilities) => capabilities is not null && capabilities.Any(value =>
        ((ReadOnlySpan<string>)[Capability, HttpCapability, BrowserCapability]).Contains(value?.Trim(), StringComparer.OrdinalIgnoreCase));

    public static bool HasExactCapabilities(string family, IReadOnlyList<string>? capabilities)
    {
        // The counts must be equal and every required value must be present under ordinal
        // comparison. So the four browser capabilities pass in any order, while a duplicate or a
        // fifth entry fails.
        var required = RequiredCapabilities(family);
        return capabilities is not null && required.Count > 0 && capabilities.Count == required.Count &&
            required.All(value => capabilities.Contains(value, StringComparer.Ordinal));
    }

    public static EnterpriseCaptureWorkBinding Create(string capture, int generation, EnterpriseDiscoveryCapturePlan plan, EnterpriseDiscoveryWorkBinding original)
    {
        EnterpriseDiscoveryCaptureContract.Validate(plan);
        // CampaignId is "capture-" plus the capture id, BatchId is "initial" and WorkUnitId is
        // "capture". The original's work input hash is recomputed here and not copied.
        var work = new EnterpriseCaptureWorkBinding(Operation, original.Revision, original.RevisionRootSha256,
            "capture-" + capture, "initial", "capture", original.ExtractorId, Family(plan.Input.Route.CaptureProfile),
            plan.Input.Record.TargetDomain, capture, EnterpriseDiscoveryCaptureContract.Identity(plan), plan.Input.GrantSha256,
            plan.Input.Route.ConsumerId, generation, EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(original),
            original.StagePlanSha256, original.StageArtifactSha256, original.StageArtifactLength, plan.Input.Route.CaptureProfile);
        // Throws if the assembled record disagrees with the plan or the original binding.
        if (!MatchesInput(work, plan, original)) throw Invalid();
        // Write enforces validity and the size cap, and Read enforces an exact canonical
        // round-trip, so the returned instance is exactly what its bytes describe.
        return Read(Write(work));
    }

    /// <summary>
    /// Without a capture binding, the spec must request no capture capability. With one, the spec's
    /// identity fields must mirror the binding, its capabilities must exactly fit the family, and
    /// every input, output, discovery and document field must be empty.
    /// </summary>
    public static bool IsValidWork(EnterpriseCampaignWorkSpec work) => work.Capture is null
        ? !HasCapability(work.RequiredCapabilities)
        : IsValid(work.Capture) && work.WorkUnitId == work.Capture.WorkUnitId && work.ExtractorId == work.Capture.ExtractorId &&
            work.ExecutionFamily == work.Capture.ExecutionFamily && work.TargetDomain == work.Capture.TargetDomain &&
            HasExactCapabilities(work.Capture.ExecutionFamily, work.RequiredCapabilities) && !work.Input.HasValue &&
            work.OutputBinding is null && work.Discovery is null && work.DiscoverySchemas is null && work.Document is null && work.DocumentSchemaUtf8 is null;

    public static bool MatchesCampaign(EnterpriseCaptureWorkBinding work, EnterpriseCampaignCreateRequest request) =>
        IsValid(work) && request.Kind == Operation && request.Key == work.Revision &&
        request.CampaignId == work.CampaignId && request.BatchId == work.BatchId;

    /// <summary>
    /// Hashes the canonical bytes; because Write throws on invalid work, this throws too.
    /// </summary>
    public static string ComputeWorkInputSha256(EnterpriseCaptureWorkBinding work) => WorkspaceRevisionHash.Sha256(Write(work));

    public static bool MatchesInput(EnterpriseCaptureWorkBinding work, EnterpriseDiscoveryCapturePlan plan, EnterpriseDiscoveryWorkBinding? original)
    {
        // The null-conditional check returns false for a null original as well as an invalid one.
        if (!IsValid(work) || original?.IsValid != true) return false;
        try
        {
            // An exception of the caught types from plan validation or hashing becomes false
            // instead of propagating.
            EnterpriseDiscoveryCaptureContract.Validate(plan);
            var route = plan.Input.Route; var job = route.Job;
            // Ties three sources together: the capture work, the original discovery binding, and
            // the plan's route and job. The job must reference the original's work input hash as
            // stored in the work.
            return work.Revision == original.Revision && work.RevisionRootSha256 == original.RevisionRootSha256 && work.ExtractorId == original.ExtractorId &&
                work.OriginalWorkInputSha256 == EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(original) && work.StagePlanSha256 == original.StagePlanSha256 &&
                work.StageArtifactSha256 == original.StageArtifactSha256 && work.StageArtifactLength == original.StageArtifactLength &&
                work.PlanSha256 == EnterpriseDiscoveryCaptureContract.Identity(plan) && work.GrantSha256 == plan.Input.GrantSha256 &&
                work.ConsumerId == route.ConsumerId && work.CaptureProfile == route.CaptureProfile && work.TargetDomain == plan.Input.Record.TargetDomain &&
                job.Revision == original.Revision && route.RevisionRootSha256 == original.RevisionRootSha256 && job.CampaignId == original.CampaignId &&
                job.WorkUnitId == original.WorkUnitId && job.WorkInputSha256 == work.OriginalWorkInputSha256 && route.StagePlanSha256 == work.StagePlanSha256 &&
                route.StageArtifactSha256 == work.StageArtifactSha256;
        }
        catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException) { return false; }
    }

    public static WorkspaceRevisionLeaseClosureBinding BindClosure(EnterpriseCaptureWorkBinding work, EnterpriseDiscoveryCapturePlan plan, EnterpriseDiscoveryWorkBinding original,
        WorkspaceDiscoveryRevisionStageRecord stage, WorkspaceRevisionExactClosure originalClosure)
    {
        if (!MatchesInput(work, plan, original) || !EnterpriseDiscoveryWorkContract.MatchesClosure(original, stage, originalClosure) ||
            !EnterpriseDiscoveryHandoffRouting.Matches(plan.Input.Route, new EnterpriseDiscoveryHandoffPreparation(original, stage))) throw Invalid();
        // The closure content stays the original's, but its work input hash is replaced by the
        // capture binding's hash.
        var closure = originalClosure with { WorkInputSha256 = ComputeWorkInputSha256(work) };
        var exactBytes = WorkspaceRevisionCanonical.WriteExactClosure(closure);
        // The identity records the root hash, the capture work hash, the SHA-256 and length of the
        // exact closure bytes, and the closure's file, expanded-byte and artifact counts.
        return new WorkspaceRevisionLeaseClosureBinding(new WorkspaceRevisionLeaseClosureIdentity(closure.RevisionRootSha256,
            ComputeWorkInputSha256(work), WorkspaceRevisionHash.Sha256(exactBytes), exactBytes.Length, closure.FileCount,
            closure.ExpandedBytes, closure.Artifacts.Count), exactBytes);
    }

    public static bool MatchesClosure(EnterpriseCaptureWorkBinding work, EnterpriseDiscoveryCapturePlan plan, EnterpriseDiscoveryWorkBinding original, WorkspaceDiscoveryRevisionStageRecord stage, WorkspaceRevisionExactClosure closure)
    {
        // Inverse of BindClosure: the closure must carry the capture hash.
        if (!MatchesInput(work, plan, original) || closure is null) return false;
        try
        {
            closure.Validate();
            return closure.WorkInputSha256 == ComputeWorkInputSha256(work) &&
                EnterpriseDiscoveryHandoffRouting.Matches(plan.Input.Route, new EnterpriseDiscoveryHandoffPreparation(original, stage)) &&
                EnterpriseDiscoveryWorkContract.MatchesClosure(original, stage, closure with { WorkInputSha256 = work.OriginalWorkInputSha256 });
        }
        catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException or InvalidOperationException) { return false; }
    }

    public static bool MatchesLease(string tenant, EnterpriseLeaseGrant lease)
    {
        // Rebuilds a campaign work spec from the lease so that the same rules as IsValidWork
        // apply.
        if (!IsValidWork(new EnterpriseCampaignWorkSpec(lease.WorkUnitId, lease.ExtractorId, lease.ExecutionFamily,
            0, default, lease.RequiredCapabilities, lease.OutputBinding, lease.TargetDomain,
            lease.Input, null, lease.Document, null, lease.Discovery, null, lease.Capture))) return false;
        // A lease without capture work needs nothing more once the spec check has passed.
        if (lease.Capture is not { } work) return true;
        // Requires a first or later attempt and a positive lease window. The tenant, workspace,
        // revision, campaign and batch must match, and the closure identity must carry this work's
        // hash.
        return lease.AttemptNumber >= 1 && lease.AcquiredAt != default && lease.ExpiresAt > lease.AcquiredAt &&
            work.Revision.TenantId == tenant && work.Revision.WorkspaceId == lease.WorkspaceId && work.Revision.RevisionId == lease.RevisionId &&
            work.CampaignId == lease.CampaignId && work.BatchId == lease.BatchId && MatchesClosureIdentity(work, lease.WorkspaceRevisionClosure);
    }

    public static bool MatchesAuthorization(EnterpriseLeaseWorkAuthorization lease)
    {
        // Same rule as IsValidWork for non-capture work: no capture capability may be requested.
        if (lease.Capture is null) return !HasCapability(lease.RequiredCapabilities);
        var work = lease.Capture;
        if (!IsValid(work) || lease.Document is not null || lease.Discovery is not null || lease.OutputBinding is not null ||
            lease.AttemptNumber < 1 || lease.ExpiresAt == default || lease.Key != work.Revision || lease.CampaignId != work.CampaignId ||
            lease.BatchId != work.BatchId || lease.WorkUnitId != work.WorkUnitId || lease.ExtractorId != work.ExtractorId ||
            lease.ExecutionFamily != work.ExecutionFamily || !HasExactCapabilities(work.ExecutionFamily, lease.RequiredCapabilities) ||
            !MatchesClosureIdentity(work, lease.WorkspaceRevisionClosure?.Identity)) return false;
        // Reached only after MatchesClosureIdentity succeeded, which needs a non-null identity, so
        // the closure is non-null here. Its exact bytes must also validate and read.
        try { lease.WorkspaceRevisionClosure!.ValidateAndRead(); return true; }
        catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException or JsonException) { return false; }
    }

    private static bool MatchesClosureIdentity(EnterpriseCaptureWorkBinding work, WorkspaceRevisionLeaseClosureIdentity? identity)
    {
        if (identity is null) return false;
        // A failed identity validation yields false.
        try { identity.Validate(); return identity.RevisionRootSha256 == work.RevisionRootSha256 && identity.WorkInputSha256 == ComputeWorkInputSha256(work); }
        catch (WorkspaceRevisionContractException) { return false; }
    }

    public static byte[] Write(EnterpriseCaptureWorkBinding work)
    {
        if (!IsValid(work)) throw Invalid();
        // The size check runs on the canonical bytes after serialization.
        var bytes = EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(work, Json));
        if (bytes.Length > MaximumBindingBytes) throw Invalid();
        return bytes;
    }

    public static EnterpriseCaptureWorkBinding Read(ReadOnlyMemory<byte> bytes)
    {
        // Parses under the byte cap and further structural limits, then deserializes. The input
        // must equal the re-written canonical bytes, so any non-canonical formatting is rejected.
        if (!EnterpriseDocumentJson.TryReadObject(bytes, MaximumBindingBytes, 4, 256, 256, 32, 1, out var element) ||
            JsonSerializer.Deserialize<EnterpriseCaptureWorkBinding>(element, Json) is not { } work ||
            !bytes.Span.SequenceEqual(Write(work))) throw Invalid();
        return work;
    }

    public static bool TryRead(ReadOnlyMemory<byte> bytes, out EnterpriseCaptureWorkBinding? work)
    {
        work = null;
        // Exceptions of the listed types become false, and work stays null.
        try { work = Read(bytes); return true; }
        catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException or JsonException or InvalidOperationException) { return false; }
    }

    private static ArgumentException Invalid() => new("Invalid exact capture work.");
}
