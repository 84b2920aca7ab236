/*
 * Builds colon-separated stat ids from a fixed kind prefix and trimmed parts; for example, runId "
 * r1 " with extractorId "e2" gives "certification:r1:e2".
 */
using System;

namespace Talletix.Data;

/// <summary>Stable _id values for extractor history stats.</summary>
public static class ExtractorRunStatIds
{
    private const string CertificationStatKind = "certification";
    private const string PipelineExecutionCertificationStatKind = "pipelineExecutionCertification";

    public static string CreateCertification(string runId, string extractorId) =>
        $"{CertificationStatKind}:{Require(runId, nameof(runId))}:{Require(extractorId, nameof(extractorId))}";

    public static string CreatePipelineExecutionCertification(string pipelineRunId, string certificationRunId, string extractorId) =>
        $"{PipelineExecutionCertificationStatKind}:{Require(pipelineRunId, nameof(pipelineRunId))}:{Require(certificationRunId, nameof(certificationRunId))}:{Require(extractorId, nameof(extractorId))}";

    /// <summary>
    /// Returns the value trimmed; null, empty or whitespace-only input throws ArgumentException
    /// naming the parameter.
    /// </summary>
    private static string Require(string value, string name)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();
        throw new ArgumentException($"{name} is required.", name);
    }
}
