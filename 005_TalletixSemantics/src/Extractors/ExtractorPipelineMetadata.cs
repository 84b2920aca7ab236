/*
 * Groups an extractor pipeline's descriptive strings, source metadata and tags into one immutable
 * value.
 */
using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Extractors
{
    /// <summary>
    /// Record equality compares members by value, but Tags compares by list reference, not by
    /// element contents.
    /// </summary>
    public sealed record ExtractorPipelineMetadata(
        string Label,
        string Profile,
        string Domain,
        string WorkflowName,
        string WorkerQueueName,
        string Maturity,
        ExtractorSourceMetadata Source,
        System.Collections.Generic.IReadOnlyList<string> Tags);
}
