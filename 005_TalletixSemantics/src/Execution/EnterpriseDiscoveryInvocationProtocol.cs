/*
 * Validates a discovery extractor's JSON result header against the records actually returned, and
 * yields either traversal facts or a failure code. Project gathers the top-level object and any
 * evidence, evidenceSummary and metadata objects, then reads each fact under several alias names
 * across all of them. One shared flag marks wrong types or disagreeing values. Qualification,
 * count and traversal checks run in that order, so the first stage that fails names the code.
 */
using System.Text.Json;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryInvocationOutcome(bool Complete, string? FailureCode, EnterpriseDiscoveryTraversalFacts? Traversal);

public static class EnterpriseDiscoveryInvocationProjector
{
    public const int MaximumHeaderBytes = 65_536;

    public static EnterpriseDiscoveryInvocationOutcome Project(string extractorId, long returnedRecords, bool sourceObserved, ReadOnlyMemory<byte> headerBytes)
    {
        // A negative record count or a header that won't parse as a bounded JSON object is
        // rejected before any field is read.
        if (returnedRecords < 0 || !EnterpriseDocumentJson.TryReadObject(headerBytes, MaximumHeaderBytes, 16, 8192, 8192, 128, 128, out JsonElement root)) return Reject("discovery-result-header-invalid");

        var roots = new List<JsonElement> { root };
        // Each section that is present must be an object, and it is searched alongside the top
        // level; an absent one is skipped, but an array, for example, rejects the header.
        foreach (string name in new[] { "evidence", "evidenceSummary", "metadata" })
            if (root.TryGetProperty(name, out JsonElement value))
            {
                if (value.ValueKind != JsonValueKind.Object) return Reject("discovery-result-header-invalid");
                roots.Add(value);
            }

        var a = new Ok(roots);
        string? actualExtractorId = Text(new[] { "extractorId" }, ref a);
        bool? ok = Flag(new[] { "ok", "success" }, ref a);
        string? healthStatus = Talletix.Semantics.Extractors.ExtractorCertificationClassification.NormalizeReportedStatus(Text(new[] { "status", "resultStatus" }, ref a));
        long? reportedItems = Count(new[] { "itemCount", "count" }, ref a);
        // Type errors or conflicts from any earlier read, the item count included, are reported
        // here as not-qualified. The extractor id must match exactly, and ok or success must be
        // literally true.
        if (a.invalid || actualExtractorId != extractorId || ok != true || !Talletix.Semantics.Extractors.ExtractorCertificationClassification.IsHealthy(healthStatus)) return Reject("discovery-extractor-not-qualified");
        // A missing count fails too. With itemCount 3 and 3 returned records the check passes;
        // qualified_empty with 3 records is rejected.
        if (!reportedItems.HasValue || reportedItems.Value != returnedRecords || (healthStatus == "qualified_empty" && returnedRecords != 0)) return Reject("discovery-result-count-mismatch");

        // Completion counts only when explicitly true. Truncation is assumed unless an alias is
        // explicitly false, so a header with no truncation field counts as truncated.
        bool? complete = Flag(new[] { "traversalComplete", "coverageComplete" }, ref a), truncated = Flag(new[] { "truncated", "partial", "resultTruncated", "limitReached", "capped" }, ref a);
        bool? paginationComplete = Flag(new[] { "paginationComplete", "pagesComplete" }, ref a), sectionComplete = Flag(new[] { "sectionTraversalComplete", "sectionsComplete" }, ref a);
        var traversal = new EnterpriseDiscoveryTraversalFacts(
            sourceObserved, complete == true, truncated != false,
            Count(new[] { "pagesVisited", "pageCount", "visitedPages" }, ref a), Count(new[] { "totalPagesObserved", "totalPages", "observedTotalPages" }, ref a),
            Count(new[] { "sectionsVisited", "sectionCount", "visitedSections" }, ref a), Count(new[] { "totalSectionsObserved", "totalSections", "observedTotalSections" }, ref a),
            Count(new[] { "sourceResultCount" }, ref a), Count(new[] { "uniqueItemCount" }, ref a), Count(new[] { "duplicateItemCount" }, ref a));
        // Errors from the traversal reads surface here as traversal-incomplete. An explicit false
        // for pagination or section completion rejects; when those fields are absent, the result
        // contract decides.
        return a.invalid || paginationComplete == false || sectionComplete == false || !EnterpriseDiscoveryResultContract.IsComplete(traversal, returnedRecords)
            ? Reject("discovery-result-traversal-incomplete")
            : new EnterpriseDiscoveryInvocationOutcome(true, null, traversal);
    }

    /// <summary>
    /// Readers take this struct by ref so that an invalid flag set during any read persists for
    /// later checks; a copy would lose it.
    /// </summary>
    private struct Ok
    {
        public List<JsonElement> roots;
        public bool invalid;

        public Ok(List<JsonElement> roots) => this.roots = roots;
    }

    private static EnterpriseDiscoveryInvocationOutcome Reject(string code) => new(false, code, null);

    // Metadata mirrors may agree, but conflicting values fail closed.
    private static IEnumerable<JsonElement> Values(string[] names, ref Ok a) => a.roots.SelectMany(root => root.EnumerateObject().Where(property => names.Contains(property.Name, StringComparer.Ordinal)).Select(property => property.Value));

    /// <summary>
    /// A non-boolean sets invalid, and so does ok true at the top level with success false in
    /// metadata; the last value read is still returned.
    /// </summary>
    private static bool? Flag(string[] names, ref Ok a)
    {
        bool? value = null;
        foreach (JsonElement item in Values(names, ref a))
            if (item.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) a.invalid = true;
            else { bool next = item.GetBoolean(); if (value is not null && next != value.Value) a.invalid = true; value = next; }
        return value;
    }

    /// <summary>
    /// Only non-negative integers that fit a long are accepted: 2.5, -1 or "3" set invalid, while
    /// itemCount 3 with evidence count 3 yields 3.
    /// </summary>
    private static long? Count(string[] names, ref Ok a)
    {
        long? value = null;
        foreach (JsonElement item in Values(names, ref a))
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt64(out long next) || next < 0) a.invalid = true;
            else { if (value is not null && next != value.Value) a.invalid = true; value = next; }
        return value;
    }

    /// <summary>
    /// Values must be JSON strings that are ordinally equal; a null or a number sets invalid.
    /// </summary>
    private static string? Text(string[] names, ref Ok a)
    {
        string? value = null;
        foreach (JsonElement item in Values(names, ref a))
            if (item.ValueKind != JsonValueKind.String) a.invalid = true;
            else { string next = item.GetString()!; if (value is not null && next != value) a.invalid = true; value = next; }
        return value;
    }
}

public sealed record EnterpriseDiscoveryLeaseRenewalRequest(
    EnterpriseLeaseAuthorizationRequest Lease,
    EnterpriseDiscoveryWorkBinding Work, int AttemptNumber, int LeaseSeconds = 120)
{
    /// <summary>
    /// Requires a lease without validation errors, valid work for the lease's tenant, a positive
    /// attempt and exactly 120 seconds; the property is left out of JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => Lease?.Validate().Count == 0 && Work?.IsValid == true && Lease.TenantId == Work.Revision.TenantId && AttemptNumber > 0 && LeaseSeconds == 120;
    /// <summary>
    /// Fixed text keeps the lease and work details out of string output.
    /// </summary>
    public override string ToString() => "Discovery lease renewal (authority omitted)";
}

/// <summary>
/// Reports itself as unconfigured and answers each call with a completed result marked unavailable.
/// </summary>
public sealed class UnavailableEnterpriseDiscoveryLeaseRepository : IEnterpriseDiscoveryLeaseRepository
{
    public bool IsConfigured => false;
    public Task<EnterpriseDiscoveryCompletionReceipt> ReadDiscoveryCompletionAsync(EnterpriseDiscoveryCompletionRequest request, Talletix.Semantics.Audit.OperationalAuditMutationContext audit, CancellationToken token = default) => Task.FromResult(EnterpriseDiscoveryCompletionReceipt.Create(request, "unavailable", null));
    public Task<EnterpriseLeaseMutationResult> RenewDiscoveryLeaseAsync(EnterpriseDiscoveryLeaseRenewalRequest request, Talletix.Semantics.Audit.OperationalAuditMutationContext audit, CancellationToken token = default) => Task.FromResult(new EnterpriseLeaseMutationResult(request.Lease.LeaseId, false, false, "unavailable", null, null));
    public Task<EnterpriseDiscoveryFailureAcceptance> FailDiscoveryLeaseAsync(EnterpriseDiscoveryFailureRequest request, Talletix.Semantics.Audit.OperationalAuditMutationContext audit, CancellationToken token = default) => Task.FromResult(new EnterpriseDiscoveryFailureAcceptance(request.Lease.LeaseId, EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work), request.AttemptNumber, request.ComputeIdentity(), "unavailable"));
}
