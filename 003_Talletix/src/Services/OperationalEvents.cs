/*
 * Declares timestamped operational events and a bus that publishes them and exposes them as
 * observables.
 */
namespace Talletix.Services;

public interface IOperationalEvent
{
    DateTimeOffset OccurredAt { get; }
}

public interface IOperationalEventBus
{
    void Publish<TEvent>(TEvent evt) where TEvent : IOperationalEvent;
    IObservable<TEvent> Observe<TEvent>() where TEvent : IOperationalEvent;
    IObservable<IOperationalEvent> ObserveAll();
}
