using System;
using System.Threading.Tasks;

namespace Talletix.Services;

/// <summary>
/// Dispatcher that runs the provided action inline on the calling thread.
/// Useful in tests or headless/console scenarios where no UI dispatcher is available.
/// </summary>
public sealed class InlineDispatcher : IDispatcher
{
    public void Invoke(Action action) => action();

    public Task InvokeAsync(Action action)
    {
        // Runs before returning, so an exception throws here instead of faulting the returned
        // task.
        action();
        return Task.CompletedTask;
    }

    public T Invoke<T>(Func<T> func) => func();

    public bool CheckAccess() => true;
}
