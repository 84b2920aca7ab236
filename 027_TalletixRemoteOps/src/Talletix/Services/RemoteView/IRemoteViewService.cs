/*
 * Declares the remote view contract: start and stop sessions, read status with an optional session
 * ID, stream a session over a WebSocket, and stop the sessions tied to a tab ID.
 */
using System.Net.WebSockets;
using Talletix.Services;

namespace Talletix.Services.RemoteView;

public interface IRemoteViewService
{
    Task<RemoteViewStartResult> StartAsync(RemoteViewStartOptions options, CancellationToken cancellationToken);
    Task<RemoteViewStopResult> StopAsync(string sessionId, string? reason, CancellationToken cancellationToken);
    RemoteViewStatusResult GetStatus(string? sessionId = null);
    Task StreamWebSocketAsync(string sessionId, WebSocket webSocket, CancellationToken cancellationToken);
    Task StopSessionsForTabAsync(string tabId, string reason, CancellationToken cancellationToken);
}
