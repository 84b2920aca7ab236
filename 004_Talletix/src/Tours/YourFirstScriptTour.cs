/*
 * Defines a four-step tour for writing a first script. It starts with an intro, then covers the
 * console and task manager panes, and ends with a step that lists sample g.* calls and carries a
 * "Try It" action label.
 */
using Talletix.Models;

namespace Talletix.Tours;

public static class YourFirstScriptTour
{
    /// <summary>
    /// Returns a new TourDefinition on each call. The two middle steps each target a pane by
    /// content id and set EnsureVisible with a right-hand hint position.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "your-first-script",
        Title = "Your First Script",
        Description = "Learn to write and run your first automation script.",
        Steps = new List<TourStep>
        {
            new()
            {
                // The intro step has no target pane and sets only a title and a body.
                Title = "Your First Script",
                Body = "This tour will walk you through writing and running your first automation script. " +
                    "You'll open the editor, write a few lines, and see the output."
            },
            new()
            {
                TargetContentId = "console",
                Title = "Check the Console",
                Body = "Script output from console.log() and g.* methods appears here. Errors show in red.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new()
            {
                TargetContentId = "taskmanager",
                Title = "Task Manager",
                Body = "Running and completed scripts appear here. Each shows its duration, origin, and a stop button for long-running tasks.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new()
            {
                Title = "Next Steps",
                Body = "You're ready to automate! Try these next:\n\n" +
                    "• await g.nav.navigateToUrl(\"https://example.com\") — open a page\n" +
                    "• await g.dom.click(\"button\") — click an element\n" +
                    "• await g.dom.extractContent(\"h1\") — read page content\n\n" +
                    "Press F1 for more examples and the full API reference.",
                ActionLabel = "Try It"
            },
        }
    };
}
