using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;

/// <summary>A saved lease completion request for a leased provider response whose live Node submission could not safely complete.</summary>
internal sealed record NodeEnterprisePendingCompletion(string RecordId, EnterpriseLeaseCompletionRequest Request, string WorkspaceId, string LeaseWorkspaceIdentityHash, DateTimeOffset LeaseExpiresAt, DateTimeOffset CreatedAt);

/// <summary>The record claimed by a recovery pass, if any, and the number of unresolved records.</summary>
internal sealed record NodeEnterprisePendingCompletionProbe(NodeEnterprisePendingCompletion? Record, int PendingCount);

/// <summary>Enforces one owner and durable accounting for each pending Enterprise completion file.</summary>
public sealed class NodeEnterprisePendingCompletionCoordinator
{
  private readonly NodeEnterprisePendingCompletionStore _store;
  /// <summary>
  /// Written only while _gate is held and always from a fresh store listing; readers get the last
  /// snapshot without waiting on the gate.
  /// </summary>
  private int _pendingCount;
  private readonly SemaphoreSlim _gate = new(1, 1);
  /// <summary>
  /// Guarded by its own lock rather than _gate, because ReleaseOwnership and RecoverableCount are
  /// synchronous and never take the gate.
  /// </summary>
  private readonly HashSet<string> _ownedRecordIds = new(StringComparer.Ordinal);

  /// <summary>Creates a coordinator around one durable pending-completion store.</summary>
  public NodeEnterprisePendingCompletionCoordinator(NodeEnterprisePendingCompletionStore store)
  {
    _store = store;
  }

  /// <summary>Gets the number of durable unresolved records visible at the last refresh.</summary>
  internal int PendingCount
  {
    get
    {
      return Volatile.Read(ref _pendingCount);
    }
  }

  /// <summary>Gets durable records that this coordinator does not currently own.</summary>
  internal int RecoverableCount
  {
    get
    {
      int pending = PendingCount;
      lock (_ownedRecordIds)
      {
        // The pending snapshot can lag the owned set, so the difference is clamped; for example, 2
        // pending with 3 owned gives 0, not -1.
        return Math.Max(0, pending - _ownedRecordIds.Count);
      }
    }
  }

  /// <summary>Persists and exclusively owns a response that could not be safely completed.</summary>
  internal async Task<NodeEnterprisePendingCompletionOwnership> OwnNewAsync(EnterpriseLeaseCompletionRequest request, string workspaceId, string leaseWorkspaceIdentityHash, DateTimeOffset leaseExpiresAt, CancellationToken cancellationToken = default)
  {
    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      NodeEnterprisePendingCompletion record = await _store.SaveAsync(request,
        workspaceId,
        leaseWorkspaceIdentityHash,
        leaseExpiresAt,
        cancellationToken).ConfigureAwait(false);
      // If this throws, the saved file stays on disk unowned, so a later recovery pass can still
      // claim it.
      if (!TryOwn(record.RecordId))
      {
        throw new InvalidDataException("The pending Enterprise completion already has an active owner.");
      }
      IReadOnlyList<NodeEnterprisePendingCompletion> values;
      try
      {
        values = await _store.ListAsync(cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref _pendingCount, values.Count);
        return new NodeEnterprisePendingCompletionOwnership(record, values.Count);
      }
      catch
      {
        // Releasing here leaves the saved record unowned but still on disk, so recovery can claim
        // it instead of it staying owned with no caller.
        ReleaseOwnership(record);
        throw;
      }
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>Claims one unowned, unresolved record for this process.</summary>
  internal async Task<NodeEnterprisePendingCompletionProbe> TryOwnNextRecoverableAsync(CancellationToken cancellationToken = default)
  {
    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      IReadOnlyList<NodeEnterprisePendingCompletion> records = await _store.ListAsync(cancellationToken).ConfigureAwait(false);
      Volatile.Write(ref _pendingCount, records.Count);
      // Takes the first unowned record in listing order. Next is null when nothing is saved or
      // everything is owned, and the count is still reported.
      NodeEnterprisePendingCompletion? next = records.FirstOrDefault(candidate => !IsOwned(candidate.RecordId));
      if (next is not null && !TryOwn(next.RecordId))
      {
        throw new InvalidDataException("The pending Enterprise completion ownership changed unexpectedly.");
      }
      return new NodeEnterprisePendingCompletionProbe(next, records.Count);
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>Acknowledges and deletes the exact owned pending completion after the worker accepts its lease completion.</summary>
  internal async Task<int> DeleteOwnedAsync(NodeEnterprisePendingCompletion record, CancellationToken cancellationToken = default)
  {
    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      if (!IsOwned(record.RecordId))
      {
        throw new InvalidDataException("The pending Enterprise completion is not owned by this process operation.");
      }
      // The file is deleted before ownership is released. If the delete throws, the record stays
      // owned, so no recovery pass can claim it while this operation still holds it.
      await _store.DeleteAsync(record, cancellationToken).ConfigureAwait(false);
      ReleaseOwnership(record);
      // The store is listed again rather than the count decremented, so records saved elsewhere
      // are included.
      IReadOnlyList<NodeEnterprisePendingCompletion> values = await _store.ListAsync(cancellationToken).ConfigureAwait(false);
      Volatile.Write(ref _pendingCount, values.Count);
      return values.Count;
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>Releases a claimed record so that it can be claimed again.</summary>
  internal void ReleaseOwnership(NodeEnterprisePendingCompletion record)
  {
    lock (_ownedRecordIds)
    {
      _ = _ownedRecordIds.Remove(record.RecordId);
    }
  }

  private bool IsOwned(string recordId)
  {
    lock (_ownedRecordIds)
    {
      return _ownedRecordIds.Contains(recordId);
    }
  }

  private bool TryOwn(string recordId)
  {
    lock (_ownedRecordIds)
    {
      return _ownedRecordIds.Add(recordId);
    }
  }
}

/// <summary>A newly saved pending completion owned by this process and the number of unresolved records.</summary>
internal sealed record NodeEnterprisePendingCompletionOwnership(NodeEnterprisePendingCompletion Record, int PendingCount);
