/*
 * Holds cached artifacts as descriptor and local file path pairs, bundled with a lease resolution
 * and its exact closure. Disposing the lease runs the release action the creator supplied, at most
 * once, even under repeated or concurrent calls.
 */
using Talletix.Semantics;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Enterprise.NodeClient;

public sealed record EnterpriseWorkspaceRevisionCachedArtifact(WorkspaceRevisionArtifactDescriptor Descriptor, string FilePath);

public sealed class EnterpriseWorkspaceRevisionCacheLease : IAsyncDisposable
{
    private readonly Action _release;
    /// <summary>
    /// 0 until the lease is released, then 1.
    /// </summary>
    private int _released;

    internal EnterpriseWorkspaceRevisionCacheLease(EnterpriseLeaseWorkspaceRevisionResolution resolution, WorkspaceRevisionExactClosure closure, IReadOnlyList<EnterpriseWorkspaceRevisionCachedArtifact> artifacts, Action release)
    {
        Resolution = resolution;
        Closure = closure;
        CachedArtifacts = artifacts;
        _release = release;
    }

    public EnterpriseLeaseWorkspaceRevisionResolution Resolution { get; }
    public WorkspaceRevisionExactClosure Closure { get; }
    public IReadOnlyList<EnterpriseWorkspaceRevisionCachedArtifact> CachedArtifacts { get; }

    /// <summary>
    /// Throws InvalidOperationException unless exactly one cached artifact's descriptor compares
    /// equal to the argument with ==.
    /// </summary>
    public string GetArtifactPath(WorkspaceRevisionArtifactDescriptor descriptor)
        => CachedArtifacts.Single(artifact => artifact.Descriptor == descriptor).FilePath;

    public ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and runs the
        // release.
        if (Interlocked.Exchange(ref _released, 1) == 0)
            _release();
        return ValueTask.CompletedTask;
    }
}
