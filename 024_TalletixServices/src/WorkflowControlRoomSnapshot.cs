/*
 * Immutable records that carry a workflow control room's view of queue workers, grouped failures
 * and dead-lettered items, each adding computed text properties for display.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Talletix.Services;

public sealed record WorkflowControlRoomWorkerSummary(
    string Queue,
    bool Exists,
    string ScriptPath,
    string Status,
    int Concurrency,
    int ActiveWorkers,
    int ActiveRunOneCount,
    int Processed,
    int Failed,
    int Remaining,
    bool Paused,
    IReadOnlyList<string> OperationTitles)
{
    /// <summary>
    /// Init-only rather than positional, so it stays zero unless set in an object initializer;
    /// ActivityText reports it.
    /// </summary>
    public int InFlightItems { get; init; }

    public string ActivityText =>
        $"{Status}: {InFlightItems} in flight, {ActiveWorkers} pool loop(s), {Remaining} remaining, {Failed} failed";

    /// <summary>
    /// Yields an empty string when there are no titles.
    /// </summary>
    public string OperationsText =>
        OperationTitles.Count > 0
            ? string.Join(", ", OperationTitles)
            : "";
}

public sealed record WorkflowControlRoomFailureGroup(
    int Count,
    DateTime LastSeenAt,
    string? QueueName,
    string? ScriptPath,
    string? Error,
    string? TaskId,
    string? TaskName)
{
    /// <summary>
    /// Picks the first non-blank source: queue name, then the script's file name, then the task
    /// name; a blank queue with "jobs/a.ps1" gives "a.ps1".
    /// </summary>
    public string? SourceText =>
        string.IsNullOrWhiteSpace(QueueName)
            ? string.IsNullOrWhiteSpace(ScriptPath)
                ? TaskName
                : Path.GetFileName(ScriptPath)
            : QueueName;

    /// <summary>
    /// Converts to local time, then uses the current culture's short date and time pattern.
    /// </summary>
    public string LastSeenText =>
        LastSeenAt.ToLocalTime().ToString("g");
}

public sealed record WorkflowControlRoomDeadLetterSample(
    string QueueName,
    string ItemId,
    string Label,
    string Reason,
    DateTime DeadLetteredAt)
{
    public string DeadLetteredAtText =>
        DeadLetteredAt.ToLocalTime().ToString("g");
}
