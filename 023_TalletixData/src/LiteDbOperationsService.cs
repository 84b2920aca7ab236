/*
 * Holds the canonical extractor result envelope tag, the extractor result status set, a contract
 * diagnostic severity, and the source kinds recorded on run statistics.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talletix.Data;

public static class ExtractorResultEnvelopes
{
    public const string CanonicalV1 = "talletix.extractorResult.v1";
}

public enum ExtractorResultStatus
{
    Items,
    Empty,
    SourceDataBad,
    SiteChanged,
    Blocked,
    NavigationFailed,
    ScriptBug,
    Timeout,
    Inconclusive,
    NotExtracted,
    NotCertifiable
}

public enum ExtractorContractDiagnosticSeverity
{
    Info,
    Warning,
    Error
}

public static class ExtractorRunStatSourceKinds
{
    public const string Certification = "certification";
    public const string PipelineExecution = "pipelineExecution";
    /// <summary>
    /// These tokens are camelCase, unlike the snake_case certification statuses, and
    /// PipelineExecution matches ExtractorCertificationSourceKinds.PipelineExecution exactly.
    /// </summary>
    public const string PipelineExecutionCertification = "pipelineExecutionCertification";
}
