/*
 * Exercises the remote-view service end to end with in-memory fakes: a one-tab manager, a frame
 * source that is also its own factory, an input dispatcher that keeps the first command, and an
 * indicator that logs its calls. The service is started on the tab, and one end of a loopback
 * WebSocket pair is handed to its stream method. The test then reads the session message and a
 * frame, and sends a key event. Finally it closes the tab and checks that the session and the
 * source stopped and that the indicator went on, then off.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Talletix.Services.RemoteView;
using Xunit;

namespace Talletix.Tests.Browser;

public sealed class RemoteViewTests
{
    /// <summary>
    /// Tab manager fake with one fixed tab. Creating a tab throws, so the service has to use the
    /// existing active tab. CloseTab is the only member with an effect: it raises TabClosed, so the
    /// service reacts as it would to a real tab closing.
    /// </summary>
    private sealed class OneTab : IBrowserTabManager
    {
        private readonly BrowserTabInfo _tab = new() { Id = "tab_1", Name = "Tab #0" };
        public string? ActiveTabId => _tab.Id;
        public bool RedirectsBlocked { get; set; }
        public int Count => 1;
        public Task<BrowserTabInfo> CreateTabAsync(string? name = null, TabOrigin origin = TabOrigin.User) => throw new NotSupportedException();
        public void CloseTab(string tabId) => TabClosed?.Invoke(tabId);
        public void CloseAllTabsNoCreate() { }
        public void SetActiveTab(string tabId) { }
        public BrowserTabInfo? GetTab(string tabId) => tabId == _tab.Id ? _tab : null;
        public BrowserTabInfo? GetActiveTab() => _tab;
        public IEnumerable<string> GetAllTabIds() => [_tab.Id];
        public IEnumerable<BrowserTabInfo> GetAllTabs() => [_tab];
        public bool IsTabReady(string tabId) => true;
        public void MoveTab(string tabId, int index) { }
        public void SetViewportByName(string tabId, string presetName) { }
        public void SetViewportByDimensions(string tabId, int width, int height) { }
        public BrowserViewportInfo? GetViewport(string tabId) => null;
#pragma warning disable CS0067
        public event Action<BrowserTabInfo>? TabCreated;
        public event Action<BrowserTabInfo>? TabInitialized;
        public event Action<BrowserTabInfo>? TabClosing;
        public event Action<string?>? ActiveTabChanged;
#pragma warning restore CS0067
        public event Action<string>? TabClosed;
    }

    /// <summary>
    /// Frame source and factory in one object. CreateAsync returns this same object, so frames
    /// pushed through Send reach the service. Running shows whether the service started or stopped
    /// the source.
    /// </summary>
    private sealed class Frames : IRemoteFrameSource, IRemoteFrameSourceFactory
    {
        public bool Running { get; private set; }
        public event EventHandler<RemoteViewFrame>? FrameReceived;
        public void Send(byte[] jpeg) => FrameReceived?.Invoke(this, new RemoteViewFrame(jpeg, "jpeg", 2, 1, DateTimeOffset.UtcNow));
        public Task<IRemoteFrameSource> CreateAsync(string tabId, RemoteViewStartOptions options, CancellationToken cancellationToken) => Task.FromResult<IRemoteFrameSource>(this);
        public Task StartAsync(CancellationToken cancellationToken) { Running = true; return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken) { Running = false; return Task.CompletedTask; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class Inputs : IRemoteInputDispatcher
    {
        /// <summary>
        /// Only the first dispatched command completes this, because TrySetResult ignores later
        /// calls. Asynchronous continuations keep the awaiting test from resuming inside the
        /// service's dispatch call.
        /// </summary>
        public TaskCompletionSource<(string TabId, RemoteViewInputCommand Command)> Received { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task DispatchAsync(string tabId, RemoteViewInputCommand command, CancellationToken cancellationToken)
        {
            Received.TrySetResult((tabId, command));
            return Task.CompletedTask;
        }
    }

    private sealed class Indicator : IRemoteViewLocalIndicator
    {
        /// <summary>
        /// Records every indicator call in order as (tab id, visible, input enabled).
        /// </summary>
        public List<(string, bool, bool)> Calls { get; } = [];
        public void SetRemoteViewIndicator(string tabId, bool visible, bool inputEnabled) => Calls.Add((tabId, visible, inputEnabled));
    }

    /// <summary>Two ends of one WebSocket over a loopback TCP connection.</summary>
    private static async Task<(WebSocket Server, WebSocket Client)> SocketPairAsync()
    {
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // for the connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        // The listener is stopped once the single connection is accepted; the accepted client
        // stays open.
        listener.Stop();
        // The accepted side is created as the server end and the connecting side as the client. A
        // zero keep-alive interval turns pings off, so the client reads only what the service
        // sends.
        return (WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.Zero),
                WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero));
    }

    private static async Task<JsonElement> ReceiveJsonAsync(WebSocket socket)
    {
        // A single receive call into a 64 KB buffer assumes the whole message fits. The 5-second
        // token makes the test fail instead of hang when nothing arrives.
        var buffer = new byte[64 * 1024];
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var result = await socket.ReceiveAsync(buffer, cts.Token);
        Assert.Equal(WebSocketMessageType.Text, result.MessageType);
        // Clone keeps the element usable after the parsed document is gone.
        return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement.Clone();
    }

    [Fact]
    public async Task RemoteView_StreamsFramesTakesInputAndEndsWhenTheTabCloses()
    {
        var tabs = new OneTab();
        var frames = new Frames();
        var inputs = new Inputs();
        var indicator = new Indicator();
        var service = new RemoteViewService(tabs, frames, new WebSocketRemoteViewTransport(inputs), indicator);
        // The null first argument leaves the tab choice to the service, which resolves it to the
        // only active tab, tab_1.
        var options = new RemoteViewStartOptions(null, "WebSocket", true, 65, 1280, 720, 10);

        var started = await service.StartAsync(options, CancellationToken.None);
        Assert.Equal("tab_1", started.TabId);
        Assert.Equal($"/api/ops/remote-view/{started.SessionId}/stream", started.StreamPath);
        Assert.True(frames.Running);
        // A second start on the same tab must fail while the first session is live.
        var second = await Assert.ThrowsAsync<InvalidOperationException>(() => service.StartAsync(options, CancellationToken.None));
        Assert.Contains("already has an active", second.Message);

        var (server, client) = await SocketPairAsync();
        // Not awaited yet: streaming runs until the session ends, which happens only when the tab
        // is closed below.
        var serving = service.StreamWebSocketAsync(started.SessionId, server, CancellationToken.None);
        // The first message on the socket announces the session.
        Assert.Equal("session", (await ReceiveJsonAsync(client)).GetProperty("type").GetString());

        // A frame that finds the socket still busy with the first message is dropped, so the
        // source keeps sending until one arrives.
        using var sending = new CancellationTokenSource();
        var source = Task.Run(async () =>
        {
            while (!sending.IsCancellationRequested) { frames.Send([1, 2, 3]); await Task.Delay(20); }
        });
        var frame = await ReceiveJsonAsync(client);
        sending.Cancel();
        await source;
        Assert.Equal("frame", frame.GetProperty("type").GetString());
        // The expected text is the encoded form of the three bytes [1,2,3] that the source sends.
        Assert.Equal("AQID", frame.GetProperty("data").GetString());

        // Input travels as a JSON text message. The transport parses it and passes it to the
        // dispatcher with the session's tab id.
        var key = """{"kind":"key","eventName":"keyDown","key":"a"}""";
        await client.SendAsync(Encoding.UTF8.GetBytes(key), WebSocketMessageType.Text, true, CancellationToken.None);
        var (tabId, command) = await inputs.Received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(("tab_1", "key", "a"), (tabId, command.Kind, command.Key));

        // Raising TabClosed must end the session and let the stream task finish within five
        // seconds.
        tabs.CloseTab("tab_1");
        await serving.WaitAsync(TimeSpan.FromSeconds(5));
        var status = service.GetStatus(started.SessionId);
        Assert.Equal(0, status.ActiveSessionCount);
        var summary = Assert.Single(status.Sessions);
        Assert.Equal("stopped", summary.State);
        // At least one frame went out; more may have been counted before the source loop stopped.
        Assert.True(summary.FramesSent >= 1);
        Assert.False(frames.Running);
        // The indicator was switched on with input enabled at start and fully off at stop, with no
        // other calls in between.
        Assert.Equal([("tab_1", true, true), ("tab_1", false, false)], indicator.Calls);
        // Stopping an already stopped session reports Stopped as false instead of throwing.
        Assert.False((await service.StopAsync(started.SessionId, "again", CancellationToken.None)).Stopped);
    }
}
