using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace Talletix.Services.RemoteView;

/// <summary>
/// Keeps the remote view sessions: one running session per tab at most, each with its own frame
/// source, streamed over a WebSocket by the transport. Closing a tab ends its sessions. Stopped
/// sessions stay listed in the status with their frame counts.
/// </summary>
public sealed class RemoteViewService : IRemoteViewService
{
    private readonly IBrowserTabManager _tabs;
    private readonly IRemoteFrameSourceFactory _frameSources;
    private readonly IRemoteViewTransport _transport;
    private readonly IRemoteViewLocalIndicator _indicator;
    private readonly ConcurrentDictionary<string, RemoteViewSession> _sessions = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _startGate = new(1, 1);

    public RemoteViewService(
        IBrowserTabManager tabs,
        IRemoteFrameSourceFactory frameSources,
        IRemoteViewTransport transport,
        IRemoteViewLocalIndicator indicator)
    {
        _tabs = tabs;
        _frameSources = frameSources;
        _transport = transport;
        _indicator = indicator;
        // The handler does not wait for the stop and passes no token, so closing a tab stops every
        // active session on it whatever the caller is doing.
        _tabs.TabClosed += tabId => _ = StopSessionsForTabAsync(tabId, "tab closed", CancellationToken.None);
    }

    public async Task<RemoteViewStartResult> StartAsync(RemoteViewStartOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The transport name is matched case-insensitively but echoed back in the result exactly
        // as given.
        if (!RemoteViewProtocol.AvailableTransports.Contains(options.Transport, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Remote view transport '{options.Transport}' is not supported.");

        // An explicit TabId wins over the active tab.
        var tabId = options.TabId ?? _tabs.ActiveTabId
            ?? throw new InvalidOperationException("No active tab is open for remote view.");
        if (_tabs.GetTab(tabId) is null)
            throw new InvalidOperationException($"Tab '{tabId}' was not found.");

        // The gate makes the one-session-per-tab check and the registration one step.
        await _startGate.WaitAsync(cancellationToken);
        try
        {
            var running = _sessions.Values.FirstOrDefault(s => s.IsActive && s.TabId == tabId);
            if (running is not null)
                throw new InvalidOperationException($"Tab '{tabId}' already has an active remote view session '{running.Id}'.");

            // The frame source is created and started inside the gate, so a slow start delays
            // starts on every tab.
            var source = await _frameSources.CreateAsync(tabId, options, cancellationToken);
            try
            {
                await source.StartAsync(cancellationToken);
            }
            catch
            {
                // A source that fails to start is disposed and never registered, so no session is
                // left behind and the indicator is not touched.
                await source.DisposeAsync();
                throw;
            }

            var session = new RemoteViewSession("rv_" + Guid.NewGuid().ToString("N"), tabId, options, source, DateTimeOffset.UtcNow);
            // The session is registered only once its source has started. Ids are "rv_" plus 32
            // hex digits.
            _sessions[session.Id] = session;
            _indicator.SetRemoteViewIndicator(tabId, true, options.AllowInput);

            return new RemoteViewStartResult(
                session.Id,
                tabId,
                options.Transport,
                $"/api/ops/remote-view/{session.Id}/stream",
                options.AllowInput,
                options.Quality,
                options.MaxWidth,
                options.MaxHeight,
                options.MaxFps,
                session.StartedAt);
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>An unknown or already stopped session gives Stopped false.</summary>
    public async Task<RemoteViewStopResult> StopAsync(string sessionId, string? reason, CancellationToken cancellationToken)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return new RemoteViewStopResult(sessionId, false, reason, null, 0);

        // Only the caller whose MarkStopped succeeds stops and disposes the source. A second stop,
        // for example from a tab close racing an explicit stop, gets Stopped false and the first
        // stop's reason.
        if (!session.MarkStopped(reason, DateTimeOffset.UtcNow))
            return new RemoteViewStopResult(sessionId, false, session.StopReason, session.StoppedAt, session.FramesSent);

        try
        {
            await session.FrameSource.StopAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            session.LastError = ex.Message;
        }
        finally
        {
            await session.FrameSource.DisposeAsync();
        }

        // The tab keeps its indicator while another session still views it.
        var other = _sessions.Values.FirstOrDefault(s => s.IsActive && s.TabId == session.TabId);
        _indicator.SetRemoteViewIndicator(session.TabId, other is not null, other?.InputEnabled ?? false);
        return new RemoteViewStopResult(sessionId, true, reason, session.StoppedAt, session.FramesSent);
    }

    /// <summary>With a session id, only that session (none when unknown); else every session.</summary>
    public RemoteViewStatusResult GetStatus(string? sessionId = null)
    {
        var sessions = _sessions.Values
            .Where(s => sessionId is null || s.Id == sessionId)
            .OrderBy(s => s.StartedAt)
            .Select(s => s.ToSummary())
            .ToList();
        // The active count always covers every session, even when the list is filtered to one id.
        return new RemoteViewStatusResult(_sessions.Values.Count(s => s.IsActive), sessions);
    }

    public async Task StreamWebSocketAsync(string sessionId, WebSocket webSocket, CancellationToken cancellationToken)
    {
        // A stopped session stays in the dictionary, so its id must be rejected here.
        if (!_sessions.TryGetValue(sessionId, out var session) || !session.IsActive)
        {
            await webSocket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unknown or stopped remote view session.", cancellationToken);
            return;
        }

        await _transport.ServeAsync(session, webSocket, cancellationToken);
    }

    public async Task StopSessionsForTabAsync(string tabId, string reason, CancellationToken cancellationToken)
    {
        // Stopped sessions stay in the dictionary. The list fixes the set to stop before any
        // await.
        foreach (var session in _sessions.Values.Where(s => s.IsActive && s.TabId == tabId).ToList())
            await StopAsync(session.Id, reason, cancellationToken);
    }
}
