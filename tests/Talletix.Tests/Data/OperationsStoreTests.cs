/*
 * Drives one SQLite-backed operations repository through document collections, certification
 * batches and work items, monitoring campaigns with their observations and findings, extractor run
 * statistics with anomaly detection, and history compaction. The single test is an ordered script
 * over one database, so later steps lean on earlier writes: compaction works on documents r1 to r3
 * written at the start. Each test instance gets its own temporary directory, removed on dispose.
 */
using System.IO;
using Talletix.Data;
using Xunit;

namespace Talletix.Tests.Data;

public sealed class OperationsStoreTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every instance gets a distinct
    /// directory and parallel runs do not share a database file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-ops-" + Guid.NewGuid().ToString("N"));

    public OperationsStoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so the pools are cleared before
        // deleting; an IOException then leaves the folder behind rather than failing the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Every stat shares extractor, mode, status and input signature, so all of them fall in one
    /// comparable series for the anomaly query; only id, item count and time vary.
    /// </summary>
    private static ExtractorRunStatUpsert Stat(string id, int items, DateTimeOffset at) => new()
    {
        StatId = id, SourceKind = "certification", ExtractorId = "ex1", Mode = "coverage", Status = "succeeded",
        HealthState = "healthy", TraversalComplete = true, ItemCount = items, InputSignature = "sig", ObservedAt = at
    };

    [Fact]
    public void Operations_DocumentsCertificationMonitoringStatsAndRetention()
    {
        using IOperationsRepository ops = new OperationsRepository(Path.Combine(_dir, "operations.db"));
        var now = DateTimeOffset.UtcNow;

        // Documents: only known collections; create-once guard.
        const string results = "extractor-certification-results";
        Assert.True(ops.TryCreateDocument(results, "r1", """{"extractorId":"ex1","runId":"a","status":"succeeded"}"""));
        // A second create with the same key returns false and leaves the stored document as it
        // was.
        Assert.False(ops.TryCreateDocument(results, "r1", "{}"));
        ops.UpsertDocuments([new OperationDocumentUpsert(results, "r2", """{"extractorId":"ex1","runId":"b","status":"succeeded"}""")]);
        ops.UpsertDocument(results, "r3", """{"extractorId":"ex1","runId":"c","status":"succeeded"}""");
        // Three documents by three paths: r1 by create, r2 by batch upsert, r3 by single upsert.
        Assert.Equal(3, ops.CountDocuments(results));
        // The first one-item page is r3, the last written and also the highest key.
        Assert.Equal("r3", ops.ListDocuments(results, 0, 1)[0].Key);
        // Collection names outside the known set throw rather than creating a new collection.
        Assert.Throws<ArgumentException>(() => ops.UpsertDocument("unknown", "k", "{}"));

        // Certification batches and their work items.
        ops.UpsertCertificationBatch(new ExtractorCertificationBatchUpsert { RunId = "run1", State = "running", PlanJson = "{}", ProvenanceJson = "{}", StartedAt = now });
        // A batch in state "running" is listed as resumable.
        Assert.Equal("run1", Assert.Single(ops.ListResumableCertificationBatches(10)).RunId);
        ops.UpsertCertificationWorkItem(new ExtractorCertificationWorkItemUpsert
        {
            RunId = "run1", ExtractorId = "ex1", Ordinal = 0, ExecutionFamily = "browser", State = "queued", PlanItemJson = "{}", StatusJson = "{}"
        });
        Assert.Equal("queued", ops.GetCertificationWorkItem("run1", "ex1")!.State);
        Assert.Equal(1, ops.ListCertificationWorkItems("run1", 0, 10).TotalCount);

        // Monitoring: campaigns (create once, resumable, by idempotency key), work items,
        // observations feeding the latest record, and findings.
        var campaign = new MonitoringCampaignUpsert { CampaignId = "c1", State = "running", PlanJson = "{}", ConfirmationHash = "h", IdempotencyKey = "idem", StartedAt = now };
        Assert.True(ops.TryCreateMonitoringCampaign(campaign));
        // Campaigns are create-once like documents: the same id a second time is refused.
        Assert.False(ops.TryCreateMonitoringCampaign(campaign));
        Assert.Equal("c1", ops.GetMonitoringCampaignByIdempotencyKey("idem")!.CampaignId);
        Assert.Single(ops.ListResumableMonitoringCampaigns(10));
        ops.UpsertMonitoringCampaignWorkItem(new MonitoringCampaignWorkItemUpsert
        {
            CampaignId = "c1", TargetId = "t1", TargetKind = "extractor", Ordinal = 0, ExecutionFamily = "browser", State = "queued", PlanItemJson = "{}", StatusJson = "{}"
        });
        Assert.Single(ops.ListMonitoringCampaignWorkItems("c1", 0, 10).Items);
        ops.UpsertMonitoringObservation(new MonitoringObservationUpsert
        {
            ObservationId = "o1", CampaignId = "c1", TargetId = "t1", TargetKind = "extractor", Mode = "quick", State = "completed", HealthState = "healthy", ObservedAt = now.AddMinutes(-1)
        });
        ops.UpsertMonitoringObservation(new MonitoringObservationUpsert
        {
            ObservationId = "o2", CampaignId = "c1", TargetId = "t1", TargetKind = "extractor", Mode = "quick", State = "failed", ErrorMessage = "timeout", ObservedAt = now
        });
        var latest = ops.GetMonitoringLatest("t1")!;
        // The latest record follows the newest observation, the failed o2; its failure count is 1
        // because o1 before it completed.
        Assert.Equal(("o2", 1), (latest.ObservationId, latest.ConsecutiveFailureCount));
        // Updating the latest record keeps both observations in the history.
        Assert.Equal(2, ops.QueryMonitoringObservations(new MonitoringObservationQuery { TargetId = "t1" }).TotalCount);
        ops.UpsertMonitoringFinding(new MonitoringFindingUpsert
        {
            FindingId = "f1", TargetId = "t1", TargetKind = "extractor", Kind = "failure", Severity = "error", State = "open", Summary = "timeout",
            ObservationId = "o2", FirstObservedAt = now, LastObservedAt = now
        });
        Assert.Equal("f1", Assert.Single(ops.QueryMonitoringFindings(new MonitoringFindingQuery { Severity = "error" }).Items).FindingId);

        // Run stats: three steady coverage runs, then a sharp drop the anomaly query flags.
        ops.UpsertExtractorRunStats([Stat("s1", 100, now.AddHours(-3)), Stat("s2", 100, now.AddHours(-2)), Stat("s3", 100, now.AddHours(-1))]);
        // Three runs at 100 items, then one at 10, a 90 percent fall.
        ops.UpsertExtractorRunStat(Stat("s4", 10, now));
        Assert.Equal(4, ops.QueryExtractorRunStats(new ExtractorRunStatsQuery { ExtractorId = "ex1" }).TotalCount);
        var anomaly = Assert.Single(ops.QueryExtractorRunAnomalies(new ExtractorRunAnomalyQuery { ExtractorId = "ex1" }).Items);
        // The baseline is the three earlier runs, median 100; the drop to 10 is rated an error.
        Assert.Equal(("drop", "error", 3, 100d), (anomaly.State, anomaly.Severity, anomaly.BaselineRunCount, anomaly.MedianItemCount));

        // Retention: the newest result per extractor and pinned documents stay; a preview deletes
        // nothing.
        ops.PinOperationDocument(results, "r1", "baseline");
        // One kept result per identity; all three documents share extractor ex1.
        var policy = OperationsRetentionPolicy.Default with { RoutineResultsPerIdentity = 1, ComparableCoverageResultsPerIdentity = 1, FailuresPerIdentity = 1 };
        // Of r1, r2 and r3, the newest (r3) stays and r1 is pinned, so only r2 is counted for
        // deletion.
        Assert.Equal(1, ops.CompactHistory(policy, apply: false).DocumentsDeleted);
        // With apply false the count is unchanged.
        Assert.Equal(3, ops.CountDocuments(results));
        var applied = ops.CompactHistory(policy, apply: true);
        Assert.True(applied.Applied);
        Assert.Null(ops.GetDocument(results, "r2"));
        Assert.NotNull(ops.GetDocument(results, "r1"));
        // A zero limit for failures is out of range and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => ops.CompactHistory(policy with { FailuresPerIdentity = 0 }, apply: false));
    }
}
