/*
 * Implements the hosted API runtime interface without doing any work: start and stop return
 * already-completed tasks, and status is one fixed value.
 */
using Talletix.Data;

namespace Talletix.Services;

public sealed class NoopHostedApiRuntimeService : IHostedApiRuntimeService
{
    public HostedApiStatus GetStatus() => new(false, false, false, "127.0.0.1", 0, string.Empty, null);
    public Task StartIfEnabledAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
