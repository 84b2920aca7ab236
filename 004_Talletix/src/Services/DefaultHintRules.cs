/*
 * Registers the app's ten built-in hints with the given HintService, one HintRule each, in a fixed
 * order. Only the two MCP hints use apiPort, to put the local server's address into their text.
 */
using Talletix.Models;

namespace Talletix.Services;

/// <summary>
/// The built-in hints, one per place in the app that calls HintService.TriggerHint. Each shows once
/// unless it says otherwise; actions (OnAction) are attached by the main window after registration.
/// </summary>
public static class DefaultHintRules
{
    /// <summary>
    /// apiPort is interpolated unchanged into the MCP hints' address, so it has to be the port that
    /// serves /mcp.
    /// </summary>
    public static void Register(HintService hints, int apiPort)
    {
        // Each Id must match exactly the string passed at its TriggerHint call site; this is the
        // only rule anchored to a named element rather than a pane content id.
        hints.Register(new HintRule
        {
            Id = "first-navigation", Title = "Navigate from a script",
            Body = "Scripts can drive the browser too: g.nav.navigateToUrl opens a page and g.page.getUrl reads where you are.",
            TargetElementName = "DocumentPane", ActionLabel = "Open example",
        });
        // This rule and the next both point at the console content id, one after the first run and
        // one on first open.
        hints.Register(new HintRule
        {
            Id = "script-first-run", Title = "Your first script ran",
            Body = "Its output is in the Console and its run in the Task Manager. The Help pane has examples of the g.* API.",
            TargetContentId = "console", ActionLabel = "Open Help",
        });
        hints.Register(new HintRule
        {
            Id = "console-first-open", Title = "The Console",
            Body = "Script output and g.log messages appear here, errors in red. Filter by level or search the text.",
            TargetContentId = "console",
        });
        // This rule and the next both target the workspace pane, with different texts for an empty
        // workspace and for one without scripts.
        hints.Register(new HintRule
        {
            Id = "workspace-empty", Title = "An empty workspace",
            Body = "This workspace has no scripts yet. Create one in the scripts folder from the Workspace pane, or open a scratchpad with Ctrl+N.",
            TargetContentId = "workspace",
        });
        hints.Register(new HintRule
        {
            Id = "no-scripts-in-workspace", Title = "No scripts yet",
            Body = "Scripts (.js or .lua) in the workspace's scripts folder appear in the Workspace pane and can run from the Run menu.",
            TargetContentId = "workspace",
        });
        hints.Register(new HintRule
        {
            Id = "queue-workers-suggestion", Title = "Let workers drain the queue",
            Body = "Items are waiting in the queue. Queue workers run a script for each item in the background; start them from the Workers pane.",
            TargetContentId = "workers",
        });
        hints.Register(new HintRule
        {
            Id = "search-index-suggestion", Title = "Search your store",
            Body = "The store holds many documents now. The Search pane indexes them so you can find records by their text.",
            TargetContentId = "searchIndex",
        });
        // This rule and the next share the mcphistory target and the same address; the port is
        // read once when Register runs, so a later port change needs the rules registered again.
        hints.Register(new HintRule
        {
            Id = "mcp-enabled", Title = "MCP server running",
            Body = $"AI assistants can now use Talletix's tools over MCP at http://127.0.0.1:{apiPort}/mcp. Every call is listed in MCP History.",
            TargetContentId = "mcphistory",
        });
        hints.Register(new HintRule
        {
            Id = "mcp-connect-ai", Title = "Connect an AI assistant",
            Body = $"Point your MCP client (e.g. Claude Code) at http://127.0.0.1:{apiPort}/mcp. Its tool calls will show up here.",
            TargetContentId = "mcphistory",
        });
        // TargetContentId names a pane by its content id, here the approval center.
        hints.Register(new HintRule
        {
            Id = "tool-approval-tip", Title = "Approving tool calls",
            Body = "Tools that change things ask before they run. Approve once, or allow the tool for this session; the Approval Center keeps the record.",
            TargetContentId = "approvalcenter",
        });
    }
}
