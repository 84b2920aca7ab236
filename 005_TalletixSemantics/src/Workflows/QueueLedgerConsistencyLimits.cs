namespace Talletix.Semantics.Workflows;

/// <summary>
/// Bounded, order-stable evidence taken from the Rampart queue and the ONEmap workflow ledger.
/// Correlation keys are deliberately excluded from every serialized Talletix read model: queue item IDs are Rampart
/// identifiers and ledger keys are ONEmap identifiers. This assessment only joins non-sensitive work metadata.
/// </summary>
public static class QueueLedgerConsistencyLimits
{
    /// <summary>
    /// Samples default to 25 and are capped at 100. Observations are bounded at 200_000, and queue
    /// payloads at 1 MiB, which is 1_048_576.
    /// </summary>
    public const int DefaultSampleLimit = 25;
    public const int MaximumSampleLimit = 100;
    public const int MaximumObservationCount = 200_000;
    public const int MaximumQueuePayloadLength = 1_048_576;
}
