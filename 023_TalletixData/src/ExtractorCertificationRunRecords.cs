/*
 * Declares immutable data shapes for a certification run: a batch row with creation and update
 * timestamps, an upsert input lacking them, and per-extractor work item rows sharing the batch's
 * RunId.
 */
using System;
namespace Talletix.Data;
public sealed record ExtractorCertificationBatchRecord (
    string RunId,
    string State,
    string PlanJson,
    string InputJson,
    string InputsJson,
    string ProvenanceJson,
    bool CancellationRequested,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Unlike the batch record, InputJson and InputsJson are nullable here, and members marked required
/// must be set in an object initializer or the code will not compile.
/// </summary>
public sealed record ExtractorCertificationBatchUpsert {
    public required string RunId {
        get;
        init;
    }

    public required string State {
        get;
        init;
    }

    public required string PlanJson {
        get;
        init;
    }

    public string? InputJson {
        get;
        init;
    }

    public string? InputsJson {
        get;
        init;
    }

    public required string ProvenanceJson {
        get;
        init;
    }

    public bool CancellationRequested {
        get;
        init;
    }

    public required DateTimeOffset StartedAt {
        get;
        init;
    }

    public DateTimeOffset? FinishedAt {
        get;
        init;
    }
}

/// <summary>
/// Nothing here validates Ordinal or Attempt ranges, and the nullable status, material and timing
/// fields may stay null.
/// </summary>
public sealed record ExtractorCertificationWorkItemRecord (
    string RunId,
    string ExtractorId,
    int Ordinal,
    string ExecutionFamily,
    string State,
    int Attempt,
    string PlanItemJson,
    string? StatusJson,
    string? MaterialJson,
    string? TaskId,
    string? TabId,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
