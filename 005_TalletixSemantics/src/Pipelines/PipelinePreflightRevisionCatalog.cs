using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Revision identity for durable read-only pipeline preflight evidence.
/// </summary>
/// <param name="Revision">Caller-observed immutable workspace revision.</param>
/// <param name="PipelineId">Bounded opaque semantic document identifier.</param>
public sealed record PipelinePreflightCatalogIdentity(
    WorkspaceRevisionKey Revision,
    string PipelineId)
{
    /// <summary>
    /// Provides deterministic trimming while preserving unsafe values for endpoint rejection.
    /// </summary>
    /// <returns>The identity to use as a catalog key when all required members are safe.</returns>
    public PipelinePreflightCatalogIdentity Normalize()
    {
        // Only trims. Empty or oversized IDs pass through unchanged, so rejection is left to
        // Validate.
        return new PipelinePreflightCatalogIdentity(Revision.Normalize(), PipelineId.Trim());
    }

    /// <summary>
    /// Validates the exact catalog identity accepted by durable pipeline preflight storage.
    /// </summary>
    /// <returns>Stable keyed validation diagnostics.</returns>
    public IReadOnlyDictionary<string, string[]> Validate()
    {
        // Revision can be null on this record. A null revision produces the single "Revision"
        // problem instead of throwing. The results are copied into a new mutable ordinal
        // dictionary so the PipelineId check below can add to it.
        var problems = Revision?.Validate()
            .ToDictionary(
                static pair => pair.Key,
                static pair => pair.Value,
                StringComparer.Ordinal)
            ?? new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["Revision"] = ["Revision is required."],
            };
        // This runs even when the revision already failed, so one pass reports every bad member.
        PipelinePreflightSnapshot.AddRequiredId(problems, nameof(PipelineId), PipelineId);
        return problems;
    }
}

/// <summary>
/// A strict durable-preflight record matching one immutable workspace revision and semantic document.
/// </summary>
/// <param name="Revision">Observed immutable revision. Reload persistence independently verifies version semantics.</param>
/// <param name="Preflight">Pinned current-format stored preflight report.</param>
public sealed record PipelinePreflightRevisionRecord(
    WorkspaceRevisionKey Revision,
    PipelinePreflightReport Preflight);

/// <summary>
/// Durable read-only storage seam for pinned workspace/document pipeline preflight evidence.
/// </summary>
public partial interface IPipelinePreflightRevisionCatalog
{
    /// <summary>
    /// Loads current durable evidence for one exact workspace/document identity.
    /// </summary>
    /// <param name="key">Caller-observed immutable workspace revision.</param>
    /// <param name="pipelineId">Bounded opaque semantic document identifier.</param>
    /// <param name="cancellationToken">Request cancellation.</param>
    /// <returns>Exact report; lookup has no execution or mutation side effect.</returns>
    /// <exception cref="ArgumentException">Empty/oversized ID or revision/profile authority mismatch.</exception>
    /// <exception cref="KeyNotFoundException">No evidence exists for the exact identity.</exception>
    /// <exception cref="InvalidDataException">Stored evidence is malformed/ambiguous or not current-format.</exception>
    /// <exception cref="InvalidOperationException">Ambiguous storage cardinality for the exact identity.</exception>
    /// <exception cref="WorkspaceRevisionCatalogUnavailableException">Durable storage is unavailable or unhealthy.</exception>
    /// <exception cref="OperationCanceledException">Cancellation requested.</exception>
    Task<PipelinePreflightRevisionRecord> GetAsync(
        WorkspaceRevisionKey key,
        string pipelineId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads current durable evidence for one safe bounded exact revision/document batch.
    /// </summary>
    /// <param name="key">Caller-observed immutable workspace revision shared by every lookup.</param>
    /// <param name="pipelineIds">Bounded semantic-document identifiers. Order is ignored; lookups are loaded independently because pinned revision identity can collide with an ordinary revision path.</param>
    /// <param name="cancellationToken">Request cancellation.</param>
    /// <returns>
    /// Trimmed exact matches. Every accepted input has an entry, even when no evidence exists,
    /// so optional readers can fail closed without a second existence query.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="pipelineIds"/> is null.</exception>
    /// <exception cref="ArgumentException">Empty/oversized IDs or duplicate IDs.</exception>
    /// <exception cref="InvalidDataException">Any stored row is malformed/ambiguous or not current-format.</exception>
    /// <exception cref="InvalidOperationException">Ambiguous storage cardinality.</exception>
    /// <exception cref="WorkspaceRevisionCatalogUnavailableException">Durable storage is unavailable.</exception>
    Task<IReadOnlyDictionary<string, PipelinePreflightRevisionRecord>> GetManyAsync(
        WorkspaceRevisionKey key,
        IReadOnlyList<string> pipelineIds,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Safe fixed unavailable catalog used when a process lacks a configured durable SQL store.
/// </summary>
public sealed class UnavailablePipelinePreflightRevisionCatalog : IPipelinePreflightRevisionCatalog
{
    public UnavailablePipelinePreflightRevisionCatalog(string reason)
    {
        // An empty or whitespace reason falls back to a fixed message, so the exception never
        // carries a blank reason.
        UnavailableReason = string.IsNullOrWhiteSpace(reason)
            ? "The Enterprise pipeline-preflight catalog is not configured."
            : reason;
    }

    public bool IsConfigured => false;

    public string UnavailableReason { get; }

    public Task<PipelinePreflightRevisionRecord> GetAsync(
        WorkspaceRevisionKey key,
        string pipelineId,
        CancellationToken cancellationToken = default)
    {
        // This throws at call time without checking arguments, so even malformed keys or IDs
        // report unavailable rather than an argument error. There is no inner exception because no
        // storage call was attempted.
        throw new WorkspaceRevisionCatalogUnavailableException(UnavailableReason, null);
    }

    public Task<IReadOnlyDictionary<string, PipelinePreflightRevisionRecord>> GetManyAsync(
        WorkspaceRevisionKey key,
        IReadOnlyList<string> pipelineIds,
        CancellationToken cancellationToken = default)
    {
        // A null pipelineIds list also gets the unavailable error here, not ArgumentNullException,
        // because nothing is inspected before the throw.
        throw new WorkspaceRevisionCatalogUnavailableException(UnavailableReason, null);
    }
}
