/*
 * Builds screencast frame sources for remote view and streams a tab's frames to subscribers. The
 * factory looks up the tab's WebView on the dispatcher and wraps it in a CdpRemoteFrameSource.
 * StartAsync subscribes to Page.screencastFrame on the UI thread and then starts the screencast.
 * Each frame event is acknowledged, throttled to MaxFps, decoded and raised as FrameReceived.
 * StopAsync unsubscribes and then stops the screencast, and DisposeAsync calls StopAsync while
 * ignoring any error.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Talletix.Services.RemoteView;

/// <summary>Makes screencast frame sources for tabs by id.</summary>
public sealed class CdpRemoteFrameSourceFactory : IRemoteFrameSourceFactory
{
    private readonly IWebView2TabAccessor _webViews;
    private readonly IDispatcher _dispatcher;

    public CdpRemoteFrameSourceFactory(IWebView2TabAccessor webViews, IDispatcher dispatcher)
    {
        _webViews = webViews;
        _dispatcher = dispatcher;
    }

    public Task<IRemoteFrameSource> CreateAsync(string tabId, RemoteViewStartOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The tab lookup runs on the dispatcher thread, and a null result throws before any source
        // is built.
        var webView = _dispatcher.Invoke(() => _webViews.GetWebViewForTab(tabId))
            ?? throw new InvalidOperationException($"Tab '{tabId}' has no browser surface ready for remote view.");
        return Task.FromResult<IRemoteFrameSource>(new CdpRemoteFrameSource(webView, _dispatcher, options));
    }
}

/// <summary>
/// Frames from the DevTools screencast (Page.startScreencast): JPEG at the session's quality and
/// maximum size. Every frame is acknowledged so the browser keeps sending; frames closer together
/// than 1/MaxFps seconds are acknowledged but not passed on.
/// </summary>
public sealed class CdpRemoteFrameSource : IRemoteFrameSource
{
    private readonly CoreWebView2 _webView;
    private readonly IDispatcher _dispatcher;
    private readonly RemoteViewStartOptions _options;
    private readonly TimeSpan _minInterval;
    private CoreWebView2DevToolsProtocolEventReceiver? _receiver;
    /// <summary>
    /// MinValue makes the first frame always pass the throttle check.
    /// </summary>
    private DateTimeOffset _lastFrameAt = DateTimeOffset.MinValue;
    private bool _started;

    public CdpRemoteFrameSource(CoreWebView2 webView, IDispatcher dispatcher, RemoteViewStartOptions options)
    {
        _webView = webView;
        _dispatcher = dispatcher;
        _options = options;
        // Worked example: MaxFps 15 gives about 66.7 ms. A MaxFps of 0 or below is clamped to 1,
        // which gives 1000 ms.
        _minInterval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, options.MaxFps));
    }

    public event EventHandler<RemoteViewFrame>? FrameReceived;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A second StartAsync returns here, so the frame handler is never attached twice.
        if (_started)
            return;
        // The handler is attached before Page.startScreencast is sent, so the first frames the
        // browser pushes have a listener.
        await _dispatcher.InvokeAsync(() =>
        {
            _receiver = _webView.GetDevToolsProtocolEventReceiver("Page.screencastFrame");
            _receiver.DevToolsProtocolEventReceived += OnScreencastFrame;
        });
        _started = true;
        await CallAsync("Page.startScreencast", JsonSerializer.Serialize(new
        {
            format = "jpeg",
            quality = _options.Quality,
            maxWidth = _options.MaxWidth,
            maxHeight = _options.MaxHeight,
            everyNthFrame = 1
        }), cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started)
            return;
        // The flag is cleared first, so a later StopAsync or DisposeAsync returns early instead of
        // detaching and stopping again.
        _started = false;
        await _dispatcher.InvokeAsync(() =>
        {
            if (_receiver != null)
                _receiver.DevToolsProtocolEventReceived -= OnScreencastFrame;
            _receiver = null;
        });
        await CallAsync("Page.stopScreencast", "{}", cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // The tab may already be gone; there is nothing left to stop then.
        }
    }

    private void OnScreencastFrame(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = doc.RootElement;
            var ackSessionId = root.GetProperty("sessionId").GetInt32();
            // The ack is sent before the throttle check and is not awaited, so frames that are
            // dropped are still acknowledged and the browser keeps sending.
            _ = _webView.CallDevToolsProtocolMethodAsync("Page.screencastFrameAck", JsonSerializer.Serialize(new { sessionId = ackSessionId }));

            var now = DateTimeOffset.UtcNow;
            // With a 66.7 ms interval, a frame 40 ms after the last passed one is dropped.
            // _lastFrameAt moves only when a frame is passed on.
            if (now - _lastFrameAt < _minInterval)
                return;
            _lastFrameAt = now;

            var metadata = root.GetProperty("metadata");
            // The metadata reports device width and height as doubles, and they are rounded to
            // whole pixels.
            var frame = new RemoteViewFrame(
                Convert.FromBase64String(root.GetProperty("data").GetString() ?? ""),
                "jpeg",
                (int)Math.Round(metadata.GetProperty("deviceWidth").GetDouble()),
                (int)Math.Round(metadata.GetProperty("deviceHeight").GetDouble()),
                now);
            FrameReceived?.Invoke(this, frame);
        }
        catch (Exception)
        {
            // A malformed frame event is skipped; the next one carries a whole picture again.
        }
    }

    private async Task CallAsync(string method, string parametersJson, CancellationToken cancellationToken)
    {
        // The WebView belongs to the UI thread, so the call starts there and is awaited outside it.
        Task<string>? call = null;
        await _dispatcher.InvokeAsync(() => call = _webView.CallDevToolsProtocolMethodAsync(method, parametersJson));
        // WaitAsync stops only this wait on cancellation. The protocol call itself keeps running.
        await call!.WaitAsync(cancellationToken);
    }
}
