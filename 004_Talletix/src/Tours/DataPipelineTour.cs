/*
 * Builds the tour for the store, queue and search panes as a TourDefinition: a text-only opening
 * step, six steps that each point at a pane by TargetContentId with EnsureVisible set, and a
 * text-only summary step. The sample script calls inside the Body strings are only escaped text
 * shown to the reader. This code never runs them.
 */
using Talletix.Models;

namespace Talletix.Tours;

/// <summary>
/// Tour #2: Data Pipeline — store, queue, and search.
/// </summary>
public static class DataPipelineTour
{
    /// <summary>
    /// Each call returns a fresh TourDefinition with its own Steps list. Step order follows the
    /// collection expression, which puts the workspace step ahead of store, queue and search
    /// because the body text says those features need an open workspace first. The queueprocessor
    /// step comes straight after queues so the processing view is shown once items exist to
    /// process.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "data-pipeline",
        Title = "Data Pipeline",
        Description = "Collect, process, and query data with store, queue, and search.",
        Steps =
        [
            new TourStep
            {
                // Body strings escape inner double quotes as \" so the sample g.store, g.queue and
                // g.search calls display with their quotes. The queue processor step names the
                // "Queue Workers" tour only by its title text, so renaming that tour's Title
                // leaves this reference stale. The **review mode** markers are stored as literal
                // asterisks in the string.
                Title = "Build a Data Pipeline",
                Body = "Talletix's store, queue, and search work together to collect, process, and query data — " +
                       "all from scripts in your workspace.\n\n" +
                       "This tour shows you each component."
            },
            new TourStep
            {
                TargetContentId = "workspace",
                Title = "Your Workspace",
                Body = "A workspace holds your scripts and data. The store, queue, and search databases live in " +
                       "the workspace folder and travel with it.\n\n" +
                       "Open or create a workspace first — these features require one.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "store",
                Title = "The Store",
                Body = "Persist any data as JSON documents in named collections:\n\n" +
                       "g.store.put(\"products\", \"item-1\", { name: \"Widget\", price: 9.99 })\n\n" +
                       "Browse collections and search documents in this pane. Toggle with F7.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "queues",
                Title = "Work Queues",
                Body = "Queue items for batch processing:\n\n" +
                       "g.queue.enqueue(\"urls\", { url: \"https://example.com\" })\n\n" +
                       "Supports priority levels (high/normal/low), retry logic, and dead-letter queues. Toggle with F8.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "queueprocessor",
                Title = "Queue Processor",
                Body = "Process queue items with custom views and actions. Work through items one at a time " +
                       "in a grid, or use **review mode** to open multiple items in browser tabs simultaneously.\n\n" +
                       "For parallel processing, see the \"Queue Workers\" tour.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "searchIndex",
                Title = "Full-Text Search",
                Body = "Index content for fast querying with Lucene syntax:\n\n" +
                       "g.search.index({ _collection: \"pages\", _key: \"p1\", title: \"Hello\", body: \"...\" })\n\n" +
                       "Supports boolean operators, fuzzy matching, wildcards, and field-specific queries. Toggle with F6.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "taskmanager",
                Title = "Monitor Progress",
                Body = "Running scripts and workers appear here with live duration counters, origin labels, and " +
                       "stop buttons.\n\n" +
                       "Toggle with F4.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                Title = "A Typical Pipeline",
                Body = "Here's a common pattern:\n\n" +
                       "• Enqueue URLs to visit\n" +
                       "• Worker scripts visit each URL and extract data\n" +
                       "• Store results in collections\n" +
                       "• Index for full-text search\n\n" +
                       "Press F1 and browse the examples for working code."
            },
        ]
    };
}
