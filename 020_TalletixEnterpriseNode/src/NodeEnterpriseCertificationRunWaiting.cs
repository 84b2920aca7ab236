using Talletix.Services;

namespace Talletix.Enterprise.Node;

public static class NodeEnterpriseCertificationRunWaiting
{
    /// <summary>
    /// Polls the run's status until it is completed, failed or cancelled. The caller's token bounds
    /// the wait; cancelling it leaves the run to the caller to cancel.
    /// </summary>
    public static async Task WaitForCompletionAsync(this IExtractorCertificationService certification, string runId,
        int initialDelayMilliseconds, int pollMilliseconds, CancellationToken cancellationToken)
    {
        if (initialDelayMilliseconds > 0) await Task.Delay(initialDelayMilliseconds, cancellationToken).ConfigureAwait(false);
        while (certification.GetStatus(runId, 0, 1).State is not ("completed" or "failed" or "cancelled"))
            await Task.Delay(Math.Max(1, pollMilliseconds), cancellationToken).ConfigureAwait(false);
    }
}
