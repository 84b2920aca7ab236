using System;
using System.Linq;
using System.Reactive.Linq;

namespace Talletix.Services;

public static class OperationalEventStreamExtensions
{
    /// <summary>
    /// Coalesces a delivery burst on the IObservable side. Within each fixed
    /// `interval` window, only the most recent event survives, so many emissions
    /// inside one window collapse into one delivered payload instead of one per
    /// emission. Windows without events deliver nothing. A non-positive interval
    /// returns the source unchanged.
    /// </summary>
    public static IObservable<T> CoalesceOperationalEvents<T>(
        this IObservable<T> source,
        TimeSpan interval)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Returning the source keeps every event; Buffer would reject a zero or negative span.
        if (interval <= TimeSpan.Zero)
            return source;

        // Buffer emits a list at the end of every window even when it is empty, so empty lists are
        // filtered out before the last element is indexed.
        return source
            .Buffer(interval)
            .Where(events => events.Count > 0)
            .Select(events => events[events.Count - 1]);
    }
}
