/*
 * Disposable discovery worker contract: one pass per call, plus a custody snapshot.
 */
namespace Talletix.Enterprise.Node;

internal interface INodeDiscoveryHostedWorker : IDisposable
{
    Task<string> RunOnceAsync(CancellationToken token);

    NodeDiscoveryCustodySnapshot Custody { get; }
}
