/*
 * Declares the certification run lifecycle: plan, start, paged status (skip 0, take 100 by
 * default), a per-extractor result that may be null, and cancel with an optional extractor id.
 */
namespace Talletix.Services;

using Talletix.Data;

public interface IExtractorCertificationService
{
    ExtractorCertificationPlanResult Plan(ExtractorCertificationPlanRequest request);
    ExtractorCertificationStartResult Start(ExtractorCertificationStartRequest request);
    ExtractorCertificationRunStatusResult GetStatus(string runId, int skip = 0, int take = 100);
    ExtractorCertificationExecutionResult? GetExecutionResult(string runId, string extractorId);
    ExtractorCertificationCancelResult Cancel(string runId, string? extractorId = null);
}
