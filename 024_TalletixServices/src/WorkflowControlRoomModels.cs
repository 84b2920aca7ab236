/*
 * Two immutable records hold display data for a control room console: a hint that points at a
 * console, queue, run, stage or operation, and a summary of one queue's counts. Each builds its
 * display text from its own fields each time it is read. The hint joins its non-blank target
 * fields with slashes. The queue summary picks one status word by priority (error, missing,
 * attention, running, pending, idle), joins its operation titles, and lists only non-zero state
 * counts, sorted by key ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talletix.Services
{
    /// <summary>
    /// Only the console, queue, stage and filter fields feed TargetText; the run id, operation id,
    /// script path and action kind are carried but not read by the code here.
    /// </summary>
    public sealed record WorkflowControlRoomHint(
        string Severity,
        string Title,
        string Detail,
        string Reason,
        string TargetConsole,
        string TargetQueue,
        string TargetRunId,
        string TargetFilter,
        string RelatedScriptPath,
        string SafeActionKind,
        string? TargetStage = null,
        string? TargetOperationId = null)
    {
        /// <summary>
        /// Gets the combined, human-readable target text (console / queue / stage / filter).
        /// </summary>
        public string TargetText
        {
            get
            {
                // The order of the checks below sets the display order; for example console
                // "Jobs", a blank queue, stage "Load" and filter "failed" give "Jobs / Load /
                // failed".
                List<string> parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(TargetConsole))
                {
                    parts.Add(TargetConsole);
                }

                if (!string.IsNullOrWhiteSpace(TargetQueue))
                {
                    parts.Add(TargetQueue);
                }

                // TargetStage may be null, and IsNullOrWhiteSpace treats that the same as blank,
                // so a missing stage is skipped.
                if (!string.IsNullOrWhiteSpace(TargetStage))
                {
                    parts.Add(TargetStage);
                }

                if (!string.IsNullOrWhiteSpace(TargetFilter))
                {
                    parts.Add(TargetFilter);
                }

                // With no usable parts the result is an empty string, never a lone separator.
                return parts.Count == 0 ? "" : string.Join(" / ", parts);
            }
        }
    }

    /// <summary>Represents one named queue summary in the control room console surface.</summary>
    public sealed record WorkflowControlRoomQueueSummary(
        string Name,
        string Pattern,
        bool Exists,
        int PendingCount,
        int CheckedOutCount,
        int CompletedCount,
        int DeadLetterCount,
        IReadOnlyDictionary<string, int> CountsByState,
        string Error,
        IReadOnlyList<string> OperationTitles)
    {
        /// <summary>Gets the short status text for this queue summary.</summary>
        public string StatusText => Error is not null
            ? "error"
            : !Exists
                ? "missing"
                : DeadLetterCount > 0
                    ? "attention"
                    : CheckedOutCount > 0
                        ? "running"
                        : PendingCount > 0
                            ? "pending"
                            : "idle";

        /// <summary>Gets the operation titles joined for display.</summary>
        public string OperationsText => OperationTitles.Count == 0
            ? ""
            : string.Join(", ", OperationTitles);

        /// <summary>Gets the compact counts text for display.</summary>
        public string CountsText => CountsByState.Count == 0
            ? ""
            : string.Join(
                ", ",
                CountsByState
                    .Where(static pair => pair.Value > 0)
                    .OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(static pair => $"{pair.Key}: {pair.Value}"));
    }
}
