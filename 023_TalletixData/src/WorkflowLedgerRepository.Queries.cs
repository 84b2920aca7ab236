/*
 * Runs the read-only queries of the workflow ledger against the SQLite table workflow_items:
 * filtered and paged item lists, stage/state tallies, per-module progress and whole-run
 * reconciliation. Each query is built from SQL condition fragments that name parameters such as
 * @workflowName or @runId, and the binding helpers must supply every parameter that ends up in the
 * text. Every public entry point is synchronized on the repository instance, so queries on one
 * instance run one at a time. Module progress splits the requested names into batches and runs up
 * to three queries per batch over a VALUES table of module names and search patterns.
 * Reconciliation reuses the stage/state tally for its outcome summary and adds grouped outcome
 * counts whose grouping columns come from caller-supplied paths.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Talletix.Data;
using Microsoft.Data.Sqlite;

namespace Talletix.Data
{
    public partial class WorkflowLedgerRepository : IWorkflowLedgerRepository, IDisposable
    {
        /// <summary>
        /// Synchronized takes the lock on this instance for the whole call; ReconcileRun calls
        /// CountStageStates while holding it, which works because the monitor is reentrant.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public IReadOnlyList<WorkflowItem> QueryItems(WorkflowItemQuery query)
        {
            ArgumentNullException.ThrowIfNull(query);

            // Each optional filter that has a value adds one AND fragment; with no filters the
            // query spans all workflows and runs, still paged.
            var conditions = new List<string>();
            var workflowName = TrimToNull(query.WorkflowName);
            var runId = TrimToNull(query.RunId);
            var stage = TrimToNull(query.Stage);
            var state = TrimToNull(query.State);

            if (workflowName != null)
                conditions.Add("workflow_name = @workflowName");
            if (runId != null)
                conditions.Add("run_id = @runId");
            if (stage != null)
                conditions.Add("stage = @stage");
            if (state != null)
                conditions.Add("state = @state");
            if (query.RetryReadyAt.HasValue)
                conditions.Add("(next_retry_at IS NULL OR next_retry_at <= @retryReadyAt)");

            var sql = "SELECT * FROM workflow_items";
            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);
            // rowid ASC breaks ties between equal priority and created_at, so the order is total
            // and LIMIT/OFFSET pages neither overlap nor skip rows while the data is unchanged.
            sql += " ORDER BY priority DESC, created_at ASC, rowid ASC LIMIT @take OFFSET @skip";

            using var cmd = _db.CreateCommand(sql);
            // Binding uses the trimmed values, the same ones the fragments above were chosen from,
            // not the raw query fields.
            BindItemQuery(cmd, workflowName, runId, stage, state, query.RetryReadyAt);
            cmd.Parameters.AddWithValue("@take", ClampTake(query.Take));
            // A negative Skip becomes OFFSET 0, e.g. Skip = -5 reads from the first row.
            cmd.Parameters.AddWithValue("@skip", Math.Max(0, query.Skip));

            return ReadItems(cmd);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public WorkflowItemPageResult QueryItemsPage(WorkflowItemPageQuery query)
        {
            ArgumentNullException.ThrowIfNull(query);

            var workflowName = TrimToNull(query.WorkflowName);
            var runId = TrimToNull(query.RunId);
            // The base list holds only the workflow/run scope; it is copied so the filters added
            // next leave it unchanged for the total count.
            var baseConditions = BuildItemPageBaseConditions(workflowName, runId);
            var conditions = new List<string>(baseConditions);
            BindItemPageFilters(conditions, query);

            // Two extra COUNT statements: totalCount covers the workflow/run scope alone,
            // matchedCount also applies the stage, state, search and operational filters.
            var totalCount = CountItems(baseConditions, workflowName, runId, query);
            var matchedCount = CountItems(conditions, workflowName, runId, query);
            var skip = Math.Max(0, query.Skip);
            var take = ClampPageTake(query.Take);

            var sql = "SELECT * FROM workflow_items";
            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);
            sql += " ORDER BY priority DESC, created_at ASC, rowid ASC LIMIT @take OFFSET @skip";

            using var cmd = _db.CreateCommand(sql);
            BindItemPageParameters(cmd, workflowName, runId, query);
            cmd.Parameters.AddWithValue("@take", take);
            cmd.Parameters.AddWithValue("@skip", skip);

            var items = ReadItems(cmd);
            // Example: skip 50, 20 items read, matchedCount 75 gives nextSkip 70, which is below
            // 75, so another page is reported.
            var nextSkip = skip + items.Count;
            return new WorkflowItemPageResult(items, totalCount, matchedCount, skip, take, nextSkip < matchedCount);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public IReadOnlyList<WorkflowStageStateCount> CountStageStates(WorkflowStageStateCountQuery query)
        {
            ArgumentNullException.ThrowIfNull(query);

            var workflowName = TrimToNull(query.WorkflowName);
            var runId = TrimToNull(query.RunId);
            var conditions = BuildItemPageBaseConditions(workflowName, runId);
            // The fourth column counts a row as a problem when its state is failed, retry_ready or
            // dead, or when either error column is set, so a finished item that still carries
            // error text counts too.
            var sql = @"
            SELECT stage, state, COUNT(*), SUM(CASE WHEN (state IN ('failed', 'retry_ready', 'dead') OR last_error IS NOT NULL OR last_error_type IS NOT NULL) THEN 1 ELSE 0 END)
            FROM workflow_items";
            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);
            sql += " GROUP BY stage, state ORDER BY stage, state";

            using var cmd = _db.CreateCommand(sql);
            // The SQL here references only @workflowName and @runId, so an empty page query is
            // enough as the rest of the binding input.
            BindItemPageParameters(cmd, workflowName, runId, new WorkflowItemPageQuery());

            var counts = new List<WorkflowStageStateCount>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // GetString on stage and state expects neither column to be NULL in any grouped
                // row.
                counts.Add(new WorkflowStageStateCount(
                    reader.GetString(0),
                    reader.GetString(1),
                    Convert.ToInt32(reader.GetValue(2)),
                    Convert.ToInt32(reader.GetValue(3))));
            }

            return counts;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public IReadOnlyList<WorkflowModuleProgressCount> CountModuleProgress(WorkflowModuleProgressQuery query)
        {
            ArgumentNullException.ThrowIfNull(query);

            var workflowName = TrimToNull(query.WorkflowName);
            var runId = TrimToNull(query.RunId);
            // Names are trimmed, blanks dropped and duplicates removed case-insensitively keeping
            // the first spelling, e.g. [" Auth", "auth ", ""] becomes ["Auth"].
            var moduleNames = query.ModuleNames
                .Select(TrimToNull)
                .Where(name => name != null)
                .Select(name => name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (moduleNames.Count == 0)
                return Array.Empty<WorkflowModuleProgressCount>();

            // Samples per module are limited to 0..25; 0 skips the sample query entirely and
            // leaves every sample list empty.
            var sampleTake = Math.Clamp(query.ProblemSampleTake, 0, 25);
            var result = new List<WorkflowModuleProgressCount>();

            // Each module name in a statement uses two parameters, @moduleNameN and
            // @moduleSearchN, so a batch of 400 binds 800 of them; 1000 names run as batches of
            // 400, 400 and 200.
            foreach (var moduleNameBatch in moduleNames.Chunk(400))
            {
                var counts = CountModuleProgressBatch(workflowName, runId, moduleNameBatch);
                var latestByModule = ReadModuleLatestItems(workflowName, runId, moduleNameBatch);
                var problemSamples = sampleTake == 0
                    ? new Dictionary<string, List<WorkflowItem>>(StringComparer.OrdinalIgnoreCase)
                    : ReadModuleProblemSamples(workflowName, runId, moduleNameBatch, sampleTake);

                // Looping over the batch instead of the query results keeps the input order and
                // gives every requested module a row, with zero counts, a null latest item and an
                // empty sample list when nothing matched.
                foreach (var moduleName in moduleNameBatch)
                {
                    counts.TryGetValue(moduleName, out var aggregate);
                    latestByModule.TryGetValue(moduleName, out var latest);
                    problemSamples.TryGetValue(moduleName, out var moduleProblems);
                    result.Add(new WorkflowModuleProgressCount(
                        moduleName,
                        aggregate?.AttemptedCount ?? 0,
                        aggregate?.CompletedCount ?? 0,
                        aggregate?.FetchCount ?? 0,
                        aggregate?.ParseIndexCount ?? 0,
                        aggregate?.ProblemCount ?? 0,
                        aggregate?.RetryReadyCount ?? 0,
                        aggregate?.RunningCount ?? 0,
                        aggregate?.LeasedCount ?? 0,
                        aggregate?.DeadCount ?? 0,
                        aggregate?.FailedCount ?? 0,
                        latest,
                        moduleProblems ?? new List<WorkflowItem>()));
                }
            }

            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public WorkflowRunReconciliation ReconcileRun(WorkflowRunReconciliationQuery query)
        {
            ArgumentNullException.ThrowIfNull(query);

            // The run must exist; an unknown id raises KeyNotFoundException before any item query
            // runs.
            var run = GetRun(Require(query.RunId, nameof(query.RunId)))
                ?? throw new KeyNotFoundException($"Workflow run '{query.RunId}' was not found.");
            // One stage/state tally feeds both the returned counts and the outcome summary below.
            var stageStateCounts = CountStageStates(new WorkflowStageStateCountQuery
            {
                WorkflowName = run.WorkflowName,
                RunId = run.Id
            });

            // After the total row count come separate COUNT statements: fetch completed, skipped,
            // dead, retry_ready, running and leased, then parse_index queued/pending and
            // parse_index completed.
            return new WorkflowRunReconciliation(
                run.Id,
                run.WorkflowName,
                CountRows("workflow_items", run.WorkflowName, run.Id),
                stageStateCounts,
                CountItemsByStageStates(run.WorkflowName, run.Id, "fetch",
                    ["completed", "succeeded", "processed"]),
                CountItemsByStageStates(run.WorkflowName, run.Id, "fetch",
                    ["skipped"]),
                CountItemsByStageStates(run.WorkflowName, run.Id, "fetch",
                    ["dead"]),
                CountItemsByStageStates(run.WorkflowName, run.Id, "fetch",
                    ["retry_ready"]),
                CountItemsByStageStates(run.WorkflowName, run.Id, "fetch",
                    ["running"]),
                CountLeasedItemsByStage(run.WorkflowName, run.Id, "fetch"),
                CountItemsByStageStates(run.WorkflowName, run.Id, "parse_index",
                    ["queued", "pending"]),
                CountItemsByStageStates(run.WorkflowName, run.Id, "parse_index",
                    ["completed", "succeeded", "processed"]))
            {
                OutcomeSummary = BuildRunOutcomeSummary(stageStateCounts),
                OutcomeGroups = CountRunOutcomeGroups(run, query)
            };
        }

        private IReadOnlyList<WorkflowRunOutcomeGroup> CountRunOutcomeGroups(WorkflowRun run, WorkflowRunReconciliationQuery query)
        {
            // MaxOutcomeGroups is clamped to 0..250; 0 or a negative value returns an empty list
            // without querying.
            var limit = Math.Clamp(query.MaxOutcomeGroups, 0, 250);
            if (limit == 0)
                return Array.Empty<WorkflowRunOutcomeGroup>();

            // The command starts with empty text because the expression builders add their path
            // parameters to it before the final SQL is known.
            using var cmd = _db.CreateCommand(string.Empty);
            var reasonExpression = BuildOutcomeValueExpression(cmd, query.ReasonPaths, "reasonPath");
            var cohortExpression = BuildOutcomeValueExpression(cmd, query.CohortPaths, "cohortPath");
            // The CTE computes reason and cohort per item; rows without a reason are dropped, a
            // NULL cohort forms its own group, and the most frequent groups come first.
            cmd.CommandText = $@"
            WITH projected AS (
                SELECT
                    stage,
                    state,
                    {reasonExpression} AS reason,
                    {cohortExpression} AS cohort
                FROM workflow_items
                WHERE workflow_name = @workflowName AND run_id = @runId
            )
            SELECT stage, state, reason, cohort, COUNT(*) AS item_count
            FROM projected
            WHERE reason IS NOT NULL
            GROUP BY stage, state, reason, cohort
            ORDER BY item_count DESC, stage, state, reason, cohort
            LIMIT @take";
            // The two scope parameters are bound from the loaded run, so grouping is limited to
            // that run's items in its own workflow.
            cmd.Parameters.AddWithValue("@workflowName", run.WorkflowName);
            cmd.Parameters.AddWithValue("@runId", run.Id);
            cmd.Parameters.AddWithValue("@take", limit);

            var groups = new List<WorkflowRunOutcomeGroup>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                groups.Add(new WorkflowRunOutcomeGroup(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    Convert.ToInt32(reader.GetValue(4))));
            }

            return groups;
        }

        /// <summary>
        /// Turns up to eight distinct, non-blank paths into one SQL expression. Paths are compared
        /// ordinally, so "Stage" is not "stage" and is rejected. With no paths the result is the
        /// literal NULL; for reasons that drops every row, so no groups are returned.
        /// </summary>
        private static string BuildOutcomeValueExpression(
            SqliteCommand command,
            IReadOnlyList<string> paths,
            string parameterPrefix)
        {
            var expressions = new List<string>();
            foreach (var path in (paths ?? Array.Empty<string>())
                         .Select(value => value?.Trim())
                         .Where(value => !string.IsNullOrWhiteSpace(value))
                         .Select(value => value!)
                         .Distinct(StringComparer.Ordinal)
                         .Take(8))
            {
                // Only the four fixed names and "metadata." paths are accepted; anything else
                // throws ArgumentException, so caller text never becomes a column name.
                // expressions.Count gives the path's position, e.g. a metadata path in second
                // place binds @reasonPath1.
                var expression = path switch
                {
                    "stage" => "stage",
                    "state" => "state",
                    "itemType" => "item_type",
                    "lastErrorType" => "last_error_type",
                    _ when path.StartsWith("metadata.", StringComparison.Ordinal) =>
                        BuildMetadataOutcomeExpression(command, path, parameterPrefix, expressions.Count),
                    _ => throw new ArgumentException($"Unsupported workflow outcome path '{path}'.")
                };
                // Values are cast to text and trimmed, and an empty result becomes NULL, so a
                // blank column value does not count as a reason; e.g. JSON number 3 becomes '3'.
                expressions.Add($"NULLIF(TRIM(CAST({expression} AS TEXT)), '')");
            }

            // Several paths become COALESCE, e.g. [lastErrorType, metadata.reason] takes the first
            // non-empty of the two for each row.
            return expressions.Count switch
            {
                0 => "NULL",
                1 => expressions[0],
                _ => "COALESCE(" + string.Join(", ", expressions) + ")"
            };
        }

        private static string BuildMetadataOutcomeExpression(
            SqliteCommand command,
            string path,
            string parameterPrefix,
            int index)
        {
            // E.g. "metadata.http.status" gives segments ["http", "status"]; RemoveEmptyEntries
            // turns "metadata.a..b" into a.b, and "metadata." yields none and throws below.
            var jsonPath = path["metadata.".Length..];
            var segments = jsonPath.Split('.', StringSplitOptions.RemoveEmptyEntries);
            // Segments may hold only letters, digits, '-' and '_'; char.IsLetterOrDigit accepts
            // non-ASCII letters too.
            if (segments.Length == 0 || segments.Any(segment =>
                    segment.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '_')))
            {
                throw new ArgumentException($"Unsupported workflow outcome metadata path '{path}'.");
            }

            // Each segment is double-quoted so keys with '-' work in the SQLite JSON path, e.g.
            // ["http", "status-code"] becomes $."http"."status-code"; the path is bound as a
            // parameter rather than placed in the SQL text.
            var sqlitePath = "$" + string.Concat(segments.Select(segment => $".\"{segment}\""));
            var parameterName = $"@{parameterPrefix}{index}";
            command.Parameters.AddWithValue(parameterName, sqlitePath);
            // json_extract raises an error on malformed JSON, so the json_valid guard makes such
            // rows and NULL metadata yield NULL instead of failing the whole query.
            return "CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, " + parameterName + ") END";
        }

        private static WorkflowRunOutcomeSummary BuildRunOutcomeSummary(
            IReadOnlyList<WorkflowStageStateCount> stageStateCounts)
        {
            var queued = 0;
            var running = 0;
            var completed = 0;
            var skipped = 0;
            var retryReady = 0;
            var failed = 0;
            var other = 0;

            foreach (var count in stageStateCounts)
            {
                // States are trimmed and lowercased, so "Running " counts as running; both
                // spellings of cancelled go to failed, and unknown states go to other, so the
                // seven buckets add up to the total of all counts.
                switch (count.State.Trim().ToLowerInvariant())
                {
                    case "queued":
                    case "pending":
                    case "waiting":
                        queued += count.Count;
                        break;
                    case "leased":
                    case "running":
                    case "claimed":
                    case "processing":
                        running += count.Count;
                        break;
                    case "completed":
                    case "succeeded":
                    case "processed":
                        completed += count.Count;
                        break;
                    case "skipped":
                        skipped += count.Count;
                        break;
                    case "retry_ready":
                        retryReady += count.Count;
                        break;
                    case "failed":
                    case "cancelled":
                    case "dead":
                    case "canceled":
                        failed += count.Count;
                        break;
                    default:
                        other += count.Count;
                        break;
                }
            }

            return new WorkflowRunOutcomeSummary(
                queued,
                running,
                completed,
                skipped,
                retryReady,
                failed,
                other);
        }

        /// <summary>
        /// Produces the workflow/run scope shared by the page query, both counts and the
        /// stage/state tally; a null value leaves that column unrestricted.
        /// </summary>
        private static IReadOnlyList<string> BuildItemPageBaseConditions(string? workflowName, string? runId)
        {
            var conditions = new List<string>();
            if (workflowName != null) conditions.Add("workflow_name = @workflowName");
            if (runId != null) conditions.Add("run_id = @runId");
            return conditions;
        }

        private static void BindItemPageFilters(List<string> conditions, WorkflowItemPageQuery query)
        {
            var stage = TrimToNull(query.Stage);
            var state = TrimToNull(query.State);
            // The search fragment uses ESCAPE '\', so a backslash in the bound @search pattern
            // marks the next % or _ as literal.
            var searchText = TrimToNull(query.SearchText);

            if (stage != null) conditions.Add("stage = @stage");
            if (state != null) conditions.Add("state = @state");
            if (searchText != null)
            {
                // The search spans identifiers, stage, state, error text, lease owner and the raw
                // metadata JSON text.
                conditions.Add(@"(
                item_key LIKE @search ESCAPE '\'
                OR id LIKE @search ESCAPE '\'
                OR workflow_name LIKE @search ESCAPE '\'
                OR IFNULL(item_type, '') LIKE @search ESCAPE '\'
                OR stage LIKE @search ESCAPE '\'
                OR state LIKE @search ESCAPE '\'
                OR IFNULL(last_error, '') LIKE @search ESCAPE '\'
                OR IFNULL(last_error_type, '') LIKE @search ESCAPE '\'
                OR IFNULL(lease_owner, '') LIKE @search ESCAPE '\'
                OR IFNULL(metadata_json, '') LIKE @search ESCAPE '\')");
            }

            // Operational flags are OR'd together and the group is ANDed with the other filters,
            // e.g. Problems plus Running returns items that are problems or running within the
            // chosen stage, state and search.
            var operationalConditions = new List<string>();
            if (query.Problems)
                operationalConditions.Add(ProblemItemSqlCondition);
            if (query.RetryReady)
                operationalConditions.Add("state = 'retry_ready'");
            if (query.Running)
                operationalConditions.Add("state = 'running'");
            if (query.Leased)
                operationalConditions.Add("(lease_owner IS NOT NULL OR lease_expires_at IS NOT NULL)");
            if (query.Terminal)
                operationalConditions.Add("state IN ('completed', 'skipped', 'dead', 'cancelled')");

            if (operationalConditions.Count > 0)
                conditions.Add("(" + string.Join(" OR ", operationalConditions) + ")");
        }

        /// <summary>
        /// Uses the same condition list and binding as the page query but without LIMIT/OFFSET, so
        /// it counts every row the filters match.
        /// </summary>
        private int CountItems(
            IReadOnlyList<string> conditions,
            string? workflowName,
            string? runId,
            WorkflowItemPageQuery query)
        {
            var sql = "SELECT COUNT(*) FROM workflow_items";
            if (conditions.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conditions);

            using var cmd = _db.CreateCommand(sql);
            BindItemPageParameters(cmd, workflowName, runId, query);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        private int CountItemsByStageStates(
            string workflowName,
            string runId,
            string stage,
            IReadOnlyList<string> states)
        {
            // An empty state list returns 0 without a query, since "IN ()" would not be valid SQL.
            if (states.Count == 0)
                return 0;

            // One parameter per state, e.g. ["completed", "succeeded", "processed"] gives @state0,
            // @state1, @state2.
            var parameterNames = states.Select((_, index) => $"@state{index}").ToArray();
            using var cmd = _db.CreateCommand($@"
            SELECT COUNT(*)
            FROM workflow_items
            WHERE workflow_name = @workflowName
              AND run_id = @runId
              AND stage = @stage
              AND state IN ({string.Join(", ", parameterNames)})");
            cmd.Parameters.AddWithValue("@workflowName", workflowName);
            cmd.Parameters.AddWithValue("@runId", runId);
            cmd.Parameters.AddWithValue("@stage", stage);
            for (var index = 0; index < states.Count; index++)
                cmd.Parameters.AddWithValue(parameterNames[index], states[index]);

            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// An item counts as leased when either lease column is set, whatever its state.
        /// </summary>
        private int CountLeasedItemsByStage(string workflowName, string runId, string stage)
        {
            using var cmd = _db.CreateCommand(@"
            SELECT COUNT(*)
            FROM workflow_items
            WHERE workflow_name = @workflowName
              AND run_id = @runId
              AND stage = @stage
              AND (lease_owner IS NOT NULL OR lease_expires_at IS NOT NULL)");
            cmd.Parameters.AddWithValue("@workflowName", workflowName);
            cmd.Parameters.AddWithValue("@runId", runId);
            cmd.Parameters.AddWithValue("@stage", stage);

            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// LEFT JOIN keeps modules with no matching items; COUNT(id) then gives 0 and every CASE
        /// falls to ELSE 0, so no column is NULL for Convert.ToInt32. An item matching several
        /// modules' patterns is counted under each.
        /// </summary>
        private IReadOnlyDictionary<string, WorkflowModuleProgressAggregate> CountModuleProgressBatch(
            string? workflowName,
            string? runId,
            IReadOnlyList<string> moduleNames)
        {
            if (moduleNames.Count == 0)
                return new Dictionary<string, WorkflowModuleProgressAggregate>(StringComparer.OrdinalIgnoreCase);

            var moduleCte = BuildModuleCte(moduleNames);
            var joinConditions = BuildModuleJoinConditions("w", "m.search_pattern", workflowName, runId);

            using var cmd = _db.CreateCommand($@"
            WITH {moduleCte},
            matched AS (
                SELECT m.module_name,
                       w.id,
                       w.stage,
                       w.state,
                       w.last_error,
                       w.last_error_type,
                       w.lease_owner,
                       w.lease_expires_at
                FROM modules m
                LEFT JOIN workflow_items w ON {joinConditions}
            )
            SELECT module_name,
                   COUNT(id) AS attempted_count,
                   SUM(CASE WHEN state IN ('completed', 'succeeded', 'processed') THEN 1 ELSE 0 END) AS completed_count,
                   SUM(CASE WHEN stage = 'fetch' THEN 1 ELSE 0 END) AS fetch_count,
                   SUM(CASE WHEN stage = 'parse_index' THEN 1 ELSE 0 END) AS parse_index_count,
                   SUM(CASE WHEN id IS NOT NULL AND {ProblemItemSqlCondition} THEN 1 ELSE 0 END) AS problem_count,
                   SUM(CASE WHEN state = 'retry_ready' THEN 1 ELSE 0 END) AS retry_ready_count,
                   SUM(CASE WHEN state = 'running' THEN 1 ELSE 0 END) AS running_count,
                   SUM(CASE WHEN lease_owner IS NOT NULL OR lease_expires_at IS NOT NULL THEN 1 ELSE 0 END) AS leased_count,
                   SUM(CASE WHEN state = 'dead' THEN 1 ELSE 0 END) AS dead_count,
                   SUM(CASE WHEN state = 'failed' THEN 1 ELSE 0 END) AS failed_count
            FROM matched
            GROUP BY module_name");
            // Binds the module VALUES parameters and the optional scope that the CTE and join
            // conditions reference.
            BindModuleProgressParameters(cmd, workflowName, runId, moduleNames);

            var counts = new Dictionary<string, WorkflowModuleProgressAggregate>(StringComparer.OrdinalIgnoreCase);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Results are keyed by the module name as bound, in a case-insensitive dictionary.
                var moduleName = reader.GetString(0);
                counts[moduleName] = new WorkflowModuleProgressAggregate(
                    Convert.ToInt32(reader.GetValue(1)),
                    Convert.ToInt32(reader.GetValue(2)),
                    Convert.ToInt32(reader.GetValue(3)),
                    Convert.ToInt32(reader.GetValue(4)),
                    Convert.ToInt32(reader.GetValue(5)),
                    Convert.ToInt32(reader.GetValue(6)),
                    Convert.ToInt32(reader.GetValue(7)),
                    Convert.ToInt32(reader.GetValue(8)),
                    Convert.ToInt32(reader.GetValue(9)),
                    Convert.ToInt32(reader.GetValue(10)));
            }

            return counts;
        }

        private IReadOnlyDictionary<string, WorkflowItem> ReadModuleLatestItems(
            string? workflowName,
            string? runId,
            IReadOnlyList<string> moduleNames)
        {
            if (moduleNames.Count == 0)
                return new Dictionary<string, WorkflowItem>(StringComparer.OrdinalIgnoreCase);

            var moduleCte = BuildModuleCte(moduleNames);
            var joinConditions = BuildModuleJoinConditions("w", "m.search_pattern", workflowName, runId);

            // ROW_NUMBER picks each module's most recently updated item, with rowid breaking ties;
            // the inner JOIN leaves out modules without items, so the caller gets null for them.
            using var cmd = _db.CreateCommand($@"
            WITH {moduleCte},
            ranked AS (
                SELECT m.module_name,
                       w.*,
                       ROW_NUMBER() OVER (PARTITION BY m.module_name ORDER BY w.updated_at DESC, w.rowid DESC) AS module_row_number
                FROM modules m
                JOIN workflow_items w ON {joinConditions}
            )
            SELECT *
            FROM ranked
            WHERE module_row_number = 1");
            BindModuleProgressParameters(cmd, workflowName, runId, moduleNames);

            var latestByModule = new Dictionary<string, WorkflowItem>(StringComparer.OrdinalIgnoreCase);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // module_name is looked up by name because each row also carries every
                // workflow_items column, which ReadItem then reads from the same reader.
                var moduleName = reader.GetString(reader.GetOrdinal("module_name"));
                latestByModule[moduleName] = ReadItem(reader);
            }

            return latestByModule;
        }

        private IReadOnlyDictionary<string, List<WorkflowItem>> ReadModuleProblemSamples(
            string? workflowName,
            string? runId,
            IReadOnlyList<string> moduleNames,
            int sampleTake)
        {
            if (moduleNames.Count == 0 || sampleTake <= 0)
                return new Dictionary<string, List<WorkflowItem>>(StringComparer.OrdinalIgnoreCase);

            var moduleCte = BuildModuleCte(moduleNames);
            var joinConditions = BuildModuleJoinConditions("w", "m.search_pattern", workflowName, runId);

            // The problem filter applies before ranking, so row numbers count only problem items
            // and each module keeps its newest sampleTake of them.
            using var cmd = _db.CreateCommand($@"
            WITH {moduleCte},
            ranked AS (
                SELECT m.module_name,
                       w.*,
                       ROW_NUMBER() OVER (PARTITION BY m.module_name ORDER BY w.updated_at DESC, w.rowid DESC) AS module_row_number
                FROM modules m
                JOIN workflow_items w ON {joinConditions}
                WHERE {ProblemItemSqlConditionFor("w")}
            )
            SELECT *
            FROM ranked
            WHERE module_row_number <= @problemSampleTake
            ORDER BY module_name, module_row_number");
            BindModuleProgressParameters(cmd, workflowName, runId, moduleNames);
            // @problemSampleTake is bound separately because only this query limits rows per
            // module.
            cmd.Parameters.AddWithValue("@problemSampleTake", sampleTake);

            var problemsByModule = new Dictionary<string, List<WorkflowItem>>(StringComparer.OrdinalIgnoreCase);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var moduleName = reader.GetString(reader.GetOrdinal("module_name"));
                // Rows arrive ordered by module and rank, so each list ends up newest first.
                if (!problemsByModule.TryGetValue(moduleName, out var problems))
                {
                    problems = new List<WorkflowItem>();
                    problemsByModule[moduleName] = problems;
                }

                problems.Add(ReadItem(reader));
            }

            return problemsByModule;
        }

        private static string BuildModuleCte(IReadOnlyList<string> moduleNames)
        {
            var rows = moduleNames.Select((_, index) => $"(@moduleName{index}, @moduleSearch{index})");
            return "modules(module_name, search_pattern) AS (VALUES " + string.Join(", ", rows) + ")";
        }

        /// <summary>
        /// The search match on the pattern column comes first, then the optional workflow and run
        /// scope on the given item alias, all joined with AND.
        /// </summary>
        private static string BuildModuleJoinConditions(
            string itemAlias,
            string searchPatternSql,
            string? workflowName,
            string? runId)
        {
            var conditions = new List<string> { BuildSearchCondition(itemAlias, searchPatternSql) };
            if (workflowName != null) conditions.Add($"{itemAlias}.workflow_name = @workflowName");
            if (runId != null) conditions.Add($"{itemAlias}.run_id = @runId");
            return string.Join(" AND ", conditions);
        }
    }
}
