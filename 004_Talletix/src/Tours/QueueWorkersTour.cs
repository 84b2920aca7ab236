/*
 * Builds the tour on running a queue through a pool of worker scripts, in this order: fill the
 * queue, write the worker, start the pool, watch tasks and output, then control the pool. Only the
 * queue, task manager and console steps carry a TargetContentId with EnsureVisible. The other four
 * steps are text-only cards with no target or position.
 */
using Talletix.Models;

namespace Talletix.Tours;

/// <summary>
/// Tour #5: Queue Workers — parallel processing of queue items.
/// </summary>
public static class QueueWorkersTour
{
    /// <summary>
    /// Each call yields a fresh TourDefinition and Steps list. The step order follows the worker
    /// lifecycle told in the bodies: the queue is filled and the worker script written before the
    /// pool is started, and control calls come last once workers are running.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "queue-workers",
        Title = "Queue Workers",
        Description = "Process queue items in parallel with worker pools.",
        Steps =
        [
            new TourStep
            {
                // The code samples in these bodies are joined from separate literals with explicit
                // "\n" breaks and two-space indents, so the g.workers.start options object appears
                // one option per line. Changing those breaks changes how the sample reads. The
                // worker sample states the commit-or-abort rule, with no auto-commit, as text
                // only; this class enforces nothing.
                Title = "Parallel Queue Workers",
                Body = "Workers process queue items in parallel, each in its own browser tab. Start a pool from a " +
                       "script and let it run — workers are fire-and-forget."
            },
            new TourStep
            {
                TargetContentId = "queues",
                Title = "Populate a Queue",
                Body = "First, enqueue items to process:\n\n" +
                       "g.queue.enqueue(\"urls\", { url: \"https://example.com\" })\n\n" +
                       "Each item is a unit of work that a worker will receive.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                Title = "Write a Worker Script",
                Body = "Worker scripts follow a simple contract:\n\n" +
                       "const ctx = g.worker.getContext();\n" +
                       "// ... process ctx.item.data ...\n" +
                       "g.queue.commit(ctx.item.id);\n\n" +
                       "Call commit(item.id) on success or abort(item.id, error) to retry. No auto-commit."
            },
            new TourStep
            {
                Title = "Start the Pool",
                Body = "Launch workers from any script:\n\n" +
                       "g.workers.start({\n" +
                       "  queue: \"urls\",\n" +
                       "  script: \"scripts/worker.js\",\n" +
                       "  concurrency: 4,\n" +
                       "  layout: \"quad\"\n" +
                       "})\n\n" +
                       "Workers keep running after your launcher script ends."
            },
            new TourStep
            {
                TargetContentId = "taskmanager",
                Title = "Monitor Workers",
                Body = "Each worker item appears as a task with live duration, origin label, and a stop button. " +
                       "Workers inherit the origin of the script that started them.\n\n" +
                       "Toggle with F4.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "console",
                Title = "Worker Output",
                Body = "Output from g.log() calls in worker scripts appears in the Console.\n\n" +
                       "Toggle with F5.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                Title = "Control the Pool",
                Body = "Manage running workers from any script:\n\n" +
                       "• g.workers.pause() — stop dequeuing (current items finish)\n" +
                       "• g.workers.resume() — restart dequeuing\n" +
                       "• g.workers.stop() — stop all workers\n" +
                       "• g.workers.status() — check pool state\n\n" +
                       "Throttling is available via the requestsPerMinute option in start()."
            },
        ]
    };
}
