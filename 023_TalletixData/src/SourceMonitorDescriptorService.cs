/*
 * Holds the versioned source observation envelope tag and a three-level issue severity for source
 * monitors.
 */
using System.Text.Json;

namespace Talletix.Data;

public static class SourceMonitorContracts
{
    public const string ObservationEnvelope = "talletix.sourceObservation.v1";
}

public enum SourceMonitorIssueSeverity
{
    Info,
    Warning,
    Error
}
