/*
 * Delivers operational events to every currently subscribed observer, synchronously on the
 * publisher's thread. ObserveAll adds each subscriber to a shared list under a lock, and disposing
 * the subscription removes it again; Observe narrows that same stream by event type. Dispose
 * closes the bus and completes the observers subscribed at that moment. After that, publishes are
 * ignored and new subscribers complete at once.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Talletix.Services;

/// <summary>
/// Lightweight push-based operational event bus.
/// </summary>
public sealed class OperationalEventBus : IOperationalEventBus, IDisposable
{
    private readonly object _lock = new();
    private readonly List<IObserver<IOperationalEvent>> _observers = [];
    private bool _disposed;

    public void Publish<TEvent>(TEvent evt)
        where TEvent : IOperationalEvent
    {
        ArgumentNullException.ThrowIfNull(evt);

        IObserver<IOperationalEvent>[] observers;
        lock (_lock)
        {
            if (_disposed)
                return;

            // Copying the list under the lock lets OnNext run without holding it. An observer that
            // subscribes or unsubscribes during delivery therefore changes only the list, not the
            // array being looped over, and the change takes effect on the next publish.
            observers = [.. _observers];
        }

        foreach (var observer in observers)
        {
            try
            {
                observer.OnNext(evt);
            }
            catch
            {
                // Observers must remain isolated from publishers.
            }
        }
    }

    public IObservable<TEvent> Observe<TEvent>()
        where TEvent : IOperationalEvent
    {
        return ObserveAll().OfType<TEvent>();
    }

    public IObservable<IOperationalEvent> ObserveAll()
    {
        return Observable.Create<IOperationalEvent>(observer =>
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    observer.OnCompleted();
                    return Disposable.Empty;
                }

                _observers.Add(observer);
            }

            return Disposable.Create(() =>
            {
                lock (_lock)
                    _observers.Remove(observer);
            });
        });
    }

    public void Dispose()
    {
        IObserver<IOperationalEvent>[] observers;
        lock (_lock)
        {
            if (_disposed)
                return;

            // Setting the flag before completing observers makes a second Dispose return early, so
            // observers are completed at most once.
            _disposed = true;
            observers = [.. _observers];
            _observers.Clear();
        }

        foreach (var observer in observers)
        {
            try
            {
                observer.OnCompleted();
            }
            catch
            {
            }
        }
    }
}
