/*
 * Asynchronously disposable source of remote view frames, raised through FrameReceived between
 * cancellable start and stop calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;


namespace Talletix.Services.RemoteView;

public interface IRemoteFrameSource : IAsyncDisposable
{
    event EventHandler<RemoteViewFrame> FrameReceived;

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
