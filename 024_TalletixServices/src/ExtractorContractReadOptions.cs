/*
 * Declares an immutable settings record with two integer limits and defaults.
 */
namespace Talletix.Services;

/// <summary>
/// As a record, instances compare by value.
/// </summary>
public sealed record ExtractorContractReadOptions(
    int MaxSchemaBytes = 65536,
    int MaxDiagnosticsPerContract = 100);
