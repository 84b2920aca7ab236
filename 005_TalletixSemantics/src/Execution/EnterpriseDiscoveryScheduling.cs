/*
 * Builds, validates and stores schedule policies for recurring discovery runs from a signed source
 * stage, and turns each due occurrence into a campaign create request. FromSource assembles a
 * policy and checks that it binds back to its stage. Write and TryRead share one canonical byte
 * form, and the SHA-256 of that form is the policy identity carried by jobs. LatestDue finds the
 * latest interval boundary at or before a caller-supplied time. Request turns a matching job into
 * a one-unit campaign, and MatchesPrepared checks a prepared request against that expected one.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryScheduleView(string TenantId, string WorkspaceId, string ExtractorId,
    string Version, bool Enabled, EnterpriseDiscoverySchedulePolicy Policy, DateTimeOffset? NextDueAt);
public sealed record EnterpriseDiscoveryScheduleReceipt(string Status, string Version, string PolicySha256,
    bool Enabled);
public sealed record EnterpriseDiscoveryScheduleDispatch(string Status, string? CampaignId = null,
    DateTimeOffset? DueAt = null, string? CoalescedIntervals = null);

/// <summary>Pure, non-wallclock source schedule contract.</summary>
public static class EnterpriseDiscoveryScheduleContract
{
    /// <summary>
    /// Strict options: unknown members are rejected, names are case-sensitive, required constructor
    /// parameters are enforced and depth stops at 16, with Web defaults for naming.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };

    public const int MaximumBytes = 131072;
    public const int MinimumIntervalSeconds = 60;
    /// <summary>
    /// 2678400 seconds is 31 days, so a cadence runs from one minute up to 31 days.
    /// </summary>
    public const int MaximumIntervalSeconds = 2678400;

    public static EnterpriseDiscoverySchedulePolicy FromSource(
        EnterpriseDiscoveryRoutingSource source,
        string targetDomain,
        IReadOnlyList<string> allowedDomains,
        JsonElement input,
        int intervalSeconds,
        DateTimeOffset firstDueAt,
        CampaignRetryPolicy retryPolicy)
    {
        source.Validate();
        // The normalized input, not the raw element, goes into the policy, so the stored form and
        // the hash are stable.
        if (!EnterpriseDiscoveryWorkContract.TryNormalizeSourceInput(input, out var normalized))
            throw Invalid();
        var stage = source.Stage;
        var policy = new EnterpriseDiscoverySchedulePolicy(1, source.Revision, source.RevisionRootSha256,
            stage.Stage.Definition.CatalogEntry.Id, stage.Stage.Definition.CatalogEntry.ExecutionFamily,
            targetDomain, allowedDomains.ToArray(), stage.Stage.PlanSha256,
            stage.Entry.Sha256, stage.Entry.Length, normalized, intervalSeconds, firstDueAt, retryPolicy);
        // Validation runs before the stage check, so a bad interval or due time fails here even
        // when the stage matches.
        Validate(policy);
        // "review" stands in for the campaign id so the binding can be compared with the stage
        // before any occurrence exists.
        if (!EnterpriseDiscoveryWorkContract.MatchesStage(Binding(policy, "review"), stage))
            throw Invalid();
        return policy;
    }

    public static void Validate(EnterpriseDiscoverySchedulePolicy? policy)
    {
        // FirstDueAt must be a whole UTC second between the Unix epoch and year 9998, and the
        // retry policy must exist and report itself valid.
        if (policy is null || policy.SchemaVersion != 1 || policy.IntervalSeconds is < MinimumIntervalSeconds
            or > MaximumIntervalSeconds || !IsUtcSecond(policy.FirstDueAt)
            || policy.FirstDueAt < DateTimeOffset.UnixEpoch || policy.FirstDueAt.Year > 9998
            || policy.RetryPolicy?.IsValid != true || !Binding(policy, "review").IsValid)
            throw Invalid();
        // Tenant and workspace ids are limited to 128 characters, while extractor ids elsewhere
        // get 256.
        foreach (var value in new[]
                 {
                     policy.Revision.TenantId,
                     policy.Revision.WorkspaceId
                 })
            WorkspaceRevisionText.RequireIdentity(value, 128);
    }

    public static byte[] Write(EnterpriseDiscoverySchedulePolicy policy)
    {
        Validate(policy);
        // Serializing after validation means no invalid policy is ever written, and output over
        // 128 KiB is rejected.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(policy, Json);
        return bytes.Length <= MaximumBytes ? bytes : throw Invalid();
    }

    public static bool TryRead(ReadOnlyMemory<byte> bytes, out EnterpriseDiscoverySchedulePolicy? policy)
    {
        policy = null;
        try
        {
            if (!EnterpriseDocumentJson.TryReadObject(bytes, MaximumBytes, 16, 4096, 32768, 512, 256,
                    out var element)) return false;
            var value = JsonSerializer.Deserialize<EnterpriseDiscoverySchedulePolicy>(element, Json);
            // Only exact canonical bytes are accepted. Reordered properties, extra whitespace or
            // other number spellings fail because Write's output differs, and Write's own
            // validation failures end up in the catch below.
            if (value is null || !bytes.Span.SequenceEqual(Write(value))) return false;
            policy = value;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or InvalidOperationException
            or WorkspaceRevisionContractException) { return false; }
    }

    /// <summary>
    /// Because TryRead accepts only canonical bytes, hashing a read policy gives the same identity
    /// as hashing its stored bytes.
    /// </summary>
    public static string Identity(EnterpriseDiscoverySchedulePolicy policy)
        => WorkspaceRevisionHash.Sha256(Write(policy));

    public static string Confirmation(EnterpriseDiscoverySchedulePolicy policy, string expectedVersion, bool enabled)
    {
        if (EnterpriseDiscoveryTransferContract.Position(expectedVersion) == long.MaxValue) throw Invalid();
        // The digest ties a confirmation to this exact policy identity, the expected version and
        // the chosen action, so reusing it for the other action or another version gives a
        // different value.
        return WorkspaceRevisionWorkInputDigest.Compute("discovery-source-schedule-review-v1",
            Identity(policy), expectedVersion, enabled ? "enable" : "disable");
    }

    public static DateTimeOffset LatestDue(EnterpriseDiscoverySchedulePolicy policy, DateTimeOffset now)
    {
        Validate(policy);
        if (now < policy.FirstDueAt) throw Invalid();
        // Example: FirstDueAt 00:00:00, interval 3600, now 02:30:15 gives 9015 seconds, so steps
        // is 2 and the result is 02:00:00. Since now is not earlier than FirstDueAt, integer
        // division rounds down.
        var steps = (now.ToUnixTimeSeconds() - policy.FirstDueAt.ToUnixTimeSeconds()) / policy.IntervalSeconds;
        return policy.FirstDueAt.AddSeconds(steps * policy.IntervalSeconds);
    }

    public static void ValidateJob(EnterpriseDiscoveryScheduleJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        foreach (var value in new[] { job.TenantId, job.WorkspaceId }) WorkspaceRevisionText.RequireIdentity(value, 128);
        WorkspaceRevisionText.RequireIdentity(job.ExtractorId, 256);
        WorkspaceRevisionHash.RequireSha256(job.PolicySha256);
        // A due time follows the same rules as FirstDueAt, and the version must map to a position
        // of at least 1.
        if (EnterpriseDiscoveryTransferContract.Position(job.Version) < 1 || !IsUtcSecond(job.DueAt)
            || job.DueAt < DateTimeOffset.UnixEpoch || job.DueAt.Year > 9998) throw Invalid();
    }

    public static string OccurrenceIdentity(EnterpriseDiscoveryScheduleJob job)
    {
        ValidateJob(job);
        // The same tenant, workspace, extractor, version, policy hash and due second always give
        // the same digest, so dispatching one occurrence twice yields one campaign id.
        return WorkspaceRevisionWorkInputDigest.Compute("discovery-source-schedule-occurrence-v1",
            job.TenantId, job.WorkspaceId, job.ExtractorId, job.Version, job.PolicySha256,
            job.DueAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
    }

    public static EnterpriseCampaignCreateRequest Request(EnterpriseDiscoverySchedulePolicy policy,
        EnterpriseDiscoveryScheduleJob job)
    {
        Validate(policy); ValidateJob(job);
        // The job must carry this policy's ids and hash, and its due time must fall on the cadence
        // grid. With FirstDueAt 00:00 and interval 3600, a DueAt of 01:30 leaves 5400 % 3600 =
        // 1800 and is rejected.
        if (job.TenantId != policy.Revision.TenantId || job.WorkspaceId != policy.Revision.WorkspaceId
            || job.ExtractorId != policy.ExtractorId || job.PolicySha256 != Identity(policy)
            || job.DueAt < policy.FirstDueAt || ((job.DueAt.ToUnixTimeSeconds()
                - policy.FirstDueAt.ToUnixTimeSeconds()) % policy.IntervalSeconds != 0))
            throw Invalid();
        // The campaign id comes from the occurrence digest, so it is deterministic per occurrence.
        var campaign = "ds-" + OccurrenceIdentity(job);
        var binding = Binding(policy, campaign);
        // Exactly one work unit is built from the binding, with the capabilities its execution
        // family requires, and the retry policy is flattened into string settings.
        return new EnterpriseCampaignCreateRequest(policy.Revision, campaign, binding.BatchId, campaign,
            "talletix.discovery-execution.v1",
            [new EnterpriseCampaignWorkSpec(binding.WorkUnitId, binding.ExtractorId, binding.ExecutionFamily,
                0, null, EnterpriseDiscoveryWorkContract.RequiredCapabilities(binding.ExecutionFamily), null,
                binding.TargetDomain, null, null, null, null, binding, null, null)], RetrySnapshot(policy.RetryPolicy));
    }

    public static bool MatchesPrepared(EnterpriseDiscoverySchedulePolicy policy,
        EnterpriseDiscoveryScheduleJob job, EnterpriseCampaignCreateRequest prepared)
    {
        // Request throws when policy and job disagree, so this method throws in that case rather
        // than returning false.
        var expected = Request(policy, job);
        // The prepared request must validate cleanly, hold exactly one unit with closure and
        // schemas present, and serialize after normalization to the same bytes as the expected
        // request.
        return prepared.Validate().Count == 0 && prepared.WorkUnits.Count == 1
            && prepared.WorkUnits[0].WorkspaceRevisionClosure is not null
            && prepared.WorkUnits[0].DiscoverySchemas is not null
            && JsonSerializer.SerializeToUtf8Bytes(expected.Normalize(), Json).SequenceEqual(
                JsonSerializer.SerializeToUtf8Bytes(prepared.Normalize(), Json));
    }

    /// <summary>
    /// Only the campaign id changes between calls. The schema name and the "scheduled" and
    /// "discovery" values are fixed.
    /// </summary>
    private static EnterpriseDiscoveryWorkBinding Binding(EnterpriseDiscoverySchedulePolicy policy,
        string campaign) => new("talletix.discovery-execution.v1", policy.Revision, policy.RevisionRootSha256,
            campaign, "scheduled", "discovery", policy.ExtractorId, policy.ExecutionFamily, policy.TargetDomain,
            policy.AllowedDomains, policy.StagePlanSha256, policy.StageArtifactSha256, policy.StageArtifactLength,
            policy.SourceInput);

    /// <summary>
    /// All values use invariant culture, and the multiplier uses the round-trip "R" format so its
    /// text parses back to the same double.
    /// </summary>
    private static IReadOnlyDictionary<string, string> RetrySnapshot(CampaignRetryPolicy retry) => new Dictionary<string, string>
    {
        ["execution.retry.maxAttempts"] = retry.MaxAttempts.ToString(CultureInfo.InvariantCulture),
        ["execution.retry.initialBackoffSeconds"] = retry.InitialBackoffSeconds.ToString(CultureInfo.InvariantCulture),
        ["execution.retry.maximumBackoffSeconds"] = retry.MaximumBackoffSeconds.ToString(CultureInfo.InvariantCulture),
        ["execution.retry.multiplier"] = retry.Multiplier.ToString("R", CultureInfo.InvariantCulture),
        ["execution.retry.jitterPercent"] = retry.JitterPercent.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// One second is 10,000,000 ticks, so 12:00:00.5 fails while 12:00:00 passes, and any non-zero
    /// offset fails.
    /// </summary>
    private static bool IsUtcSecond(DateTimeOffset value) => value.Offset == TimeSpan.Zero && value.Ticks % 10_000_000 == 0;

    /// <summary>
    /// Every rejection uses this single message, so callers cannot tell which check failed.
    /// </summary>
    private static ArgumentException Invalid() => new("Source scheduling requires an exact signed source, bounded input, UTC cadence and reviewed retry policy.");
}
