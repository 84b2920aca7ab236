namespace Talletix.Enterprise.Node;

public sealed partial class NodeEnterpriseDiscoveryRunnerService
{
    /// <summary>Waiting outcomes pause this long before the next pass; transient faults retry after RetryDelay.</summary>
    internal static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Opens the worker once and runs one pass after another until stopped. Delivery still in
    /// progress continues at once; every other outcome waits. A transient fault waits and retries
    /// the same original attempt; anything else suspends the runner for review with a failure code,
    /// leaving the retained custody for the next start.
    /// </summary>
    private async Task RunAsync(CancellationToken token)
    {
        INodeDiscoveryHostedWorker? worker = null;
        bool suspended = false;
        try
        {
            worker = _open();
            lock (_sync) _worker = worker;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                lock (_sync) _lastAttempt = DateTimeOffset.UtcNow;
                string? outcome;
                try
                {
                    outcome = await worker.RunOnceAsync(token).ConfigureAwait(false);
                }
                catch (Exception error) when (!token.IsCancellationRequested && IsTransient(error))
                {
                    Report(error is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized } ? "waiting-for-credential" : "waiting-for-server");
                    await _wait(RetryDelay, token).ConfigureAwait(false);
                    continue;
                }
                // A completion still pending downstream ends the pass without an outcome of its own.
                outcome ??= "awaiting-handoff";
                if (!KnownOutcomes.Contains(outcome)) throw new InvalidDataException("The discovery worker reported an unknown outcome.");
                lock (_sync) _lastCompletedPass = DateTimeOffset.UtcNow;
                Report(outcome);
                if (outcome is not ("delivery-pending" or "recovery-delivery-pending"))
                    await _wait(IdleDelay, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            suspended = true;
            lock (_sync) (_suspended, _failure) = (true, Failure(error));
            Report("review-required");
        }
        finally
        {
            lock (_sync)
            {
                if (worker is not null) _custody = worker.Custody;
                _worker = null;
            }
            try { worker?.Dispose(); }
            catch { /* The custody stays on disk; disposal only releases handles. */ }
            if (!suspended) Report("stopped");
        }
    }
}
