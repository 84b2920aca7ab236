/*
 * Tests the mutation stream's delivery strategies and the visual profile contract. Exhaust hands
 * one matching event to a running callback and drops further matches until that callback's task
 * completes. Buffer collects matches over a time window and delivers them in batches, and both
 * strategies ignore non-matching selectors. Profile builds a well-formed visual profile whose
 * parts the validator and Compare tests alter one at a time.
 */
using System.Collections.Concurrent;
using Talletix.Scripting;
using Xunit;

namespace Talletix.Tests.Browser;

public sealed class DomMutationAndProfileTests
{
    private static MutationEvent Mutation(string selector, string newValue)
        => new(selector, "", newValue, "class", "attributes", "price", "", "tab_1", DateTime.UtcNow.ToString("o"));

    /// <summary>
    /// Waits for one item on a pool thread so the test never blocks its own thread, and fails after
    /// the timeout.
    /// </summary>
    private static async Task<T> NextAsync<T>(BlockingCollection<T> received, int timeoutMs = 2000)
    {
        var item = default(T);
        var ok = await Task.Run(() => received.TryTake(out item, timeoutMs));
        Assert.True(ok, "nothing arrived in time");
        return item!;
    }

    [Fact]
    public async Task MutationStream_ExhaustDropsEventsWhileTheScriptRunsAndIgnoresOtherSelectors()
    {
        var received = new BlockingCollection<MutationEvent>();
        var running = new ConcurrentQueue<TaskCompletionSource>();
        using var stream = new DomMutationStream(new EventTrigger { Event = "dom-mutation", Selector = "#price", Strategy = "exhaust" });
        // Each exhaust run returns a task the test completes by hand, so the run stays open until
        // then; the buffer and sample callbacks throw because this strategy must not call them.
        stream.Start(
            onExhaust: m => { var run = new TaskCompletionSource(); running.Enqueue(run); received.Add(m); return run.Task; },
            onBuffer: _ => throw new InvalidOperationException("buffer"),
            onSample: _ => throw new InvalidOperationException("sample"));

        stream.Push(Mutation("#other", "x"));
        stream.Push(Mutation("#price", "1"));
        stream.Push(Mutation("#price", "2"));
        Assert.Equal("1", (await NextAsync(received)).NewValue);
        // While run 1 is open, value 2 is dropped, and #other never matches.
        Assert.False(received.TryTake(out _, 200));

        // Once the first run ends the stream takes the next event again.
        Assert.True(running.TryDequeue(out var first));
        first.SetResult();
        MutationEvent? next = null;
        // Pushes again until an event arrives, since the stream may notice the finished run only
        // after a moment.
        for (var i = 0; i < 40 && next is null; i++)
        {
            stream.Push(Mutation("#price", "3"));
            if (received.TryTake(out var m, 50)) next = m;
        }
        Assert.Equal("3", next?.NewValue);
    }

    [Fact]
    public async Task MutationStream_BufferDeliversEveryEventOnceInOrder()
    {
        var batches = new BlockingCollection<IList<MutationEvent>>();
        using var stream = new DomMutationStream(new EventTrigger
        {
            Event = "dom-mutation", Selectors = ["#a", "#b"], Strategy = "buffer", BufferWindow = 150
        });
        stream.Start(_ => Task.CompletedTask, batches.Add, _ => { });

        stream.Push(Mutation("#a", "1"));
        stream.Push(Mutation("#c", "skip"));
        stream.Push(Mutation("#b", "2"));
        stream.Push(Mutation("#a", "3"));

        var values = new List<string>();
        // Values may arrive split over several batches, so batches are gathered until three values
        // are in.
        while (values.Count < 3)
        {
            var batch = await NextAsync(batches);
            Assert.NotEmpty(batch);
            values.AddRange(batch.Select(m => m.NewValue));
        }
        Assert.Equal(["1", "2", "3"], values);
    }

    /// <summary>
    /// Seventy-two bytes of one fill value, so signatures with fills 0 and 1 differ in one bit per
    /// byte.
    /// </summary>
    private static string Signature(byte fill) => "base64:" + Convert.ToBase64String(Enumerable.Repeat(fill, 72).ToArray());

    /// <summary>
    /// Tile counts are 3 by 3 when tiles are given and 0 by 0 otherwise, and the viewport key is
    /// derived from the same width, height and scale factors as the capture.
    /// </summary>
    private static VisualProfileResult Profile(byte fill = 0, int width = 1280, int height = 720, IReadOnlyList<string>? tiles = null)
        => new(
            VisualProfileMeasurement.ContractVersion,
            VisualProfileMeasurement.Algorithm,
            VisualProfileMeasurement.CreateLimits(),
            new VisualProfileCapture("42", true, width, height, width, height, 1, 1,
                VisualProfileMeasurement.CreateViewportKey(width, height, 1, 1)),
            new VisualProfileMetrics(200, 30, 5, 0.6, 0.1),
            new VisualProfileSignature(Signature(fill), tiles is null ? 0 : 3, tiles is null ? 0 : 3, tiles ?? []));

    [Fact]
    public void VisualProfileContract_AcceptsAWholeProfileAndRejectsEachBrokenPart()
    {
        VisualProfileContractValidator.Validate(Profile(), "profile");
        // A 3 by 3 grid with nine tiles is valid.
        VisualProfileContractValidator.Validate(Profile(tiles: Enumerable.Repeat(Signature(1), 9).ToList()), "profile");

        var valid = Profile();
        // Each entry breaks one thing: a short full signature, eight tiles for a 3 by 3 grid, a
        // viewport key unlike the capture, a navigation id with a leading zero, content loading
        // not observed, an entropy of 9, a changed concurrency limit and version 0.
        var broken = new[]
        {
            valid with { Signature = valid.Signature with { Full = "base64:AAAA" } },
            valid with { Signature = new VisualProfileSignature(Signature(0), 3, 3, Enumerable.Repeat(Signature(1), 8).ToList()) },
            valid with { Capture = valid.Capture with { ViewportKey = "1280x720@2:1" } },
            valid with { Capture = valid.Capture with { NavigationId = "042" } },
            valid with { Capture = valid.Capture with { ContentLoadingObserved = false } },
            valid with { Metrics = valid.Metrics with { Entropy = 9 } },
            valid with { Limits = valid.Limits with { NativeAnalysisConcurrency = 3 } },
            valid with { Version = 0 },
        };
        foreach (var profile in broken)
            Assert.ThrowsAny<ArgumentException>(() => VisualProfileContractValidator.Validate(profile, "profile"));
    }

    [Fact]
    public void VisualProfileCompare_CountsSignatureBitsAndRefusesOtherViewports()
    {
        var same = VisualProfileMeasurement.Compare(Profile(0x00), Profile(0x01));
        Assert.True(same.Comparable);
        // Fills 0x00 and 0x01 differ in the lowest bit of each of the 72 bytes, giving a distance
        // of 72; with no tiles there is no tile median.
        Assert.Equal(72, same.FullDistance);
        Assert.Null(same.TileMedianDistance);

        var other = VisualProfileMeasurement.Compare(Profile(), Profile(width: 1024, height: 768));
        // Different viewports make the profiles incomparable, leave both distances null and report
        // both mismatches.
        Assert.False(other.Comparable);
        Assert.Null(other.FullDistance);
        Assert.Contains("configured_viewport_mismatch", other.Diagnostics);
        Assert.Contains("captured_dimensions_mismatch", other.Diagnostics);
    }
}
