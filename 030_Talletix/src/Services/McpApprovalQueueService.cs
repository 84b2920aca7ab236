/*
 * Serializes approval prompts for tool calls and domain access into one ordered list, so that only
 * the front request is marked active for the UI while every caller awaits its own completion task.
 * Callers enqueue a request and await it. The UI reads snapshots and resolves the active request
 * by id, after which the queue advances to the next entry. Advancing drops from the front any tool
 * request whose skip check returns true, approving it without a prompt. List and IsActive changes
 * happen under one lock, while sounds and the change event are raised after it is released.
 */
using System.Text.Json;

namespace Talletix.Services;

/// <summary>
/// Thread-safe approval queue seperti UAC — setiap request diantrekan, yang pertama menampilkan dialog,
/// yang lain menunggu di belakang. Menghindari stacking dialog yang membingungkan.
/// Dipakai untuk tool approval dan domain approval (IDomainApprovalService).
/// </summary>
public class McpApprovalQueueService : IMcpApprovalQueueService, IDomainApprovalService
{
    /// <summary>
    /// Guards _pending and every IsActive flag; readers such as PendingCount take it too, so they
    /// never see a half-updated list.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// FIFO order: new requests are appended, and AdvanceQueueLocked only ever activates index 0,
    /// so the active request stays at the front until it is removed.
    /// </summary>
    private readonly List<PendingApprovalRequest> _pending = new();

    /// <summary>
    /// Raised with EventArgs.Empty after each enqueue, resolve and cancel, so listeners must call
    /// GetPendingRequests to learn what changed.
    /// </summary>
    public event EventHandler? PendingApprovalsChanged;

    public int PendingCount
    {
        get
        {
            lock (_lock)
            {
                return _pending.Count;
            }
        }
    }

    public IReadOnlyList<McpApprovalRequestSnapshot> GetPendingRequests()
    {
        lock (_lock)
        {
            // Built under the lock so every position and the shared total come from the same list
            // state; the caller gets its own list.
            return CreateSnapshotsLocked();
        }
    }

    // ── Domain approval (IDomainApprovalService) ────────────────────────────

    public async Task<DomainApprovalResult> ShowDomainApprovalAsync(
        string toolName, string url, string domain, bool playSound,
        CancellationToken cancellationToken = default)
    {
        // An already-cancelled token throws here, before any entry is added or any event is
        // raised.
        cancellationToken.ThrowIfCancellationRequested();

        var request = PendingApprovalRequest.ForDomain(toolName, url, domain, playSound);

        // On cancellation the entry is removed and its task cancelled, so the await below throws
        // OperationCanceledException; the using detaches the callback once the method returns.
        using var cancellationRegistration = cancellationToken.Register(() =>
            CancelRequest(request.Id, cancellationToken));

        Enqueue(request);

        var raw = await request.Task.ConfigureAwait(false);
        // The cast holds because domain requests have no skip check and so are never
        // auto-approved; only ResolveDomainApproval completes them with a DomainApprovalResult.
        return (DomainApprovalResult)raw;
    }

    /// <summary>
    /// Plain alias for ShowDomainApprovalAsync, with identical queueing and cancellation.
    /// </summary>
    public Task<DomainApprovalResult> RequestDomainApprovalAsync(
        string toolName, string url, string domain, bool playSound,
        CancellationToken cancellationToken = default)
        => ShowDomainApprovalAsync(toolName, url, domain, playSound, cancellationToken);

    // ── Tool approval ────────────────────────────────────────────────────────

    public async Task<ToolApprovalResult> ShowToolApprovalAsync(
        string toolName, string parametersJson, bool playSound,
        Func<bool>? shouldSkipPrompt = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // shouldSkipPrompt is not evaluated now but only when the request reaches the front of the
        // queue, inside the lock, on whichever thread advances it.
        var request = PendingApprovalRequest.ForTool(toolName, parametersJson, playSound, shouldSkipPrompt);

        using var cancellationRegistration = cancellationToken.Register(() =>
            CancelRequest(request.Id, cancellationToken));

        Enqueue(request);

        var raw = await request.Task.ConfigureAwait(false);
        // Either the manual result from ResolveToolApproval or the automatic one from
        // AdvanceQueueLocked, which has WasManual false.
        return (ToolApprovalResult)raw;
    }

    // ── Queue management ────────────────────────────────────────────────────

    /// <summary>
    /// Resolve pending domain approval dari UI.
    /// Returns true kalau request ketemu dan active; false kalau sudah dibatalkan atau diganti.
    /// </summary>
    public bool ResolveDomainApproval(Guid requestId, DomainApprovalResult result)
    {
        PendingApprovalRequest? request;
        PendingApprovalRequest? nextActive;

        lock (_lock)
        {
            request = _pending.FirstOrDefault(r => r.Id == requestId);
            // A stale dialog whose request was cancelled, already resolved or not yet active gets
            // false; the Kind check keeps the stored object matching the cast in the awaiting
            // method.
            if (request is null || request.Kind != McpApprovalRequestKind.Domain || !request.IsActive)
            {
                return false;
            }

            _pending.Remove(request);
            nextActive = AdvanceQueueLocked();
        }

        // Completed after the lock is released; the sound plays for the newly activated request,
        // not for this one.
        request.TrySetResult(result);
        PlaySoundIfNeeded(nextActive);
        OnPendingApprovalsChanged();
        return true;
    }

    /// <summary>
    /// Resolve pending tool approval from UI. Returns true if the request was found and still active so the UI can close itself.
    /// </summary>
    public bool ResolveToolApproval(Guid requestId, bool approved, bool sessionTrust)
    {
        PendingApprovalRequest? request;
        PendingApprovalRequest? nextActive;

        lock (_lock)
        {
            request = _pending.FirstOrDefault(r => r.Id == requestId);
            if (request is null || request.Kind != McpApprovalRequestKind.Tool || !request.IsActive)
            {
                return false;
            }

            _pending.Remove(request);
            nextActive = AdvanceQueueLocked();
        }

        // WasManual true separates a user decision from the skip-check approval.
        request.TrySetResult(new ToolApprovalResult(approved, sessionTrust, true));
        PlaySoundIfNeeded(nextActive);
        OnPendingApprovalsChanged();
        return true;
    }

    // ── Internal queue mechanics ─────────────────────────────────────────────

    private void Enqueue(PendingApprovalRequest request)
    {
        PendingApprovalRequest? nextActive;

        lock (_lock)
        {
            _pending.Add(request);
            // Jika belum ada yang aktif, advance langsung
            nextActive = _pending.Any(r => r.IsActive) ? null : AdvanceQueueLocked();
        }

        // Beeps only when this enqueue made a request active. Example: A is active and B is
        // enqueued, so nextActive is null and nothing plays; B beeps later when resolving A
        // advances to it.
        PlaySoundIfNeeded(nextActive);
        OnPendingApprovalsChanged();
    }

    /// <summary>
    /// Handles both active and waiting requests; removing a waiting one does not change which
    /// request is active, so no advance happens.
    /// </summary>
    private void CancelRequest(Guid requestId, CancellationToken cancellationToken)
    {
        PendingApprovalRequest? request;
        PendingApprovalRequest? nextActive = null;

        lock (_lock)
        {
            request = _pending.FirstOrDefault(r => r.Id == requestId);
            // The request was already resolved or cancelled, so a late cancellation does nothing.
            if (request is null) return;

            var wasActive = request.IsActive;
            _pending.Remove(request);

            if (wasActive)
            {
                nextActive = AdvanceQueueLocked();
            }
        }

        request.TrySetCanceled(cancellationToken);
        PlaySoundIfNeeded(nextActive);
        OnPendingApprovalsChanged();
    }

    /// <summary>
    /// Advance queue: selesaikan otomatis yang auto-approved, set IsActive pada yang aktif berikutnya.
    /// CALLER WAJIB HOLD _lock.
    /// </summary>
    private PendingApprovalRequest? AdvanceQueueLocked()
    {
        // Example: [T1 skip true, T2 skip false, D1] removes and approves T1, then marks T2 active
        // and returns it. If every entry is skipped, the list empties and null is returned.
        while (_pending.Count > 0)
        {
            var candidate = _pending[0];

            // Check auto-approval untuk tool requests
            if (candidate.ShouldSkipPrompt?.Invoke() == true)
            {
                // Completed while _lock is held; RunContinuationsAsynchronously on the completion
                // source keeps the awaiting caller's continuation off this thread.
                _pending.RemoveAt(0);
                candidate.TrySetResult(new ToolApprovalResult(Approved: true, SessionTrust: false, WasManual: false));
                // Lanjut ke item berikutnya
            }
            else
            {
                candidate.IsActive = true;
                return candidate;
            }
        }

        return null;
    }

    private IReadOnlyList<McpApprovalRequestSnapshot> CreateSnapshotsLocked()
    {
        // Positions are 1-based: three entries yield positions 1, 2 and 3, each with totalCount 3.
        var totalCount = _pending.Count;
        return _pending
            .Select((request, index) => request.ToSnapshot(index + 1, totalCount))
            .ToList();
    }

    private static void PlaySoundIfNeeded(PendingApprovalRequest? request)
    {
        // Beeps only on Windows; any failure from Console.Beep is swallowed, so a sound problem
        // cannot break resolving or advancing.
        if (request?.PlaySound != true || !OperatingSystem.IsWindows()) return;
        try { Console.Beep(880, 150); } catch { }
    }

    private void OnPendingApprovalsChanged()
    {
        PendingApprovalsChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── Pending request model ────────────────────────────────────────────────

    private sealed class PendingApprovalRequest
    {
        /// <summary>
        /// Continuations run asynchronously so that completing a request never runs the awaiting
        /// caller's code inline, which matters when completion happens under _lock.
        /// </summary>
        private readonly TaskCompletionSource<object> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private PendingApprovalRequest(
            McpApprovalRequestKind kind,
            string toolName,
            string? url,
            string? domain,
            string? parametersJson,
            bool playSound,
            Func<bool>? shouldSkipPrompt)
        {
            Kind               = kind;
            ToolName           = toolName;
            Url                = url;
            Domain             = domain;
            ParametersJson     = parametersJson;
            PlaySound          = playSound;
            ShouldSkipPrompt   = shouldSkipPrompt;
        }

        /// <summary>
        /// The UI uses this key to resolve the request, and the cancellation callback uses it to
        /// find the request again.
        /// </summary>
        public Guid                          Id               { get; } = Guid.NewGuid();
        public DateTimeOffset                CreatedAt        { get; } = DateTimeOffset.UtcNow;
        public McpApprovalRequestKind        Kind             { get; }
        public string                        ToolName         { get; }
        public string?                       Url              { get; }
        public string?                       Domain           { get; }
        public string?                       ParametersJson   { get; }
        public bool                          PlaySound        { get; }
        public Func<bool>?                   ShouldSkipPrompt { get; }
        /// <summary>
        /// Set only in AdvanceQueueLocked under _lock and never cleared; a finished request is
        /// removed from the list instead.
        /// </summary>
        public bool                          IsActive         { get; set; }
        public Task<object>                  Task             => _completion.Task;

        public static PendingApprovalRequest ForDomain(string toolName, string url, string domain, bool playSound)
            => new(McpApprovalRequestKind.Domain, toolName, url, domain, null, playSound, null);

        public static PendingApprovalRequest ForTool(string toolName, string parametersJson, bool playSound, Func<bool>? shouldSkipPrompt)
            => new(McpApprovalRequestKind.Tool, toolName, null, null, parametersJson, playSound, shouldSkipPrompt);

        public McpApprovalRequestSnapshot ToSnapshot(int position, int totalCount)
            => new(Id, Kind, ToolName, Url, Domain, ParametersJson, CreatedAt, position, totalCount, IsActive);

        /// <summary>
        /// Try variants let a resolve and a cancel race: whichever completes first wins, and the
        /// second call is ignored.
        /// </summary>
        public void TrySetResult(object result)          => _completion.TrySetResult(result);
        public void TrySetCanceled(CancellationToken ct) => _completion.TrySetCanceled(ct);
    }
}
