/*
 * Checks the operator-facing messages for discovery source schedules against the caller's tenant,
 * workspace and extractor scope, and serializes and parses them under strict JSON options and size
 * caps. Each check method returns normally or throws the single ArgumentException built by
 * Invalid. Commands, previews, views and receipts are tied together by expected versions, policy
 * hashes and confirmations computed by EnterpriseDiscoveryScheduleContract. Source and history
 * listings come in pages of at most PageSize rows, where a next cursor is allowed only on a full
 * page and must point at that page's last row.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public static class EnterpriseDiscoveryScheduleOperatorContract
{
    /// <summary>
    /// MaximumRequestBytes works out to 131,072 + 2,048 = 133,120 bytes, and MaximumResponseBytes
    /// is 262,144 bytes, which also caps the limit TryRead accepts.
    /// </summary>
    public const int PageSize = 20, MaximumRequestBytes = 128 * 1024 + 2 * 1024, MaximumResponseBytes = 256 * 1024;
    /// <summary>
    /// Tenant and workspace identities are held to 128 characters, while the optional extractor
    /// goes through Id and its 256 limit.
    /// </summary>
    public static void Scope(string tenant, string workspace, string? extractor = null)
    { WorkspaceRevisionText.RequireIdentity(tenant, 128); WorkspaceRevisionText.RequireIdentity(workspace, 128); if (extractor != null)Id(extractor); }
    public static void Proposal(EnterpriseDiscoveryScheduleProposal value)
    {
        // The target domain and each allowed domain must already be in normalized form, so
        // normalizing leaves them unchanged. The allowed list must hold 1 to 256 ordinally
        // distinct entries that include the target. The interval runs from 60 seconds to 2,678,400
        // seconds (31 days), the first due time must pass Second, and the retry policy must be
        // present and valid.
        if (value is null || !CampaignTargetDomain.TryNormalize(value.TargetDomain, out var normalized) || normalized != value.TargetDomain ||
            value.AllowedDomains is null || value.AllowedDomains.Count is < 1 or > 256 || value.AllowedDomains.Distinct(StringComparer.Ordinal).Count() != value.AllowedDomains.Count ||
            value.AllowedDomains.Any(item => !CampaignTargetDomain.TryNormalize(item, out var converted) || item != converted) ||
            !value.AllowedDomains.Contains(value.TargetDomain, StringComparer.Ordinal) ||
            !EnterpriseDiscoveryWorkContract.TryNormalizeSourceInput(value.SourceInput, out _) ||
            value.IntervalSeconds is < 60 or > 2_678_400 || !Second(value.FirstDueAt) || value.RetryPolicy?.IsValid != true) throw Invalid();
    }
    public static void Command(EnterpriseDiscoveryScheduleCommand value, string tenant, string workspace, string extractor)
    {
        Scope(tenant, workspace, extractor); if (value is null)throw Invalid();
        // The policy passes EnterpriseDiscoveryScheduleContract.Write before its revision and
        // extractor are compared with the caller's scope.
        EnterpriseDiscoveryScheduleContract.Write(value.Policy);
        // An expected version of long.MaxValue is refused because Receipt requires the stored
        // version to be exactly one higher.
        if (value.Policy.Revision.TenantId != tenant || value.Policy.Revision.WorkspaceId != workspace || value.Policy.ExtractorId != extractor ||
            EnterpriseDiscoveryTransferContract.Position(value.ExpectedVersion) == long.MaxValue) throw Invalid();
        WorkspaceRevisionHash.RequireSha256(value.Confirmation); WorkspaceRevisionText.RequireIdentity(value.RequestId, 128);
    }
    public static void Preview(EnterpriseDiscoverySchedulePreview value, WorkspaceRevisionKey revision, string extractor, EnterpriseDiscoveryScheduleProposal proposal)
    {
        Scope(revision.TenantId, revision.WorkspaceId, extractor); Id(revision.RevisionId); Proposal(proposal);
        if (value is null || value.SchemaVersion != 1)throw Invalid(); EnterpriseDiscoveryScheduleContract.Write(value.Policy);
        var policy = value.Policy;
        // The proposal is rebuilt from the policy's own fields and compared with the requested
        // one, so the preview cannot describe a different schedule. The confirmation is recomputed
        // with the enable flag set to true, whereas DisableConfirmation passes false.
        if (policy.Revision != revision || policy.ExtractorId != extractor || !SameProposal(proposal,
            new(policy.TargetDomain, policy.AllowedDomains, policy.SourceInput, policy.IntervalSeconds, policy.FirstDueAt, policy.RetryPolicy)) ||
            value.Confirmation != EnterpriseDiscoveryScheduleContract.Confirmation(policy, value.ExpectedVersion, true)) throw Invalid();
    }
    public static void View(EnterpriseDiscoveryScheduleView value, string tenant, string workspace, string extractor)
    {
        Scope(tenant, workspace, extractor); if (value is null || value.TenantId != tenant || value.WorkspaceId != workspace || value.ExtractorId != extractor)throw Invalid();
        var version = EnterpriseDiscoveryTransferContract.Position(value.Version);
        // A view without a policy means no schedule exists, so it must have version 0, be disabled
        // and have no next due time.
        if (value.Policy is null)
        {
            if (version != 0 || value.Enabled || value.NextDueAt.HasValue)throw Invalid(); return;
        }
        var policy = value.Policy; EnterpriseDiscoveryScheduleContract.Write(policy);
        // The next due time must fall on the schedule's grid. For example, with a first due of
        // 1,700,000,000 and an interval of 3,600, 1,700,007,200 passes (7,200 % 3,600 = 0), but
        // 1,700,000,100 is rejected.
        if (version == 0 || policy.Revision.TenantId != tenant || policy.Revision.WorkspaceId != workspace || policy.ExtractorId != extractor || !value.NextDueAt.HasValue || !Second(value.NextDueAt.Value) ||
            value.NextDueAt.Value < policy.FirstDueAt || (value.NextDueAt.Value.ToUnixTimeSeconds() - policy.FirstDueAt.ToUnixTimeSeconds()) % policy.IntervalSeconds != 0)throw Invalid();
    }
    public static void Context(EnterpriseDiscoveryScheduleContext value, string tenant, string workspace, string extractor)
    {
        if (value is null || value.SchemaVersion != 1)throw Invalid(); View(value.Approval, tenant, workspace, extractor);
        // Because && binds tighter than ||, this rejects a published source that has no approved
        // policy, or a disable confirmation that differs from the recomputed one.
        if (value.Approval.Policy is null && value.SourcePublished || value.DisableConfirmation != DisableConfirmation(value.Approval))throw Invalid();
    }
    /// <summary>
    /// The null-forgiving Policy access relies on View having already rejected an enabled view
    /// without a policy. The result is null when nothing can be disabled, or when the version has
    /// no successor.
    /// </summary>
    public static string? DisableConfirmation(EnterpriseDiscoveryScheduleView head) => !head.Enabled || EnterpriseDiscoveryTransferContract.Position(head.Version) == long.MaxValue ? null : EnterpriseDiscoveryScheduleContract.Confirmation(head.Policy!, head.Version, false);
    /// <summary>
    /// A receipt must report the same enabled flag and policy identity as the command and advance
    /// the version by exactly one, so an expected version of 4 requires a receipt version of 5.
    /// </summary>
    public static void Receipt(EnterpriseDiscoveryScheduleReceipt receipt, EnterpriseDiscoveryScheduleCommand command)
    { if (receipt is null || receipt.Status is not ("accepted" or "replayed") || receipt.Enabled != command.Enabled ||
            receipt.PolicySha256 != EnterpriseDiscoveryScheduleContract.Identity(command.Policy) ||
            EnterpriseDiscoveryTransferContract.Position(receipt.Version) != EnterpriseDiscoveryTransferContract.Position(command.ExpectedVersion) + 1)throw Invalid(); }
    /// <summary>
    /// A null cursor is accepted and stands for the first page.
    /// </summary>
    public static void Cursor(EnterpriseDiscoveryScheduleSourceCursor? value)
    { if (value != null) { Id(value.RevisionId); Id(value.ExtractorId); } }
    public static void Sources(EnterpriseDiscoveryScheduleSourcePage value, string tenant, string workspace, EnterpriseDiscoveryScheduleSourceCursor? after)
    {
        Scope(tenant, workspace); Cursor(after); if (value is null || value.SchemaVersion != 1 || value.TenantId != tenant || value.WorkspaceId != workspace || value.Sources is null || value.Sources.Count > PageSize)throw Invalid();
        var seen = new HashSet<EnterpriseDiscoveryScheduleSourceCursor>();
        foreach (var row in value.Sources)
        {
            if (row is null)throw Invalid(); var key = new EnterpriseDiscoveryScheduleSourceCursor(row.RevisionId, row.ExtractorId); Cursor(key);
            var version = EnterpriseDiscoveryTransferContract.Position(row.Version);
            // A row may neither repeat the after cursor it continues from nor duplicate another
            // row's revision and extractor pair on the same page.
            if (key == after || !seen.Add(key)) throw Invalid();
            // Version 0 marks a source that was never scheduled, so it can carry no approval,
            // enabled flag or due time.
            if (version == 0) { if (row.Enabled || row.ApprovedRevisionId != null || row.NextDueAt.HasValue) throw Invalid(); continue; }
            Id(row.ApprovedRevisionId);
            if (!row.NextDueAt.HasValue || !Second(row.NextDueAt.Value)) throw Invalid();
        }
        // A next cursor is allowed only on a page of exactly 20 rows, and it must name the last
        // row's revision and extractor.
        Cursor(value.NextCursor); if (value.NextCursor != null && (value.Sources.Count != PageSize || value.NextCursor != new EnterpriseDiscoveryScheduleSourceCursor(value.Sources[^1].RevisionId, value.Sources[^1].ExtractorId))) throw Invalid();
    }
    public static void HistoryCursor(EnterpriseDiscoveryScheduleHistoryCursor? value)
    { if (value == null)return; if (EnterpriseDiscoveryTransferContract.Position(value.DueUnixSeconds) > new DateTimeOffset(9998, 12, 31, 23, 59, 59, TimeSpan.Zero).ToUnixTimeSeconds()) throw Invalid(); WorkspaceRevisionHash.RequireSha256(value.OccurrenceSha256); }
    /// <summary>
    /// The due time becomes decimal Unix seconds formatted with the invariant culture, so the
    /// cursor text does not depend on the current culture.
    /// </summary>
    public static EnterpriseDiscoveryScheduleHistoryCursor CursorFor(EnterpriseDiscoveryScheduleOccurrence value)=>new(value.DueAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), value.OccurrenceSha256);
    public static void History(EnterpriseDiscoveryScheduleHistoryPage value, string tenant, string workspace, string extractor, EnterpriseDiscoveryScheduleHistoryCursor? after)
    {
        Scope(tenant, workspace, extractor); HistoryCursor(after); if (value is null || value.SchemaVersion != 1 || value.TenantId != tenant || value.WorkspaceId != workspace || value.ExtractorId != extractor || value.Occurrences is null || value.Occurrences.Count > PageSize)throw Invalid();
        var seen = new HashSet<string>(StringComparer.Ordinal); var previous = after;
        foreach (var row in value.Occurrences)
        {
            // The CoalescedIntervals position is computed only for its validation, and the value
            // is discarded.
            if (row is null)throw Invalid(); Id(row.RevisionId); EnterpriseDiscoveryTransferContract.Position(row.CoalescedIntervals);
            var job = new EnterpriseDiscoveryScheduleJob(tenant, workspace, extractor, row.Version, row.PolicySha256, row.DueAt);
            // Each occurrence hash is recomputed from the scope plus the row's version, policy
            // hash and due time. The campaign id must be "ds-" followed by that hash.
            if (row.OccurrenceSha256 != EnterpriseDiscoveryScheduleContract.OccurrenceIdentity(job) || row.CampaignId != "ds-" + row.OccurrenceSha256 || !seen.Add(row.OccurrenceSha256) || row.WorkState is not ("queued" or "leased" or "failed" or "completed" or "cancelled" or "quarantined" or "recovery-required")) throw Invalid();
            // Rows must be strictly descending by due time, then by occurrence hash, starting
            // below the after cursor. After (1000, "b"), the row (1000, "a") passes, but (1000,
            // "c") and (1001, anything) are rejected.
            var cursor = CursorFor(row); if (previous != null && (row.DueAt.ToUnixTimeSeconds() > EnterpriseDiscoveryTransferContract.Position(previous.DueUnixSeconds) || (row.DueAt.ToUnixTimeSeconds() == EnterpriseDiscoveryTransferContract.Position(previous.DueUnixSeconds) && string.CompareOrdinal(row.OccurrenceSha256, previous.OccurrenceSha256) >= 0))) throw Invalid();
            previous = cursor;
        }
        HistoryCursor(value.NextCursor); if (value.NextCursor != null && (value.Occurrences.Count != PageSize || value.NextCursor != CursorFor(value.Occurrences[^1]))) throw Invalid();
    }
    public static byte[] Write<T>(T value)
    {
        // Uses the same strict options that TryRead uses, so written documents can be read back
        // under those rules.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (bytes.Length > MaximumResponseBytes)throw Invalid(); return bytes;
    }
    public static bool TryRead<T>(ReadOnlyMemory<byte> bytes, int maximum, out T? value) where T : class
    {
        // The maximum must lie between 1 and MaximumResponseBytes, and the bytes must pass
        // EnterpriseDocumentJson.TryReadObject's structural limits before deserialization starts.
        // Only the listed exception types become false; any other exception propagates.
        value = null; try { if (maximum is < 1 or > MaximumResponseBytes || !EnterpriseDocumentJson.TryReadObject(bytes, maximum, 16, 32 * 1024, 32 * 1024, 512, 512, out var node)) return false; value = JsonSerializer.Deserialize<T>(node, Json); return value != null; }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or WorkspaceRevisionContractException) { return false; }
    }

    /// <summary>
    /// Web defaults give camelCase names. Names are matched case-sensitively, and unknown members,
    /// missing required constructor parameters or nesting beyond 16 levels cause deserialization to
    /// fail.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, MaxDepth = 16 };
    /// <summary>
    /// Compares the canonical bytes of each serialized proposal, so proposals with equal contents
    /// match even when their domain lists are different instances.
    /// </summary>
    private static bool SameProposal(EnterpriseDiscoveryScheduleProposal a, EnterpriseDiscoveryScheduleProposal b)
        => EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(a, Json)).AsSpan()
            .SequenceEqual(EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(b, Json)));

    /// <summary>
    /// Accepts only UTC values with no fractional second, from the Unix epoch up to the year 9998;
    /// for example, 12:00:00.500Z fails.
    /// </summary>
    private static bool Second(DateTimeOffset value) => value.Offset == TimeSpan.Zero && value.Ticks % TimeSpan.TicksPerSecond == 0 && value >= DateTimeOffset.UnixEpoch && value.Year <= 9998;
    private static void Id(string value) => WorkspaceRevisionText.RequireIdentity(value, 256);

    /// <summary>
    /// Every check throws this same message, so callers cannot tell from it which rule failed.
    /// </summary>
    private static ArgumentException Invalid()=>new("Invalid discovery source scheduling operator contract.");
}
/// <summary>
/// The string form omits the wrapped command and the confirmation.
/// </summary>
public sealed record EnterpriseDiscoveryScheduleRetirementCommand(EnterpriseDiscoveryScheduleCommand Original, string Confirmation) { public override string ToString()=>"Source schedule retirement (original input omitted)"; }
public sealed record EnterpriseDiscoveryScheduleRetirementReceipt(int SchemaVersion, string CommandSha256, string Confirmation, string ReceiptSha256);
