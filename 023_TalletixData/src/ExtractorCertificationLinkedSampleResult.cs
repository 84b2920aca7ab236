using System;
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Describes the observed outcome of one linked certification sample without interpreting the underlying certification policy.
/// </summary>
/// <param name="ExecutionId">The leaf test execution identifier.</param>
/// <param name="SampleId">The stable identifier of the sample.</param>
/// <param name="ParentExtractorId">The extractor that owns the linked sample.</param>
/// <param name="Role">The high-level role of the linked sample.</param>
/// <param name="TargetExtractorId">The extractor architecture that handled the sample URL.</param>
/// <param name="RequestedUrl">The URL requested by the certification workflow.</param>
/// <param name="FinalUrl">The URL observed at the end of navigation.</param>
/// <param name="AttemptCount">The number of navigation attempts performed for the leaf execution.</param>
/// <param name="NavigationSucceeded">Whether browser navigation completed without an observed transport error.</param>
/// <param name="CompletionObserved">Whether the extractor workflow observed navigation completion.</param>
/// <param name="StatusCode">The observed HTTP or electron failure status code, when available.</param>
/// <param name="StatusSource">The source used to derive <paramref name="StatusCode"/>.</param>
/// <param name="WebErrorStatus">The CEF web-error status, when reported by electron.</param>
/// <param name="RedirectDetected">Whether the workflow detected a redirect between requested and final URLs.</param>
/// <param name="ReadinessObserved">Whether structural readiness was observed.</param>
/// <param name="RenderedDomBytes">The observed rendered DOM size in bytes, when measured.</param>
/// <param name="State">The factual workflow state: success, failure, or timeout.</param>
/// <param name="Status">The consumer-facing workflow status.</param>
/// <param name="HealthState">The factual health observation for externally anchored samples.</param>
/// <param name="RequiredFieldCount">The number of supplied required fields.</param>
/// <param name="PresentRequiredFieldCount">The number of required fields present in the extraction result.</param>
/// <param name="MissingRequiredFields">The names of required fields absent from the extraction result.</param>
/// <param name="Warnings">Extractor warnings returned for the linked workflow.</param>
/// <param name="ErrorClass">The exception type name, when the workflow failed.</param>
/// <param name="ErrorMessage">The exception message, when the workflow failed.</param>
/// <param name="StartedAt">The UTC timestamp at which the linked workflow started.</param>
/// <param name="FinishedAt">The UTC timestamp at which the linked workflow completed.</param>
public sealed record ExtractorCertificationLinkedSampleResult(
    string ExecutionId,
    string SampleId,
    string ParentExtractorId,
    string Role,
    string TargetExtractorId,
    string RequestedUrl,
    string FinalUrl,
    int AttemptCount,
    bool NavigationSucceeded,
    bool CompletionObserved,
    int? StatusCode,
    string StatusSource,
    string WebErrorStatus,
    bool RedirectDetected,
    bool ReadinessObserved,
    int? RenderedDomBytes,
    string State,
    string Status,
    string HealthState,
    int RequiredFieldCount,
    int PresentRequiredFieldCount,
    IReadOnlyList<string> MissingRequiredFields,
    IReadOnlyList<string> Warnings,
    string ErrorClass,
    string ErrorMessage,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt);
