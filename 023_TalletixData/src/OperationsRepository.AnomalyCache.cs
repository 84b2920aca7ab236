/*
 * Adds a private record to the repository that pairs a group count with an anomaly list.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Talletix.Actions;

namespace Talletix.Data;

public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
{
    /// <summary>
    /// As a positional record it compares equal by the group count and the list reference.
    /// </summary>
    private sealed record AnomalyCacheEntry(
        int GroupCount,
        IReadOnlyList<ExtractorRunAnomaly> Anomalies);
}
