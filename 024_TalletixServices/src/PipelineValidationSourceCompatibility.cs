/*
 * Two immutable option records carry per-read byte limits, defaulting to 64 * 1024 = 65,536 bytes,
 * and diagnostic count limits, defaulting to 100.
 */
namespace Talletix.Services;

public sealed record PipelineValidationGateReadOptions(
    int MaxSchemaBytes = 64 * 1024,
    int MaxDiagnosticsPerGate = 100)
{
    /// <summary>
    /// Each property starts from its matching constructor parameter and can still be replaced in an
    /// object initializer or a with-expression.
    /// </summary>
    public int MaxSchemaBytes { get; init; } = MaxSchemaBytes;
    public int MaxDiagnosticsPerGate { get; init; } = MaxDiagnosticsPerGate;
}

public sealed record PipelineValidationSampleCheckOptions(
    int MaxSampleBytes = 64 * 1024,
    int MaxDiagnostics = 100)
{
    public int MaxSampleBytes { get; init; } = MaxSampleBytes;
    public int MaxDiagnostics { get; init; } = MaxDiagnostics;
}
