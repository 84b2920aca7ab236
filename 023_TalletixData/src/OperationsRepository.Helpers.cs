/*
 * Static helpers shared by the repository's operations queries. They turn legacy anomaly query
 * thresholds into an extractor history policy, sort runs into baseline candidates or ignored runs
 * with a readable reason, rank severities and take medians, and check and normalize caller input
 * such as collections, JSON payloads and source kinds. IsBaselineCandidate and GetIgnoredRunReason
 * test the same mode, health, status, truncation and traversal rules, so a change to one should be
 * mirrored in the other. The SQLite reader helpers map DBNull to null, and the only shared state
 * is a read-only collection whitelist.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talletix.Data
{
    /// <summary>SQLite-backed extractor operational metadata.</summary>
    public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
    {
        /// <summary>
        /// Matching ignores case, so "Pipeline-Execution-Runs" is accepted, but
        /// RequireSupportedCollection returns the caller's trimmed spelling rather than the casing
        /// listed here.
        /// </summary>
        private static readonly HashSet<string> SupportedDocumentCollections = new(StringComparer.OrdinalIgnoreCase)
        {
            "extractor-certification-runs",
            "extractor-certification-results",
            "extractor-certification-latest",
            "pipeline-execution-runs",
            "pipeline-execution-results",
            "pipeline-execution-latest",
            "pipeline-execution-starts",
            "pipeline-execution-handoffs",
            "pipeline-execution-actions"
        };

        private static ExtractorHistoryPolicy CreateLegacyAnomalyPolicy(ExtractorRunAnomalyQuery query)
        {
            // For example, DropRatio 0.7 gives a 30 percent drop threshold and SpikeRatio 1.5
            // gives 50 percent; a DropRatio above 1 or a SpikeRatio below 1 is floored at 0.
            var dropThreshold = Math.Clamp((1d - query.DropRatio) * 100d, 0d, 100d);
            var spikeThreshold = Math.Max(0d, (query.SpikeRatio - 1d) * 100d);
            // Copies the built-in policy and overrides only the thresholds; the error drop percent
            // is kept at least as high as both the built-in value and the requested warning
            // threshold.
            return ExtractorHistoryPolicy.BuiltIn with
            {
                BaselineWindow = Math.Clamp(query.HistoryWindow, 1, MaxAnomalyHistory),
                MinHealthyRuns = Math.Clamp(query.MinBaselineRuns, 1, MaxAnomalyHistory),
                DropWarningPercent = dropThreshold,
                DropWarningMinItems = Math.Max(0, query.MinAbsoluteDelta),
                DropErrorPercent = Math.Max(ExtractorHistoryPolicy.BuiltIn.DropErrorPercent, dropThreshold),
                DropErrorMinItems = Math.Max(0, query.MinAbsoluteDelta),
                SpikeWarningPercent = spikeThreshold,
                SpikeWarningMinItems = Math.Max(0, query.MinAbsoluteDelta),
                Sources =
                [
                    new ExtractorHistoryPolicySource("request", "legacy-thresholds", null)
                ],
                FallbackReasons = Array.Empty<string>()
            };
        }

        private static string GetEffectiveAnomalySourceKind(ExtractorRunAnomalyQuery query)
        {
            // An explicit source kind always wins; otherwise "certification" is the default only
            // when no pipeline id is given, and a pipeline id yields null.
            if (!string.IsNullOrWhiteSpace(query.SourceKind))
                return query.SourceKind!;

            return string.IsNullOrWhiteSpace(query.PipelineId) ? "certification" : null!;
        }

        /// <summary>
        /// Because IsStrongComparableRun already demands coverage mode, a run can only be a
        /// candidate when the latest run is also in coverage mode.
        /// </summary>
        private static bool IsBaselineCandidate(ExtractorRunStat item, ExtractorRunStat latest, bool requireTraversalComplete)
            => IsStrongComparableRun(item, requireTraversalComplete)
               && item.ItemCount.HasValue
               && string.Equals(item.Mode, latest.Mode, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Mode and health compare case-insensitively, but status matching is case-sensitive; a
        /// null Truncated passes, while a null TraversalComplete fails whenever completion is
        /// required.
        /// </summary>
        private static bool IsStrongComparableRun(ExtractorRunStat item, bool requireTraversalComplete)
            => string.Equals(item.Mode, "coverage", StringComparison.OrdinalIgnoreCase)
               && string.Equals(item.HealthState, "healthy", StringComparison.OrdinalIgnoreCase)
               && item.Status is "succeeded" or "empty" or "qualified" or "qualified_empty"
               && item.Truncated != true
               && (!requireTraversalComplete || item.TraversalComplete == true);

        private static ExtractorRunAnomalyIgnoredRun CreateIgnoredRun(ExtractorRunStat item, ExtractorRunStat latest, bool requireTraversalComplete)
            => new(
                item.StatId,
                item.RunId,
                item.Mode,
                item.Status,
                item.HealthState,
                item.TraversalComplete,
                item.Truncated,
                GetIgnoredRunReason(item, latest, requireTraversalComplete));

        /// <summary>
        /// The checks run in a fixed order and the first failure is reported, so a run with no item
        /// count is described that way even if its mode or health is also wrong; the last message
        /// is returned only when every check passes.
        /// </summary>
        private static string GetIgnoredRunReason(ExtractorRunStat item, ExtractorRunStat latest, bool requireTraversalComplete)
        {
            if (item.ItemCount is null)
                return "Run does not contain an item count.";

            if (!string.Equals(item.Mode, "coverage", StringComparison.OrdinalIgnoreCase))
                return $"Mode '{item.Mode ?? "unknown"}' is not coverage.";

            if (!string.Equals(item.Mode, latest.Mode, StringComparison.OrdinalIgnoreCase))
                return $"Mode '{item.Mode ?? "unknown"}' does not match latest mode '{latest.Mode ?? "unknown"}'.";

            if (!string.Equals(item.HealthState, "healthy", StringComparison.OrdinalIgnoreCase))
                return $"Health state '{item.HealthState ?? "unknown"}' is not healthy.";

            if (item.Status is not ("succeeded" or "empty" or "qualified" or "qualified_empty"))
                return $"Status '{item.Status ?? "unknown"}' is not a successful certification status.";

            if (item.Truncated == true)
                return "Run is truncated.";

            if (requireTraversalComplete && item.TraversalComplete != true)
                return "Traversal is not complete.";

            return "Run is not comparable with the latest complete healthy coverage run.";
        }

        /// <summary>
        /// Error and high share the top rank; the switch is case-sensitive, so "Error" or any
        /// unlisted value ranks 0.
        /// </summary>
        private static int SeverityRank(string severity) => severity switch
        {
            "error" => 4,
            "high" => 4,
            "warning" => 3,
            "info" => 2,
            "ok" => 1,
            _ => 0
        };

        /// <summary>
        /// Reads the middle positions without sorting, so the caller's order decides the result:
        /// [3, 5, 8, 10] gives (5 + 8) / 2 = 6.5, [2, 4, 9] gives 4, and an empty list gives 0.
        /// </summary>
        private static double Median(IReadOnlyList<int> values)
        {
            if (values.Count == 0)
                return 0;

            var midpoint = values.Count / 2;
            return values.Count % 2 == 1
                ? values[midpoint]
                : (values[midpoint - 1] + values[midpoint]) / 2.0;
        }

        /// <summary>
        /// Only three fixed column names can come back; null or any unknown key, including
        /// differently cased ones, falls back to updated_at.
        /// </summary>
        private static string NormalizeDocumentSort(string sortBy) => sortBy switch
        {
            "createdAt" => "created_at",
            "updatedAt" => "updated_at",
            "key" => "key",
            _ => "updated_at"
        };

        /// <summary>
        /// Whitespace-only values are rejected like null, and the accepted value is returned
        /// trimmed.
        /// </summary>
        private static string Require(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException($"{name} is required.", name);
            return value.Trim();
        }

        /// <summary>
        /// Blank input is replaced by the fallback, which is parsed too, so an invalid fallback
        /// also throws. The round trip through JsonDocument yields compact JSON, e.g. "{ \"a\" : 1
        /// }" becomes {"a":1}, and the byte limit is checked on that compact UTF-8 form.
        /// </summary>
        private static string NormalizeJson(string value, string fallback, int maxBytes, string name)
        {
            var raw = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            string normalized;
            try
            {
                using var document = JsonDocument.Parse(raw);
                normalized = JsonSerializer.Serialize(document.RootElement);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException($"{name} must contain valid JSON.", name, exception);
            }

            var byteCount = System.Text.Encoding.UTF8.GetByteCount(normalized);
            if (byteCount > maxBytes)
                throw new ArgumentException($"{name} is {byteCount} UTF-8 bytes; the maximum is {maxBytes} bytes.", name);
            return normalized;
        }

        /// <summary>
        /// Values are normalized first, so "Site-Changed" matches site_changed; a coverage run also
        /// counts as a failure when TraversalComplete is false or null.
        /// </summary>
        private static bool IsMonitoringFailure(MonitoringObservationUpsert input)
        {
            var state = NormalizeOrNull(input.State);
            if (state is "failed" or "cancelled" or "inconclusive")
                return true;
            var health = NormalizeOrNull(input.HealthState);
            if (health is "broken" or "inconclusive" or "unknown" or "not_certifiable")
                return true;
            var status = NormalizeOrNull(input.Status);
            if (status is "source_data_bad" or "not_certifiable" or "site_changed" or "inconclusive" or "blocked" or "timeout" or "navigation_failed" or "script_bug" or "cancelled" or "not_extracted")
                return true;
            // Mode is compared directly, ignoring case, without hyphen or whitespace
            // normalization.
            return string.Equals(input.Mode, "coverage", StringComparison.OrdinalIgnoreCase) && input.TraversalComplete != true;
        }

        private static string RequireSupportedCollection(string collection)
        {
            var normalized = Require(collection, nameof(collection));
            if (!SupportedDocumentCollections.Contains(normalized))
                throw new ArgumentException($"Operations collection '{normalized}' is not supported.", nameof(collection));
            return normalized;
        }

        private static string Normalize(string value, string fallback) => NormalizeOrNull(value) ?? fallback;

        /// <summary>
        /// For example, " Not-Certifiable " becomes "not_certifiable"; blank input gives null.
        /// </summary>
        private static string NormalizeOrNull(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim().Replace('-', '_').ToLowerInvariant();

        /// <summary>
        /// Only the three known kinds get canonical casing, e.g. "PIPELINEEXECUTION" becomes
        /// "pipelineExecution"; any other value is kept trimmed, with hyphens and case untouched,
        /// unlike NormalizeOrNull.
        /// </summary>
        private static string NormalizeSourceKind(string value, string fallback)
        {
            var normalized = TrimToNull(value);
            if (normalized is null)
                return fallback;

            if (string.Equals(normalized, "certification", StringComparison.OrdinalIgnoreCase))
                return "certification";
            if (string.Equals(normalized, "pipelineExecution", StringComparison.OrdinalIgnoreCase))
                return "pipelineExecution";
            if (string.Equals(normalized, "pipelineExecutionCertification", StringComparison.OrdinalIgnoreCase))
                return "pipelineExecutionCertification";

            return normalized;
        }

        private static string TrimToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        /// <summary>
        /// Converts a null parameter value to DBNull so that SQLite stores NULL.
        /// </summary>
        private static object DbValue(object value) => value ?? DBNull.Value;
        private static string ReadString(SqliteDataReader reader, string name)
        { var i = reader.GetOrdinal(name); return reader.IsDBNull(i) ? null : reader.GetString(i); }
        private static int? ReadInt(SqliteDataReader reader, string name)
        { var i = reader.GetOrdinal(name); return reader.IsDBNull(i) ? null : reader.GetInt32(i); }
        /// <summary>
        /// Any nonzero stored integer reads as true.
        /// </summary>
        private static bool? ReadBool(SqliteDataReader reader, string name)
        { var i = reader.GetOrdinal(name); return reader.IsDBNull(i) ? null : reader.GetInt32(i) != 0; }
        private static long? ReadLong(SqliteDataReader reader, string name)
        { var i = reader.GetOrdinal(name); return reader.IsDBNull(i) ? null : reader.GetInt64(i); }
        /// <summary>
        /// Null or unparsable text gives null instead of throwing; parsing uses the current
        /// culture.
        /// </summary>
        private static DateTimeOffset? ReadDate(SqliteDataReader reader, string name)
            => DateTimeOffset.TryParse(ReadString(reader, name), out var value) ? value : null;

        private sealed record RetentionDocument(string Collection, string Key, string Identity, string RunId, DateTimeOffset UpdatedAt, bool Failure, bool ComparableCoverage, bool Malformed);
        /// <summary>
        /// Runs are grouped by extractor id and input signature, and each history pairs a group
        /// with its run records.
        /// </summary>
        private sealed record ExtractorRunGroup(string ExtractorId, string InputSignature);
        private sealed record ExtractorRunGroupHistory(ExtractorRunGroup Group, IReadOnlyList<ExtractorRunStat> Records);
        private sealed partial record AnomalyCacheKey(
            string ExtractorId,
            string ExtractorIds,
            string SourceKind,
            string PipelineId,
            string Mode,
            string InputSignature,
            string Severity,
            string PolicyJson);
    }
}
