/*
 * Turns workflow ledger records (runs, items, events, artifacts, overview counts and transition
 * graphs) into display wrappers, summary strings and sorted lists for the panels. The static
 * factory wraps each record in its display class, builds summaries whose parts are joined with "
 * |  ", and orders stage/state rows and anomaly rows so the worst problems come first. Item
 * filtering ANDs the stage, state and search filters, while the quick-filter flags are ORed. It
 * keeps no state, and the internal helpers Preview, FormatLocalDateTime and FormatUtcDateTime are
 * shared with WorkflowLedgerRunDisplay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talletix.Data;

namespace Talletix.Panels;

public static class WorkflowLedgerDisplayModelFactory
{
    public static WorkflowLedgerRunDisplay CreateRunDisplay(WorkflowRun run)
    {
        return new WorkflowLedgerRunDisplay(run);
    }

    /// <summary>
    /// A null provider is passed to the item display constructor unchanged.
    /// </summary>
    public static WorkflowLedgerItemDisplay CreateItemDisplay(
        WorkflowItem item,
        IWorkflowLedgerDisplayConfigProvider displayConfigProvider = null)
    {
        return new WorkflowLedgerItemDisplay(item, displayConfigProvider);
    }

    public static WorkflowLedgerEventDisplay CreateEventDisplay(WorkflowEvent evt)
    {
        return new WorkflowLedgerEventDisplay(evt);
    }

    public static WorkflowLedgerArtifactDisplay CreateArtifactDisplay(WorkflowArtifact artifact)
    {
        return new WorkflowLedgerArtifactDisplay(artifact);
    }

    /// <summary>
    /// Builds three lines: a headline, a retry and lease line, and a problem line. nowUtc is
    /// normalised to UTC so the lease-expiry comparison below works on one time basis.
    /// </summary>
    public static WorkflowLedgerItemDiagnosisDisplay CreateDiagnosisDisplay(WorkflowItem item, DateTime nowUtc)
    {
        var now = nowUtc.ToUniversalTime();
        // States are matched exactly and case-sensitively. Any other state goes through TitleCase,
        // so "skipped" gives "Skipped in <stage>" and a blank state gives "Unknown in <stage>".
        var headline = item.State switch
        {
            "running" => $"Running in {item.Stage}",
            "retry_ready" => $"Retry ready in {item.Stage}",
            "dead" => $"Dead in {item.Stage}",
            "completed" => $"Completed in {item.Stage}",
            "failed" => $"Failed in {item.Stage}",
            "cancelled" => $"Cancelled in {item.Stage}",
            _ => $"{TitleCase(item.State)} in {item.Stage}"
        };

        // AttemptCount 2 with MaxAttempts 5 gives "Attempts 2/5". With no maximum it gives just
        // "Attempts 2".
        var retryParts = new List<string> { $"Attempts {item.AttemptCount}{(item.MaxAttempts.HasValue ? $"/{item.MaxAttempts.Value}" : "")}" };
        if (item.NextRetryAt.HasValue)
            retryParts.Add("Retry at " + FormatLocalDateTime(item.NextRetryAt.Value));
        // The lease part needs an owner. An expiry time with a blank owner adds nothing.
        if (!string.IsNullOrWhiteSpace(item.LeaseOwner))
        {
            var leaseText = item.LeaseExpiresAt.HasValue
                ? $"{item.LeaseOwner} until {FormatLocalDateTime(item.LeaseExpiresAt.Value)}"
                : item.LeaseOwner;
            // The lease counts as expired only when an expiry exists and is at or before now, so
            // an expiry of 10:00 UTC checked at exactly 10:00 UTC reads "Lease expired". An owner
            // with no expiry always reads "Lease: owner".
            retryParts.Add(item.LeaseExpiresAt.HasValue && item.LeaseExpiresAt.Value.ToUniversalTime() <= now
                ? "Lease expired: " + leaseText
                : "Lease: " + leaseText);
        }

        // The error type comes before the message, giving for example "TimeoutException: took too
        // long". If both are blank the problem line is empty.
        var problemParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.LastErrorType))
            problemParts.Add(item.LastErrorType);
        if (!string.IsNullOrWhiteSpace(item.LastError))
            problemParts.Add(item.LastError);

        return new WorkflowLedgerItemDiagnosisDisplay(
            headline,
            string.Join("  |  ", retryParts),
            string.Join(": ", problemParts));
    }

    /// <summary>
    /// Returns seven tiles in a fixed order. "Running" reads the run status counts, but "Dead"
    /// reads the item state counts, and a missing key shows as 0.
    /// </summary>
    public static IReadOnlyList<WorkflowLedgerOverviewTileDisplay> CreateOverviewTiles(WorkflowLedgerOverview overview)
    {
        return new[]
        {
            new WorkflowLedgerOverviewTileDisplay("Runs", overview.TotalRuns.ToString()),
            new WorkflowLedgerOverviewTileDisplay("Items", overview.TotalItems.ToString()),
            new WorkflowLedgerOverviewTileDisplay("Running", Count(overview.RunCountsByStatus, "running").ToString()),
            new WorkflowLedgerOverviewTileDisplay("Retry ready", overview.RetryReadyCount.ToString()),
            new WorkflowLedgerOverviewTileDisplay("Dead", Count(overview.ItemCountsByState, "dead").ToString()),
            new WorkflowLedgerOverviewTileDisplay("Active leases", overview.ActiveLeaseCount.ToString()),
            new WorkflowLedgerOverviewTileDisplay("Expired leases", overview.ExpiredLeaseCount.ToString()),
        };
    }

    /// <summary>
    /// Run status keys are looked up through Count, so statuses that are absent appear as 0 instead
    /// of being dropped from the summary.
    /// </summary>
    public static string BuildLauncherSummary(WorkflowLedgerOverview overview)
    {
        var running = Count(overview.RunCountsByStatus, "running");
        var completed = Count(overview.RunCountsByStatus, "completed");
        var failed = Count(overview.RunCountsByStatus, "failed");
        var attention = overview.AttentionCount;

        var parts = new List<string>
        {
            $"{overview.TotalRuns} runs",
            $"{overview.TotalItems} items",
            $"{running} running",
            $"{completed} completed",
            $"{failed} failed",
            $"{overview.RetryReadyCount} retry ready",
            $"{overview.ExpiredLeaseCount} expired leases",
            $"{attention} attention",
        };

        return string.Join("  |  ", parts);
    }

    /// <summary>
    /// Groups by the stage and state pair, using the anonymous type's value equality. Rows are
    /// ordered by most problem items, then by largest count, then ordinally by stage and by state,
    /// so equal rows always come out in the same order.
    /// </summary>
    public static IReadOnlyList<WorkflowLedgerStageStateDisplay> CreateStageStateDisplays(
        IEnumerable<WorkflowItem> items)
    {
        return items
            .GroupBy(item => new { item.Stage, item.State })
            .Select(group => new WorkflowLedgerStageStateDisplay(
                group.Key.Stage,
                group.Key.State,
                group.Count(),
                group.Count(IsProblemItem)))
            .OrderByDescending(display => display.ProblemCount)
            .ThenByDescending(display => display.Count)
            .ThenBy(display => display.Stage, StringComparer.Ordinal)
            .ThenBy(display => display.State, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Uses the same ordering as the item-based overload, so precomputed counts and live items give
    /// lists in matching order.
    /// </summary>
    public static IReadOnlyList<WorkflowLedgerStageStateDisplay> CreateStageStateDisplays(
        IEnumerable<WorkflowStageStateCount> counts)
    {
        return counts
            .Select(count => new WorkflowLedgerStageStateDisplay(
                count.Stage,
                count.State,
                count.Count,
                count.ProblemCount))
            .OrderByDescending(display => display.ProblemCount)
            .ThenByDescending(display => display.Count)
            .ThenBy(display => display.Stage, StringComparer.Ordinal)
            .ThenBy(display => display.State, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Gathers anomalies from two sources: graph edges, and at most 50 problem items.
    /// </summary>
    public static IReadOnlyList<WorkflowLedgerTransitionAnomalyDisplay> CreateTransitionAnomalyDisplays(
        WorkflowTransitionGraph graph,
        IEnumerable<WorkflowItem> items)
    {
        var anomalies = new List<WorkflowLedgerTransitionAnomalyDisplay>();

        foreach (var edge in graph.Edges)
        {
            // An edge marked unexpected becomes an error that carries the edge's own transition
            // count. It is not also reported as a warning, even if it has errors.
            if (edge.SchemaStatus == "unexpected")
            {
                anomalies.Add(new WorkflowLedgerTransitionAnomalyDisplay(
                    "error",
                    $"Unexpected transition: {edge.FromStage}/{edge.FromState} -> {edge.ToStage}/{edge.ToState}",
                    edge.Count,
                    edge.SampleItemId));
            }
            else if (edge.ErrorCount > 0 || edge.DeadLetterCount > 0)
            {
                anomalies.Add(new WorkflowLedgerTransitionAnomalyDisplay(
                    "warning",
                    $"Problem-heavy transition: {edge.FromStage}/{edge.FromState} -> {edge.ToStage}/{edge.ToState}",
                    edge.ErrorCount + edge.DeadLetterCount,
                    edge.SampleItemId));
            }
        }

        // Take(50) runs on the caller's order before any sorting, so which items appear depends on
        // how the input sequence is ordered.
        foreach (var item in items.Where(IsProblemItem).Take(50))
        {
            // Dead, failed and cancelled items are errors. Other problem items, such as
            // retry_ready items or items with error text, are warnings.
            var severity = item.State is "dead" or "failed" or "cancelled"
                ? "error"
                : "warning";
            // The text falls back from LastError to LastErrorType to ItemKey only on null, so an
            // empty LastError string is used as it is.
            anomalies.Add(new WorkflowLedgerTransitionAnomalyDisplay(
                severity,
                $"{item.Stage}/{item.State}: {Preview(item.LastError ?? item.LastErrorType ?? item.ItemKey, 120)}",
                1,
                item.Id));
        }

        // Errors come first, then higher counts, then issue text in ordinal order. Item rows
        // always count 1, so edges of the same severity with larger counts sort ahead of them.
        return anomalies
            .OrderBy(display => display.Severity == "error" ? 0 : 1)
            .ThenByDescending(display => display.Count)
            .ThenBy(display => display.Issue, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// An item is a problem if its state is one of the four listed, ignoring case, or if it has any
    /// error text. A completed item with a LastError therefore still counts as a problem.
    /// </summary>
    private static bool IsProblemItem(WorkflowItem item)
    {
        return StateIs(item, "dead", "failed", "cancelled", "retry_ready")
            || !string.IsNullOrWhiteSpace(item.LastError)
            || !string.IsNullOrWhiteSpace(item.LastErrorType);
    }

    private static bool IsTerminalItem(WorkflowItem item)
    {
        return StateIs(item, "completed", "failed", "dead", "cancelled", "skipped");
    }

    private static bool StateIs(WorkflowItem item, params string[] states)
    {
        // Compares ordinally and ignores case against each listed state, and stops at the first
        // match.
        return states.Any(state => item.State.Equals(state, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Labels follow a fixed order whatever order the flags were combined in, so Leased|Problems
    /// gives "problems, leased".
    /// </summary>
    private static string FormatQuickFilters(WorkflowLedgerItemQuickFilter filters)
    {
        if (filters == WorkflowLedgerItemQuickFilter.None)
            return "";

        var parts = new List<string>();
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.Problems))
            parts.Add("problems");
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.RetryReady))
            parts.Add("retry ready");
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.Running))
            parts.Add("running");
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.Leased))
            parts.Add("leased");
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.Terminal))
            parts.Add("terminal");
        return string.Join(", ", parts);
    }

    private static string FormatStageStateFilter(string stageFilter, string stateFilter)
    {
        var stage = string.IsNullOrWhiteSpace(stageFilter) ? "*" : stageFilter.Trim();
        var state = string.IsNullOrWhiteSpace(stateFilter) ? "*" : stateFilter.Trim();
        return stage == "*" && state == "*" ? "" : stage + "/" + state;
    }

    public static WorkflowLedgerAttentionDisplay CreateAttentionDisplay(
        WorkflowLedgerAttentionItem attention,
        WorkflowItem item = null,
        IWorkflowLedgerDisplayConfigProvider displayConfigProvider = null)
    {
        return new WorkflowLedgerAttentionDisplay(attention, item, displayConfigProvider);
    }

    public static WorkflowTransitionGraphDisplay CreateTransitionGraphDisplay(WorkflowTransitionGraph graph)
    {
        // Gives text such as "12 nodes, 40 transitions across 9 items".
        var summary = $"{graph.Nodes.Count} nodes, {graph.TotalTransitions} transitions across {graph.TotalItems} items";
        var schemaText = FormatTransitionGraphSchemaText(graph);
        return new WorkflowTransitionGraphDisplay(summary, schemaText);
    }

    public static string FormatTransitionGraphSchemaText(WorkflowTransitionGraph graph)
    {
        // Statuses are matched exactly. The unexpected count is shown only when it is above zero,
        // and an unknown status gives an empty string.
        return graph.SchemaStatus switch
        {
            "active_schema" when graph.UnexpectedTransitionCount > 0 =>
                $"Schema: {graph.AllowedTransitionCount} allowed, {graph.UnexpectedTransitionCount} unexpected, {graph.SchemaOnlyTransitionCount} configured-only",
            "active_schema" =>
                $"Schema: {graph.AllowedTransitionCount} allowed, {graph.SchemaOnlyTransitionCount} configured-only",
            "invalid_schema" => "Schema invalid: " + graph.SchemaMessage,
            "no_schema" => "Schema: none for this workflow",
            "no_workflow_selected" => "Schema: select one workflow to compare",
            _ => ""
        };
    }

    /// <summary>
    /// Counts by state and by stage, largest group first, with ties broken by key. Three running
    /// items and one dead item give "States: running: 3, dead: 1".
    /// </summary>
    public static string BuildRunSummary(IEnumerable<WorkflowItem> items)
    {
        var list = items.ToList();
        if (list.Count == 0)
            return "0 items";

        var byState = string.Join(", ", list.GroupBy(i => i.State)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Select(g => $"{g.Key}: {g.Count()}"));
        var byStage = string.Join(", ", list.GroupBy(i => i.Stage)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Select(g => $"{g.Key}: {g.Count()}"));

        return $"{list.Count} items  |  States: {byState}  |  Stages: {byStage}";
    }

    /// <summary>
    /// Counts the items as given. The node only provides the stage and state labels and filters
    /// nothing.
    /// </summary>
    public static string BuildFilteredRunSummary(IEnumerable<WorkflowItem> items, WorkflowTransitionNode node)
    {
        var list = items.ToList();
        return $"{list.Count} items at {node.Stage} / {node.State}";
    }

    public static string BuildFilteredItemsSummary(
        int visibleCount,
        int totalCount,
        string stageFilter,
        string stateFilter,
        string searchText,
        WorkflowLedgerItemQuickFilter quickFilters)
    {
        // The total is shown alone when nothing is hidden. Otherwise the text reads like "5 of 20
        // items", followed by any active filter parts.
        var parts = new List<string>
        {
            visibleCount == totalCount
                ? $"{totalCount} items"
                : $"{visibleCount} of {totalCount} items"
        };

        var stageState = FormatStageStateFilter(stageFilter, stateFilter);
        if (!string.IsNullOrWhiteSpace(stageState))
            parts.Add("stage/state: " + stageState);
        if (!string.IsNullOrWhiteSpace(searchText))
            parts.Add("search: " + searchText.Trim());

        var quick = FormatQuickFilters(quickFilters);
        if (!string.IsNullOrWhiteSpace(quick))
            parts.Add("quick: " + quick);

        return string.Join("  |  ", parts);
    }

    public static string BuildPagedItemsSummary(
        int firstItemNumber,
        int lastItemNumber,
        int filteredCount,
        int totalCount,
        string stageFilter,
        string stateFilter,
        string searchText,
        WorkflowLedgerItemQuickFilter quickFilters)
    {
        // With nothing filtered in, the range numbers are ignored. "filtered from N" is still
        // added whenever the filtered count differs from the total, as in "Showing 21-40 of 57
        // filtered from 200 items".
        var shownText = filteredCount == 0
            ? "Showing 0 of 0"
            : $"Showing {firstItemNumber}-{lastItemNumber} of {filteredCount}";
        if (filteredCount != totalCount)
            shownText += $" filtered from {totalCount}";

        var parts = new List<string> { shownText + " items" };

        var stageState = FormatStageStateFilter(stageFilter, stateFilter);
        if (!string.IsNullOrWhiteSpace(stageState))
            parts.Add("stage/state: " + stageState);
        if (!string.IsNullOrWhiteSpace(searchText))
            parts.Add("search: " + searchText.Trim());

        var quick = FormatQuickFilters(quickFilters);
        if (!string.IsNullOrWhiteSpace(quick))
            parts.Add("quick: " + quick);

        return string.Join("  |  ", parts);
    }

    /// <summary>
    /// Any filter that fails returns false at once. Stage and state are compared untrimmed and
    /// ignoring case, while the search text is trimmed before the substring test.
    /// </summary>
    public static bool MatchesItemFilters(
        WorkflowLedgerItemDisplay display,
        string stageFilter,
        string stateFilter,
        string searchText,
        WorkflowLedgerItemQuickFilter quickFilters)
    {
        if (!string.IsNullOrWhiteSpace(stageFilter) &&
            !display.Stage.Equals(stageFilter, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(stateFilter) &&
            !display.State.Equals(stateFilter, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(searchText) &&
            !BuildItemSearchText(display).Contains(searchText.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        // With no quick flags set, the quick-filter check passes; otherwise any one matching flag
        // is enough.
        return quickFilters == WorkflowLedgerItemQuickFilter.None ||
            MatchesQuickFilters(display.Item, quickFilters);
    }

    public static string BuildItemSearchText(WorkflowLedgerItemDisplay display)
    {
        var item = display.Item;
        // Blank fields are dropped and the rest are joined with newlines, so a single-line search
        // term matches within one field instead of across the end of one field and the start of
        // the next.
        return string.Join("\n", new[]
        {
            display.DisplayTitle,
            display.DisplaySubtitle,
            display.DisplayContext,
            display.ItemKey,
            item.Id,
            item.RunId,
            item.WorkflowName,
            item.ItemType,
            item.Stage,
            item.State,
            item.LastError,
            item.LastErrorType,
            item.LeaseOwner,
            display.StageStateText,
            display.OperationalDetailText,
            display.ProblemText,
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Returns true on the first flag whose condition holds, which makes the flags an OR. With no
    /// flags set it returns false, which is why MatchesItemFilters checks None itself.
    /// </summary>
    public static bool MatchesQuickFilters(WorkflowItem item, WorkflowLedgerItemQuickFilter filters)
    {
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.Problems) && IsProblemItem(item))
            return true;
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.RetryReady) && item.State.Equals("retry_ready", StringComparison.OrdinalIgnoreCase))
            return true;
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.Running) && item.State.Equals("running", StringComparison.OrdinalIgnoreCase))
            return true;
        // An item counts as leased if it has an owner or any expiry time, even when that lease has
        // already expired.
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.Leased) &&
            (!string.IsNullOrWhiteSpace(item.LeaseOwner) || item.LeaseExpiresAt.HasValue))
            return true;
        if (filters.HasFlag(WorkflowLedgerItemQuickFilter.Terminal) && IsTerminalItem(item))
            return true;
        return false;
    }

    /// <summary>
    /// Pretty-prints JSON with indentation. Blank input gives "", and any parse or serialisation
    /// failure returns the input unchanged, so invalid JSON is still shown.
    /// </summary>
    public static string FormatJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return "";

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return System.Text.Json.JsonSerializer.Serialize(doc.RootElement, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
            });
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// The value is returned as it is when blank or short enough. Otherwise only the text after the
    /// last '/' is kept, and it is truncated if still too long: "org/team/very-long-name" with
    /// maxLength 10 gives "very-lo...". With a trailing slash the whole value is used.
    /// </summary>
    public static string CompactIdentity(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
            return value;

        var slash = value.LastIndexOf('/');
        var tail = slash >= 0 && slash < value.Length - 1
            ? value.Substring(slash + 1)
            : value;
        return tail.Length <= maxLength
            ? tail
            : Preview(tail, maxLength);
    }

    internal static string Preview(string value, int maxLength = 90)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        // CR and LF are replaced separately, so "\r\n" becomes two spaces. The length limit
        // includes the "...", so a 100-character value with the default 90 keeps 87 characters
        // plus "...".
        var normalized = value.Replace("\r", " ").Replace("\n", " ");
        return normalized.Length <= maxLength
            ? normalized
            : normalized.Substring(0, maxLength - 3) + "...";
    }

    private static int Count(IReadOnlyDictionary<string, int> counts, string key)
    {
        // A missing key counts as 0, so a status that never appears still gives a number.
        return counts.TryGetValue(key, out var value) ? value : 0;
    }

    private static string TitleCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Unknown";
        // Only the first character is uppercased and the rest is kept, so "retry_ready" becomes
        // "Retry_ready".
        return char.ToUpperInvariant(value[0]) + value.Substring(1);
    }

    internal static string FormatLocalDateTime(DateTime value)
    {
        // ToLocalTime treats an Unspecified kind as UTC. The format leaves out the year, and in
        // .NET custom formats "/" and ":" become the current culture's separators.
        return value.ToLocalTime().ToString("MM/dd HH:mm:ss");
    }

    internal static string FormatUtcDateTime(DateTime value)
    {
        // ToUniversalTime treats an Unspecified kind as local time. "UTC" is quoted, so it is
        // written literally.
        return value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'");
    }
}

/// <summary>
/// Wraps one run for display. Every property is computed from Run each time it is read, so the text
/// always follows the wrapped object's current values.
/// </summary>
public sealed class WorkflowLedgerRunDisplay
{
    public WorkflowRun Run { get; }

    public WorkflowLedgerRunDisplay(WorkflowRun run)
    {
        Run = run;
    }

    /// <summary>
    /// Ids longer than 12 characters are cut to their first 12 for the short column text.
    /// </summary>
    public string RunIdText => Run.Id.Length > 12 ? Run.Id.Substring(0, 12) : Run.Id;
    public string WorkflowName => Run.WorkflowName;
    public string Status => Run.Status;
    public string SourceText => Run.Source ?? "";
    public string StartedText => WorkflowLedgerDisplayModelFactory.FormatLocalDateTime(Run.StartedAt);
    public string StartedUtcText => WorkflowLedgerDisplayModelFactory.FormatUtcDateTime(Run.StartedAt);
    public string FinishedText => Run.FinishedAt.HasValue
        ? WorkflowLedgerDisplayModelFactory.FormatLocalDateTime(Run.FinishedAt.Value)
        : "";
    public string FinishedUtcText => Run.FinishedAt.HasValue
        ? WorkflowLedgerDisplayModelFactory.FormatUtcDateTime(Run.FinishedAt.Value)
        : "";
    public string LastErrorPreview => WorkflowLedgerDisplayModelFactory.Preview(Run.LastError);

    public string SourceLine => string.IsNullOrWhiteSpace(SourceText) ? "No source" : SourceText;
    /// <summary>
    /// An unfinished run reads "Started &lt;time&gt;", and a finished one reads "&lt;start&gt;
    /// -&gt; &lt;finish&gt;".
    /// </summary>
    public string TimingLine => Run.FinishedAt.HasValue
        ? $"{StartedText} -> {FinishedText}"
        : $"Started {StartedText}";
    public string ProblemLine => string.IsNullOrWhiteSpace(LastErrorPreview) ? "" : "Problem: " + LastErrorPreview;

    /// <summary>
    /// Builds a multi-line copy of the run, skipping blank entries. The finished-UTC line is null
    /// for runs that have not finished, so it is dropped, while the started-UTC line is always
    /// present because its label is never blank.
    /// </summary>
    public string FullRunText => string.Join(Environment.NewLine, new[]
    {
        Run.Id,
        WorkflowName,
        Status,
        SourceText,
        TimingLine,
        "Started UTC: " + StartedUtcText,
        string.IsNullOrWhiteSpace(FinishedUtcText) ? null : "Finished UTC: " + FinishedUtcText,
        LastErrorPreview,
    }.Where(value => !string.IsNullOrWhiteSpace(value)));
}
