namespace Talletix.Semantics.Artifacts;

/// <summary>Refuses a publication because its publication outbox is unavailable.</summary>
public sealed class EvidenceArtifactPublicationOutboxUnavailableException : IOException
{
    /// <summary>
    /// Deriving from IOException lets callers that already handle I/O failures catch this refusal
    /// too.
    /// </summary>
    public EvidenceArtifactPublicationOutboxUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
