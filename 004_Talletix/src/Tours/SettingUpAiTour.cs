/*
 * Builds the tour comparing two ways of adding AI: an MCP tool run from the terminal, and a local
 * model loaded from inside the app. Two steps point at named elements, the MCP status badge and
 * the load-model button, and neither sets EnsureVisible. The terminal and LLM insight panes are
 * found by content id with EnsureVisible set.
 */
using Talletix.Models;

namespace Talletix.Tours;

/// <summary>
/// Tour #4: Setting Up AI — choosing between CLI tools and local LLMs.
/// </summary>
public static class SettingUpAiTour
{
    /// <summary>
    /// Each call returns a fresh TourDefinition. The step list puts the MCP path before the
    /// local-model path, matching the order in which the opening card lists the two approaches.
    /// </summary>
    public static TourDefinition Create() => new()
    {
        Id = "setting-up-ai",
        Title = "Setting Up AI",
        Description = "Choose between CLI AI tools and local LLMs.",
        Steps =
        [
            new TourStep
            {
                // The opening and closing cards carry no target or position. The McpStatusBadge
                // element is also targeted by the MCP and safety tours, so renaming that element
                // affects three tours. The Enable MCP step and the closing card both send readers
                // to the MCP setup tour by its title, so that Title must stay in step with these
                // strings.
                Title = "Two AI Approaches",
                Body = "You can use AI with Talletix in two ways:\n\n" +
                       "• Connect an external AI tool (like Claude Code) via MCP — recommended\n" +
                       "• Run a local LLM (Ollama or LlamaSharp)\n\n" +
                       "This tour shows both approaches."
            },
            new TourStep
            {
                TargetContentId = "terminal",
                Title = "CLI AI Tools",
                Body = "Run Claude Code or other MCP-compatible AI tools right here in the built-in terminal. " +
                       "They connect via MCP and can control the browser with 100+ tools.\n\n" +
                       "This is the recommended approach — no GPU required, better capabilities.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                TargetElementName = "McpStatusBadge",
                Title = "Enable MCP",
                Body = "For CLI AI tools, enable the MCP server in Settings > MCP Server. This badge shows server status.\n\n" +
                       "See the \"MCP for Claude Code\" tour for step-by-step setup.",
                PreferredPosition = HintPosition.Bottom
            },
            new TourStep
            {
                TargetElementName = "LoadLlmButton",
                Title = "Local LLMs",
                Body = "Alternatively, run a local model for in-app AI features. Configure your provider in " +
                       "Settings > AI Assistant:\n\n" +
                       "• Ollama — simple API, needs Ollama service running\n" +
                       "• LlamaSharp — direct GGUF loading, no external service\n\n" +
                       "Click this button to load the configured model.",
                PreferredPosition = HintPosition.Bottom
            },
            new TourStep
            {
                TargetContentId = "llminsight",
                Title = "LLM Insight",
                Body = "When a local model is active, this pane shows every request and response — prompt text, " +
                       "token counts, and timing.\n\n" +
                       "Toggle with F9.",
                EnsureVisible = true,
                PreferredPosition = HintPosition.Right
            },
            new TourStep
            {
                Title = "Get Started",
                Body = "Ready to set up AI?\n\n" +
                       "• For CLI tools: Open Settings > MCP Server, enable the server, then see the " +
                       "\"MCP for Claude Code\" tour\n" +
                       "• For local LLMs: Open Settings > AI Assistant to choose a provider and model\n\n" +
                       "Press F1 and search \"AI Setup\" for the full guide."
            },
        ]
    };
}
