/*
 * Default and hard ceilings for deterministic pipeline execution and for execution plans, plus the
 * three-level pipeline diagnostic severity.
 */
namespace Talletix.Semantics.Pipelines;

public static class PipelineDeterministicExecutionLimits
{
    public const int DefaultInputBytes = 64 * 1024;
    /// <summary>
    /// 1_048_576 bytes is 1 MiB, and the 64 KiB default is one sixteenth of it.
    /// </summary>
    public const int MaximumInputBytes = 1_048_576;
    public const int DefaultOutputBytes = 64 * 1024;
    public const int MaximumOutputBytes = 1_048_576;
    public const int DefaultItems = 100;
    public const int MaximumItems = 1000;
    public const int DefaultDiagnostics = 100;
    public const int MaximumDiagnostics = 1000;
}

public enum PipelineDiagnosticSeverity
{
    Info = 0,
    Warning,
    Error
}

public static class PipelineExecutionPlanLimits
{
    public const int DefaultMaxItems = 100;
    public const int DefaultMaxConcurrency = 1;
    public const int DefaultStopAfterFailures = 10;
    /// <summary>
    /// Each hard cap sits well above its default: 10000 items against 100, 32 concurrency against
    /// 1, and 1000 stop-after failures against 10.
    /// </summary>
    public const int HardMaxItems = 10_000;
    public const int HardMaxConcurrency = 32;
    public const int HardMaxStopAfterFailures = 1000;
    public const int MaximumHealthFacts = 100;
    public const int MaximumAdapterDiagnostics = 500;
    public const int MaximumIdentifierLength = 256;
    public const int MaximumHealthTextLength = 512;
    public const int MaximumDiagnosticMessageLength = 2048;
}
