using System.Windows.Threading;

namespace Talletix.Services;

/// <summary>
/// Runs work on a WPF dispatcher's thread. Calls made on that thread run inline, so nothing
/// waits on itself.
/// </summary>
public sealed class WpfDispatcher : IDispatcher
{
    private readonly Dispatcher _dispatcher;

    public WpfDispatcher(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public void Invoke(Action action)
    {
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Invoke(action);
    }

    public Task InvokeAsync(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return _dispatcher.InvokeAsync(action).Task;
    }

    public T Invoke<T>(Func<T> func)
        => _dispatcher.CheckAccess() ? func() : _dispatcher.Invoke(func);

    public bool CheckAccess() => _dispatcher.CheckAccess();
}
