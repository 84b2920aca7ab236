/*
 * Builds the tour on the application's safeguards. It opens with a text card and then shows the
 * MCP status badge by element name. Next come the MCP history, secrets and task manager panes by
 * content id, each with EnsureVisible. A closing text card covers tool approval and domain checks.
 * The badge prefers the bottom, the secrets step the left, and the other pane steps the right.
 */
using Talletix.Models;

namespace Talletix.Tours;

/// <summary>
/// Tour #6: Security & Safety — safeguards that protect the user.
/// </summary>
public static class SecuritySafetyTour
{
    /// <summary>
    /// Each call returns a new TourDefinition whose steps run in list order. Its Id,
    /// security-safety, is distinct from the other tours' ids. Its Title is the exact text the MCP
    /// tour uses to send readers here.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "security-safety",
        Title = "Security & Safety",
        Description = "See the safeguards that protect your data and browsing.",
        Steps =
        [
            new TourStep
            {
                // The statements in these bodies about loopback-only connections, DPAPI
                // encryption, origin checks and approval prompts are descriptive text. Nothing
                // here reads the actual settings, so the text must be kept in line with them by
                // hand. The count of 28 tools repeats the figure in the MCP tour's closing step.
                Title = "Your Safety Nets",
                Body = "Talletix has layered security so you stay in control — whether you're running your own scripts " +
                       "or letting an AI tool operate the browser.\n\n" +
                       "This tour shows you each safeguard."
            },
            new TourStep
            {
                TargetElementName = "McpStatusBadge",
                Title = "Server Status",
                Body = "This badge shows whether the MCP server is running. The server only accepts connections " +
                       "from your machine (loopback) — it's unreachable from the network.\n\n" +
                       "Session trust resets every time the server restarts.",
                PreferredPosition = HintPosition.Bottom
            },
            new TourStep
            {
                TargetContentId = "mcphistory",
                Title = "Audit Trail",
                Body = "Every MCP tool call is logged here — tool name, parameters, result, and timing. The AI " +
                       "cannot read or clear this log.\n\n" +
                       "Use the search bar to filter, or toggle \"Errors only\" to spot failures.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetContentId = "secrets",
                Title = "Secret Protection",
                Body = "Secrets are encrypted with Windows DPAPI. Scripts started by an AI tool (MCP origin) " +
                       "cannot read secret values — only scripts you run manually can.\n\n" +
                       "Workers inherit their launcher's origin, so MCP → worker chains are also blocked.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Left
            },
            new TourStep
            {
                TargetContentId = "taskmanager",
                Title = "Origin Tracking",
                Body = "Every script is tagged with who started it: User, Mcp, Worker, EventTrigger, or System. " +
                       "The colored label next to each task shows its origin.\n\n" +
                       "This makes it easy to distinguish your scripts from AI-initiated ones.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                Title = "Tool Approval & Domains",
                Body = "Two more safeguards are configured in Settings > MCP Server:\n\n" +
                       "• Tool Approval — 28 sensitive tools require your approval before each use. You see the exact parameters.\n" +
                       "• Domain Whitelisting — Navigation tools check a whitelist before opening URLs.\n\n" +
                       "Both are on by default. Session trust clears on every server restart."
            },
        ]
    };
}
