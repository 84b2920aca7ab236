/*
 * Builds a six-step setup tour for connecting an external command-line AI tool over MCP: enable
 * the server, read the endpoint URL, register it from a terminal, then check the call log. The
 * second step points at the McpStatusBadge element by name and sets no EnsureVisible, while the
 * three pane steps use content ids with EnsureVisible on.
 */
using Talletix.Models;

namespace Talletix.Tours;

/// <summary>
/// Tour #3: MCP for Claude Code — setup and interaction.
/// </summary>
public static class McpForClaudeCodeTour
{
    /// <summary>
    /// Returns a new TourDefinition on each call. Its steps follow list order, which matters here
    /// because each step's text leads into the next; the URL step, for example, says the URL is
    /// needed in the terminal step.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "mcp-for-claude-code",
        Title = "MCP for Claude Code",
        Description = "Connect Claude Code to control the browser.",
        Steps =
        [
            new TourStep
            {
                // The terminal command in the fourth Body keeps PORT as literal placeholder text
                // for the reader to replace, and nothing here fills in the configured port. The
                // closing step cites 28 sensitive tools and points to the "Security & Safety" tour
                // by title. The same count appears in that tour, so both strings must change
                // together.
                Title = "Connect Claude Code",
                Body = "Claude Code connects to Talletix via MCP (Model Context Protocol), giving it 100+ tools to " +
                       "control the browser, run scripts, and manage data.\n\n" +
                       "This tour walks through the setup."
            },
            new TourStep
            {
                TargetElementName = "McpStatusBadge",
                Title = "Enable the Server",
                Body = "First, enable the MCP server in Settings > MCP Server and note the port number.\n\n" +
                       "The badge turns green when the server is running. It only accepts connections from your machine.",
                PreferredPosition = HintPosition.Bottom
            },
            new TourStep
            {
                TargetContentId = "console",
                Title = "Connection URL",
                Body = "When the server starts, the Console shows the SSE endpoint URL. " +
                       "You'll need this for the next step.\n\n" +
                       "The URL is also shown in Settings > MCP Server with a copy button.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "terminal",
                Title = "Add the MCP Server",
                Body = "In a terminal, run:\n\n" +
                       "claude mcp add talletix --transport sse http://127.0.0.1:PORT/sse\n\n" +
                       "Replace PORT with your configured port. You can also run Claude Code directly from this terminal pane.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "mcphistory",
                Title = "Verify the Connection",
                Body = "Ask Claude Code to do something (e.g., \"navigate to example.com\"). Tool calls appear " +
                       "here in real time.\n\n" +
                       "If you see entries, the connection is working. Use the search bar to filter by tool name.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                Title = "Safety Controls",
                Body = "Tool approval and domain whitelisting are on by default:\n\n" +
                       "• 28 sensitive tools show a prompt with exact parameters before executing\n" +
                       "• Navigation to new domains requires your approval\n\n" +
                       "Open Settings > MCP Server to review these controls. See the \"Security & Safety\" tour for more details."
            },
        ]
    };
}
