/*
 * Asynchronously serves a remote view session over the supplied WebSocket, with cancellation
 * support.
 */
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;


namespace Talletix.Services.RemoteView;

public interface IRemoteViewTransport
{
    Task ServeAsync(
        RemoteViewSession session,
        WebSocket webSocket,
        CancellationToken cancellationToken);
}
