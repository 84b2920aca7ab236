namespace Talletix.Semantics.Audit;

/// <summary>
/// An audit event waiting in a file outbox; EntryId is the lowercase SHA-256 hex the owning store
/// derives from the event's tenant and audit id.
/// </summary>
public sealed record OperationalAuditOutboxEntry(string EntryId, OperationalAuditEvent AuditEvent)
{
    /// <summary>Problems keyed by member name; the event's own problems are prefixed with AuditEvent.</summary>
    public IReadOnlyDictionary<string, string[]> Validate()
    {
        Dictionary<string, string[]> problems = new(StringComparer.Ordinal);
        if (EntryId is not { Length: 64 } || EntryId.Any(static c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            problems[nameof(EntryId)] = ["EntryId must be 64 lowercase hexadecimal characters."];
        if (AuditEvent is null) problems[nameof(AuditEvent)] = ["AuditEvent is required."];
        else foreach (var (name, messages) in AuditEvent.Validate()) problems[nameof(AuditEvent) + "." + name] = messages;
        return problems;
    }
}
