/*
 * Keeps log lines in a bounded, thread-safe first-in-first-out queue. Enqueue discards the oldest
 * lines once the count exceeds capacity and tallies them. Drain hands out at most maxLines,
 * reports the drop tally, resets it, and says whether lines remain.
 */
using System.Collections.Concurrent;

namespace Talletix.Services;

internal sealed class ConsoleLogBatchBuffer
{
    private readonly ConcurrentQueue<string> _lines = new();
    private readonly int _capacity;
    private int _count;
    private int _droppedCount;

    public ConsoleLogBatchBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public bool HasItems => Volatile.Read(ref _count) > 0;

    public void Enqueue(string line)
    {
        _lines.Enqueue(line);
        var count = Interlocked.Increment(ref _count);

        // Trims from the front, so the newest lines survive. With capacity 3, a fourth Enqueue
        // raises count to 4, removes the oldest line, and leaves count 3 with one drop recorded.
        while (count > _capacity && _lines.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _count);
            Interlocked.Increment(ref _droppedCount);
            count = Volatile.Read(ref _count);
        }
    }

    public ConsoleLogBatch Drain(int maxLines)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLines, 1);

        var lines = new List<string>(Math.Min(maxLines, Volatile.Read(ref _count)));
        while (lines.Count < maxLines && _lines.TryDequeue(out var line))
        {
            Interlocked.Decrement(ref _count);
            lines.Add(line);
        }

        return new ConsoleLogBatch(lines, Interlocked.Exchange(ref _droppedCount, 0), HasItems);
    }
}

internal sealed record ConsoleLogBatch(IReadOnlyList<string> Lines, int DroppedCount, bool HasMore);
