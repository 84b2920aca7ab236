/*
 * Immutable records that hold a status reply: an active session count and a summary for each
 * session.
 */
namespace Talletix.Services.RemoteView;

public sealed record RemoteViewStatusResult(int ActiveSessionCount, IReadOnlyList<RemoteViewSessionSummary> Sessions);

/// <summary>
/// StoppedAt is nullable and may be absent, while StartedAt always holds a value.
/// </summary>
public sealed record RemoteViewSessionSummary(
    string SessionId,
    string TabId,
    string Transport,
    bool InputEnabled,
    DateTimeOffset StartedAt,
    DateTimeOffset? StoppedAt,
    string State,
    long FramesSent,
    string LastError);
