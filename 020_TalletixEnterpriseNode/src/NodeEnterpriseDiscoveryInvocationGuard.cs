/*
 * Guards one discovery invocation through a cancellation lifetime tripped by the caller's token, a
 * one-shot deadline timer or a background watch. That watch re-checks the authority every 100 ms.
 * RequireAsync confirms the authority still matches the digest, lease and attempt and reports
 * itself active. RunAsync brackets each source operation with those checks and measures the
 * result's serialized JSON against a byte budget. Navigation is permitted only by the domain
 * policy while running and before output. BeginOutputAsync then closes source I/O once nothing is
 * in flight.
 */
using System.Text.Json;
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Scripting;
namespace Talletix.Enterprise.Node;
internal sealed class NodeEnterpriseDiscoveryInvocationGuard:IAsyncDisposable,IBrowserNavigationPolicy
{
    /// <summary>
    /// IncludeFields makes public fields count toward the budget; graphs deeper than 32 fail to
    /// serialize.
    /// </summary>
    static readonly JsonSerializerOptions ResponseJson=new(){IncludeFields=true,MaxDepth=32};
    /// <summary>
    /// Write-only counting sink that discards data: with maximum 10, writes of 6 then 5 reach 11
    /// and the second throws, while exactly 10 passes.
    /// </summary>
    sealed class ResponseBudgetStream:Stream
    {
        long _maximum,_bytes;
        public ResponseBudgetStream(long maximum){_maximum=maximum;}
        public override void Write(byte[] buffer,int offset,int count)=>
            Write(buffer.AsSpan(offset,count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // checked makes overflow throw instead of wrapping back under the maximum.
            _bytes=checked(_bytes+buffer.Length);
            if(_bytes>_maximum)throw new InvalidDataException("Discovery browser response exceeds the configured byte budget.");
        }
        public override bool CanRead=>false;public override bool CanSeek=>false;public override bool CanWrite=>true;
        public override long Length=>_bytes;
        public override long Position{get=>_bytes;set=>throw new NotSupportedException();}
        public override void Flush(){}
        public override int Read(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
        public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();
        public override void SetLength(long value)=>throw new NotSupportedException();
    }
    readonly IDiscoveryInvocationAuthority _authority;readonly string _digest,_lease;
    readonly int _attempt,_maximumResponseBytes;readonly NodeEnterpriseTargetDomainNavigationPolicy _domain;
    readonly CancellationTokenSource _lifetime;readonly CancellationToken _token;
    readonly CancellationTokenRegistration _externalCancellation;readonly Timer _deadline;Task? _cancellation;
    Action? _interrupt;readonly Task _watch;
    public CancellationToken Token=>_token;public int MaximumTabs{get;}
    public bool SourceObserved{get;private set;}public bool AuthorityLost{get;private set;}
    readonly object _cancelSync=new();
    public NodeEnterpriseDiscoveryInvocationGuard(IDiscoveryInvocationAuthority authority,string digest,
        string lease,int attempt,string domain,int seconds,int maximumTabs,int maximumResponseBytes,
        CancellationToken token)
    {
        _authority=authority;_digest=digest;_lease=lease;_attempt=attempt;_domain=new(domain);MaximumTabs=maximumTabs;
        _maximumResponseBytes=maximumResponseBytes;_lifetime=new();_token=_lifetime.Token;
        // _lifetime must exist before this, because Register runs Abort at once if the token is
        // already cancelled.
        _externalCancellation=token.Register(Abort);
        // An infinite period makes the timer fire once, after the given seconds.
        _deadline=new(_=>Abort(),null,TimeSpan.FromSeconds(seconds),Timeout.InfiniteTimeSpan);
        // Started last so every field the watch reads is already assigned.
        _watch=WatchAsync();
    }
    readonly object _sync=new();int _inFlight;bool _output;
    public async ValueTask RequireAsync()
    {
        Token.ThrowIfCancellationRequested();
        // WaitAsync(Token) stops a slow IsActiveAsync from outliving cancellation; any mismatch
        // marks the authority lost and aborts before throwing.
        if(_authority.WorkInputSha256!=_digest||_authority.LeaseId!=_lease||
            _authority.AttemptNumber!=_attempt||
            !await _authority.IsActiveAsync(Token).AsTask().WaitAsync(Token).ConfigureAwait(false))
        {AuthorityLost=true;Abort();throw new OperationCanceledException(Token);}
        Token.ThrowIfCancellationRequested();
    }
    public async Task<T> RunAsync<T>(Func<Task<T>> operation,bool boundedResponse=true)
    {
        // The increment shares _sync with BeginOutputAsync's check, so output cannot begin while
        // an operation is still counted.
        lock(_sync){RequireSourceOpen();_inFlight++;}
        try
        {
            await RequireAsync().ConfigureAwait(false);
            // WaitAsync stops the wait on cancellation, not the operation itself.
            var value=await operation().WaitAsync(Token).ConfigureAwait(false);
            await RequireAsync().ConfigureAwait(false);
            // Serializing into the budget stream only measures size; going over throws
            // InvalidDataException and the value comes back unchanged.
            if(boundedResponse)
            {using(var response=new ResponseBudgetStream(_maximumResponseBytes))
                JsonSerializer.Serialize(response,value,ResponseJson);}
            return value;
        }finally{lock(_sync)_inFlight--;}
    }
    public void RequireSourceOpen()
    {lock(_sync){Token.ThrowIfCancellationRequested();if(_output)throw new InvalidOperationException(
        "Discovery source I/O has finished.");}}
    public async Task RunAsync(Func<Task> operation)=>await RunAsync(async()=>
    {await operation().ConfigureAwait(false);return true;},boundedResponse:true).ConfigureAwait(false);
    public bool IsNavigationAllowed(string url)
    {
        lock (_sync)
            return !_token.IsCancellationRequested && !_output&&
                _domain.IsNavigationAllowed(url);
    }
    /// <summary>
    /// SourceObserved is set only for a completed, successful navigation to the requested URL whose
    /// final URL is not about:blank and both URLs pass the domain policy; it is never reset.
    /// </summary>
    public void ObserveNavigation(string requestedUrl,NavigationOperationResult result)
    {
        Token.ThrowIfCancellationRequested();
        if(result.Success&&result.Started&&result.CompletionObserved&&
            result.NavigationSucceeded==true&&result.RequestedUrl==requestedUrl&&
            result.FinalUrl is {} final&&
            !string.Equals(final,"about:blank",StringComparison.OrdinalIgnoreCase)&&
            _domain.IsNavigationAllowed(requestedUrl)&&_domain.IsNavigationAllowed(final))
            SourceObserved=true;
    }
    public async Task BeginOutputAsync()
    {
        await RequireAsync().ConfigureAwait(false);
        // One-way switch: a second call, or any in-flight operation, throws.
        lock(_sync){if(_output||_inFlight!=0)throw new InvalidOperationException("Discovery source operations have not settled.");_output=true;}
    }
    public void SetInterrupt(Action interrupt)
    {
        Volatile.Write(ref _interrupt,interrupt);
        // Runs the interrupt at once if cancellation came before it was set.
        if(Token.IsCancellationRequested)interrupt();
    }
    /// <summary>
    /// ??= under _cancelSync calls CancelAsync once and keeps its task for DisposeAsync; the
    /// interrupt runs on every call.
    /// </summary>
    public void Abort(){lock(_cancelSync)_cancellation??=_lifetime.CancelAsync();Volatile.Read(ref _interrupt)?.Invoke();}
    async Task WatchAsync()
    {
        try
        {
            while(true)
            {
                await Task.Delay(100,Token).ConfigureAwait(false);
                await RequireAsync().ConfigureAwait(false);
            }
        }
        catch(OperationCanceledException)when(Token.IsCancellationRequested){}
        catch{AuthorityLost=true;Abort();}
    }
    public async ValueTask DisposeAsync()
    {
        // Abort runs first so the watch ends and _cancellation is set; the timer and registration
        // are disposed so they can no longer call Abort.
        Abort();await _deadline.DisposeAsync().ConfigureAwait(false);await _externalCancellation.DisposeAsync().ConfigureAwait(false);
        await _watch.ConfigureAwait(false);
        Task cancellation;lock(_cancelSync)cancellation=_cancellation!;
        await cancellation.ConfigureAwait(false);
        // The source is disposed only after its cancellation task has completed.
        _lifetime.Dispose();
    }
}
