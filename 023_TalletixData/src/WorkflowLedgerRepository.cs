/*
 * Maintains a SQLite ledger of workflow runs, items, events and artifacts, and covers bulk item
 * changes, retention pruning, and history export and import. Each public method here holds the
 * instance lock for the whole call. Export builds a WorkflowLedgerExport at schema version 1.
 * Import checks the export's shape and references, then inserts rows in one transaction and skips
 * any Id already stored. Retention fills two temp tables with candidate Ids inside BEGIN
 * IMMEDIATE, counts, deletes unless it is a dry run, commits and may vacuum. PublishLedgerChanged
 * is called only when rows actually changed.
 */
using Talletix.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Talletix.Data;

public partial class WorkflowLedgerRepository : IWorkflowLedgerRepository, IDisposable
{
    /// <summary>
    /// Caps how many events are read for each item during export; ExportHistory passes it as the
    /// limit to GetEventsForItem.
    /// </summary>
    private const int MaxTake = 1000;

    private readonly SqliteDatabase _db;
    private IWorkflowLedgerTransitionValidator _transitionValidator;
    private readonly IOperationalEventBus _operationalEvents;
    private readonly bool _ownsDatabase;
    private bool _disposed;

    /// <summary>
    /// SQL fragment matching items that are in a failure-related state or carry any recorded error,
    /// whatever their state; for example, a 'completed' item with a non-null last_error_type still
    /// matches.
    /// </summary>
    private const string ProblemItemSqlCondition = """
        (state IN ('failed', 'retry_ready', 'dead') OR last_error IS NOT NULL OR last_error_type IS NOT NULL)
        """;

    /// <summary>
    /// Synchronized locks on this instance for the whole call, so bulk, retention, export and
    /// import calls on one repository run one at a time. The lock is reentrant, so nested calls
    /// into other synchronized members of the same instance do not block.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowBulkMutationResult BulkRetryItems(WorkflowBulkMutationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // ResolveBulkTargets runs first. ExecuteBulkMutation then applies RetryItem to each
        // target, passing the same NextRetryAt from the request to every one.
        return ExecuteBulkMutation(ResolveBulkTargets(request), item => RetryItem(item.Id, request.NextRetryAt));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowBulkMutationResult BulkCancelItems(WorkflowBulkMutationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var targets = ResolveBulkTargets(request);
        // The cancel reason is optional: the result of TrimToNull, possibly null, goes to every
        // item, together with the request's MetadataJson unchanged.
        var reason = TrimToNull(request.Reason);
        return ExecuteBulkMutation(targets, item => CancelItemCore(item.Id, reason, request.MetadataJson));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowBulkMutationResult BulkDeadLetterItems(WorkflowBulkMutationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The reason is required before ResolveBulkTargets runs, so a request without a usable
        // reason fails before any target is looked up or changed.
        var reason = Require(request.Reason, nameof(request.Reason));
        return ExecuteBulkMutation(ResolveBulkTargets(request), item => DeadLetterItem(item.Id, reason));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowLedgerRetentionResult PreviewRetention(WorkflowLedgerRetentionOptions options)
        => ExecuteRetention(options, dryRun: true);

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowLedgerRetentionResult PruneRetention(WorkflowLedgerRetentionOptions options)
    {
        var result = ExecuteRetention(options, dryRun: false);
        // The counts come from the same transaction that deleted the rows, so any non-zero count
        // means rows were removed; an empty prune publishes nothing.
        if (result.RunsDeleted > 0 || result.ItemsDeleted > 0 || result.EventsDeleted > 0 || result.ArtifactsDeleted > 0)
        {
            // A null workflow name here matches the SQL, which then applied no workflow filter.
            PublishLedgerChanged(TrimToNull(options.WorkflowName), "retention_pruned");
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowLedgerExport ExportHistory(WorkflowLedgerExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Take limits the explicit ids, the items returned by a query and the runs listed. Events
        // are limited by MaxTake for each item instead, and artifacts are not limited here.
        var take = ClampTake(options.Take);
        var workflowName = TrimToNull(options.WorkflowName);
        var runId = TrimToNull(options.RunId);
        // Normalises explicit ids: entries that TrimToNull turns into null are dropped, duplicates
        // are removed by ordinal comparison, and then the first take ids are kept. For example,
        // take 2 with a, a, b, c gives a, b.
        var itemIds = options.ItemIds?
            .Select(TrimToNull)
            .Where(id => id is not null)
            .Select(id => id!)
            .Distinct(StringComparer.Ordinal)
            .Take(take)
            .ToList();

        var items = new List<WorkflowItem>();
        // Selection order is explicit ids first, then RunId, then WorkflowName, which may be null.
        // An id list that ends up empty falls through to the run or workflow query.
        if (itemIds is not null && itemIds.Count > 0)
        {
            foreach (var itemId in itemIds)
            {
                // An id with no matching item is skipped, and the export does not fail.
                var item = GetItemById(itemId);
                if (item is not null)
                {
                    items.Add(item);
                }
            }
        }
        else if (runId is not null)
        {
            items.AddRange(QueryItems(new WorkflowItemQuery
            {
                RunId = runId,
                Take = take
            }));
        }
        else
        {
            items.AddRange(QueryItems(new WorkflowItemQuery
            {
                WorkflowName = workflowName,
                Take = take
            }));
        }

        // Keyed by run Id, so a run reached both by listing and through an item's RunId appears
        // once. As a result, the total can exceed take.
        var runIds = new Dictionary<string, WorkflowRun>(StringComparer.Ordinal);
        // When explicit ids are given, runs come only from the selected items' RunIds below, not
        // from a listing.
        if (itemIds is null || itemIds.Count == 0)
        {
            if (runId is not null)
            {
                // A RunId that matches no run adds no run entry, but the items found by the query
                // are still exported.
                var run = GetRun(runId);
                if (run is not null)
                {
                    runIds[run.Id] = run;
                }
            }
            else
            {
                foreach (var run in ListRuns(workflowName, null, 0, take))
                {
                    runIds[run.Id] = run;
                }
            }
        }

        // Adds the run behind each selected item, fetching each distinct RunId once. Items with no
        // RunId add nothing, and run ids with no matching run are skipped.
        foreach (var id in items
                     .Select(item => item.RunId)
                     .Where(id => id is not null)
                     .Distinct(StringComparer.Ordinal))
        {
            var run = GetRun(id!);
            if (run is not null)
            {
                runIds[run.Id] = run;
            }
        }

        var events = new List<WorkflowEvent>();
        // IncludeEvents and IncludeArtifacts only add lists; the runs and items selected are the
        // same either way.
        if (options.IncludeEvents)
        {
            foreach (var item in items)
            {
                // Reads from offset 0 up to MaxTake, so each item contributes at most MaxTake
                // events.
                events.AddRange(GetEventsForItem(item.Id, 0, MaxTake));
            }
        }

        var artifacts = new List<WorkflowArtifact>();
        if (options.IncludeArtifacts)
        {
            foreach (var item in items)
            {
                artifacts.AddRange(GetArtifactsForItem(item.Id));
            }
        }

        // SchemaVersion 1 is the only version ImportHistory accepts. Each list is sorted by
        // timestamp and then by ordinal Id, so ties break the same way on every export of the same
        // data.
        return new WorkflowLedgerExport
        {
            SchemaVersion = 1,
            ExportedAt = DateTime.UtcNow,
            Runs = runIds.Values
                .OrderBy(run => run.StartedAt)
                .ThenBy(run => run.Id, StringComparer.Ordinal)
                .ToList(),
            Items = items
                .OrderBy(item => item.CreatedAt)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .ToList(),
            Events = events
                .OrderBy(evt => evt.CreatedAt)
                .ThenBy(evt => evt.Id, StringComparer.Ordinal)
                .ToList(),
            Artifacts = artifacts
                .OrderBy(artifact => artifact.CreatedAt)
                .ThenBy(artifact => artifact.Id, StringComparer.Ordinal)
                .ToList()
        };
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WorkflowLedgerImportResult ImportHistory(WorkflowLedgerExport export)
    {
        ArgumentNullException.ThrowIfNull(export);
        // Both checks run before BEGIN IMMEDIATE, so a malformed export or a dangling reference
        // throws before anything is written.
        ValidateImport(export);
        ValidateImportReferences(export);

        var runsInserted = 0;
        var runsSkipped = 0;
        var itemsInserted = 0;
        var itemsSkipped = 0;
        var eventsInserted = 0;
        var eventsSkipped = 0;
        var artifactsInserted = 0;
        var artifactsSkipped = 0;
        var committed = false;

        // BEGIN IMMEDIATE takes SQLite's write lock at the start, so no other connection can write
        // while the existence checks and inserts below run, until COMMIT or ROLLBACK.
        ExecuteNonQuery("BEGIN IMMEDIATE");
        try
        {
            // Tables are filled parents first (runs, items, events, artifacts), so the run, item
            // or event that a row references is already present when that row is inserted.
            foreach (var run in export.Runs)
            {
                // Existence is judged by Id alone. An existing row with that Id is left as it is
                // and the imported copy counts as skipped, even if their contents differ, so
                // importing the same export twice inserts nothing the second time.
                if (GetRun(run.Id) is not null)
                {
                    runsSkipped++;
                    continue;
                }

                InsertImportedRun(run);
                runsInserted++;
            }

            foreach (var item in export.Items)
            {
                if (GetItemById(item.Id) is not null)
                {
                    itemsSkipped++;
                    continue;
                }

                // The workflow and item key pair is checked for uniqueness only within the export.
                // If this insert throws for any reason, the catch below rolls back every row
                // inserted so far.
                InsertImportedItem(item);
                itemsInserted++;
            }

            foreach (var evt in export.Events)
            {
                if (GetEventById(evt.Id) is not null)
                {
                    eventsSkipped++;
                    continue;
                }

                InsertImportedEvent(evt);
                eventsInserted++;
            }

            foreach (var artifact in export.Artifacts)
            {
                if (GetArtifactById(artifact.Id) is not null)
                {
                    artifactsSkipped++;
                    continue;
                }

                InsertImportedArtifact(artifact);
                artifactsInserted++;
            }

            ExecuteNonQuery("COMMIT");
            committed = true;
        }
        catch
        {
            // committed becomes true only after COMMIT succeeds, so a COMMIT that fails still
            // leads to ROLLBACK.
            if (!committed)
            {
                ExecuteNonQuery("ROLLBACK");
            }
            throw;
        }

        var result = new WorkflowLedgerImportResult(
            runsInserted,
            runsSkipped,
            itemsInserted,
            itemsSkipped,
            eventsInserted,
            eventsSkipped,
            artifactsInserted,
            artifactsSkipped,
            0,
            Array.Empty<string>());

        // Skipped rows do not count as a change; only inserts trigger the event. No workflow name
        // is passed, because imported items each carry their own WorkflowName.
        if (runsInserted > 0 || itemsInserted > 0 || eventsInserted > 0 || artifactsInserted > 0)
        {
            PublishLedgerChanged(null, "history_imported");
        }

        return result;
    }

    /// <summary>
    /// Checks the export's own content without touching the database: the schema version, required
    /// fields through Require, non-default timestamps, and duplicate Ids within each collection.
    /// The first problem found throws ArgumentException for export.
    /// </summary>
    private static void ValidateImport(WorkflowLedgerExport export)
    {
        if (export.SchemaVersion != 1)
        {
            throw new ArgumentException("Workflow ledger export schema version is not supported.", nameof(export));
        }

        var runIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var run in export.Runs)
        {
            Require(run.Id, "run.id");
            Require(run.WorkflowName, "run.workflowName");
            Require(run.Status, "run.status");
            // default(DateTime) is treated as an unset timestamp. A run's FinishedAt is optional
            // and is not checked.
            if (run.StartedAt == default)
            {
                throw new ArgumentException("run.startedAt is required.", nameof(export));
            }
            if (!runIds.Add(run.Id))
            {
                throw new ArgumentException($"Duplicate workflow run ID '{run.Id}' in import.", nameof(export));
            }
        }

        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        var itemKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in export.Items)
        {
            Require(item.Id, "item.id");
            Require(item.WorkflowName, "item.workflowName");
            Require(item.ItemKey, "item.itemKey");
            Require(item.Stage, "item.stage");
            Require(item.State, "item.state");
            if (item.CreatedAt == default)
            {
                throw new ArgumentException("item.createdAt is required.", nameof(export));
            }
            if (item.UpdatedAt == default)
            {
                throw new ArgumentException("item.updatedAt is required.", nameof(export));
            }
            if (!itemIds.Add(item.Id))
            {
                throw new ArgumentException($"Duplicate workflow item ID '{item.Id}' in import.", nameof(export));
            }
            // Item keys must be unique within each workflow. The two parts are joined with U+001F,
            // so pairs like (ab, c) and (a, bc) give different keys, while the same key under two
            // workflow names is allowed.
            if (!itemKeys.Add($"{item.WorkflowName}\u001F{item.ItemKey}"))
            {
                throw new ArgumentException($"Duplicate workflow item key '{item.WorkflowName}/{item.ItemKey}' in import.", nameof(export));
            }
        }

        var eventIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var evt in export.Events)
        {
            Require(evt.Id, "event.id");
            Require(evt.EventType, "event.eventType");
            if (evt.CreatedAt == default)
            {
                throw new ArgumentException("event.createdAt is required.", nameof(export));
            }
            if (!eventIds.Add(evt.Id))
            {
                throw new ArgumentException($"Duplicate workflow event ID '{evt.Id}' in import.", nameof(export));
            }
        }

        var artifactIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var artifact in export.Artifacts)
        {
            Require(artifact.Id, "artifact.id");
            Require(artifact.ItemId, "artifact.itemId");
            Require(artifact.ArtifactKind, "artifact.artifactKind");
            Require(artifact.ArtifactRef, "artifact.artifactRef");
            if (artifact.CreatedAt == default)
            {
                throw new ArgumentException("artifact.createdAt is required.", nameof(export));
            }
            if (!artifactIds.Add(artifact.Id))
            {
                throw new ArgumentException($"Duplicate workflow artifact ID '{artifact.Id}' in import.", nameof(export));
            }
        }
    }

    /// <summary>
    /// A reference is satisfied if its target Id is in the same export or already in the database.
    /// This lets an export carry only new rows that point at history already stored.
    /// </summary>
    private void ValidateImportReferences(WorkflowLedgerExport export)
    {
        var runIds = export.Runs.Select(run => run.Id).ToHashSet(StringComparer.Ordinal);
        var itemIds = export.Items.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var eventIds = export.Events.Select(evt => evt.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var item in export.Items)
        {
            // RunId is optional for items; only a non-null RunId has to resolve.
            if (item.RunId is not null && !runIds.Contains(item.RunId) && GetRun(item.RunId) is null)
            {
                throw new ArgumentException($"Workflow item '{item.Id}' references missing run '{item.RunId}'.", nameof(export));
            }
        }

        foreach (var evt in export.Events)
        {
            // An event may reference an item, a run, both or neither, and each non-null link is
            // checked on its own.
            if (evt.ItemId is not null && !itemIds.Contains(evt.ItemId) && GetItemById(evt.ItemId) is null)
            {
                throw new ArgumentException($"Workflow event '{evt.Id}' references missing item '{evt.ItemId}'.", nameof(export));
            }
            if (evt.RunId is not null && !runIds.Contains(evt.RunId) && GetRun(evt.RunId) is null)
            {
                throw new ArgumentException($"Workflow event '{evt.Id}' references missing run '{evt.RunId}'.", nameof(export));
            }
        }

        foreach (var artifact in export.Artifacts)
        {
            // An artifact's ItemId is always checked, since ValidateImport has already required
            // it; EventId is optional.
            if (!itemIds.Contains(artifact.ItemId) && GetItemById(artifact.ItemId) is null)
            {
                throw new ArgumentException($"Workflow artifact '{artifact.Id}' references missing item '{artifact.ItemId}'.", nameof(export));
            }
            if (artifact.EventId is not null && !eventIds.Contains(artifact.EventId) && GetEventById(artifact.EventId) is null)
            {
                throw new ArgumentException($"Workflow artifact '{artifact.Id}' references missing event '{artifact.EventId}'.", nameof(export));
            }
        }
    }

    /// <summary>
    /// Writes the run exactly as exported, Id included. Nullable fields go through DbValue,
    /// required fields already checked by ValidateImport are bound directly, and StartedAt is
    /// stored through ToIso.
    /// </summary>
    private void InsertImportedRun(WorkflowRun run)
    {
        using var cmd = _db.CreateCommand("""
            INSERT INTO workflow_runs (id, workflow_name, status, source, started_at, finished_at, last_error, metadata_json)
            VALUES (@id, @workflowName, @status, @source, @startedAt, @finishedAt, @lastError, @metadataJson)
            """);
        cmd.Parameters.AddWithValue("@id", run.Id);
        cmd.Parameters.AddWithValue("@workflowName", run.WorkflowName);
        cmd.Parameters.AddWithValue("@status", run.Status);
        cmd.Parameters.AddWithValue("@source", DbValue(run.Source));
        cmd.Parameters.AddWithValue("@startedAt", ToIso(run.StartedAt));
        cmd.Parameters.AddWithValue("@finishedAt", DbValue(run.FinishedAt));
        cmd.Parameters.AddWithValue("@lastError", DbValue(run.LastError));
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(run.MetadataJson));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies every column as exported, including state, attempt counts, and any lease owner and
    /// expiry, so an imported item keeps whatever processing state it had at export.
    /// </summary>
    private void InsertImportedItem(WorkflowItem item)
    {
        using var cmd = _db.CreateCommand("""
            INSERT INTO workflow_items (
                id, workflow_name, item_key, item_type, run_id, stage, state, priority, attempt_count, max_attempts,
                next_retry_at, lease_owner, lease_expires_at, last_error, last_error_type, created_at, updated_at, metadata_json
            )
            VALUES (
                @id, @workflowName, @itemKey, @itemType, @runId, @stage, @state, @priority, @attemptCount, @maxAttempts,
                @nextRetryAt, @leaseOwner, @leaseExpiresAt, @lastError, @lastErrorType, @createdAt, @updatedAt, @metadataJson
            )
            """);
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@workflowName", item.WorkflowName);
        cmd.Parameters.AddWithValue("@itemKey", item.ItemKey);
        cmd.Parameters.AddWithValue("@itemType", DbValue(item.ItemType));
        cmd.Parameters.AddWithValue("@runId", DbValue(item.RunId));
        cmd.Parameters.AddWithValue("@stage", item.Stage);
        cmd.Parameters.AddWithValue("@state", item.State);
        cmd.Parameters.AddWithValue("@priority", item.Priority);
        cmd.Parameters.AddWithValue("@attemptCount", item.AttemptCount);
        cmd.Parameters.AddWithValue("@maxAttempts", DbValue(item.MaxAttempts));
        cmd.Parameters.AddWithValue("@nextRetryAt", DbValue(item.NextRetryAt));
        cmd.Parameters.AddWithValue("@leaseOwner", DbValue(item.LeaseOwner));
        cmd.Parameters.AddWithValue("@leaseExpiresAt", DbValue(item.LeaseExpiresAt));
        cmd.Parameters.AddWithValue("@lastError", DbValue(item.LastError));
        cmd.Parameters.AddWithValue("@lastErrorType", DbValue(item.LastErrorType));
        cmd.Parameters.AddWithValue("@createdAt", ToIso(item.CreatedAt));
        cmd.Parameters.AddWithValue("@updatedAt", ToIso(item.UpdatedAt));
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(item.MetadataJson));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Besides Id, only EventType and CreatedAt are bound directly. Every other column goes through
    /// DbValue, and the idempotency key is kept as exported.
    /// </summary>
    private void InsertImportedEvent(WorkflowEvent evt)
    {
        using var cmd = _db.CreateCommand("""
            INSERT INTO workflow_events (
                id, run_id, item_id, event_type, stage, state, message, error, idempotency_key, created_at, metadata_json
            )
            VALUES (
                @id, @runId, @itemId, @eventType, @stage, @state, @message, @error, @idempotencyKey, @createdAt, @metadataJson
            )
            """);
        cmd.Parameters.AddWithValue("@id", evt.Id);
        cmd.Parameters.AddWithValue("@runId", DbValue(evt.RunId));
        cmd.Parameters.AddWithValue("@itemId", DbValue(evt.ItemId));
        cmd.Parameters.AddWithValue("@eventType", evt.EventType);
        cmd.Parameters.AddWithValue("@stage", DbValue(evt.Stage));
        cmd.Parameters.AddWithValue("@state", DbValue(evt.State));
        cmd.Parameters.AddWithValue("@message", DbValue(evt.Message));
        cmd.Parameters.AddWithValue("@error", DbValue(evt.Error));
        cmd.Parameters.AddWithValue("@idempotencyKey", DbValue(evt.IdempotencyKey));
        cmd.Parameters.AddWithValue("@createdAt", ToIso(evt.CreatedAt));
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(evt.MetadataJson));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// ItemId, ArtifactKind and ArtifactRef are bound directly as required fields; EventId and Role
    /// go through DbValue.
    /// </summary>
    private void InsertImportedArtifact(WorkflowArtifact artifact)
    {
        using var cmd = _db.CreateCommand("""
            INSERT INTO workflow_artifacts (
                id, item_id, event_id, artifact_kind, artifact_ref, role, created_at, metadata_json
            )
            VALUES (
                @id, @itemId, @eventId, @artifactKind, @artifactRef, @role, @createdAt, @metadataJson
            )
            """);
        cmd.Parameters.AddWithValue("@id", artifact.Id);
        cmd.Parameters.AddWithValue("@itemId", artifact.ItemId);
        cmd.Parameters.AddWithValue("@eventId", DbValue(artifact.EventId));
        cmd.Parameters.AddWithValue("@artifactKind", artifact.ArtifactKind);
        cmd.Parameters.AddWithValue("@artifactRef", artifact.ArtifactRef);
        cmd.Parameters.AddWithValue("@role", DbValue(artifact.Role));
        cmd.Parameters.AddWithValue("@createdAt", ToIso(artifact.CreatedAt));
        cmd.Parameters.AddWithValue("@metadataJson", DbValue(artifact.MetadataJson));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by preview and prune. Inside one BEGIN IMMEDIATE transaction it builds the candidate
    /// temp tables, counts against them, deletes only when dryRun is false, drops the tables and
    /// commits. The returned counts are matched rows, and on a real prune they equal the deleted
    /// rows because no other writer can step in between.
    /// </summary>
    private WorkflowLedgerRetentionResult ExecuteRetention(WorkflowLedgerRetentionOptions options, bool dryRun)
    {
        ValidateRetentionOptions(options);

        var workflowName = TrimToNull(options.WorkflowName);
        // The cutoff is converted with ToIso once, then compared in SQL against finished_at for
        // runs and updated_at for standalone items.
        var cutoff = ToIso(options.OlderThanUtc);
        var committed = false;

        ExecuteNonQuery("BEGIN IMMEDIATE");
        try
        {
            BuildRetentionCandidateTables(workflowName, cutoff, options.IncludeStandaloneTerminalItems);

            var runsMatched = CountRows("workflow_ledger_retention_runs");
            var itemsMatched = CountRows("workflow_ledger_retention_items");
            var eventsMatched = CountRetentionEvents();
            var artifactsMatched = CountRetentionArtifacts();

            if (!dryRun)
            {
                // Deletes children before parents: artifacts of candidate items, then events, then
                // items, then runs.
                ExecuteNonQuery("""
                    DELETE FROM workflow_artifacts
                    WHERE item_id IN (SELECT id FROM workflow_ledger_retention_items)
                    """);
                // An event with an item_id is judged only by its item, so it survives when its
                // item is not a candidate, even if its run is. Events with no item go with their
                // candidate run.
                ExecuteNonQuery("""
                    DELETE FROM workflow_events
                    WHERE item_id IN (SELECT id FROM workflow_ledger_retention_items)
                       OR (item_id IS NULL AND run_id IN (SELECT id FROM workflow_ledger_retention_runs))
                    """);
                ExecuteNonQuery("DELETE FROM workflow_items WHERE id IN (SELECT id FROM workflow_ledger_retention_items)");
                ExecuteNonQuery("DELETE FROM workflow_runs WHERE id IN (SELECT id FROM workflow_ledger_retention_runs)");
            }

            // The temp tables are dropped before COMMIT so no leftovers stay on the connection. A
            // dry run commits too, having changed only temp tables.
            DropRetentionCandidateTables();
            ExecuteNonQuery("COMMIT");
            committed = true;

            var vacuumed = false;
            // VACUUM runs only after COMMIT because SQLite does not allow VACUUM inside a
            // transaction. It is skipped on a dry run, when Vacuum is off, or when nothing
            // matched.
            if (!dryRun && options.Vacuum && (runsMatched > 0 || itemsMatched > 0 || eventsMatched > 0 || artifactsMatched > 0))
            {
                ExecuteNonQuery("VACUUM");
                vacuumed = true;
            }

            return new WorkflowLedgerRetentionResult(
                runsMatched,
                itemsMatched,
                eventsMatched,
                artifactsMatched,
                vacuumed,
                dryRun);
        }
        catch
        {
            // Also reached if VACUUM throws after COMMIT. In that case committed is true, the temp
            // tables are already gone, and no ROLLBACK is sent.
            try
            {
                DropRetentionCandidateTables();
            }
            catch
            {
                // Preserve the original retention failure.
            }

            if (!committed)
            {
                ExecuteNonQuery("ROLLBACK");
            }
            throw;
        }
    }

    /// <summary>
    /// A run qualifies when its status is terminal and it finished before the cutoff. Every item of
    /// a qualifying run follows it, whatever the item's own state. Items with no run are added only
    /// when includeStandaloneTerminalItems is set.
    /// </summary>
    private void BuildRetentionCandidateTables(string? workflowName, string cutoff, bool includeStandaloneTerminalItems)
    {
        // Dropping first clears tables left on this connection by an earlier call, since CREATE
        // TEMP TABLE without IF NOT EXISTS would fail on them.
        DropRetentionCandidateTables();

        ExecuteNonQuery("CREATE TEMP TABLE workflow_ledger_retention_runs (id TEXT PRIMARY KEY)");
        ExecuteNonQuery("CREATE TEMP TABLE workflow_ledger_retention_items (id TEXT PRIMARY KEY)");

        // A run with a terminal status but a null finished_at never qualifies.
        var runSql = """
            INSERT INTO workflow_ledger_retention_runs (id)
            SELECT id
            FROM workflow_runs
            WHERE status IN ('completed', 'failed', 'cancelled')
              AND finished_at IS NOT NULL
              AND finished_at < @cutoff
            """;
        if (workflowName is not null)
        {
            // The workflow filter is appended as one more AND clause and bound only when present,
            // so a null name selects across all workflows.
            runSql += " AND workflow_name = @workflowName";
        }

        using (var runCmd = _db.CreateCommand(runSql))
        {
            runCmd.Parameters.AddWithValue("@cutoff", cutoff);
            if (workflowName is not null)
            {
                runCmd.Parameters.AddWithValue("@workflowName", workflowName);
            }
            runCmd.ExecuteNonQuery();
        }

        // OR IGNORE, together with the primary key on id, turns a repeated Id into a no-op instead
        // of an error.
        ExecuteNonQuery("""
            INSERT OR IGNORE INTO workflow_ledger_retention_items (id)
            SELECT id
            FROM workflow_items
            WHERE run_id IN (SELECT id FROM workflow_ledger_retention_runs)
            """);

        if (!includeStandaloneTerminalItems)
        {
            return;
        }

        // Standalone items use their own terminal set, which adds 'dead' and 'skipped', and they
        // are aged by updated_at rather than by a finish time.
        var standaloneSql = """
            INSERT OR IGNORE INTO workflow_ledger_retention_items (id)
            SELECT id
            FROM workflow_items
            WHERE run_id IS NULL
              AND state IN ('completed', 'failed', 'dead', 'skipped', 'cancelled')
              AND updated_at < @cutoff
            """;
        if (workflowName is not null)
        {
            standaloneSql += " AND workflow_name = @workflowName";
        }

        using var standaloneCmd = _db.CreateCommand(standaloneSql);
        standaloneCmd.Parameters.AddWithValue("@cutoff", cutoff);
        if (workflowName is not null)
        {
            standaloneCmd.Parameters.AddWithValue("@workflowName", workflowName);
        }
        standaloneCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses the same predicate as the event DELETE in ExecuteRetention, so a preview count matches
    /// what a prune removes.
    /// </summary>
    private int CountRetentionEvents()
    {
        using var cmd = _db.CreateCommand("""
            SELECT COUNT(*)
            FROM workflow_events
            WHERE item_id IN (SELECT id FROM workflow_ledger_retention_items)
               OR (item_id IS NULL AND run_id IN (SELECT id FROM workflow_ledger_retention_runs))
            """);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Uses the same predicate as the artifact DELETE, so preview and prune agree on this count.
    /// </summary>
    private int CountRetentionArtifacts()
    {
        using var cmd = _db.CreateCommand("""
            SELECT COUNT(*)
            FROM workflow_artifacts
            WHERE item_id IN (SELECT id FROM workflow_ledger_retention_items)
            """);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The table name goes into the SQL text because SQLite does not accept identifiers as
    /// parameters; here it is given only the two fixed temp table names.
    /// </summary>
    private int CountRows(string tableName)
    {
        using var cmd = _db.CreateCommand($"SELECT COUNT(*) FROM {tableName}");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// IF EXISTS lets this run before the tables are built and again during error cleanup without
    /// failing when they are absent.
    /// </summary>
    private void DropRetentionCandidateTables()
    {
        ExecuteNonQuery("DROP TABLE IF EXISTS workflow_ledger_retention_runs");
        ExecuteNonQuery("DROP TABLE IF EXISTS workflow_ledger_retention_items");
    }

    /// <summary>
    /// Only the cutoff is checked, and an unset OlderThanUtc is rejected before any transaction
    /// starts.
    /// </summary>
    private static void ValidateRetentionOptions(WorkflowLedgerRetentionOptions options)
    {
        if (options.OlderThanUtc == default)
        {
            throw new ArgumentException("OlderThanUtc is required.", nameof(options));
        }
    }
}
