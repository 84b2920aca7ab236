/*
 * Defines immutable records for paging through extractor certification history. One query type
 * carries filter and paging fields, and two result types, for run records and for result records,
 * each pair a health read result with counts, the paging window and a page of items. As positional
 * records they get value equality and with-expressions, so a caller can copy a query and change
 * only Skip to ask for another page.
 */
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Unlike the result-history variant it has no RecordKind field, and its Items are typed as
/// ExtractorCertificationRunRecord.
/// </summary>
public sealed record ExtractorCertificationRunHistoryQueryResult( ExtractorCertificationHealthReadResult     Health
                                                                , int                                       TotalCount
                                                                , int                                       FilteredCount
                                                                , int                                       Skip
                                                                , int                                       Take
                                                                , bool                                      HasMore
                                                                , IReadOnlyList<ExtractorCertificationRunRecord> Items
                                                                ) {}

/// <summary>
/// Every parameter has a default, so a parameterless construction gives Skip 0, Take 100,
/// RecordKind Result, every string and bool filter null, diagnostics off and no read options.
/// </summary>
public sealed record ExtractorCertificationResultHistoryQuery(
    int                                   Skip = 0,
    int                                   Take = 100,
    ExtractorCertificationResultRecordKind RecordKind = ExtractorCertificationResultRecordKind.Result,
    string?                               ExtractorId = null,
    string?                               RunId = null,
    string?                               Status = null,
    string?                               HealthState = null,
    string?                               SourceKind = null,
    string?                               Origin = null,
    string?                               PipelineRunId = null,
    string?                               PipelineId = null,
    bool?                                 EligibleForExtractorLatest = null,
    string?                               Search = null,
    bool                                  IncludeDiagnostics = false,
    ExtractorCertificationHealthReadOptions? ReadOptions = null ) {}

/// <summary>
/// Carries a RecordKind of the same type as the query's field, stored alongside the counts and
/// paging values.
/// </summary>
public sealed record ExtractorCertificationResultHistoryQueryResult(
    ExtractorCertificationHealthReadResult       Health,
    ExtractorCertificationResultRecordKind       RecordKind,
    int                                          TotalCount,
    int                                          FilteredCount,
    int                                          Skip,
    int                                          Take,
    bool                                         HasMore,
    IReadOnlyList<ExtractorCertificationResultRecord> Items ) {}
