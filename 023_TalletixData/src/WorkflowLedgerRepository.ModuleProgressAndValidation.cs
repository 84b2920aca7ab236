using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// Repository for managing the lifecycle and persistence of individual modular workflow instances
/// within the application database.
/// </summary>
public partial class WorkflowLedgerRepository : IWorkflowLedgerRepository, IDisposable
{
    /// <summary>
    /// Aggregated module-progress summary derived from the canonical workflow-module ledger.
    /// The category counts intentionally remain independent so shared queue rows can appear
    /// in every truthful module bucket they currently represent.
    /// </summary>
    private sealed record WorkflowModuleProgressAggregate(
        int AttemptedCount,
        int CompletedCount,
        int FetchCount,
        int ParseIndexCount,
        int ProblemCount,
        int RetryReadyCount,
        int RunningCount,
        int LeasedCount,
        int DeadCount,
        int FailedCount);
}

/// <summary>
/// Exception thrown when a workflow ledger request violates contract validation rules.
/// </summary>
public sealed class WorkflowLedgerValidationException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException means existing handlers that catch that base type
    /// also catch validation failures, so a handler meant only for ledger contract errors must
    /// catch this type first. The message goes unchanged to the base exception and is the only
    /// detail carried.
    /// </summary>
    public WorkflowLedgerValidationException(string message) : base(message)
    {
    }
}
