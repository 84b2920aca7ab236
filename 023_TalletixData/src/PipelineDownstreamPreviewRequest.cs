namespace Talletix.Data;

/// <summary>
/// Request for previewing downstream queue readiness for one pipeline-owned run.
/// </summary>
public sealed record PipelineDownstreamPreviewRequest(
    string RunId,
    int MaxItems = 10,
    int Concurrency = 1);
