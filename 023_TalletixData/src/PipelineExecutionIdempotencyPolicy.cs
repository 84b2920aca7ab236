/*
 * Sets one fixed thirty-day retention span for pipeline execution idempotency.
 */
namespace Talletix.Data;

public static class PipelineExecutionIdempotencyPolicy
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);
}
