/*
 * Asynchronously creates a frame source for the given tab from remote view start options.
 */
using System.Threading;
using System.Threading.Tasks;


namespace Talletix.Services.RemoteView;

public interface IRemoteFrameSourceFactory
{
    Task<IRemoteFrameSource> CreateAsync(
        string tabId,
        RemoteViewStartOptions options,
        CancellationToken cancellationToken);
}
