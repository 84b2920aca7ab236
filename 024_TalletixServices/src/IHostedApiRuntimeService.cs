/*
 * Declares status reporting plus async start-if-enabled and stop, both cancellable.
 */
namespace Talletix.Services;

public interface IHostedApiRuntimeService
{
    HostedApiStatus GetStatus();
    Task StartIfEnabledAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
