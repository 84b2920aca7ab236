/*
 * Answers paged anomaly queries from a per-query cache and supplies the read, classify and delete
 * steps used to apply retention to the SQLite store. An anomaly query builds every anomaly for a
 * cache key once, under `_anomalyCacheSync`, and later calls with the same key only slice the
 * cached, sorted array. The retention helpers load whole tables newest-first and reduce each
 * stored document's JSON to a few flags: failure, comparable coverage, or unreadable.
 * `ApplyRetentionDeletes` then removes the chosen rows in one transaction. The anomaly cache is
 * cleared only when run stats were deleted.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// SQLite-backed operations/evidence store.
/// </summary>
public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
{
    /// <summary>
    /// The method locks on the instance, as `Dispose` does, and the cache also has its own lock. A
    /// query without an explicit policy uses one derived from the query's own fields, and the cache
    /// key covers both the query and that policy.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public ExtractorRunAnomaliesPage QueryExtractorRunAnomalies(ExtractorRunAnomalyQuery query)
    {
        var policy = query.Policy ?? CreateLegacyAnomalyPolicy(query);
        var cacheKey = CreateAnomalyCacheKey(query, policy);
        AnomalyCacheEntry cacheEntry;
        lock (_anomalyCacheSync)
        {
            if (!_anomalyCache.TryGetValue(cacheKey, out cacheEntry!))
            {
                // Policy.BaselineWindow means preceding history observations. The cache stores
                // that window and the newly observed run so a cached grouping is semantically
                // identical to an uncached one even when history still contains just the run.
                var storedHistoryLimit = Math.Clamp(policy.BaselineWindow + 1, 2, MaxAnomalyHistory);
                var histories = ListAnomalyHistories(query, storedHistoryLimit);
                // Groups where `CreateAnomaly` returns null are dropped. The severity filter
                // compares case-insensitively against the normalized requested severity. The
                // result is ordered by severity rank, highest first, then by extractor id and
                // input signature, ignoring case, so pages stay stable between calls.
                var anomalies = histories
                    .Select(group => CreateAnomaly(group.Group, query, group.Records, policy))
                    .Where(static item => item is not null)
                    .Cast<ExtractorRunAnomaly>()
                    .Where(item => string.IsNullOrWhiteSpace(query.Severity)
                        || string.Equals(item.Severity, Normalize(query.Severity, "unknown"), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(static item => SeverityRank(item.Severity))
                    .ThenBy(static item => item.ExtractorId, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(static item => item.InputSignature, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // The group count is kept before filtering, so a page can report how many groups
                // were examined even when few or none produced anomalies.
                cacheEntry = new AnomalyCacheEntry(histories.Count, anomalies);
                // When the cache reaches its limit it is emptied entirely, not trimmed by one
                // entry, so the next queries all rebuild.
                if (_anomalyCache.Count >= MaxAnomalyCacheEntries)
                    _anomalyCache.Clear();
                _anomalyCache[cacheKey] = cacheEntry;
            }
        }

        // Paging runs outside the cache lock and only reads the cached array. A negative skip
        // counts as zero.
        var skip = Math.Max(0, query.Skip);
        // A take of zero or less falls back to `MaxAnomalyHistory`. Any take is then held within 1
        // to `MaxAnomalyTake`.
        var take = Math.Clamp(query.Take <= 0 ? MaxAnomalyHistory : query.Take, 1, MaxAnomalyTake);
        var page = cacheEntry.Anomalies.Skip(skip).Take(take).ToArray();
        // The has-more flag adds in long so that a skip near `int.MaxValue` cannot overflow.
        // Example: with 25 anomalies, skip 20 and take 10, the page holds 5 items, and 20 + 5 < 25
        // is false.
        return new(cacheEntry.GroupCount, cacheEntry.Anomalies.Count, skip, take,
            (long)skip + page.Length < cacheEntry.Anomalies.Count, page);
    }

    /// <summary>
    /// Returns every pinned collection and key pair. Tuple equality compares the strings ordinally,
    /// so pins differing only in case stay distinct, and duplicate rows collapse to one entry.
    /// </summary>
    private HashSet<(string Collection, string Key)> ReadRetentionPins()
    {
        using var command = _db.CreateCommand("SELECT collection, key FROM operation_retention_pins");
        using var reader = command.ExecuteReader();
        var pins = new HashSet<(string, string)>();
        while (reader.Read())
            pins.Add((reader.GetString(0), reader.GetString(1)));
        return pins;
    }

    /// <summary>
    /// Loads every document, newest first, with key descending as a tie-breaker. Each document
    /// becomes an identity, a run id, a timestamp, a failure flag and a comparable-coverage flag.
    /// </summary>
    private IReadOnlyList<RetentionDocument> ReadRetentionDocuments()
    {
        using var command = _db.CreateCommand("""
SELECT collection, key, data_json, updated_at
FROM operation_documents
ORDER BY updated_at DESC, key DESC
""");
        using var reader = command.ExecuteReader();
        var documents = new List<RetentionDocument>();
        while (reader.Read())
        {
            var collection = reader.GetString(0);
            var key = reader.GetString(1);
            var json = reader.GetString(2);
            // Only JSON parse errors are caught below. The timestamp is parsed before the try
            // block.
            var updatedAt = DateTimeOffset.Parse(reader.GetString(3));
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                var evidence = TryGetObject(root, "evidenceSummary");
                var extractorId = ReadJsonString(root, "extractorId");
                var pipelineId = ReadJsonString(root, "pipelineId");
                // Each field is read under its primary name first and then under a `last`-prefixed
                // fallback. For example, `runId` is used when present as a string, otherwise
                // `lastRunId`.
                var runId = ReadJsonString(root, "runId", "lastRunId");
                var mode = ReadJsonString(root, "mode", "lastMode");
                var status = ReadJsonString(root, "status", "lastStatus");
                var healthState = ReadJsonString(root, "healthState", "lastHealthState");
                // Flags are looked up on the root first and then inside `evidenceSummary`. The
                // first listed name holding a JSON boolean decides the value.
                var traversalComplete = ReadJsonBool(root, evidence, "traversalComplete", "coverageComplete");
                var truncated = ReadJsonBool(root, evidence, "truncated", "partial", "resultTruncated", "limitReached", "capped");
                // The extractor id falls back to the pipeline id. Comparable coverage applies the
                // same test as `IsComparableCoverage`: traversal must be explicitly true, while
                // truncation only has to be absent or false.
                documents.Add(new(collection, key, extractorId ?? pipelineId, runId, updatedAt,
                    IsFailure(status, healthState),
                    string.Equals(mode, "coverage", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(healthState, "healthy", StringComparison.OrdinalIgnoreCase)
                    && traversalComplete == true && truncated != true,
                    false));
            }
            catch (JsonException)
            {
                // Malformed JSON does not stop the scan. The row is kept with no ids, neither
                // failure nor comparable coverage, and the final argument set to true, which
                // happens only on this path.
                documents.Add(new(collection, key, null, null, updatedAt, false, false, true));
            }
        }

        return documents;
    }

    /// <summary>
    /// Every loader in this group reads a whole table newest-first. Ties are broken by the id
    /// column, descending, so the order is deterministic.
    /// </summary>
    private IReadOnlyList<ExtractorRunStat> ReadAllStats()
    {
        using var command = _db.CreateCommand("SELECT * FROM extractor_run_stats ORDER BY observed_at DESC, stat_id DESC");
        using var reader = command.ExecuteReader();
        var stats = new List<ExtractorRunStat>();
        while (reader.Read()) stats.Add(ReadStat(reader));
        return stats;
    }

    private IReadOnlyList<ExtractorCertificationBatchRecord> ReadAllCertificationBatches()
    {
        using var command = _db.CreateCommand("SELECT * FROM extractor_certification_batches ORDER BY updated_at DESC, run_id DESC");
        using var reader = command.ExecuteReader();
        var result = new List<ExtractorCertificationBatchRecord>();
        while (reader.Read()) result.Add(ReadCertificationBatch(reader));
        return result;
    }

    private IReadOnlyList<MonitoringObservationRecord> ReadAllMonitoringObservations()
    {
        using var command = _db.CreateCommand("SELECT * FROM monitoring_observations ORDER BY observed_at DESC, observation_id DESC");
        using var reader = command.ExecuteReader();
        var result = new List<MonitoringObservationRecord>();
        while (reader.Read()) result.Add(ReadMonitoringObservation(reader));
        return result;
    }

    private IReadOnlyList<MonitoringCampaignRecord> ReadAllMonitoringCampaigns()
    {
        using var command = _db.CreateCommand("SELECT * FROM monitoring_campaigns ORDER BY updated_at DESC, campaign_id DESC");
        using var reader = command.ExecuteReader();
        var result = new List<MonitoringCampaignRecord>();
        while (reader.Read()) result.Add(ReadMonitoringCampaign(reader));
        return result;
    }

    private IReadOnlyList<MonitoringFindingRecord> ReadAllMonitoringFindings()
    {
        using var command = _db.CreateCommand("SELECT * FROM monitoring_findings ORDER BY last_observed_at DESC, finding_id DESC");
        using var reader = command.ExecuteReader();
        var result = new List<MonitoringFindingRecord>();
        while (reader.Read()) result.Add(ReadMonitoringFinding(reader));
        return result;
    }

    /// <summary>
    /// The set ignores case, so membership checks match ids regardless of letter case.
    /// </summary>
    private HashSet<string> ReadLatestMonitoringObservationIds()
    {
        using var command = _db.CreateCommand("SELECT observation_id FROM monitoring_latest");
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Issues one count query per run id and sums the results. An empty list gives 0, and a
    /// repeated id is counted once for each time it appears.
    /// </summary>
    private int CountCertificationWorkItems(IReadOnlyList<string> runIds)
    {
        var count = 0;
        foreach (var runId in runIds)
        {
            using var command = _db.CreateCommand("SELECT COUNT(*) FROM extractor_certification_work_items WHERE run_id = @runId");
            command.Parameters.AddWithValue("@runId", runId);
            count += Convert.ToInt32(command.ExecuteScalar());
        }

        return count;
    }

    /// <summary>
    /// Works the same way as the certification count, one query per campaign id, with repeated ids
    /// counted again.
    /// </summary>
    private int CountMonitoringCampaignWorkItems(IReadOnlyList<string> campaignIds)
    {
        var count = 0;
        foreach (var campaignId in campaignIds)
        {
            using var command = _db.CreateCommand("SELECT COUNT(*) FROM monitoring_campaign_work_items WHERE campaign_id = @campaignId");
            command.Parameters.AddWithValue("@campaignId", campaignId);
            count += Convert.ToInt32(command.ExecuteScalar());
        }

        return count;
    }

    /// <summary>
    /// All deletes share one transaction. If any statement throws, the transaction is disposed
    /// without `Commit`, which rolls the whole set back and leaves no partial retention pass.
    /// </summary>
    private void ApplyRetentionDeletes(
        IReadOnlyList<(string Collection, string Key)> documents,
        IReadOnlyList<string> stats,
        IReadOnlyList<string> batches,
        IReadOnlyList<string> monitoringObservations,
        IReadOnlyList<string> monitoringCampaigns,
        IReadOnlyList<string> monitoringFindings)
    {
        using var transaction = _db.Connection.BeginTransaction();
        foreach (var document in documents)
        {
            using var command = _db.CreateCommand("DELETE FROM operation_documents WHERE collection = @collection AND key = @key");
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@collection", document.Collection);
            command.Parameters.AddWithValue("@key", document.Key);
            command.ExecuteNonQuery();
        }

        foreach (var statId in stats)
        {
            using var command = _db.CreateCommand("DELETE FROM extractor_run_stats WHERE stat_id = @statId");
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@statId", statId);
            command.ExecuteNonQuery();
        }

        // Within a batch, its work items are deleted before the batch row for the same run id, so
        // no work item outlives its batch.
        foreach (var runId in batches)
        {
            using (var command = _db.CreateCommand("DELETE FROM extractor_certification_work_items WHERE run_id = @runId"))
            {
                command.Transaction = transaction;
                command.Parameters.AddWithValue("@runId", runId);
                command.ExecuteNonQuery();
            }
            using var batchCommand = _db.CreateCommand("DELETE FROM extractor_certification_batches WHERE run_id = @runId");
            batchCommand.Transaction = transaction;
            batchCommand.Parameters.AddWithValue("@runId", runId);
            batchCommand.ExecuteNonQuery();
        }

        foreach (var findingId in monitoringFindings)
        {
            using var command = _db.CreateCommand("DELETE FROM monitoring_findings WHERE finding_id = @findingId");
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@findingId", findingId);
            command.ExecuteNonQuery();
        }

        foreach (var observationId in monitoringObservations)
        {
            using var command = _db.CreateCommand("DELETE FROM monitoring_observations WHERE observation_id = @observationId");
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@observationId", observationId);
            command.ExecuteNonQuery();
        }

        foreach (var campaignId in monitoringCampaigns)
        {
            using var command = _db.CreateCommand("DELETE FROM monitoring_campaigns WHERE campaign_id = @campaignId");
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@campaignId", campaignId);
            command.ExecuteNonQuery();
        }

        // The anomaly cache is invalidated only after a successful commit, and only when run stats
        // were removed. Other deletions leave cached anomalies in place.
        transaction.Commit();
        if (stats.Count > 0)
            InvalidateAnomalyCache();
    }

    /// <summary>
    /// These collection-name tests ignore case. A latest, result or run collection is recognized
    /// only by the exact names listed.
    /// </summary>
    private static bool IsLatestCollection(string collection) =>
        collection.Equals("extractor-certification-latest", StringComparison.OrdinalIgnoreCase)
        || collection.Equals("pipeline-execution-latest", StringComparison.OrdinalIgnoreCase);

    private static bool IsResultCollection(string collection) =>
        collection.Equals("extractor-certification-results", StringComparison.OrdinalIgnoreCase)
        || collection.Equals("pipeline-execution-results", StringComparison.OrdinalIgnoreCase);

    private static bool IsRunCollection(string collection) =>
        collection.Equals("extractor-certification-runs", StringComparison.OrdinalIgnoreCase)
        || collection.Equals("pipeline-execution-runs", StringComparison.OrdinalIgnoreCase)
        || collection.Equals("pipeline-execution-starts", StringComparison.OrdinalIgnoreCase)
        || collection.Equals("pipeline-execution-handoffs", StringComparison.OrdinalIgnoreCase)
        || collection.Equals("pipeline-execution-actions", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A reservation counts only if it was updated at or after the cutoff and its key carries a
    /// start prefix in the matching collection. Key prefixes are compared with case, while
    /// collection names are not.
    /// </summary>
    private static bool IsUnexpiredPipelineIdempotencyReservation(RetentionDocument document, DateTimeOffset cutoff) =>
        document.UpdatedAt >= cutoff && (
            document.Collection.Equals("pipeline-execution-starts", StringComparison.OrdinalIgnoreCase)
                && document.Key.StartsWith("start:", StringComparison.Ordinal)
            || (document.Collection.Equals("pipeline-execution-actions", StringComparison.OrdinalIgnoreCase)
                && (document.Key.StartsWith("downstream-start:", StringComparison.Ordinal)
                    || document.Key.StartsWith("control-start:", StringComparison.Ordinal))));

    private static bool IsComparableCoverage(ExtractorRunStat item) =>
        string.Equals(item.Mode, "coverage", StringComparison.OrdinalIgnoreCase)
        && string.Equals(item.HealthState, "healthy", StringComparison.OrdinalIgnoreCase)
        && item.TraversalComplete == true
        && item.Truncated != true;

    /// <summary>
    /// Any state other than `completed` is a failure even when health is `healthy`. Completed
    /// observations fall through to the status and health rule.
    /// </summary>
    private static bool IsMonitoringFailure(MonitoringObservationRecord item) =>
        !string.Equals(item.State, "completed", StringComparison.OrdinalIgnoreCase)
        || IsFailure(item.Status, item.HealthState);

    /// <summary>
    /// A non-blank health state decides on its own: anything but `healthy` is a failure. Otherwise
    /// the status decides, where a null status is not a failure and any value outside the five
    /// success names is. Example: status `failed` with health `healthy` is not a failure, while
    /// status `failed` with no health state is.
    /// </summary>
    private static bool IsFailure(string? status, string? healthState)
        => !string.IsNullOrWhiteSpace(healthState)
            ? !string.Equals(healthState, "healthy", StringComparison.OrdinalIgnoreCase)
            : status is not null
                && !status.Equals("qualified", StringComparison.OrdinalIgnoreCase)
                && !status.Equals("qualified_empty", StringComparison.OrdinalIgnoreCase)
                && !status.Equals("succeeded", StringComparison.OrdinalIgnoreCase)
                && !status.Equals("empty", StringComparison.OrdinalIgnoreCase)
                && !status.Equals("completed", StringComparison.OrdinalIgnoreCase);

    private static bool IsTerminalBatchState(string state) =>
        state.Equals("completed", StringComparison.OrdinalIgnoreCase)
        || state.Equals("failed", StringComparison.OrdinalIgnoreCase)
        || state.Equals("cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the named property only when both the root and the property are JSON objects.
    /// Anything else gives null, which `ReadJsonBool` treats as having no evidence section.
    /// </summary>
    private static JsonElement? TryGetObject(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Object
                ? value
                : null;

    /// <summary>
    /// Non-object roots and values that are not strings give null, and the first name holding a
    /// string wins.
    /// </summary>
    private static string? ReadJsonString(JsonElement root, params string[] names)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return null;
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
        }

        return null;
    }

    /// <summary>
    /// The root is always searched before the evidence object, so a root-level boolean overrides
    /// the same flag inside `evidenceSummary`. Null means no listed name held a true or false value
    /// in either place.
    /// </summary>
    private static bool? ReadJsonBool(JsonElement root, JsonElement? evidence, params string[] names)
    {
        foreach (var element in evidence is { } evidenceValue ? new[] { root, evidenceValue } : new[] { root })
        {
            if (element.ValueKind != JsonValueKind.Object)
                continue;
            foreach (var name in names)
            {
                if (element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return value.GetBoolean();
            }
        }

        return null;
    }

    /// <summary>
    /// The lock on the instance makes disposal wait for any running anomaly query on this object.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Dispose() => _db.Dispose();
}
