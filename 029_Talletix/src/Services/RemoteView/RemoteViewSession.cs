namespace Talletix.Services.RemoteView;

/// <summary>
/// One remote view of one tab, from StartAsync until it is stopped. The session owns its frame
/// source; Stopping is cancelled when the session ends, so a stream serving it ends too.
/// </summary>
public sealed class RemoteViewSession
{
    public const string RunningState = "running";
    public const string StoppedState = "stopped";

    private readonly CancellationTokenSource _stopping = new();
    private long _framesSent;

    public RemoteViewSession(string id, string tabId, RemoteViewStartOptions options, IRemoteFrameSource frameSource, DateTimeOffset startedAt)
    {
        Id = id;
        TabId = tabId;
        Options = options;
        FrameSource = frameSource;
        StartedAt = startedAt;
    }

    public string Id { get; }
    public string TabId { get; }
    public RemoteViewStartOptions Options { get; }
    public IRemoteFrameSource FrameSource { get; }
    public DateTimeOffset StartedAt { get; }
    public bool InputEnabled => Options.AllowInput;
    public DateTimeOffset? StoppedAt { get; private set; }
    public string? StopReason { get; private set; }
    public string State => StoppedAt is null ? RunningState : StoppedState;
    public bool IsActive => StoppedAt is null;
    public long FramesSent => Interlocked.Read(ref _framesSent);
    public string LastError { get; set; } = "";
    public CancellationToken Stopping => _stopping.Token;

    public void RecordFrameSent() => Interlocked.Increment(ref _framesSent);

    /// <summary>Marks the session stopped once; false when it already was.</summary>
    internal bool MarkStopped(string? reason, DateTimeOffset at)
    {
        lock (_stopping)
        {
            if (StoppedAt is not null)
                return false;
            StoppedAt = at;
            StopReason = reason;
        }

        _stopping.Cancel();
        return true;
    }

    public RemoteViewSessionSummary ToSummary()
        => new(Id, TabId, Options.Transport, InputEnabled, StartedAt, StoppedAt, State, FramesSent, LastError);
}
