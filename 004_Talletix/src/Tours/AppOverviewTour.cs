/*
 * Builds the general introductory tour as a TourDefinition. Its Steps list runs from a welcome
 * card, through each main pane, to a closing card. Each pane step points at its target in one of
 * two ways: TargetElementName for a named element (the document pane) or TargetContentId for a
 * pane known by content id. Only the content-id steps set EnsureVisible. Steps that name no target
 * carry only text, with an optional PreferredPosition. Shortcut keys appear in the Body strings as
 * plain text, so these strings must be edited whenever a binding changes elsewhere.
 */
using Talletix.Models;

namespace Talletix.Tours;

/// <summary>
/// Tour #1: App Overview — a general introduction to the major areas of the application.
/// </summary>
public static class AppOverviewTour
{
    /// <summary>
    /// Expression-bodied factory: each call builds a new TourDefinition and a new Steps list, so a
    /// caller that edits the returned object never changes what later calls return. Id differs from
    /// the Id of every other tour in this folder, while Title and Description are text shown to the
    /// user. The order of entries in the collection expression is the order of Steps, so moving an
    /// entry moves that step within the tour.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "app-overview",
        Title = "App Overview",
        Description = "A quick tour of the main areas of Talletix.",
        Steps =
        [
            new TourStep
            {
                // The opening step sets no TargetElementName, TargetContentId or
                // PreferredPosition, unlike the pane steps after it. The final step is built the
                // same way, while the Command Palette step also has no target but does set
                // PreferredPosition.Bottom. Body text splits paragraphs with "\n\n". The adjacent
                // literals joined with + are all constants, so the compiler folds each Body into
                // one string with no concatenation at run time. Content ids such as console,
                // workspace, taskmanager, mcphistory and secrets recur in other tours, so renaming
                // a pane's id means updating every tour that names it.
                Title = "Welcome to Talletix",
                Body = "Talletix is a programmable browser for automation, data collection, and AI-assisted workflows.\n\n" +
                       "This tour will walk you through the main areas of the app. Use Next and Back to navigate, or Close to exit at any time."
            },
            new TourStep
            {
                TargetElementName = "DocumentPane",
                Title = "Browser Tabs",
                Body = "This is the main browser area where web pages load. Each tab runs its own WebView2 instance " +
                       "with full DevTools support.\n\n" +
                       "Ctrl+T opens a new tab. Ctrl+W closes the active tab. Ctrl+Tab cycles through tabs.",
                PreferredPosition = HintPosition.Left
            },
            new TourStep
            {
                TargetContentId = "console",
                Title = "Console",
                Body = "The Console shows script output and system messages. When you run a script, its " +
                       "console.log output appears here.\n\n" +
                       "Toggle visibility with F5.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "workspace",
                Title = "Workspace",
                Body = "Workspaces are project folders that organize your scripts and data. Each workspace gets " +
                       "its own Store, Queue, and Search index.\n\n" +
                       "Open a workspace from File > Open Workspace, or create a new folder. Toggle with F3.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "stepeditor",
                Title = "Script Editor",
                Body = "Write JavaScript or Lua scripts with full IntelliSense, syntax highlighting, and the g.* " +
                       "automation API.\n\n" +
                       "Ctrl+Shift+S opens a new scratchpad. The editor supports breakpoints, signature help, and bracket matching.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Left
            },
            new TourStep
            {
                TargetContentId = "history",
                Title = "History",
                Body = "Two views in one pane: Navigation shows your browsing timeline, and Network logs every " +
                       "HTTP request with headers and response bodies.\n\n" +
                       "Toggle with F2.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "taskmanager",
                Title = "Task Manager",
                Body = "See all running and completed scripts. Each task shows its origin (User, MCP, Worker, " +
                       "EventTrigger) and has a stop button.\n\n" +
                       "Toggle with F4.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "mcphistory",
                Title = "MCP History",
                Body = "Every tool call made by an external AI assistant is logged here — tool name, parameters, " +
                       "result, and timing.\n\n" +
                       "The AI cannot read or clear its own audit trail. This is your record of everything it did.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "secrets",
                Title = "Secrets",
                Body = "Store API keys and credentials securely. Values are encrypted with Windows DPAPI and " +
                       "never exposed to external AI tools.\n\n" +
                       "Scripts access secrets at runtime via g.secrets.getSecret(name). Toggle with F10.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Left
            },
            new TourStep
            {
                Title = "Command Palette",
                Body = "Press Ctrl+K to open the Command Palette — a quick-search overlay for every command " +
                       "in the app.\n\n" +
                       "Type to filter, then press Enter to execute. It covers tab management, layout, navigation, pane toggles, and more.",
                PreferredPosition = HintPosition.Bottom
            },
            new TourStep
            {
                TargetContentId = "help",
                Title = "Help Panel",
                Body = "Press F1 to open contextual help for whichever pane has focus. The Help Panel has " +
                       "articles on key concepts and step-by-step guides.\n\n" +
                       "Use the search bar to find any topic.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                Title = "You're Ready!",
                Body = "That covers the main areas of Talletix. Here are some next steps:\n\n" +
                       "• Press F1 to explore Help articles\n" +
                       "• Press Ctrl+K to discover commands\n" +
                       "• Press Ctrl+Shift+S to write your first script\n\n" +
                       "Happy automating!"
            },
        ]
    };
}
