using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Scripting
{
    /// <summary>
    /// A raw mutation event before filtering. Selector is the CSS selector
    /// that matched; the rest are raw observer callback params.
    /// </summary>
    public record MutationEvent(
        string Selector,
        string OldValue,
        string NewValue,
        string Attribute,
        string MutationType,  // attributes, childList, characterData
        string ElementId,
        string ElementClass,
        string TabId,
        string Timestamp);

    /// <summary>
    /// A per-EventTrigger mutation pipeline.
    /// Subscribes to raw MutationEvents from the WebView2 message handler,
    /// filters by CSS selector, then pipes through one of:
    ///   exhaust — events drop during script execution (pipe reactivates after)
    ///   buffer  — collect events for a time window, fire once with full list
    ///   sample  — take the latest event per time window regardless of volume
    /// </summary>
    public class DomMutationStream : IDisposable
    {
        private readonly EventTrigger _trigger;
        /// <summary>
        /// Uses exact ordinal matching against the selector string the injected script posts. A
        /// selector set both singly and in the list counts once.
        /// </summary>
        private readonly HashSet<string> _selectors;
        private readonly Subject<MutationEvent> _subject = new();
        private IDisposable _subscription;
        /// <summary>
        /// Holds 0 when idle and 1 while an exhaust run is in flight. Changed only through
        /// Interlocked.
        /// </summary>
        private int _busy;

        public DomMutationStream(EventTrigger trigger)
        {
            _trigger = trigger;
            _selectors = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(trigger.Selector))
                _selectors.Add(trigger.Selector);
            if (trigger.Selectors != null)
                foreach (var s in trigger.Selectors)
                    _selectors.Add(s);
        }

        /// <summary>
        /// Push a raw mutation event from the WebView2 message handler.
        /// Only events matching our selector are forwarded.
        /// </summary>
        public void Push(MutationEvent mutation)
        {
            if (!_selectors.Contains(mutation.Selector)) return;
            _subject.OnNext(mutation);
        }

        /// <summary>
        /// Configure and start the reactive pipeline.
        /// onExhaust is called per-event (exhaust strategy), onBuffer per window (buffer),
        /// onSample per window (sample).
        /// For exhaust: events arriving while the task returned by onExhaust is still
        /// running are dropped.
        /// </summary>
        public void Start(
            Func<MutationEvent, Task> onExhaust,
            Action<IList<MutationEvent>> onBuffer,
            Action<MutationEvent> onSample)
        {
            // A null or unrecognised strategy falls through to exhaust.
            var strategy = _trigger.Strategy ?? "exhaust";

            switch (strategy)
            {
                // Windows follow each other by time alone, and empty ones are filtered out.
                // ObserveOn moves callbacks off the thread that called Push and delivers them one
                // at a time, in order.
                case "buffer":
                    // Collect events for the window, then fire once with all
                    _subscription = _subject
                        .Buffer(TimeSpan.FromMilliseconds(_trigger.BufferWindow))
                        .Where(b => b.Count > 0)
                        .ObserveOn(TaskPoolScheduler.Default)
                        .Subscribe(onBuffer);
                    break;

                // Emits only if an event arrived during the interval. For example, ten events in
                // one window give one call with the tenth, and a quiet window gives none.
                case "sample":
                    // Take the latest event at fixed intervals, discard others
                    _subscription = _subject
                        .Sample(TimeSpan.FromMilliseconds(_trigger.BufferWindow))
                        .ObserveOn(TaskPoolScheduler.Default)
                        .Subscribe(onSample);
                    break;

                case "exhaust":
                default:
                    // Fire on each event. onExhaust launches an async task via ScriptTaskManager
                    // and returns immediately, so the busy flag ensures only one task runs at a time.
                    _subscription = _subject
                        .ObserveOn(TaskPoolScheduler.Default)
                        .Subscribe(mutation =>
                        {
                            if (Interlocked.CompareExchange(ref _busy, 1, 0) == 0)
                            {
                                // ContinueWith runs however the task ends, including faulted or
                                // cancelled, so the flag clears. The catch covers onExhaust
                                // throwing before it returns a task.
                                try
                                {
                                    // Launch the task — busy flag resets on completion
                                    onExhaust(mutation).ContinueWith(_ => Interlocked.Exchange(ref _busy, 0));
                                }
                                catch
                                {
                                    Interlocked.Exchange(ref _busy, 0);
                                }
                            }
                            // Event was dropped — not delivered, not queued
                        });
                    break;
            }
        }

        public void Dispose()
        {
            // The subscription is dropped first, so a partly filled buffer is discarded rather
            // than flushed by OnCompleted.
            _subscription?.Dispose();
            _subject.OnCompleted();
            _subject.Dispose();
        }
    }
}
