using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Audit;

/// <summary>
/// One operational audit record as a local store or outbox keeps it; tenant and audit id together
/// identify it, and the parameter and result payloads are already redacted JSON text.
/// </summary>
public sealed record OperationalAuditEvent(
    string AuditId,
    DateTimeOffset OccurredAt,
    string TenantId,
    string Source,
    string HostMode,
    string Method,
    string Domain,
    string Kind,
    string Risk,
    IReadOnlyList<string> Effects,
    string Outcome,
    bool IsDenied,
    long DurationMs,
    string RedactedParameters,
    string RedactedResult,
    string? SessionId = null,
    string? NodeId = null,
    string? WorkspaceId = null)
{
    public const int MaximumPayloadChars = 16_384;
    private static readonly string[] Risks = ["low", "medium", "high", "critical"];
    private static readonly string[] Outcomes = ["succeeded", "failed", "denied"];

    /// <summary>
    /// Trims the text members, moves the time to UTC and orders the effects ordinally without
    /// duplicates, so equal events serialize to equal bytes.
    /// </summary>
    public OperationalAuditEvent Normalize() => this with
    {
        AuditId = AuditId?.Trim()!, OccurredAt = OccurredAt.ToUniversalTime(), TenantId = TenantId?.Trim()!,
        Source = Source?.Trim()!, HostMode = HostMode?.Trim()!, Method = Method?.Trim()!, Domain = Domain?.Trim()!,
        Kind = Kind?.Trim()!, Risk = Risk?.Trim()!, Outcome = Outcome?.Trim()!,
        Effects = (Effects ?? []).Select(static effect => effect?.Trim()!).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray(),
        SessionId = SessionId?.Trim(), NodeId = NodeId?.Trim(), WorkspaceId = WorkspaceId?.Trim()
    };

    /// <summary>Problems keyed by member name; empty when the event can be stored as it is.</summary>
    public IReadOnlyDictionary<string, string[]> Validate()
    {
        Dictionary<string, string[]> problems = new(StringComparer.Ordinal);
        Identity(AuditId, nameof(AuditId));
        Identity(TenantId, nameof(TenantId));
        Identity(Source, nameof(Source));
        Identity(HostMode, nameof(HostMode));
        Identity(Method, nameof(Method));
        Identity(Domain, nameof(Domain));
        Identity(Kind, nameof(Kind));
        if (SessionId is not null) Identity(SessionId, nameof(SessionId));
        if (NodeId is not null) Identity(NodeId, nameof(NodeId));
        if (WorkspaceId is not null) Identity(WorkspaceId, nameof(WorkspaceId));
        if (OccurredAt == default) problems[nameof(OccurredAt)] = ["OccurredAt is required."];
        if (!Risks.Contains(Risk, StringComparer.Ordinal)) problems[nameof(Risk)] = ["Risk must be low, medium, high or critical."];
        if (!Outcomes.Contains(Outcome, StringComparer.Ordinal)) problems[nameof(Outcome)] = ["Outcome must be succeeded, failed or denied."];
        // A denied event cannot report success.
        if (IsDenied && Outcome == "succeeded") problems[nameof(IsDenied)] = ["A denied event cannot have succeeded."];
        if (DurationMs < 0) problems[nameof(DurationMs)] = ["DurationMs cannot be negative."];
        if (Effects is null || Effects.Count > 32 || Effects.Any(effect => !IsIdentity(effect)))
            problems[nameof(Effects)] = ["Effects must hold at most 32 identities."];
        Json(RedactedParameters, nameof(RedactedParameters));
        Json(RedactedResult, nameof(RedactedResult));
        return problems;

        void Identity(string? value, string name)
        {
            if (!IsIdentity(value)) problems[name] = [$"{name} is required and must be at most 128 UTF-8 bytes."];
        }
        void Json(string? value, string name)
        {
            // Payloads are stored as JSON text, so anything that does not parse is refused.
            if (value is null || value.Length > MaximumPayloadChars || !IsJson(value))
                problems[name] = [$"{name} must be JSON text of at most {MaximumPayloadChars} characters."];
        }
    }

    private static bool IsIdentity(string? value)
    {
        try { WorkspaceRevisionText.RequireIdentity(value); return true; }
        catch (WorkspaceRevisionContractException) { return false; }
    }

    private static bool IsJson(string value)
    {
        try { using var _ = JsonDocument.Parse(value); return true; }
        catch (JsonException) { return false; }
    }
}
