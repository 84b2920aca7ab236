/*
 * Creates and maps the SQLite storage behind OperationsRepository: CreateTables builds every table
 * and index with IF NOT EXISTS statements, so running it against an existing database leaves its
 * objects and rows unchanged. Because an existing table is never altered by CREATE TABLE IF NOT
 * EXISTS, EnsureColumn adds any extractor_run_stats columns that the table still lacks. The Read
 * methods turn one reader row into a record, using GetString for NOT NULL columns and the
 * ReadString, ReadInt, ReadLong, ReadBool and ReadDate helpers for nullable ones. NOT NULL
 * timestamps that come back null fall back to DateTimeOffset.MinValue.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// Stores typed operation data in one indexed local SQLite database.
/// </summary>
public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
{
    /// <summary>
    /// Each parent table is created before the table whose foreign key references it, and each
    /// table before its indexes. SQLite applies the ON DELETE CASCADE clauses below only when
    /// foreign key enforcement is on for the connection.
    /// </summary>
    private void CreateTables()
    {
        // The composite key lets the same key exist once in each collection, and a second insert
        // with the same collection and key hits the primary key constraint.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS operation_documents (
    collection TEXT NOT NULL,
    key TEXT NOT NULL,
    data_json TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(collection, key)
)"))
            command.ExecuteNonQuery();
        // Serves listing one collection's documents by updated_at, newest first. The order is that
        // of the stored text.
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_operation_documents_collection_updated
ON operation_documents(collection, updated_at DESC)"))
            command.ExecuteNonQuery();
        // Uses the same (collection, key) pair as operation_documents, so a document has at most
        // one pin. There is no foreign key, so a pin row does not depend on a document row
        // existing.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS operation_retention_pins (
    collection TEXT NOT NULL,
    key TEXT NOT NULL,
    reason TEXT NOT NULL,
    pinned_at TEXT NOT NULL,
    PRIMARY KEY(collection, key)
)"))
            command.ExecuteNonQuery();
        // One row per run_id. cancellation_requested is an INTEGER flag that
        // ReadCertificationBatch turns into a bool.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS extractor_certification_batches (
    run_id TEXT NOT NULL PRIMARY KEY,
    state TEXT NOT NULL,
    plan_json TEXT NOT NULL,
    input_json TEXT NULL,
    inputs_json TEXT NULL,
    provenance_json TEXT NOT NULL,
    cancellation_requested INTEGER NOT NULL,
    started_at TEXT NOT NULL,
    finished_at TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
)"))
            command.ExecuteNonQuery();
        // One work item per extractor per run. Deleting a batch row cascades to its work items.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS extractor_certification_work_items (
    run_id TEXT NOT NULL,
    extractor_id TEXT NOT NULL,
    ordinal INTEGER NOT NULL,
    execution_family TEXT NOT NULL,
    state TEXT NOT NULL,
    attempt INTEGER NOT NULL,
    plan_item_json TEXT NOT NULL,
    status_json TEXT NOT NULL,
    material_json TEXT NULL,
    task_id TEXT NULL,
    tab_id TEXT NULL,
    started_at TEXT NULL,
    finished_at TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(run_id, extractor_id),
    FOREIGN KEY(run_id) REFERENCES extractor_certification_batches(run_id) ON DELETE CASCADE
)"))
            command.ExecuteNonQuery();
        // Lets a query filter a run's items by state and read them in ordinal order without a
        // separate sort.
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_extractor_certification_work_state
ON extractor_certification_work_items(run_id, state, ordinal)"))
            command.ExecuteNonQuery();
        // The columns match the fields that ReadMonitoringCampaign reads.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS monitoring_campaigns (
    campaign_id TEXT NOT NULL PRIMARY KEY,
    state TEXT NOT NULL,
    plan_json TEXT NOT NULL,
    confirmation_hash TEXT NOT NULL,
    idempotency_key TEXT NULL,
    cancellation_requested INTEGER NOT NULL,
    started_at TEXT NOT NULL,
    finished_at TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
)"))
            command.ExecuteNonQuery();
        // The partial unique index allows at most one campaign per non-null idempotency_key, while
        // any number of campaigns may leave it null. Inserting a second campaign with the same
        // non-null key fails with a constraint error.
        using (var command = _db.CreateCommand(@"CREATE UNIQUE INDEX IF NOT EXISTS ux_monitoring_campaigns_idempotency
ON monitoring_campaigns(idempotency_key)
WHERE idempotency_key IS NOT NULL"))
            command.ExecuteNonQuery();
        // campaign_id ends the key so that campaigns sharing a state and started_at still have a
        // fixed order.
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_monitoring_campaigns_state_started
ON monitoring_campaigns(state, started_at, campaign_id)"))
            command.ExecuteNonQuery();
        // One work item per target per campaign. Deleting the campaign cascades to its items.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS monitoring_campaign_work_items (
    campaign_id TEXT NOT NULL,
    target_id TEXT NOT NULL,
    target_kind TEXT NOT NULL,
    ordinal INTEGER NOT NULL,
    execution_family TEXT NOT NULL,
    state TEXT NOT NULL,
    attempt INTEGER NOT NULL,
    plan_item_json TEXT NOT NULL,
    status_json TEXT NOT NULL,
    observation_id TEXT NULL,
    certification_run_id TEXT NULL,
    task_id TEXT NULL,
    tab_id TEXT NULL,
    started_at TEXT NULL,
    finished_at TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(campaign_id, target_id),
    FOREIGN KEY(campaign_id) REFERENCES monitoring_campaigns(campaign_id) ON DELETE CASCADE
)"))
            command.ExecuteNonQuery();
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_monitoring_campaign_work_state
ON monitoring_campaign_work_items(campaign_id, state, ordinal)"))
            command.ExecuteNonQuery();
        // campaign_id is nullable and has no foreign key, so an observation can exist without a
        // campaign and is not removed when a campaign is deleted. traversal_complete is an INTEGER
        // flag read through ReadBool.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS monitoring_observations (
    observation_id TEXT NOT NULL PRIMARY KEY,
    campaign_id TEXT NULL,
    target_id TEXT NOT NULL,
    target_kind TEXT NOT NULL,
    mode TEXT NOT NULL,
    state TEXT NOT NULL,
    status TEXT NULL,
    health_state TEXT NULL,
    fingerprint TEXT NULL,
    previous_fingerprint TEXT NULL,
    source_url TEXT NULL,
    final_url TEXT NULL,
    platform TEXT NULL,
    item_count INTEGER NULL,
    traversal_complete INTEGER NULL,
    signals_json TEXT NOT NULL,
    changed_signals_json TEXT NOT NULL,
    evidence_json TEXT NOT NULL,
    policy_json TEXT NOT NULL,
    error_class TEXT NULL,
    error_message TEXT NULL,
    started_at TEXT NULL,
    finished_at TEXT NULL,
    observed_at TEXT NOT NULL,
    duration_ms INTEGER NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
)"))
            command.ExecuteNonQuery();
        // Serves a target's history newest first. observation_id breaks ties between observations
        // with the same observed_at.
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_monitoring_observations_target_observed
ON monitoring_observations(target_id, observed_at DESC, observation_id DESC)"))
            command.ExecuteNonQuery();
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_monitoring_observations_campaign_state
ON monitoring_observations(campaign_id, state, observed_at DESC)"))
            command.ExecuteNonQuery();
        // Holds at most one row per target, pointing at one observation. Deleting that observation
        // cascades and removes the pointer row.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS monitoring_latest (
    target_id TEXT NOT NULL PRIMARY KEY,
    observation_id TEXT NOT NULL,
    observed_at TEXT NOT NULL,
    consecutive_failures INTEGER NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(observation_id) REFERENCES monitoring_observations(observation_id) ON DELETE CASCADE
)"))
            command.ExecuteNonQuery();
        // occurrence_count and the first/last observed timestamps are stored per finding row, and
        // the two indexes below order findings by last_observed_at.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS monitoring_findings (
    finding_id TEXT NOT NULL PRIMARY KEY,
    target_id TEXT NOT NULL,
    target_kind TEXT NOT NULL,
    kind TEXT NOT NULL,
    severity TEXT NOT NULL,
    state TEXT NOT NULL,
    summary TEXT NOT NULL,
    changed_signals_json TEXT NOT NULL,
    evidence_json TEXT NOT NULL,
    policy_json TEXT NOT NULL,
    observation_id TEXT NOT NULL,
    first_observed_at TEXT NOT NULL,
    last_observed_at TEXT NOT NULL,
    occurrence_count INTEGER NOT NULL,
    acknowledged_at TEXT NULL,
    acknowledged_by TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
)"))
            command.ExecuteNonQuery();
        // Serves listing findings in one state, most recently observed first. finding_id breaks
        // ties.
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_monitoring_findings_state_observed
ON monitoring_findings(state, last_observed_at DESC, finding_id)"))
            command.ExecuteNonQuery();
        // Same ordering as the previous index, scoped to a single target instead of a state.
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_monitoring_findings_target_observed
ON monitoring_findings(target_id, last_observed_at DESC, finding_id)"))
            command.ExecuteNonQuery();
        // The columns listed after extractor_id are nullable, so rows with partial statistics can
        // still be stored.
        using (var command = _db.CreateCommand(@"CREATE TABLE IF NOT EXISTS extractor_run_stats (
    stat_id TEXT NOT NULL PRIMARY KEY,
    source_kind TEXT NOT NULL,
    run_id TEXT NULL,
    result_id TEXT NULL,
    pipeline_id TEXT NULL,
    extractor_id TEXT NOT NULL,
    mode TEXT NULL,
    status TEXT NULL,
    health_state TEXT NULL,
    item_count INTEGER NULL,
    valid_count INTEGER NULL,
    mapped_count INTEGER NULL,
    enqueued_count INTEGER NULL,
    duplicates_skipped INTEGER NULL,
    input_signature TEXT NULL,
    source_url TEXT NULL,
    traversal_complete INTEGER NULL,
    truncated INTEGER NULL,
    summary_json TEXT NULL,
    started_at TEXT NULL,
    finished_at TEXT NULL,
    observed_at TEXT NOT NULL,
    duration_ms INTEGER NULL,
    workflow_name TEXT NULL,
    worker_queue_name TEXT NULL,
    error_class TEXT NULL,
    error_message TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
)"))
            command.ExecuteNonQuery();
        // On a new table each of these calls finds its column and returns without change. On an
        // existing table missing a column, it adds the column and existing rows get NULL there.
        // These calls must come before the comparable index below, which needs input_signature to
        // exist.
        EnsureColumn("extractor_run_stats", "valid_count", "INTEGER NULL");
        EnsureColumn("extractor_run_stats", "mapped_count", "INTEGER NULL");
        EnsureColumn("extractor_run_stats", "enqueued_count", "INTEGER NULL");
        EnsureColumn("extractor_run_stats", "duplicates_skipped", "INTEGER NULL");
        EnsureColumn("extractor_run_stats", "input_signature", "TEXT NULL");
        EnsureColumn("extractor_run_stats", "source_url", "TEXT NULL");
        EnsureColumn("extractor_run_stats", "traversal_complete", "INTEGER NULL");
        EnsureColumn("extractor_run_stats", "truncated", "INTEGER NULL");
        EnsureColumn("extractor_run_stats", "summary_json", "TEXT NULL");
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_extractor_run_stats_extractor_observed
ON extractor_run_stats(extractor_id, observed_at DESC)"))
            command.ExecuteNonQuery();
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_extractor_run_stats_pipeline_observed
ON extractor_run_stats(pipeline_id, observed_at DESC)"))
            command.ExecuteNonQuery();
        using (var command = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_extractor_run_stats_source_observed
ON extractor_run_stats(source_kind, observed_at DESC)"))
            command.ExecuteNonQuery();
        // A using declaration, so this command is disposed when CreateTables returns rather than
        // at the end of a block.
        using var commandComparable = _db.CreateCommand(@"CREATE INDEX IF NOT EXISTS ix_extractor_run_stats_comparable
ON extractor_run_stats(extractor_id, input_signature, mode, observed_at DESC)");
        commandComparable.ExecuteNonQuery();
    }

    private void EnsureColumn(string table, string column, string definition)
    {
        using (var pragma = _db.CreateCommand($"PRAGMA table_info({table})"))
        using (var reader = pragma.ExecuteReader())
        {
            // table_info returns one row per column. The name comparison ignores case, matching
            // how SQLite treats column names.
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(reader.GetOrdinal("name")), column, StringComparison.OrdinalIgnoreCase))
                    return;
            }
        }

        using var alter = _db.CreateCommand($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps an operation_documents row. A null date from ReadDate becomes DateTimeOffset.MinValue,
    /// so the document always carries both timestamps.
    /// </summary>
    private OperationDocument ReadDocument(SqliteDataReader reader)
    {
        var collection = reader.GetString(reader.GetOrdinal("collection"));
        var key = reader.GetString(reader.GetOrdinal("key"));
        var dataJson = reader.GetString(reader.GetOrdinal("data_json"));
        var createdAt = ReadDate(reader, "created_at") ?? DateTimeOffset.MinValue;
        var updatedAt = ReadDate(reader, "updated_at") ?? DateTimeOffset.MinValue;
        return new OperationDocument(collection, key, dataJson, createdAt, updatedAt);
    }
    /// <summary>
    /// Arguments are positional and must follow the record's parameter order. Any nonzero
    /// cancellation_requested reads as true, for example 1 gives true and 0 gives false.
    /// finished_at stays nullable while the other dates fall back to MinValue.
    /// </summary>
    private static ExtractorCertificationBatchRecord ReadCertificationBatch(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("run_id")),
            reader.GetString(reader.GetOrdinal("state")),
            reader.GetString(reader.GetOrdinal("plan_json")),
            ReadString(reader, "input_json"),
            ReadString(reader, "inputs_json"),
            reader.GetString(reader.GetOrdinal("provenance_json")),
            reader.GetInt32(reader.GetOrdinal("cancellation_requested")) != 0,
            ReadDate(reader, "started_at") ?? DateTimeOffset.MinValue,
            ReadDate(reader, "finished_at"),
            ReadDate(reader, "created_at") ?? DateTimeOffset.MinValue,
            ReadDate(reader, "updated_at") ?? DateTimeOffset.MinValue);

    /// <summary>
    /// started_at and finished_at stay null when unset. created_at and updated_at, which the schema
    /// requires, fall back to MinValue.
    /// </summary>
    private static ExtractorCertificationWorkItemRecord ReadCertificationWorkItem(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("run_id")),
            reader.GetString(reader.GetOrdinal("extractor_id")),
            reader.GetInt32(reader.GetOrdinal("ordinal")),
            reader.GetString(reader.GetOrdinal("execution_family")),
            reader.GetString(reader.GetOrdinal("state")),
            reader.GetInt32(reader.GetOrdinal("attempt")),
            reader.GetString(reader.GetOrdinal("plan_item_json")),
            reader.GetString(reader.GetOrdinal("status_json")),
            ReadString(reader, "material_json"),
            ReadString(reader, "task_id"),
            ReadString(reader, "tab_id"),
            ReadDate(reader, "started_at"),
            ReadDate(reader, "finished_at"),
            ReadDate(reader, "created_at") ?? DateTimeOffset.MinValue,
            ReadDate(reader, "updated_at") ?? DateTimeOffset.MinValue);

    /// <summary>
    /// Column order follows the record's constructor, not the table definition. item_count goes
    /// through ReadInt, duration_ms through ReadLong and traversal_complete through ReadBool, so
    /// each can be null. observed_at is the only timestamp among the first three with a MinValue
    /// fallback.
    /// </summary>
    private static MonitoringObservationRecord ReadMonitoringObservation(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("observation_id")),
            ReadString(reader, "campaign_id"),
            reader.GetString(reader.GetOrdinal("target_id")),
            reader.GetString(reader.GetOrdinal("target_kind")),
            reader.GetString(reader.GetOrdinal("mode")),
            reader.GetString(reader.GetOrdinal("state")),
            ReadString(reader, "status"),
            ReadString(reader, "health_state"),
            ReadString(reader, "fingerprint"),
            ReadString(reader, "previous_fingerprint"),
            ReadString(reader, "source_url"),
            ReadString(reader, "final_url"),
            ReadString(reader, "platform"),
            ReadInt(reader, "item_count"),
            ReadBool(reader, "traversal_complete"),
            reader.GetString(reader.GetOrdinal("signals_json")),
            reader.GetString(reader.GetOrdinal("changed_signals_json")),
            reader.GetString(reader.GetOrdinal("evidence_json")),
            reader.GetString(reader.GetOrdinal("policy_json")),
            ReadString(reader, "error_class"),
            ReadString(reader, "error_message"),
            ReadDate(reader, "started_at"),
            ReadDate(reader, "finished_at"),
            ReadDate(reader, "observed_at") ?? DateTimeOffset.MinValue,
            ReadLong(reader, "duration_ms"),
            ReadDate(reader, "created_at") ?? DateTimeOffset.MinValue,
            ReadDate(reader, "updated_at") ?? DateTimeOffset.MinValue);

    /// <summary>
    /// Expects a row that joins monitoring_latest, aliased with latest_ prefixes, to the unprefixed
    /// columns of its monitoring_observations row. Both tables have target_id, observation_id,
    /// observed_at and updated_at, so without the prefixes the names would clash. The nested
    /// observation is read from the same row, and GetOrdinal fails if any expected column is
    /// absent.
    /// </summary>
    private static MonitoringLatestRecord ReadMonitoringLatest(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("latest_target_id")),
            reader.GetString(reader.GetOrdinal("latest_observation_id")),
            ReadDate(reader, "latest_observed_at") ?? DateTimeOffset.MinValue,
            reader.GetInt32(reader.GetOrdinal("latest_consecutive_failures")),
            ReadDate(reader, "latest_updated_at") ?? DateTimeOffset.MinValue,
            ReadMonitoringObservation(reader));

    /// <summary>
    /// idempotency_key is nullable, matching the partial unique index. cancellation_requested is
    /// read the same way as for certification batches.
    /// </summary>
    private static MonitoringCampaignRecord ReadMonitoringCampaign(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("campaign_id")),
            reader.GetString(reader.GetOrdinal("state")),
            reader.GetString(reader.GetOrdinal("plan_json")),
            reader.GetString(reader.GetOrdinal("confirmation_hash")),
            ReadString(reader, "idempotency_key"),
            reader.GetInt32(reader.GetOrdinal("cancellation_requested")) != 0,
            ReadDate(reader, "started_at") ?? DateTimeOffset.MinValue,
            ReadDate(reader, "finished_at"),
            ReadDate(reader, "created_at") ?? DateTimeOffset.MinValue,
            ReadDate(reader, "updated_at") ?? DateTimeOffset.MinValue);

    /// <summary>
    /// observation_id and certification_run_id are nullable links read as strings, while
    /// target_kind and execution_family are required.
    /// </summary>
    private static MonitoringCampaignWorkItemRecord ReadMonitoringCampaignWorkItem(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("campaign_id")),
            reader.GetString(reader.GetOrdinal("target_id")),
            reader.GetString(reader.GetOrdinal("target_kind")),
            reader.GetInt32(reader.GetOrdinal("ordinal")),
            reader.GetString(reader.GetOrdinal("execution_family")),
            reader.GetString(reader.GetOrdinal("state")),
            reader.GetInt32(reader.GetOrdinal("attempt")),
            reader.GetString(reader.GetOrdinal("plan_item_json")),
            reader.GetString(reader.GetOrdinal("status_json")),
            ReadString(reader, "observation_id"),
            ReadString(reader, "certification_run_id"),
            ReadString(reader, "task_id"),
            ReadString(reader, "tab_id"),
            ReadDate(reader, "started_at"),
            ReadDate(reader, "finished_at"),
            ReadDate(reader, "created_at") ?? DateTimeOffset.MinValue,
            ReadDate(reader, "updated_at") ?? DateTimeOffset.MinValue);
}
