/*
 * Defines a six-step tour for a first workspace. It starts with an intro, shows the Workspace pane
 * twice (first the file tree, then opening a folder), then covers the Store and Queues. It ends
 * with a step of sample actions and a "Try It" label.
 */
using Talletix.Models;

namespace Talletix.Tours;

/// <summary>
/// A stateless static class; Create is its only member.
/// </summary>
public static class YourFirstWorkspaceTour
{
    /// <summary>
    /// Creates a new TourDefinition on each call. The "Opening a Workspace" step targets the same
    /// "workspace" pane as the step before it but leaves EnsureVisible unset, unlike every other
    /// targeted step here. The store and queues steps each target their own pane.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "your-first-workspace",
        Title = "Your First Workspace",
        Description = "Set up a workspace to organize scripts and data.",
        Steps = new List<TourStep>
        {
            new()
            {
                // The intro step has no target pane. Only its title and body are set, and the body
                // is one paragraph joined from two string literals.
                Title = "Your First Workspace",
                Body = "Workspaces are project folders that organize your scripts, data, and configuration. " +
                    "This tour shows you how to get started."
            },
            new()
            {
                TargetContentId = "workspace",
                Title = "The Workspace Pane",
                Body = "This pane shows your workspace's file tree. Right-click to create new scripts or folders.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new()
            {
                TargetContentId = "workspace",
                Title = "Opening a Workspace",
                Body = "Use File > Open Workspace (or the toolbar button) to open a folder. Talletix creates " +
                    "scripts/ and lib/ subdirectories automatically.",
                PreferredPosition = HintPosition.Right
            },
            new()
            {
                TargetContentId = "store",
                Title = "The Store",
                Body = "The Store gives your scripts persistent storage. Use g.store.put(collection, key, data) " +
                    "to save JSON documents and g.store.get() to retrieve them.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new()
            {
                TargetContentId = "queues",
                Title = "Queues",
                Body = "Queues let you manage work items with priority, retry logic, and dead-letter handling. " +
                    "Enqueue URLs to scrape, then process them with worker scripts.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new()
            {
                Title = "Next Steps",
                Body = "Your workspace is ready! Try these:\n\n" +
                    "• Right-click in the file tree to create a new script\n" +
                    "• Save data with g.store.put(\"items\", \"key1\", {title: \"test\"})\n" +
                    "• Set up event triggers in events.json\n\n" +
                    "Press F1 for the Workspaces concept guide.",
                ActionLabel = "Try It"
            },
        }
    };
}
