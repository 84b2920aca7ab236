/*
 * Builds the item state transitions and the read-only overview for a SQLite-backed workflow
 * ledger. The public transition methods each follow one sequence: load the item or throw, check
 * the lease owner where needed, run the optional transition validator, issue one UPDATE, re-read
 * the row, append an event, and publish the change. The overview computes counts and an attention
 * list from separate queries that share one normalized "now". Public methods are marked
 * Synchronized, so on one repository instance they run one at a time. The private helpers take no
 * lock of their own.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Text.Json;
using Talletix.Models;
using LiteDB;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

public partial class WorkflowLedgerRepository : IWorkflowLedgerRepository, IDisposable
{
    /// <summary>
    /// Synchronized on an instance method locks the repository instance, so no other Synchronized
    /// member of this object can run between the read, the UPDATE and the event insert below.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public WorkflowItem CompleteItem(
        string itemId,
        string leaseOwner = null,
        string metadataJson = null)
    {
        // Throws KeyNotFoundException for an unknown id before any lease or transition check, so
        // every later step can assume a loaded row.
        WorkflowItem item = GetRequiredItem(itemId);
        // The lease check is optional here. With no owner given, any caller may complete the item,
        // leased or not.
        EnsureLeaseOwnerIfProvided(item, leaseOwner);
        // The target stage is the current stage, so completing changes only state. The validator
        // sees the old row and can reject the change before anything is written.
        ValidateTransition(item, item.Stage, "completed", "complete");

        // The timestamp is taken once, after validation, so updated_at reflects the time of the
        // write.
        string now = NowIso();
        using SqliteCommand command = _db.CreateCommand(@"
            UPDATE workflow_items
            SET state = 'completed',
                lease_owner = NULL,
                lease_expires_at = NULL,
                next_retry_at = NULL,
                last_error = NULL,
                last_error_type = NULL,
                updated_at = @updatedAt,
                metadata_json = COALESCE(@metadataJson, metadata_json)
            WHERE id = @id");
        // COALESCE in the statement keeps the stored metadata_json whenever the bound metadata
        // value is SQL NULL. A non-null value replaces it wholesale and is not merged.
        command.Parameters.AddWithValue("@id", item.Id);
        command.Parameters.AddWithValue("@updatedAt", now);
        command.Parameters.AddWithValue("@metadataJson", DbValue(metadataJson));
        command.ExecuteNonQuery();

        // Re-reading the row makes the event, the published change and the return value reflect
        // what the database stored, not the pre-update snapshot held in item.
        WorkflowItem updated = GetItemById(item.Id);
        InsertEvent(
            updated.Id,
            updated.RunId,
            "completed",
            updated.Stage,
            updated.State,
            metadataJson: metadataJson);
        // Publishing comes after the event insert. Anything reacting to the change can already
        // find the "completed" event.
        PublishItemChanged(updated);
        return updated;
    }

    /// <summary>
    /// Same locking and write/re-read/event/publish sequence as CompleteItem, but the resulting
    /// state depends on how many attempts the item has used.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public WorkflowItem FailItem(
        string itemId,
        WorkflowFailureOptions options)
    {
        // options is dereferenced for the lease owner, error and metadata, so it must be non-null.
        // Its Error is mandatory as well.
        ArgumentNullException.ThrowIfNull(options);
        WorkflowItem item = GetRequiredItem(itemId);
        EnsureLeaseOwnerIfProvided(item, options.LeaseOwner);
        string error = Require(options.Error, nameof(options.Error));
        // Attempts are exhausted once AttemptCount reaches MaxAttempts. For example, with
        // MaxAttempts 3, an AttemptCount of 3 gives "dead" and 2 gives "retry_ready". A null
        // MaxAttempts never dead-letters here.
        string state = item.MaxAttempts.HasValue && item.AttemptCount >= item.MaxAttempts.Value
            ? "dead"
            : "retry_ready";
        // A dead item gets no retry time. A retryable one uses the caller's NextRetryAt, or the
        // current UTC time, which makes it due at once.
        DateTime? nextRetryAt = state == "retry_ready"
            ? options.NextRetryAt ?? DateTime.UtcNow
            : null;
        string now = NowIso();
        // Validation must wait until the target state is known, because the same call can move the
        // item to two different states.
        ValidateTransition(item, item.Stage, state, "fail");

        using SqliteCommand command = _db.CreateCommand(@"
            UPDATE workflow_items
            SET state = @state,
                lease_owner = NULL,
                lease_expires_at = NULL,
                next_retry_at = @nextRetryAt,
                last_error = @lastError,
                last_error_type = @lastErrorType,
                updated_at = @updatedAt,
                metadata_json = COALESCE(@metadataJson, metadata_json)
            WHERE id = @id");
        command.Parameters.AddWithValue("@id", item.Id);
        command.Parameters.AddWithValue("@state", state);
        command.Parameters.AddWithValue("@nextRetryAt", DbValue(nextRetryAt));
        command.Parameters.AddWithValue("@lastError", error);
        // An error type that TrimToNull reduces to null is stored as SQL NULL, which clears any
        // previous type.
        command.Parameters.AddWithValue("@lastErrorType", DbValue(TrimToNull(options.ErrorType)));
        command.Parameters.AddWithValue("@updatedAt", now);
        command.Parameters.AddWithValue("@metadataJson", DbValue(options.MetadataJson));
        command.ExecuteNonQuery();

        // The event carries the error text so the failure reason stays in the history even after a
        // later retry clears last_error on the row.
        WorkflowItem updated = GetItemById(item.Id);
        InsertEvent(
            updated.Id,
            updated.RunId,
            "failed",
            updated.Stage,
            updated.State,
            error: error,
            metadataJson: options.MetadataJson);
        PublishItemChanged(updated);
        return updated;
    }

    /// <summary>
    /// Hands a leased item back to the pending pool without recording a failure.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public WorkflowItem ReleaseItem(
        string itemId,
        string leaseOwner)
    {
        WorkflowItem item = GetRequiredItem(itemId);
        // Unlike CompleteItem, the owner is mandatory here, so the lease check on the next line is
        // always applied.
        string owner = Require(leaseOwner, nameof(leaseOwner));
        EnsureLeaseOwnerIfProvided(item, owner);
        ValidateTransition(item, item.Stage, "pending", "release");

        using SqliteCommand command = _db.CreateCommand(@"
            UPDATE workflow_items
            SET state = 'pending',
                lease_owner = NULL,
                lease_expires_at = NULL,
                updated_at = @updatedAt
            WHERE id = @id");
        command.Parameters.AddWithValue("@id", item.Id);
        command.Parameters.AddWithValue("@updatedAt", NowIso());
        command.ExecuteNonQuery();

        WorkflowItem updated = GetItemById(item.Id);
        InsertEvent(updated.Id, updated.RunId, "released", updated.Stage, updated.State);
        PublishItemChanged(updated);
        return updated;
    }

    /// <summary>
    /// Runs the configured validator against the stored item without writing anything. It lets a
    /// caller test a move before performing it. It throws KeyNotFoundException for an unknown id,
    /// and whatever the validator throws for a rejected move.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void ValidateItemTransition(
        string itemId,
        string toStage,
        string toState,
        string operation)
    {
        WorkflowItem item = GetRequiredItem(itemId);
        ValidateTransition(item, toStage, toState, operation);
    }

    /// <summary>
    /// No lease owner is checked. Any caller can reschedule an item, whatever lease it holds.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public WorkflowItem RetryItem(
        string itemId,
        DateTime? nextRetryAt = null)
    {
        WorkflowItem item = GetRequiredItem(itemId);
        // A given time makes the item retry_ready, and claim selection skips it until that time
        // passes. With no time, it becomes plain pending and next_retry_at is written as NULL, so
        // it is claimable at once.
        string state = nextRetryAt.HasValue ? "retry_ready" : "pending";
        ValidateTransition(item, item.Stage, state, "retry");
        string now = NowIso();

        using SqliteCommand command = _db.CreateCommand(@"
            UPDATE workflow_items
            SET state = @state,
                next_retry_at = @nextRetryAt,
                lease_owner = NULL,
                lease_expires_at = NULL,
                last_error = NULL,
                last_error_type = NULL,
                updated_at = @updatedAt
            WHERE id = @id");
        command.Parameters.AddWithValue("@id", item.Id);
        command.Parameters.AddWithValue("@state", state);
        command.Parameters.AddWithValue("@nextRetryAt", DbValue(nextRetryAt));
        command.Parameters.AddWithValue("@updatedAt", now);
        command.ExecuteNonQuery();

        WorkflowItem updated = GetItemById(item.Id);
        InsertEvent(updated.Id, updated.RunId, "retry_scheduled", updated.Stage, updated.State);
        PublishItemChanged(updated);
        return updated;
    }

    /// <summary>
    /// Forces the item to "dead" regardless of its attempt count, with a mandatory reason.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public WorkflowItem DeadLetterItem(
        string itemId,
        string reason)
    {
        WorkflowItem item = GetRequiredItem(itemId);
        string deadLetterReason = Require(reason, nameof(reason));
        ValidateTransition(item, item.Stage, "dead", "dead-letter");

        using SqliteCommand command = _db.CreateCommand(@"
            UPDATE workflow_items
            SET state = 'dead',
                lease_owner = NULL,
                lease_expires_at = NULL,
                next_retry_at = NULL,
                last_error = @reason,
                updated_at = @updatedAt
            WHERE id = @id");
        command.Parameters.AddWithValue("@id", item.Id);
        command.Parameters.AddWithValue("@reason", deadLetterReason);
        command.Parameters.AddWithValue("@updatedAt", NowIso());
        command.ExecuteNonQuery();

        WorkflowItem updated = GetItemById(item.Id);
        InsertEvent(updated.Id, updated.RunId, "dead_lettered", updated.Stage, updated.State, error: deadLetterReason);
        PublishItemChanged(updated);
        return updated;
    }

    /// <summary>
    /// Carries no Synchronized attribute, so it runs under whatever lock its caller holds. The
    /// state write itself, and any checks around it, happen inside SetItemState.
    /// </summary>
    private WorkflowItem CancelItemCore(string itemId, string reason, string metadataJson)
    {
        WorkflowItem updated = SetItemState(itemId, new WorkflowStateUpdate
        {
            State = "cancelled",
            LastError = reason,
            MetadataJson = metadataJson
        });

        // The cancellation reason is recorded both as the row's last_error, via the state update,
        // and as the event's error.
        InsertEvent(
            updated.Id,
            updated.RunId,
            "cancelled",
            updated.Stage,
            updated.State,
            error: reason,
            metadataJson: metadataJson);

        return updated;
    }

    /// <summary>
    /// Returns up to take items that a worker could lease now, ordered for claiming. It only reads
    /// and does not mark anything as claimed.
    /// </summary>
    private IReadOnlyList<WorkflowItem> SelectClaimCandidates(
        WorkflowItemQuery query,
        DateTime now,
        int take)
    {
        // Each filter is added only when its trimmed value is non-null, and the filters are joined
        // with AND. An all-empty query still gets the state and timing predicates below.
        List<string> predicates = [];
        string workflowName = TrimToNull(query.WorkflowName);
        string runId = TrimToNull(query.RunId);
        string stage = TrimToNull(query.Stage);
        string state = TrimToNull(query.State);

        if (workflowName != null)
            predicates.Add("workflow_name = @workflowName");

        if (runId != null)
            predicates.Add("run_id = @runId");

        if (stage != null)
            predicates.Add("stage = @stage");

        if (state != null)
        {
            // An explicit state replaces the default claimable-state rule. Lease and retry timing
            // still apply to it.
            predicates.Add("state = @state");
        }
        else
        {
            // By default the claimable items are pending or retry_ready items, plus items of any
            // state whose lease has lapsed. An item whose worker stopped renewing can therefore be
            // picked up again.
            predicates.Add(
                "(state IN ('pending', 'retry_ready') OR (lease_owner IS NOT NULL AND lease_expires_at <= @now))");
        }

        // This excludes any item whose lease is still live. A row with an owner but a NULL expiry
        // counts as unleased. An expiry exactly equal to now counts as lapsed.
        predicates.Add("(lease_owner IS NULL OR lease_expires_at IS NULL OR lease_expires_at <= @now)");
        // Dates are compared as text, so these comparisons order correctly only if ToIso and the
        // stored values share one sortable format.
        predicates.Add("(next_retry_at IS NULL OR next_retry_at <= @now)");

        // Higher priority wins first, then the oldest created_at. rowid breaks exact ties, so the
        // order is fully deterministic.
        string sql =
            "SELECT * FROM workflow_items WHERE " +
            string.Join(" AND ", predicates) +
            " ORDER BY priority DESC, created_at ASC, rowid ASC LIMIT @take";

        using SqliteCommand command = _db.CreateCommand(sql);
        // Only the filter values that were added as predicates need binding here, and the same
        // normalized values are passed on for that.
        BindItemQuery(command, workflowName, runId, stage, state);
        command.Parameters.AddWithValue("@now", ToIso(now));
        command.Parameters.AddWithValue("@take", take);
        return ReadItems(command);
    }

    /// <summary>
    /// Shared entry point of every transition: the id must pass Require, and a missing row becomes
    /// KeyNotFoundException instead of a null result.
    /// </summary>
    private WorkflowItem GetRequiredItem(string itemId)
    {
        string normalizedItemId = Require(itemId, nameof(itemId));
        return GetItemById(normalizedItemId)
            ?? throw new KeyNotFoundException($"Workflow item '{normalizedItemId}' was not found.");
    }

    private void ValidateCreation(string workflowName, string itemKey, string stage, string state)
    {
        // With no validator configured, every creation is accepted.
        _transitionValidator?.ValidateCreation(workflowName, itemKey, stage, state);
    }

    private void ValidateTransition(
        WorkflowItem current,
        string toStage,
        string toState,
        string operation)
    {
        // With no validator configured, every transition is accepted, and the repository itself
        // enforces no state machine.
        _transitionValidator?.ValidateTransition(current, toStage, toState, operation);
    }

    /// <summary>
    /// Whitespace or null owners, once TrimToNull reduces them to null, skip the check. Otherwise
    /// the owner must equal the stored lease owner exactly, by case-sensitive ordinal comparison.
    /// An unleased item with an owner supplied therefore throws.
    /// </summary>
    private static void EnsureLeaseOwnerIfProvided(WorkflowItem item, string leaseOwner)
    {
        string owner = TrimToNull(leaseOwner);
        if (owner != null && item.LeaseOwner != owner)
            throw new InvalidOperationException(
                $"Workflow item '{item.Id}' is not leased by '{owner}'.");
    }

    /// <summary>
    /// Builds a snapshot of counts and attention items for an optional workflow name and run id. It
    /// issues many separate queries, and the instance lock keeps this repository's own writes out
    /// between them.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public WorkflowLedgerOverview GetOverview(WorkflowLedgerOverviewQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        string workflowName = TrimToNull(query.WorkflowName);
        string runId = TrimToNull(query.RunId);
        // A single "now", from the query or the clock and converted to UTC, is shared by every
        // time-based count. Lease and retry counts are therefore judged against the same instant.
        string now = ToIso((query.NowUtc ?? DateTime.UtcNow).ToUniversalTime());
        // The clamped value limits only the attention list. The attention count built alongside it
        // is not limited.
        int attentionTake = ClampTake(query.AttentionTake);

        return new WorkflowLedgerOverview(
            CountRows("workflow_runs", workflowName, runId),
            CountRows("workflow_items", workflowName, runId),
            CountGroupedRows("workflow_runs", "status", workflowName, runId),
            CountGroupedRows("workflow_items", "state", workflowName, runId),
            CountGroupedRows("workflow_items", "stage", workflowName, runId),
            CountDueRetryReadyItems(workflowName, runId, now),
            CountActiveLeases(workflowName, runId, now),
            CountExpiredLeases(workflowName, runId, now),
            CountAttentionItems(workflowName, runId, now),
            BuildAttentionItems(workflowName, runId, now, attentionTake));
    }

    /// <summary>
    /// Table names cannot be bound as parameters, so both switches accept only the two known tables
    /// before the name is placed into SQL. Any other name throws ArgumentException.
    /// </summary>
    private int CountRows(string tableName, string workflowName, string runId)
    {
        string workflowColumn = tableName switch
        {
            "workflow_runs" => "workflow_name",
            "workflow_items" => "workflow_name",
            _ => throw new ArgumentException("Unsupported workflow ledger table.", nameof(tableName))
        };
        // For runs, the run id filter applies to the run's own id. For items, it applies to their
        // run_id foreign column.
        string runColumn = tableName switch
        {
            "workflow_runs" => "id",
            "workflow_items" => "run_id",
            _ => throw new ArgumentException("Unsupported workflow ledger table.", nameof(tableName))
        };
        string sql = $"SELECT COUNT(*) FROM {tableName}";
        List<string> predicates = [];
        if (workflowName != null)
            predicates.Add(workflowColumn + " = @workflowName");

        if (runId != null)
            predicates.Add(runColumn + " = @runId");

        // With neither filter set, the whole table is counted.
        if (predicates.Count > 0)
            sql += " WHERE " + string.Join(" AND ", predicates);

        using SqliteCommand command = _db.CreateCommand(sql);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns one entry per distinct value of the column, for example state "pending" mapped to 4
    /// and "dead" mapped to 1. Values with no rows are absent, not zero.
    /// </summary>
    private IReadOnlyDictionary<string, int> CountGroupedRows(
        string tableName,
        string columnName,
        string workflowName,
        string runId)
    {
        // Only the pairs runs/status and items/state or items/stage pass. Both the table and the
        // column are interpolated into SQL, so this whitelist is what limits them.
        string workflowColumn = tableName switch
        {
            "workflow_runs" when columnName == "status" => "workflow_name",
            "workflow_items" when columnName is "state" or "stage" => "workflow_name",
            _ => throw new ArgumentException("Unsupported workflow ledger grouping.", nameof(tableName))
        };
        string runColumn = tableName switch
        {
            "workflow_runs" when columnName == "status" => "id",
            "workflow_items" when columnName is "state" or "stage" => "run_id",
            _ => throw new ArgumentException("Unsupported workflow ledger grouping.", nameof(tableName))
        };
        string sql = $"SELECT {columnName}, COUNT(*) FROM {tableName}";
        List<string> predicates = [];
        if (workflowName != null)
            predicates.Add(workflowColumn + " = @workflowName");

        if (runId != null)
            predicates.Add(runColumn + " = @runId");

        if (predicates.Count > 0)
            sql += " WHERE " + string.Join(" AND ", predicates);

        sql += $" GROUP BY {columnName} ORDER BY {columnName}";

        using SqliteCommand command = _db.CreateCommand(sql);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        // Keys use ordinal comparison, so values that differ only in case remain separate groups,
        // just as GROUP BY produced them.
        Dictionary<string, int> values = new(StringComparer.Ordinal);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
            values[reader.GetString(0)] = Convert.ToInt32(reader.GetValue(1));

        return values;
    }

    /// <summary>
    /// A retry_ready item with a NULL next_retry_at counts as due, matching the claim query's
    /// treatment.
    /// </summary>
    private int CountDueRetryReadyItems(string workflowName, string runId, string nowIso)
    {
        string sql = @"
            SELECT COUNT(*)
            FROM workflow_items
            WHERE state = 'retry_ready'
              AND (next_retry_at IS NULL OR next_retry_at <= @now)";
        if (workflowName != null)
            sql += " AND workflow_name = @workflowName";

        if (runId != null)
            sql += " AND run_id = @runId";

        using SqliteCommand command = _db.CreateCommand(sql);
        command.Parameters.AddWithValue("@now", nowIso);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// A lease counts as active only with an owner, an expiry, and that expiry strictly after now.
    /// </summary>
    private int CountActiveLeases(string workflowName, string runId, string nowIso)
    {
        string sql = @"
            SELECT COUNT(*)
            FROM workflow_items
            WHERE lease_owner IS NOT NULL
              AND lease_expires_at IS NOT NULL
              AND lease_expires_at > @now";
        if (workflowName != null)
            sql += " AND workflow_name = @workflowName";

        if (runId != null)
            sql += " AND run_id = @runId";

        using SqliteCommand command = _db.CreateCommand(sql);
        command.Parameters.AddWithValue("@now", nowIso);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Expired is the complement at the boundary: an expiry equal to now counts here and not as
    /// active. Leases with an owner but no expiry appear in neither count.
    /// </summary>
    private int CountExpiredLeases(string workflowName, string runId, string nowIso)
    {
        string sql = @"
            SELECT COUNT(*)
            FROM workflow_items
            WHERE lease_owner IS NOT NULL
              AND lease_expires_at IS NOT NULL
              AND lease_expires_at <= @now";
        if (workflowName != null)
            sql += " AND workflow_name = @workflowName";

        if (runId != null)
            sql += " AND run_id = @runId";

        using SqliteCommand command = _db.CreateCommand(sql);
        command.Parameters.AddWithValue("@now", nowIso);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// The total adds five independent counts that mirror the categories of BuildAttentionItems. An
    /// item matching two conditions is counted once for each.
    /// </summary>
    private int CountAttentionItems(string workflowName, string runId, string nowIso)
    {
        return CountExpiredLeases(workflowName, runId, nowIso) +
            CountItemAttentionRows("state = 'dead'", workflowName, runId, nowIso) +
            CountItemAttentionRows("state = 'failed'", workflowName, runId, nowIso) +
            CountItemAttentionRows(
                "state = 'retry_ready' AND (next_retry_at IS NULL OR next_retry_at <= @now)",
                workflowName,
                runId,
                nowIso) +
            CountFailedRunAttentionRows(workflowName, runId);
    }

    private int CountItemAttentionRows(string condition, string workflowName, string runId, string nowIso)
    {
        string sql = $@"
            SELECT COUNT(*)
            FROM workflow_items
            WHERE {condition}";
        if (workflowName != null)
            sql += " AND workflow_name = @workflowName";

        if (runId != null)
            sql += " AND run_id = @runId";

        using SqliteCommand command = _db.CreateCommand(sql);
        command.Parameters.AddWithValue("@now", nowIso);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Failed runs are counted with no time condition, so they stay in the total until their status
    /// changes.
    /// </summary>
    private int CountFailedRunAttentionRows(string workflowName, string runId)
    {
        string sql = @"
            SELECT COUNT(*)
            FROM workflow_runs
            WHERE status = 'failed'";
        if (workflowName != null)
            sql += " AND workflow_name = @workflowName";

        if (runId != null)
            sql += " AND id = @runId";

        using SqliteCommand command = _db.CreateCommand(sql);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Merges up to take candidates from each of five categories, then keeps the take best overall.
    /// Categories are ranked by priority: 0 for expired leases, 1 for dead items, 2 for failed
    /// items, 3 for due retries and 4 for failed runs.
    /// </summary>
    private IReadOnlyList<WorkflowLedgerAttentionItem> BuildAttentionItems(
        string workflowName,
        string runId,
        string nowIso,
        int take)
    {
        // A zero or negative take returns an empty list without querying the database.
        if (take <= 0)
            return Array.Empty<WorkflowLedgerAttentionItem>();

        List<WorkflowLedgerPrioritizedAttentionItem> results = [];
        AddItemAttentionItems(
            results,
            "expired_lease",
            "critical",
            priority: 0,
            workflowName,
            runId,
            nowIso,
            take);
        AddItemAttentionItems(
            results,
            "dead_item",
            "error",
            priority: 1,
            workflowName,
            runId,
            nowIso,
            take);
        AddItemAttentionItems(
            results,
            "failed_item",
            "error",
            priority: 2,
            workflowName,
            runId,
            nowIso,
            take);
        AddItemAttentionItems(
            results,
            "retry_ready",
            "warning",
            priority: 3,
            workflowName,
            runId,
            nowIso,
            take);
        // Failed runs are fetched last and carry the lowest priority, 4, so they appear only if
        // the item categories leave room.
        AddFailedRunAttentionItems(results, workflowName, runId, take);

        // For example, with take 10, four expired leases and twenty dead items, the result holds
        // the four leases followed by the six most recent of the ten dead items fetched. Within a
        // priority, the newest timestamp comes first, even where the SQL picked rows oldest first.
        return results
            .OrderBy(result => result.Priority)
            .ThenByDescending(result => result.Item.Timestamp)
            .Take(take)
            .Select(result => result.Item)
            .ToList();
    }

    /// <summary>
    /// Appends at most take rows of one category to results. The SQL ORDER BY decides which rows
    /// survive the LIMIT, and the final ordering is done by the caller.
    /// </summary>
    private void AddItemAttentionItems(
        List<WorkflowLedgerPrioritizedAttentionItem> results,
        string kind,
        string severity,
        int priority,
        string workflowName,
        string runId,
        string nowIso,
        int take)
    {
        string timestampColumn;
        string condition;
        string orderBy;

        // Each kind sets three things together: the filter, the column shown as the item's
        // timestamp, and the order that picks which rows are fetched. An unknown kind throws
        // before any SQL runs.
        switch (kind)
        {
            case "expired_lease":
                condition = "lease_owner IS NOT NULL AND lease_expires_at IS NOT NULL AND lease_expires_at <= @now";
                timestampColumn = "lease_expires_at";
                // The longest-expired leases are fetched first, so under a small take the oldest
                // stuck leases are the ones kept.
                orderBy = "lease_expires_at ASC, updated_at DESC";
                break;
            case "dead_item":
                condition = "state = 'dead'";
                timestampColumn = "updated_at";
                orderBy = "updated_at DESC";
                break;
            case "failed_item":
                condition = "state = 'failed'";
                timestampColumn = "updated_at";
                orderBy = "updated_at DESC";
                break;
            case "retry_ready":
                condition = "state = 'retry_ready' AND (next_retry_at IS NULL OR next_retry_at <= @now)";
                timestampColumn = "next_retry_at";
                // The most overdue retries are fetched first. A NULL retry time falls back to
                // updated_at for ordering.
                orderBy = "COALESCE(next_retry_at, updated_at) ASC, updated_at DESC";
                break;
            default:
                throw new ArgumentException("Unsupported workflow ledger attention kind.", nameof(kind));
        }
        string sql = $@"
            SELECT id, workflow_name, item_key, run_id, stage, state, updated_at, lease_owner, lease_expires_at, next_retry_at, last_error
            FROM workflow_items
            WHERE {condition}";
        if (workflowName != null)
            sql += " AND workflow_name = @workflowName";

        if (runId != null)
            sql += " AND run_id = @runId";
        // rowid DESC makes the choice deterministic when the earlier sort keys tie.
        sql += $" ORDER BY {orderBy}, rowid DESC LIMIT @take";
        using SqliteCommand command = _db.CreateCommand(sql);
        command.Parameters.AddWithValue("@now", nowIso);
        command.Parameters.AddWithValue("@take", take);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // updated_at is read as non-null, and it is the fallback timestamp for every kind.
            DateTime updatedAt = ParseDate(reader.GetString(reader.GetOrdinal("updated_at")));
            string leaseOwner = GetNullableString(reader, "lease_owner");
            DateTime? leaseExpiresAt = GetNullableDate(reader, "lease_expires_at");
            DateTime? nextRetryAt = GetNullableDate(reader, "next_retry_at");
            // Expired leases name their owner when one is stored. The default branch cannot be
            // reached after the earlier switch, but it keeps the expression complete.
            string message = kind switch
            {
                "expired_lease" when leaseOwner != null => $"Lease expired for {leaseOwner}",
                "expired_lease" => "Lease expired",
                "dead_item" => "Dead-lettered item",
                "failed_item" => "Failed item",
                "retry_ready" => "Retry ready",
                _ => kind
            };

            // For example, a retry_ready row with next_retry_at NULL reports its updated_at. A
            // dead item always reports updated_at.
            DateTime attemptTimestamp = timestampColumn switch
            {
                "lease_expires_at" => leaseExpiresAt ?? updatedAt,
                "next_retry_at" => nextRetryAt ?? updatedAt,
                _ => updatedAt
            };

            results.Add(new WorkflowLedgerPrioritizedAttentionItem(
                priority,
                new WorkflowLedgerAttentionItem(
                    kind,
                    severity,
                    reader.GetString(reader.GetOrdinal("workflow_name")),
                    GetNullableString(reader, "run_id"),
                    reader.GetString(reader.GetOrdinal("id")),
                    reader.GetString(reader.GetOrdinal("item_key")),
                    reader.GetString(reader.GetOrdinal("stage")),
                    reader.GetString(reader.GetOrdinal("state")),
                    message,
                    attemptTimestamp,
                    GetNullableString(reader, "last_error"))));
        }
    }

    /// <summary>
    /// Adds failed runs with the lowest priority. They are ordered newest first by finish time,
    /// falling back to start time.
    /// </summary>
    private void AddFailedRunAttentionItems(
        List<WorkflowLedgerPrioritizedAttentionItem> results,
        string workflowName,
        string runId,
        int take)
    {
        string sql = @"
            SELECT id, workflow_name, started_at, finished_at, last_error
            FROM workflow_runs
            WHERE status = 'failed'";
        if (workflowName != null)
            sql += " AND workflow_name = @workflowName";

        if (runId != null)
            sql += " AND id = @runId";

        sql += " ORDER BY COALESCE(finished_at, started_at) DESC, rowid DESC LIMIT @take";
        using SqliteCommand command = _db.CreateCommand(sql);
        command.Parameters.AddWithValue("@take", take);
        if (workflowName != null)
            command.Parameters.AddWithValue("@workflowName", workflowName);

        if (runId != null)
            command.Parameters.AddWithValue("@runId", runId);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Run entries have no item, so the item id, key and stage are null. The run's own id
            // fills the run field, and the state is always the literal "failed".
            results.Add(new WorkflowLedgerPrioritizedAttentionItem(
                4,
                new WorkflowLedgerAttentionItem(
                    "failed_run",
                    "error",
                    reader.GetString(reader.GetOrdinal("workflow_name")),
                    reader.GetString(reader.GetOrdinal("id")),
                    null,
                    null,
                    null,
                    "failed",
                    "Failed run",
                    GetNullableDate(reader, "finished_at") ??
                        ParseDate(reader.GetString(reader.GetOrdinal("started_at"))),
                    GetNullableString(reader, "last_error"))));
        }
    }
}
