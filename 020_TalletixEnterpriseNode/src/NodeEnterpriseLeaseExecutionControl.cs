/*
 * Admits extractor runs into the Node's Enterprise lease loop through a process-local gate, and
 * lets shutdown or suspension close that gate and wait for the runs already admitted. The host
 * calls StartRun to open the gate. Each admitted run then gets a registration from TryRegister,
 * holding a cancellation source linked to the service token. BeginDrain or Suspend closes the
 * gate, cancels every active source and returns a task that finishes when the last registration is
 * disposed. Disposing a registration calls Release, which removes it from the shared table under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Enterprise.Node
{
    /// <summary>
    /// Owns one process-local admission gate for the Node's Enterprise lease loop and active extractor runs.
    /// </summary>
    /// <remarks>
    /// The gate stays closed until the host loop starts it. Shutdown and suspension can close it
    /// independently. Active runs receive a run-linked token derived from the service token, making terminal
    /// convergence deterministic instead of timeout based. This object never disposes shared dependencies.
    /// </remarks>
    public sealed class NodeEnterpriseLeaseExecutionControl
    {
        private readonly object _sync = new();
        private readonly Dictionary<long, CancellationTokenSource> _active = [];
        /// <summary>
        /// Counter for owner tokens. Each registration takes the next value, and zero is skipped if
        /// the counter wraps.
        /// </summary>
        private long _nextOwnerToken;
        private bool _accepting;
        /// <summary>
        /// Starts true, so TryRegister refuses all runs until StartRun opens the gate.
        /// </summary>
        private bool _draining = true;
        private bool _suspended;
        /// <summary>
        /// Starts already completed, so draining a control that never admitted a run returns a
        /// finished task.
        /// </summary>
        private TaskCompletionSource<bool> _drained = CompletedDrain();

        internal void StartRun()
        {
            lock (_sync)
            {
                // No member clears _suspended, so once Suspend has run, every later StartRun
                // throws here.
                if (_suspended)
                {
                    throw new InvalidOperationException("The Enterprise lease execution control is suspended for this process.");
                }

                // A restart after BeginDrain also throws while earlier runs are still registered,
                // so callers must await the drain task first.
                if (_accepting || _active.Count != 0)
                {
                    throw new InvalidOperationException("The Enterprise lease execution control is already running.");
                }

                _accepting = true;
                _draining = false;
            }
        }

        internal NodeEnterpriseLeaseExecutionRegistration? TryRegister(CancellationToken serviceToken)
        {
            lock (_sync)
            {
                if (!_accepting || _draining || _suspended)
                {
                    return null;
                }

                // If the increment wraps to zero, it is taken again so that zero is never handed
                // out as a token.
                var ownerToken = Interlocked.Increment(ref _nextOwnerToken);
                if (ownerToken == 0)
                {
                    ownerToken = Interlocked.Increment(ref _nextOwnerToken);
                }

                var cancellation = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
                // A new drain task is created only when the first run of a busy period registers.
                // For example, runs 1 and 2 share one task, which completes only after both have
                // been released.
                if (_active.Count == 0)
                {
                    _drained = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                _active.Add(ownerToken, cancellation);
                return new NodeEnterpriseLeaseExecutionRegistration(this, ownerToken, cancellation);
            }
        }

        internal Task BeginDrain()
        {
            CancellationTokenSource[] active;
            Task drained;
            lock (_sync)
            {
                _accepting = false;
                _draining = true;
                active = _active.Values.ToArray();
                drained = _drained.Task;
            }

            // Sources are cancelled after the lock is left, so cancellation callbacks never run
            // while _sync is held. The returned task may already be complete if nothing was
            // active.
            Cancel(active);
            return drained;
        }

        internal Task Suspend()
        {
            CancellationTokenSource[] active;
            Task drained;
            lock (_sync)
            {
                _accepting = false;
                _draining = true;
                _suspended = true;
                active = _active.Values.ToArray();
                drained = _drained.Task;
            }

            Cancel(active);
            return drained;
        }

        internal NodeEnterpriseLeaseExecutionControlSnapshot GetSnapshot()
        {
            lock (_sync)
            {
                return new NodeEnterpriseLeaseExecutionControlSnapshot(_accepting, _draining, _suspended, _active.Count);
            }
        }

        internal void Release(long ownerToken)
        {
            TaskCompletionSource<bool>? drained = null;
            lock (_sync)
            {
                // Removing an unknown token changes nothing. Reaching zero completes the current
                // drain task even when no drain was requested, and the next registration replaces
                // it.
                _active.Remove(ownerToken);
                if (_active.Count == 0)
                {
                    drained = _drained;
                }
            }

            // TrySetResult is harmless if the task is already done. The task was created with
            // RunContinuationsAsynchronously, so waiters do not resume inline on this thread.
            drained?.TrySetResult(true);
        }

        private static void Cancel(IEnumerable<CancellationTokenSource> active)
        {
            foreach (var cancellation in active)
            {
                // A registration may dispose its source between the snapshot and this call, so
                // ObjectDisposedException is ignored.
                try
                {
                    cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static TaskCompletionSource<bool> CompletedDrain()
        {
            var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            result.SetResult(true);
            return result;
        }

    }

    internal sealed class NodeEnterpriseLeaseExecutionRegistration : IDisposable
    {
        private readonly NodeEnterpriseLeaseExecutionControl _owner;
        private readonly long _ownerToken;
        private readonly CancellationTokenSource _cancellation;
        /// <summary>
        /// Held as an int so Interlocked.Exchange can guarantee a single dispose.
        /// </summary>
        private int _disposed;

        internal NodeEnterpriseLeaseExecutionRegistration(
            NodeEnterpriseLeaseExecutionControl owner,
            long ownerToken,
            CancellationTokenSource cancellation)
        {
            _owner = owner;
            _ownerToken = ownerToken;
            _cancellation = cancellation;
        }

        internal CancellationToken Token => _cancellation.Token;

        internal bool IsCancellationRequested => _cancellation.IsCancellationRequested;

        internal void Cancel()
        {
            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            // Only the first Dispose releases the slot; repeated or concurrent calls return here.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // The registration is released before its source is disposed. A drain that took its
            // snapshot earlier may still cancel the disposed source, which is why Cancel tolerates
            // ObjectDisposedException.
            _owner.Release(_ownerToken);
            _cancellation.Dispose();
        }
    }

    /// <summary>
    /// Immutable started preflight.
    /// </summary>
    public sealed record NodeEnterpriseLeaseExecutionPreflightResult(
        bool Accepted,
        string? FailureCode,
        Talletix.Semantics.Catalog.WorkspaceRevisionKey Key,
        string? RevisionRootSha256,
        string? ExtractorId,
        string? ExecutionFamily,
        string? ImplementationKind,
        string Language,
        int DiagnosticCount,
        bool IdempotentMaterialization);

    /// <summary>
    /// Immutable preflight.
    /// </summary>
    internal sealed record NodeEnterpriseLeaseExecutionPreflight(
        NodeEnterpriseMaterializedWorkspaceRevision MaterializedRevision,
        Talletix.Data.ExtractorDescriptorRecord Descriptor,
        string ExecutionFamily,
        int DiagnosticCount,
        Talletix.Semantics.Pipelines.DataProductPipelinePlan? DataProductPipelinePlan = null);

    /// <summary>Internal preflight handoff. Rejections carry no preflight.</summary>
    internal sealed record NodeEnterpriseLeaseExecutionPreflightOpenResult(
        bool Accepted,
        string? FailureCode,
        NodeEnterpriseLeaseExecutionPreflight? Preflight);
}
