/*
 * Immutable summary of one numbered attempt on a work unit; record counts are carried as strings,
 * not numbers.
 */
namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryAttemptSummary(
    string WorkUnitId,
    int AttemptNumber,
    string ExtractorId,
    string ExecutionFamily,
    bool Sealed,
    string RecordCount,
    string MappingState,
    string MappedRecordCount,
    bool CurrentAttempt,
    string CurrentWorkState,
    string InputState);
