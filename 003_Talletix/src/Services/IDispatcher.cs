namespace Talletix.Services;

/// <summary>
/// Cross-platform UI thread dispatcher abstraction
/// Implementations handle platform-specific UI thread marshalling
/// </summary>
public interface IDispatcher
{
    /// <summary>
    /// Execute action on UI thread synchronously
    /// Blocks until action completes
    /// </summary>
    void Invoke(Action action);

    /// <summary>
    /// Execute action on UI thread asynchronously
    /// Returns task that completes when action completes
    /// </summary>
    Task InvokeAsync(Action action);

    /// <summary>
    /// Execute function on UI thread and return result synchronously
    /// </summary>
    T Invoke<T>(Func<T> func);

    /// <summary>
    /// Check if current thread is UI thread
    /// </summary>
    bool CheckAccess();
}
