/*
 * Immutable record of optional audit query criteria; every parameter defaults to null, so callers
 * name only the ones they set.
 */
namespace Talletix.Data;

/// <summary>
/// The nullable bools keep an unset value distinct from an explicit false.
/// </summary>
public sealed record McpAuditQuery(
    string? Source = null,
    string? Method = null,
    string? Domain = null,
    string? Kind = null,
    string? Risk = null,
    string? Effect = null,
    IReadOnlyList<string>? Effects = null,
    bool? ErrorsOnly = null,
    bool? DeniedOnly = null,
    bool? DomainBlockedOnly = null,
    string? SessionId = null,
    string? TaskId = null,
    DateTime? From = null,
    DateTime? To = null,
    string? Query = null);
