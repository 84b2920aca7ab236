/*
 * Builds a health view of the workspace's extractors by joining their descriptors with three
 * operations-store collections: runs, results and latest records. ReadCurrentWorkspace reads each
 * collection through Read, which parses documents one at a time with ReadRun or ReadResult and
 * turns unreadable ones into warnings. It then keeps the newest latest record per extractor and
 * derives each item's state in CreateItem. QueryRuns and QueryResults call ReadCurrentWorkspace
 * afresh, then filter its lists in memory and page them. The helpers look up JSON properties
 * without regard to case and cap payload sizes, sample counts and diagnostics using the read
 * options.
 */
using System.Text;
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Extractors;

namespace Talletix.Services;

/// <summary>
/// Derives each extractor's certification health from the run, result and latest documents the
/// certification service writes to the operations store, beside the workspace's extractor
/// descriptors. Latest documents whose extractor is no longer declared are reported as orphans.
/// Every read is bounded by the read options; payloads over the bound are reported truncated and
/// dropped.
/// </summary>
public sealed class ExtractorCertificationHealthService : IExtractorCertificationHealthService
{
    /// <summary>
    /// Upper bound for one query page; a larger Take is clamped to this.
    /// </summary>
    private const int MaxTake = 1000;

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IExtractorDescriptorService _descriptors;

    public ExtractorCertificationHealthService(IMcpWorkspaceServices workspaceServices, IExtractorDescriptorService descriptors)
    {
        _workspaceServices = workspaceServices;
        _descriptors = descriptors;
    }

    /// <summary>
    /// Passing null uses the default options. The time is taken once, so every staleness check in
    /// one read compares against the same instant.
    /// </summary>
    public ExtractorCertificationHealthReadResult ReadCurrentWorkspace(ExtractorCertificationHealthReadOptions options = null!)
    {
        options ??= ExtractorCertificationHealthReadOptions.Default;
        var now = DateTimeOffset.UtcNow;
        var workspace = _workspaceServices.CurrentWorkspace;
        var operations = _workspaceServices.Operations;
        var diagnostics = new List<ExtractorCertificationDiagnostic>();
        if (workspace is null)
        {
            diagnostics.Add(new(ExtractorCertificationDiagnosticSeverity.Warning, "Workspace is not open."));
            // Without a workspace, no descriptors or history are read, all counts are zero and the
            // lists are empty.
            return new(null, null, false, operations is not null, now, options.StaleAfter, 0, 0, 0, 0, 0, [], [], [], diagnostics);
        }

        var load = _descriptors.LoadCurrentWorkspace();
        // A closed store only adds a warning. The reads below then return empty lists and the
        // counts return zero, so every descriptor still appears, as never certified unless it is
        // deprecated or not certifiable.
        if (operations is null)
            diagnostics.Add(new(ExtractorCertificationDiagnosticSeverity.Warning, "The operations store is not open; certification history is unavailable."));

        // Each collection is read separately, and each read is bounded by MaxRecordsPerCollection.
        var runs = Read(operations, ExtractorCertificationStoreCollections.Runs, options, diagnostics, ReadRun);
        var results = Read(operations, ExtractorCertificationStoreCollections.Results, options, diagnostics, ReadResult);
        var latest = Read(operations, ExtractorCertificationStoreCollections.Latest, options, diagnostics, ReadResult);
        // Latest records are grouped by extractor id without regard to case, and the one with the
        // newest TestedAt is kept. The default comparer sorts a null TestedAt below any date, so
        // for ids "a" and "A" with times null and yesterday, yesterday's record wins.
        var latestById = latest.GroupBy(record => record.ExtractorId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(record => record.TestedAt).First(), StringComparer.OrdinalIgnoreCase);

        var items = new List<ExtractorCertificationHealthRecord>();
        foreach (var descriptor in load.Extractors)
        {
            // Descriptor issues are attached to the item whose id matches, and their severity is
            // cast by numeric value between the two enums.
            var issues = load.Issues.Where(issue => string.Equals(issue.ExtractorId, descriptor.Id, StringComparison.OrdinalIgnoreCase))
                .Select(issue => new ExtractorCertificationDiagnostic((ExtractorCertificationDiagnosticSeverity)issue.Severity, issue.Message, descriptor.Id, Field: issue.Field))
                .ToArray();
            items.Add(CreateItem(descriptor.Id, descriptor, latestById.GetValueOrDefault(descriptor.Id), issues, options, now));
        }

        // An orphan is a latest record whose extractor id matches no descriptor. It still becomes
        // an item, with no descriptor, so its last result stays visible.
        var orphans = latestById.Values.Where(record => load.Extractors.All(descriptor => !string.Equals(descriptor.Id, record.ExtractorId, StringComparison.OrdinalIgnoreCase))).ToArray();
        foreach (var record in orphans)
        {
            var issue = new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Warning,
                $"Certification record for '{record.ExtractorId}' has no extractor descriptor.", record.ExtractorId, record.RunId, record.Key, record.Collection);
            // The orphan warning goes both to the workspace diagnostics and to the item itself.
            diagnostics.Add(issue);
            items.Add(CreateItem(record.ExtractorId, null, record, [issue], options, now));
        }

        // Descriptor issues with no extractor id apply to the whole workspace and are reported
        // only at this level.
        diagnostics.AddRange(load.Issues.Where(issue => issue.ExtractorId is null)
            .Select(issue => new ExtractorCertificationDiagnostic((ExtractorCertificationDiagnosticSeverity)issue.Severity, issue.Message, Field: issue.Field)));
        // The three counts cover the store's full collections, not just the records read, so they
        // can exceed the lists when MaxRecordsPerCollection cuts a read short or when documents
        // were unreadable. Results and latest records are merged into one list with the newest
        // TestedAt first, and the diagnostics are cut to MaxDiagnostics.
        return new(workspace.Name, workspace.RootPath, true, operations is not null, now, options.StaleAfter, load.Extractors.Count,
            Count(operations, ExtractorCertificationStoreCollections.Runs), Count(operations, ExtractorCertificationStoreCollections.Results),
            Count(operations, ExtractorCertificationStoreCollections.Latest), orphans.Length,
            items.OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase).ToArray(),
            runs.OrderByDescending(run => run.StartedAt).ToArray(),
            results.Concat(latest).OrderByDescending(result => result.TestedAt).ToArray(),
            diagnostics.Take(Math.Max(0, options.MaxDiagnostics)).ToArray());
    }

    public ExtractorCertificationRunHistoryQueryResult QueryRuns(ExtractorCertificationRunHistoryQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Every query reloads the full health view; a null ReadOptions falls back to the defaults
        // inside ReadCurrentWorkspace.
        var health = ReadCurrentWorkspace(query.ReadOptions!);
        // A run matches an extractor when it certified only that extractor or wrote a result for it.
        var filtered = health.Runs.Where(run =>
                (query.ExtractorId is null || string.Equals(run.ExtractorId, query.ExtractorId, StringComparison.OrdinalIgnoreCase) ||
                    health.Results.Any(result => result.RunId == run.RunId && string.Equals(result.ExtractorId, query.ExtractorId, StringComparison.OrdinalIgnoreCase))) &&
                Matches(run.RunId, query.RunId) && Matches(run.SourceKind, query.SourceKind) && Matches(run.Origin, query.Origin) &&
                Matches(run.PipelineRunId, query.PipelineRunId) && Matches(run.PipelineId, query.PipelineId) &&
                Contains(query.Search, run.RunId, run.Mode, run.ExtractorId, run.PipelineId))
            .Select(run => query.IncludeDiagnostics ? run : run with { Diagnostics = [] })
            .ToArray();
        // Skip below zero becomes zero, and Take is held between 1 and MaxTake, so a Take of 0
        // returns one run and a Take of 5000 returns 1000.
        var (skip, take) = (Math.Max(0, query.Skip), Math.Clamp(query.Take, 1, MaxTake));
        var page = filtered.Skip(skip).Take(take).ToArray();
        // The long cast keeps skip plus page length from overflowing when Skip is near
        // int.MaxValue. With 25 matches, Skip 20 and Take 10, the page has 5 runs and HasMore is
        // false, because 25 is not below 25.
        return new(health, health.Runs.Count, filtered.Length, skip, take, (long)skip + page.Length < filtered.Length, page);
    }

    public ExtractorCertificationResultHistoryQueryResult QueryResults(ExtractorCertificationResultHistoryQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var health = ReadCurrentWorkspace(query.ReadOptions!);
        // RecordKind chooses the pool by the collection each record came from, and any other kind
        // keeps both collections. The pool size is reported as the total before the remaining
        // filters apply.
        var pool = health.Results.Where(result => query.RecordKind switch
        {
            ExtractorCertificationResultRecordKind.Result => result.Collection == ExtractorCertificationStoreCollections.Results,
            ExtractorCertificationResultRecordKind.Latest => result.Collection == ExtractorCertificationStoreCollections.Latest,
            _ => true
        }).ToArray();
        // A null EligibleForExtractorLatest leaves that flag unfiltered. Diagnostics are stripped
        // from each record unless the query asks for them.
        var filtered = pool.Where(result =>
                Matches(result.ExtractorId, query.ExtractorId) && Matches(result.RunId, query.RunId) && Matches(result.Status, query.Status) &&
                Matches(result.HealthState, query.HealthState) && Matches(result.SourceKind, query.SourceKind) && Matches(result.Origin, query.Origin) &&
                Matches(result.PipelineRunId, query.PipelineRunId) && Matches(result.PipelineId, query.PipelineId) &&
                (query.EligibleForExtractorLatest is null || result.EligibleForExtractorLatest == query.EligibleForExtractorLatest) &&
                Contains(query.Search, result.ExtractorId, result.RunId, result.Status, result.ErrorClass, result.ErrorMessage))
            .Select(result => query.IncludeDiagnostics ? result : result with { Diagnostics = [] })
            .ToArray();
        // Paging uses the same clamping and HasMore rule as QueryRuns.
        var (skip, take) = (Math.Max(0, query.Skip), Math.Clamp(query.Take, 1, MaxTake));
        var page = filtered.Skip(skip).Take(take).ToArray();
        return new(health, query.RecordKind, pool.Length, filtered.Length, skip, take, (long)skip + page.Length < filtered.Length, page);
    }

    /// <summary>
    /// Health in order: a deprecated or uncertifiable descriptor decides alone; no latest record is
    /// never certified; a healthy record older than StaleAfter is stale; otherwise the stored health
    /// state, with anything unrecognised reported as unknown.
    /// </summary>
    private static ExtractorCertificationHealthRecord CreateItem(
        string id,
        ExtractorDescriptorRecord? descriptor,
        ExtractorCertificationResultRecord? latest,
        IReadOnlyList<ExtractorCertificationDiagnostic> diagnostics,
        ExtractorCertificationHealthReadOptions options,
        DateTimeOffset now)
    {
        // The deprecated check is an exact, case-sensitive match on "deprecated". Staleness needs
        // a TestedAt, so a healthy record without one stays healthy. With a StaleAfter of 7 days,
        // a healthy record tested 10 days before now is stale, while one tested 3 days before
        // stays healthy.
        var state = descriptor?.Maturity is "deprecated" ? ExtractorCertificationHealthStates.Deprecated
            : descriptor is { Certifiable: false } ? ExtractorCertificationHealthStates.NotCertifiable
            : latest is null ? ExtractorCertificationHealthStates.NeverCertified
            : latest.HealthState == ExtractorCertificationHealthStates.Healthy && latest.TestedAt is { } tested && now - tested > options.StaleAfter ? ExtractorCertificationHealthStates.Stale
            : latest.HealthState is ExtractorCertificationHealthStates.Healthy or ExtractorCertificationHealthStates.Broken or ExtractorCertificationHealthStates.Inconclusive
                ? latest.HealthState : ExtractorCertificationHealthStates.Unknown;
        // Without a descriptor, the label falls back to the id and the item is marked as an
        // orphan. Without a latest record, source, origin and rollup reason take the standalone
        // certification defaults and eligibility is true. The certification key joins run id and
        // extractor id with a colon, and the item's own issues come before the record's
        // diagnostics.
        return new ExtractorCertificationHealthRecord(
            id, descriptor?.Label ?? id, descriptor?.Description ?? string.Empty, descriptor?.WorkflowName ?? string.Empty,
            descriptor?.WorkerQueueName ?? string.Empty, descriptor?.Maturity ?? string.Empty, descriptor?.Certifiable ?? false,
            descriptor is not null, descriptor is null, state, latest?.Mode ?? string.Empty, latest?.Status ?? string.Empty,
            latest?.RunId ?? string.Empty, latest is null ? string.Empty : $"{latest.RunId}:{latest.ExtractorId}",
            latest?.TestedAt, latest?.ValidatedAt, latest?.BrokenAt, latest?.InconclusiveAt, latest?.ItemCount,
            latest?.ActionNeeded ?? string.Empty, latest?.ErrorClass ?? string.Empty, latest?.ErrorMessage ?? string.Empty,
            latest?.InputSummary ?? ExtractorCertificationJsonPayload.Empty, latest?.ItemSamples ?? [],
            latest?.EvidenceSummary ?? ExtractorCertificationJsonPayload.Empty, diagnostics.Concat(latest?.Diagnostics ?? []).ToArray(),
            latest?.SourceKind ?? ExtractorCertificationSourceKinds.StandaloneCertification, latest?.Origin ?? ExtractorCertificationOrigins.Extractor,
            latest?.PipelineRunId, latest?.PipelineId, latest?.PipelineStageId, latest?.EligibleForExtractorLatest ?? true,
            latest?.LatestRollupReason ?? ExtractorCertificationLatestRollupReasons.StandaloneCertification,
            DiscoveryStage: latest?.DiscoveryStage, LinkedStages: latest?.LinkedStages);
    }

    private static List<T> Read<T>(
        IOperationsRepository? operations,
        string collection,
        ExtractorCertificationHealthReadOptions options,
        List<ExtractorCertificationDiagnostic> diagnostics,
        Func<OperationDocument, JsonElement, ExtractorCertificationHealthReadOptions, T> read)
    {
        var records = new List<T>();
        if (operations is null) return records;
        // At least one document is requested even when MaxRecordsPerCollection is zero or
        // negative.
        foreach (var document in operations.ListDocuments(collection, 0, Math.Max(1, options.MaxRecordsPerCollection)))
        {
            try
            {
                // Each document is parsed and read on its own, so a bad document affects only
                // itself.
                using var json = JsonDocument.Parse(document.DataJson);
                records.Add(read(document, json.RootElement, options));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                // JSON, format and invalid-operation errors skip only this record and leave a
                // warning naming its key and collection. Examples are a missing extractorId, an
                // unparsable date and a non-integer item count. Other exceptions propagate.
                diagnostics.Add(new(ExtractorCertificationDiagnosticSeverity.Warning, $"Unreadable certification record: {ex.Message}",
                    RecordKey: document.Key, Collection: collection));
            }
        }
        return records;
    }

    private static ExtractorCertificationRunRecord ReadRun(OperationDocument document, JsonElement json, ExtractorCertificationHealthReadOptions options)
    {
        var requested = Get(json, "selection");
        // A run gets an extractor id from its selection only when the selection lists exactly one
        // selector value, so ["a","b"] gives none. A number among the values makes GetString throw
        // InvalidOperationException, which Read turns into a warning.
        var selected = requested is { ValueKind: JsonValueKind.Object } selection && Get(selection, "selectorValues") is { ValueKind: JsonValueKind.Array } values
            ? values.EnumerateArray().Select(value => value.GetString()).ToArray() : [];
        // A missing runId falls back to the document key, and the eligibility flag defaults to
        // true when it is absent or not a boolean.
        return new ExtractorCertificationRunRecord(
            document.Key, Text(json, "schemaVersion") ?? string.Empty, Text(json, "runId") ?? document.Key, Text(json, "mode") ?? string.Empty,
            Date(json, "startedAt"), Date(json, "finishedAt"), Payload(Get(json, "inputSummary"), options.MaxPayloadBytes),
            Payload(requested, options.MaxPayloadBytes), Payload(Get(json, "countsByStatus"), options.MaxPayloadBytes),
            Payload(Get(json, "countsByHealthState"), options.MaxPayloadBytes), Payload(Get(json, "exportPaths"), options.MaxPayloadBytes),
            Diagnostics(json, document, options),
            Text(json, "sourceKind") ?? ExtractorCertificationSourceKinds.StandaloneCertification, Text(json, "origin") ?? ExtractorCertificationOrigins.Extractor,
            Text(json, "pipelineRunId"), Text(json, "pipelineId"), Text(json, "pipelineStageId"), Bool(json, "eligibleForExtractorLatest") ?? true,
            Text(json, "latestRollupReason") ?? ExtractorCertificationLatestRollupReasons.StandaloneCertification,
            selected.Length == 1 ? selected[0] : null, PlanHash: Text(json, "planHash"));
    }

    private static ExtractorCertificationResultRecord ReadResult(OperationDocument document, JsonElement json, ExtractorCertificationHealthReadOptions options)
    {
        // finishedAt is read once because it also stands in for a missing lastVerifiedAt.
        var finishedAt = Date(json, "finishedAt");
        // Only the first MaxSamples samples are kept, and each one is capped at MaxSampleBytes
        // separately.
        var samples = Get(json, "itemSamples") is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Take(Math.Max(0, options.MaxSamples)).Select(sample => Payload(sample, options.MaxSampleBytes)).ToArray()
            : [];
        // A missing or blank extractorId throws FormatException, which Read reports and skips, so
        // every returned result names an extractor. A missing healthState reads as unknown. An
        // absent discoveryStage or linkedStages stays null, while a present one, even JSON null,
        // becomes a payload that may be empty.
        return new ExtractorCertificationResultRecord(
            document.Key, document.Collection, Text(json, "schemaVersion") ?? string.Empty, Text(json, "runId") ?? string.Empty,
            Text(json, "extractorId") ?? throw new FormatException("The record names no extractorId."), Text(json, "mode") ?? string.Empty,
            Text(json, "status") ?? string.Empty, Text(json, "healthState") ?? ExtractorCertificationHealthStates.Unknown,
            Date(json, "startedAt"), finishedAt, Date(json, "lastVerifiedAt") ?? finishedAt, Date(json, "lastSuccessfulAt"),
            Date(json, "lastFailedAt"), Date(json, "lastInconclusiveAt"), Get(json, "itemCount") is { ValueKind: JsonValueKind.Number } count ? count.GetInt32() : null,
            Text(json, "actionNeeded"), Text(json, "errorClass"), Text(json, "errorMessage"),
            Payload(Get(json, "inputSummary"), options.MaxPayloadBytes), samples, Payload(Get(json, "evidenceSummary"), options.MaxPayloadBytes),
            Diagnostics(json, document, options),
            Text(json, "sourceKind") ?? ExtractorCertificationSourceKinds.StandaloneCertification, Text(json, "origin") ?? ExtractorCertificationOrigins.Extractor,
            Text(json, "pipelineRunId"), Text(json, "pipelineId"), Text(json, "pipelineStageId"), Bool(json, "eligibleForExtractorLatest") ?? true,
            Text(json, "latestRollupReason") ?? ExtractorCertificationLatestRollupReasons.StandaloneCertification,
            Get(json, "discoveryStage") is { } discovery ? Payload(discovery, options.MaxPayloadBytes) : null,
            Get(json, "linkedStages") is { } linked ? Payload(linked, options.MaxPayloadBytes) : null);
    }

    /// <summary>
    /// Non-object entries are skipped, and at most MaxDiagnostics are kept per record. A missing or
    /// unrecognised severity reads as Info. Message and field come from the entry, while extractor
    /// id and run id come from the enclosing record.
    /// </summary>
    private static IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics(JsonElement json, OperationDocument document, ExtractorCertificationHealthReadOptions options) =>
        Get(json, "diagnostics") is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Take(Math.Max(0, options.MaxDiagnostics))
                .Select(item => new ExtractorCertificationDiagnostic(
                    Enum.TryParse<ExtractorCertificationDiagnosticSeverity>(Text(item, "severity"), true, out var severity) ? severity : ExtractorCertificationDiagnosticSeverity.Info,
                    Text(item, "message") ?? string.Empty, Text(json, "extractorId"), Text(json, "runId"), document.Key, document.Collection, Text(item, "field")))
                .ToArray()
            : [];

    private static ExtractorCertificationJsonPayload Payload(JsonElement? value, int maxBytes)
    {
        // An absent property and JSON null both give the shared empty payload.
        if (value is not { } element || element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return ExtractorCertificationJsonPayload.Empty;
        // Size is the UTF-8 byte count of the raw JSON text. Over the limit, the content is
        // dropped but the size is kept, so with maxBytes 100 a 250-byte value gives no content,
        // size 250 and truncated true. Kept content is cloned so it outlives the JsonDocument that
        // Read disposes.
        var bytes = Encoding.UTF8.GetByteCount(element.GetRawText());
        return bytes > maxBytes ? new(null, bytes, true) : new(element.Clone(), bytes, false);
    }

    /// <summary>Property names are matched without regard to case, so camel and Pascal case documents both read.</summary>
    private static JsonElement? Get(JsonElement json, string name)
    {
        // A non-object element has no properties, so a lookup on it gives null instead of
        // throwing. The scan is linear, and the first name that matches in any case wins.
        if (json.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in json.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return null;
    }

    /// <summary>
    /// Blank strings read as null, and other values are returned as stored, without trimming.
    /// </summary>
    private static string? Text(JsonElement json, string name) =>
        Get(json, name) is { ValueKind: JsonValueKind.String } value && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;

    /// <summary>
    /// Only the true and false literals count, so "true" as a string reads as null.
    /// </summary>
    private static bool? Bool(JsonElement json, string name) =>
        Get(json, name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } value ? value.GetBoolean() : null;

    /// <summary>
    /// Non-string values read as null, but a string that is not a valid date throws
    /// FormatException, and Read then drops the whole record.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement json, string name) =>
        Get(json, name) is { ValueKind: JsonValueKind.String } value ? value.GetDateTimeOffset() : null;

    /// <summary>
    /// Counts the whole collection in the store, or returns 0 when the store is closed.
    /// </summary>
    private static int Count(IOperationsRepository? operations, string collection) => operations?.CountDocuments(collection) ?? 0;

    /// <summary>
    /// A blank filter matches everything. The filter is trimmed but the value is not, and a null
    /// value never matches a non-blank filter.
    /// </summary>
    private static bool Matches(string? value, string? filter) =>
        string.IsNullOrWhiteSpace(filter) || string.Equals(value, filter.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank search matches everything. Otherwise, a record matches when any field contains the
    /// trimmed text in any case, and null fields are ignored.
    /// </summary>
    private static bool Contains(string? search, params string?[] values) =>
        string.IsNullOrWhiteSpace(search) || values.Any(value => value?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true);
}
