/*
 * Defines a six-step guided tour of workflows. It covers what a workflow is, where workflows show
 * in the Workspace pane, how to create one from a template and which files a workflow folder may
 * hold. It then shows how the toolbar dropdown loads a workflow's configs on top of the global
 * ones, and ends with the dashboard and context menu.
 */
using Talletix.Models;

namespace Talletix.Tours;

/// <summary>
/// A stateless static class; Create is its only member.
/// </summary>
public static class WorkflowsTour
{
    /// <summary>
    /// Builds a new TourDefinition on each call, so changing one result leaves later calls
    /// unaffected. The steps run in list order. The two steps that set TargetContentId both target
    /// "workspace" and set EnsureVisible and HintPosition.Right. The other four set only a title
    /// and a body.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "workflows",
        Title = "Workflows",
        Description = "Organize automation into named workflows within a workspace.",
        Steps = new List<TourStep>
        {
            new()
            {
                // The opening step has no target pane. Its body uses a blank line to split the
                // text into two paragraphs.
                Title = "What Are Workflows?",
                Body = "A workflow groups related scripts, triggers, workers, tools, and views into a " +
                    "self-contained subfolder under workflows/.\n\nUse workflows to organize multiple " +
                    "automation pipelines within a single workspace without them interfering with each other."
            },

            new()
            {
                TargetContentId = "workspace",
                Title = "The Workspace Pane",
                Body = "The Workspace pane shows your workflows alongside global scripts and configs. " +
                    "When a workflow is active, a dashboard view shows its triggers, workers, and views.\n\n" +
                    "Right-click to create, rename, delete, export, or import workflows.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },

            new()
            {
                Title = "Create a Workflow",
                Body = "Right-click in the Workspace pane and select New Workflow. Choose from templates:\n\n" +
                    "• Blank — empty folder with scripts/\n" +
                    "• Scraper — trigger + workers + view\n" +
                    "• Monitor — URL-match triggers\n" +
                    "• Processor — queue pipeline with views"
            },

            new()
            {
                Title = "Workflow Folder Structure",
                Body = "Each workflow can contain:\n\n" +
                    "• events.json — scoped event triggers\n" +
                    "• queues.json — scoped worker pools\n" +
                    "• tools.json — scoped MCP tools\n" +
                    "• views/ — queue processor views\n" +
                    "• scripts/ — automation scripts\n\n" +
                    "All files are optional — add only what you need."
            },

            new()
            {
                Title = "Activate via Dropdown",
                Body = "Select a workflow from the toolbar dropdown next to the workspace name.\n\n" +
                    "Global configs (root-level events.json, queues.json, tools.json) are always active. " +
                    "The selected workflow's configs are loaded on top.\n\n" +
                    "Choose \"None\" to run with global configs only."
            },

            new()
            {
                TargetContentId = "workspace",
                Title = "Dashboard & Management",
                Body = "The dashboard shows what's active at a glance — triggers, workers, and views " +
                    "for both global and workflow-scoped configs.\n\n" +
                    "You can also enable/disable, export, and import workflows from the context menu.\n\n" +
                    "Press F1 and search \"workflows\" for the full documentation.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
        }
    };
}
