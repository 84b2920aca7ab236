namespace Talletix.Services.RemoteView;

/// <summary>
/// Transports a Remote View session can stream over; frames and input travel on the WebSocket
/// route /api/ops/remote-view/{sessionId}/stream.
/// </summary>
public static class RemoteViewProtocol
{
    public const string WebSocketTransport = "websocket";
    public static IReadOnlyList<string> AvailableTransports { get; } = [WebSocketTransport];
}

/// <summary>
/// A null TabId means the active tab.
/// </summary>
public sealed record RemoteViewStartOptions(
    string? TabId,
    string Transport,
    bool AllowInput,
    int Quality,
    int MaxWidth,
    int MaxHeight,
    int MaxFps);

public sealed record RemoteViewStartResult(
    string SessionId,
    string TabId,
    string Transport,
    string StreamPath,
    bool InputEnabled,
    int Quality,
    int MaxWidth,
    int MaxHeight,
    int MaxFps,
    DateTimeOffset StartedAt);

public sealed record RemoteViewStopResult(
    string SessionId,
    bool Stopped,
    string? Reason,
    DateTimeOffset? StoppedAt,
    long FramesSent);
