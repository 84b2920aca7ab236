/*
 * Turns queue state counts, worker pool status and JSON payloads into display records for the
 * queue console. A caller builds a QueueOverviewDisplay from a dictionary of state counts or from
 * an inventory snapshot row, then passes it with the item rows to CreateAttention to get warnings.
 * The JSON helpers parse payload text that may be malformed and fall back to the raw text or to
 * nulls instead of throwing. Times are shown in local time, and values whose kind is unspecified
 * are treated as UTC.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels;

public static class QueueConsoleDisplayModelFactory
{
    /// <summary>
    /// A state missing from stateCounts counts as zero. A null workerStatus gives zero or false
    /// worker fields, and the script path prefers the definition's value, then the status's value,
    /// then "".
    /// </summary>
    public static QueueOverviewDisplay CreateOverview(
        string name,
        IReadOnlyDictionary<string, int> stateCounts,
        WorkerPoolStatus? workerStatus,
        WorkerPoolDefinition? workerDefinition)
    {
        // The same dead-letter count fills both StateDeadLetterCount and DeadLetterCount.
        var deadLetterCount = Count(stateCounts, "DeadLetter");

        return new QueueOverviewDisplay(
            Name: name,
            PendingCount: Count(stateCounts, "Pending"),
            CheckedOutCount: Count(stateCounts, "CheckedOut"),
            StateDeadLetterCount: deadLetterCount,
            DeadLetterCount: deadLetterCount,
            ActiveWorkers: workerStatus?.ActiveWorkers ?? 0,
            ActiveRunOneCount: workerStatus?.ActiveRunOneCount ?? 0,
            InFlightItems: workerStatus?.InFlightItems ?? 0,
            Paused: workerStatus?.Paused ?? false,
            Waiting: workerStatus?.State == "waiting",
            HeldItemCount: workerStatus?.HeldItemCount ?? 0,
            HeldGroupCount: workerStatus?.HeldGroupCount ?? 0,
            NextEligibleAt: workerStatus?.NextEligibleAt,
            WorkerFailedCount: workerStatus?.Failed ?? 0,
            ScriptPath: workerDefinition?.Script ?? workerStatus?.Script ?? "");
    }

    /// <summary>
    /// Same mapping as the dictionary overload, but the three counts come from the snapshot row.
    /// </summary>
    public static QueueOverviewDisplay CreateOverview(
        QueueInventorySnapshotRow snapshot,
        WorkerPoolStatus? workerStatus,
        WorkerPoolDefinition? workerDefinition)
    {
        return new QueueOverviewDisplay(
            Name: snapshot.Name,
            PendingCount: snapshot.PendingCount,
            CheckedOutCount: snapshot.CheckedOutCount,
            StateDeadLetterCount: snapshot.DeadLetterCount,
            DeadLetterCount: snapshot.DeadLetterCount,
            ActiveWorkers: workerStatus?.ActiveWorkers ?? 0,
            ActiveRunOneCount: workerStatus?.ActiveRunOneCount ?? 0,
            InFlightItems: workerStatus?.InFlightItems ?? 0,
            Paused: workerStatus?.Paused ?? false,
            Waiting: workerStatus?.State == "waiting",
            HeldItemCount: workerStatus?.HeldItemCount ?? 0,
            HeldGroupCount: workerStatus?.HeldGroupCount ?? 0,
            NextEligibleAt: workerStatus?.NextEligibleAt,
            WorkerFailedCount: workerStatus?.Failed ?? 0,
            ScriptPath: workerDefinition?.Script ?? workerStatus?.Script ?? "");
    }

    public static QueueItemDisplay CreatePendingItemDisplay(QueueItem item, int rowNumber)
        => new(item, rowNumber, isDeadLetter: false, null);

    public static QueueItemDisplay CreateDeadLetterDisplay(DeadLetterItem item, int rowNumber)
        => new(item.Item, rowNumber, isDeadLetter: true, item);

    /// <summary>
    /// Builds attention entries in a fixed order: dead letters, then missing or stopped worker,
    /// then checked-out items, then worker failures, then stale pending work. Each check runs on
    /// its own, so several entries can appear together.
    /// </summary>
    public static IReadOnlyList<QueueAttentionDisplay> CreateAttention(
        QueueOverviewDisplay overview,
        IReadOnlyList<QueueItemDisplay> pendingItems,
        IReadOnlyList<QueueItemDisplay> deadLetterItems,
        WorkerPoolStatus? workerStatus,
        WorkerPoolDefinition? workerDefinition,
        DateTime now)
    {
        var items = new List<QueueAttentionDisplay>();
        if (overview.DeadLetterCount > 0)
        {
            items.Add(new QueueAttentionDisplay(
                "critical",
                "dead_letter_backlog",
                $"{overview.DeadLetterCount} dead-lettered item(s)",
                "Inspect dead-lettered items and retry only when the underlying failure is understood.",
                "Open Dead",
                false,
                false,
                false));
        }

        // Pending work with neither a definition nor a status means no worker is configured.
        // Pending work with a definition but no status is reported as a stopped worker. A status
        // with pending work raises neither entry.
        if (overview.PendingCount > 0 && workerDefinition is null && workerStatus is null)
        {
            items.Add(new QueueAttentionDisplay(
                "warning",
                "no_worker",
                $"{overview.PendingCount} pending item(s), no configured worker",
                "This queue has work but no worker definition loaded for the active workspace/workflow.",
                null,
                false,
                false,
                false));
        }
        else if (overview.PendingCount > 0 && workerStatus is null && workerDefinition is not null)
        {
            items.Add(new QueueAttentionDisplay(
                "warning",
                "worker_stopped",
                $"{overview.PendingCount} pending item(s), worker stopped",
                "Start the worker pool or run one item to make progress.",
                "Run One",
                true,
                true,
                false));
        }

        if (overview.CheckedOutCount > 0)
        {
            // The last flag is true only when a worker status exists.
            items.Add(new QueueAttentionDisplay(
                "info",
                "checked_out",
                $"{overview.CheckedOutCount} checked-out item(s)",
                "These items are currently leased to queue processing. Stop the worker if they are stuck.",
                "Stop",
                false,
                false,
                workerStatus is not null));
        }

        // Reached only when workerStatus is non-null, so the null-forgiving access below holds.
        if ((workerStatus?.Failed ?? 0) > 0)
        {
            items.Add(new QueueAttentionDisplay(
                "warning",
                "worker_failures",
                $"{workerStatus!.Failed} worker failure(s)",
                "Inspect the dead-letter/error items and worker logs before retrying.",
                "Open Dead",
                false,
                false,
                workerStatus.ActiveWorkers > 0));
        }

        // Items whose EnqueuedAt is the default value are skipped, so an item with no timestamp
        // cannot count as the oldest.
        var oldestPending = pendingItems
            .Where(item => item.Item.EnqueuedAt != default)
            .OrderBy(item => item.Item.EnqueuedAt)
            .FirstOrDefault();

        // The enqueue time is compared in UTC, so now must be UTC for the one-hour comparison to
        // hold.
        if (oldestPending is not null
            && now - oldestPending.EnqueuedAtUtc > TimeSpan.FromHours(1))
        {
            // The first flag is set when either a definition or a status exists. The second is set
            // only for a loaded definition with no running status.
            items.Add(new QueueAttentionDisplay(
                "warning",
                "old_pending",
                $"Oldest pending item is {oldestPending.AgeText}",
                "Queue age suggests processing may be stalled or intentionally paused.",
                "Open Item",
                workerDefinition is not null || workerStatus is not null,
                workerDefinition is not null && workerStatus is null,
                false));
        }

        return items;
    }

    /// <summary>
    /// Re-indents valid JSON. Blank input gives "", and text that fails to parse is returned
    /// unchanged.
    /// </summary>
    public static string FormatJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "";
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Only a JSON object root is searched. Blank input, a non-object root and a parse failure all
    /// give three nulls.
    /// </summary>
    public static QueueLinkedWorkflowDisplay ExtractLinkedWorkflow(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new QueueLinkedWorkflowDisplay(null, null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new QueueLinkedWorkflowDisplay(null, null, null);
            }

            // For each field, the names are tried left to right, and the first non-blank string
            // wins.
            var runId = FindString(root, "workflowRunId", "runId", "ledgerRunId");
            var itemId = FindString(root, "workflowItemId", "itemId", "ledgerItemId");
            var url = FindString(root, "url", "originalUrl", "finalUrl", "careersPortal", "careersUrl");
            return new QueueLinkedWorkflowDisplay(runId, itemId, url);
        }
        catch
        {
            return new QueueLinkedWorkflowDisplay(null, null, null);
        }
    }

    public static QueuePayloadSummaryDisplay ExtractPayloadSummary(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new QueuePayloadSummaryDisplay(null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new QueuePayloadSummaryDisplay(null, null);
            }

            // When no title-like field exists, the URL doubles as the title. For example,
            // {"url":"x"} gives title "x" and url "x".
            var title = FindString(root, "title", "linkText", "label", "jobTitle");
            // Unlike the linked-workflow lookup, this one also accepts itemKey as a URL.
            var url = FindString(root, "url", "originalUrl", "finalUrl", "careersPortal", "careersUrl", "itemKey");
            return new QueuePayloadSummaryDisplay(title ?? url, url);
        }
        catch
        {
            return new QueuePayloadSummaryDisplay(null, null);
        }
    }

    /// <summary>
    /// Searches in two passes. First it checks this object's own properties in the order of names.
    /// Only if none matches does it recurse into nested object values, in document order, returning
    /// the first non-blank hit. Arrays are not searched, and strings that are not string-typed or
    /// are whitespace are ignored.
    /// </summary>
    private static string? FindString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                var nested = FindString(property.Value, names);
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    return nested;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A missing key counts as zero.
    /// </summary>
    private static int Count(IReadOnlyDictionary<string, int> counts, string key)
        => counts.TryGetValue(key, out var count) ? count : 0;

    /// <summary>
    /// Flattens line breaks to spaces, then truncates with an ellipsis so the result never exceeds
    /// maxLength. For example, a 200-character value with the default 110 becomes its first 107
    /// characters plus "...", which is 110 in total. Null or empty gives "".
    /// </summary>
    internal static string Preview(string? value, int maxLength = 110)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var singleLine = value.Replace("\r", " ").Replace("\n", " ");
        return singleLine.Length <= maxLength
            ? singleLine
            : singleLine[..(maxLength - 3)] + "...";
    }

    internal static string FormatLocalDateTime(DateTime? value)
        => value is null ? "" : FormatLocalDateTime(value.Value);

    /// <summary>
    /// The default DateTime is treated as "no value" and shown as "". Other values use a fixed
    /// invariant month/day time format after conversion to local time.
    /// </summary>
    internal static string FormatLocalDateTime(DateTime value)
        => value == default ? "" : ToDisplayLocalTime(value).ToString("MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unspecified kind is assumed to be UTC, matching how enqueue times are compared elsewhere in
    /// this class.
    /// </summary>
    private static DateTime ToDisplayLocalTime(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value.ToLocalTime(),
        DateTimeKind.Local => value,
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime()
    };
}

/// <summary>
/// Flat display snapshot of one queue. StateDeadLetterCount and DeadLetterCount are filled with the
/// same value by both factory overloads.
/// </summary>
public sealed record QueueOverviewDisplay(
    string Name,
    int PendingCount,
    int CheckedOutCount,
    int StateDeadLetterCount,
    int DeadLetterCount,
    int ActiveWorkers,
    int ActiveRunOneCount,
    int InFlightItems,
    bool Paused,
    bool Waiting,
    int HeldItemCount,
    int HeldGroupCount,
    DateTimeOffset? NextEligibleAt,
    int WorkerFailedCount,
    string ScriptPath)
{
    public string ScriptName => string.IsNullOrWhiteSpace(ScriptPath) ? "" : Path.GetFileName(ScriptPath);

    /// <summary>
    /// Precedence is fixed. With active pool loops, paused beats waiting, which beats running.
    /// Without them, run-one activity is shown next. Otherwise the queue reads "stopped" if a
    /// script path is known and "none" if not.
    /// </summary>
    public string WorkerText
    {
        get
        {
            if (ActiveWorkers > 0)
            {
                if (Paused)
                {
                    return $"paused ({ActiveWorkers} pool loop(s))";
                }

                if (Waiting)
                {
                    // The next eligible time is shown in local time. A null NextEligibleAt leaves
                    // that slot empty.
                    return $"waiting ({HeldItemCount} held in {HeldGroupCount} group(s), next {NextEligibleAt?.ToLocalTime():HH:mm:ss})";
                }

                return InFlightItems > 0
                    ? $"running ({InFlightItems} in flight, {ActiveWorkers} pool loop(s))"
                    : $"running-idle ({ActiveWorkers} pool loop(s))";
            }

            if (ActiveRunOneCount > 0)
            {
                return $"run-one ({ActiveRunOneCount})";
            }

            return string.IsNullOrWhiteSpace(ScriptPath) ? "none" : "stopped";
        }
    }
}
