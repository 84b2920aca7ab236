/*
 * Immutable records that report a release request: counts requested, released and failed, with one
 * result entry per ledger item and error messages.
 */
using System.Collections.Generic;

namespace Talletix.Services;

public sealed record QueueLedgerReleaseResult(
    int Requested,
    int Released,
    int Failed,
    IReadOnlyList<QueueLedgerReleaseResultItem> Items,
    IReadOnlyList<string> Errors);

/// <summary>
/// QueueItemId is nullable, so an entry can exist without a queue item identifier.
/// </summary>
public sealed record QueueLedgerReleaseResultItem(
    string LedgerItemId,
    string ItemKey,
    string QueueName,
    string? QueueItemId,
    bool Released,
    string Message);
