/*
 * Asynchronously applies one remote view input command to the identified tab.
 */
using System.Threading;
using System.Threading.Tasks;


namespace Talletix.Services.RemoteView;

public interface IRemoteInputDispatcher
{
    Task DispatchAsync(
        string tabId,
        RemoteViewInputCommand command,
        CancellationToken cancellationToken);
}
