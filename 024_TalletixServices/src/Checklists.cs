/*
 * Builds four fixed onboarding checklists and works out progress on them from persisted settings
 * and repositories. Each item's completion is a closure evaluated afresh whenever progress is
 * computed. It reads navigation history, recent workspaces, AI settings, the MCP audit probe, or
 * the presence of a flag key in app settings. Flags are written through `SetFlag`, which raises
 * `FlagChanged` so views can re-check. Dismissal is stored under a per-checklist key.
 * `GetChecklistsForGoals` drops dismissed lists and lists whose goal the user did not choose, and
 * `ResetAll` deletes the dismissal keys and a fixed set of usage flags.
 */
using Talletix.Data;
using Talletix.Models;

namespace Talletix.Services;

/// <summary>MCP audit probe that always reports no audit entries.</summary>
public sealed class NoopChecklistMcpAuditState : IChecklistMcpAuditState
{
    /// <summary>
    /// With this probe, the "connect-external-ai" item can never be complete.
    /// </summary>
    public bool HasAuditEntries() => false;
}

/// <summary>Single checklist item.</summary>
public class ChecklistItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string? ArticleId { get; set; }
    public string? TourId { get; set; }
    /// <summary>
    /// Evaluated on each progress query, never cached; the default keeps an item with no check
    /// counting toward the total as incomplete.
    /// </summary>
    public Func<bool> IsComplete { get; set; } = () => false;
}

/// <summary>
/// Holds the checklist definitions and answers visibility, progress and flag queries against app
/// settings.
/// </summary>
public class ChecklistService
{
    private readonly AppSettingsRepository _appSettings;
    private readonly NavigationHistoryRepository _navHistoryRepo;
    private readonly RecentWorkspacesRepository _recentWorkspacesRepo;
    private readonly AiSettingsRepository _aiSettingsRepo;
    private readonly IChecklistMcpAuditState _mcpAuditState;
    /// <summary>
    /// Built once in the constructor; the item closures capture this instance and query the
    /// repositories only when evaluated.
    /// </summary>
    private readonly List<Checklist> _checklists;

    /// <summary>Fires when a feature-usage flag is set so subscribed views can re-check item completion.</summary>
    public event Action<string>? FlagChanged;

    public ChecklistService(
        AppSettingsRepository appSettings,
        NavigationHistoryRepository navHistoryRepo,
        RecentWorkspacesRepository recentWorkspacesRepo,
        AiSettingsRepository aiSettingsRepo,
        IChecklistMcpAuditState mcpAuditState)
    {
        _appSettings = appSettings;
        _navHistoryRepo = navHistoryRepo;
        _recentWorkspacesRepo = recentWorkspacesRepo;
        _aiSettingsRepo = aiSettingsRepo;
        _mcpAuditState = mcpAuditState;
        _checklists = BuildChecklists();
    }

    /// <summary>Return all non-dismissed checklists whose RequiredGoal is satisfied by the given UserGoals.</summary>
    public List<Checklist> GetChecklistsForGoals(UserGoals goals)
    {
        // Lists with `RequiredGoal` None always pass the goal filter; with goals set to
        // `DataCollection` alone, "getting-started" and "data-collection" pass, provided neither
        // has been dismissed.
        return _checklists
            .Where(c => !IsDismissed(c.Id))
            .Where(c => c.RequiredGoal == UserGoals.None || goals.HasFlag(c.RequiredGoal))
            .ToList();
    }

    public (int Completed, int Total) GetProgress(Checklist checklist)
    {
        // Calls every item's `IsComplete`, so each call may hit the repositories; e.g. six items
        // with two complete returns (2, 6).
        var total = checklist.Items.Count;
        var completed = checklist.Items.Count(i => i.IsComplete());
        return (completed, total);
    }

    public void Dismiss(string checklistId)
    {
        // Key format is e.g. "Checklist_ai-setup_Dismissed"; only the key's presence matters to
        // `IsDismissed`.
        _appSettings.Set($"Checklist_{checklistId}_Dismissed", "1");
    }

    public bool IsDismissed(string checklistId)
    {
        // Any stored value counts as dismissed, because only null is treated as not dismissed.
        return _appSettings.Get($"Checklist_{checklistId}_Dismissed") is not null;
    }

    public void ResetAll()
    {
        // Only ids of the built checklists are cleared; dismissal keys for any other id stay.
        foreach (var c in _checklists)
            _appSettings.Delete($"Checklist_{c.Id}_Dismissed");

        // Only these flag keys are cleared. Items judged from repositories or settings (navigation
        // history, recent workspaces, LLM provider, `McpServerEnabled`, audit entries) keep their
        // state and can still show complete after a reset.
        foreach (var key in new[]
        {
            "Checklist_PaletteOpened",
            "Checklist_HelpOpened",
            "Checklist_ScriptEditorOpened",
            "Checklist_ScriptRan",
            "Checklist_WaitUsed",
            "Checklist_EventTriggerCreated",
            "Checklist_MultiTabUsed",
            "Checklist_StoreUsed",
            "Checklist_StoreSearched",
            "Checklist_QueueUsed",
            "Checklist_WorkersStarted",
            "Checklist_SearchIndexUsed",
            "Checklist_AiArticleRead",
            "Checklist_TerminalOpened",
            "Checklist_McpSettingsVisited",
            "Checklist_McpHistoryOpened",
            "Checklist_WorkflowCreated",
        })
        {
            _appSettings.Delete(key);
        }
    }

    /// <summary>
    /// Writes "1" and raises `FlagChanged` every time, even when the flag was already set; handlers
    /// run synchronously on the caller's thread.
    /// </summary>
    public void SetFlag(string key)
    {
        _appSettings.Set(key, "1");
        FlagChanged?.Invoke(key);
    }

    public bool HasFlag(string key)
    {
        // Presence check, matching how `SetFlag` stores flags and `ResetAll` deletes them.
        return _appSettings.Get(key) is not null;
    }

    /// <summary>
    /// Insertion order here is the order `GetChecklistsForGoals` returns, since it only filters.
    /// </summary>
    private List<Checklist> BuildChecklists()
    {
        var list = new List<Checklist>();

        // getting-started (RequiredGoal = None)
        list.Add(BuildGettingStarted());

        // automation-basics (Automation)
        list.Add(BuildAutomationBasics());

        // data-collection (DataCollection)
        list.Add(BuildDataCollection());

        // ai-setup (AiIntegration)
        list.Add(BuildAiSetup());

        return list;
    }

    /// <summary>
    /// Shown for every goal selection because `RequiredGoal` is None.
    /// </summary>
    private Checklist BuildGettingStarted()
    {
        return new Checklist
        {
            Id = "getting-started",
            Title = "Getting Started",
            RequiredGoal = UserGoals.None,
            Items =
            [
                new ChecklistItem
                {
                    // Complete as soon as any navigation history entry exists, with no flag
                    // involved.
                    Id = "open-web-page",
                    Title = "Open a web page",
                    Description = "Navigate to any URL in the browser",
                    IsComplete = () => _navHistoryRepo.Count() > 0,
                    ArticleId = "browser-basics",
                },
                new ChecklistItem
                {
                    Id = "open-command-palette",
                    Title = "Open the Command Palette",
                    Description = "Press Ctrl+K to search commands",
                    IsComplete = () => HasFlag("Checklist_PaletteOpened"),
                },
                new ChecklistItem
                {
                    Id = "create-workspace",
                    Title = "Create or open a workspace",
                    Description = "Organize your scripts and data",
                    IsComplete = () => _recentWorkspacesRepo.GetRecent().Any(),
                    ArticleId = "create-workspace",
                },
                new ChecklistItem
                {
                    Id = "explore-help",
                    Title = "Explore the Help panel",
                    Description = "Browse articles, tours, and examples",
                    IsComplete = () => HasFlag("Checklist_HelpOpened"),
                },
            ],
        };
    }

    /// <summary>
    /// Every item here completes only through a flag key that `ResetAll` also lists.
    /// </summary>
    private Checklist BuildAutomationBasics()
    {
        return new Checklist
        {
            Id = "automation-basics",
            Title = "Automation Basics",
            RequiredGoal = UserGoals.WebAutomation,
            Items =
            [
                new ChecklistItem
                {
                    // Set by `SetFlag("Checklist_ScriptEditorOpened")` from elsewhere; its
                    // `ArticleId` and `TourId` only point to help content and play no part in
                    // completion.
                    Id = "open-script-editor",
                    Title = "Open the Script Editor",
                    Description = "Create a new scratchpad or open a script file",
                    IsComplete = () => HasFlag("Checklist_ScriptEditorOpened"),
                    ArticleId = "write-first-script",
                },
                new ChecklistItem
                {
                    Id = "run-script",
                    Title = "Run a script",
                    Description = "Execute your first automation script",
                    IsComplete = () => HasFlag("Checklist_ScriptRan"),
                    TourId = "your-first-script",
                },
                new ChecklistItem
                {
                    Id = "use-wait-strategy",
                    Title = "Use a wait strategy",
                    Description = "Wait for elements before interacting",
                    IsComplete = () => HasFlag("Checklist_WaitUsed"),
                    ArticleId = "wait-strategies",
                },
                new ChecklistItem
                {
                    Id = "create-event-trigger",
                    Title = "Create an event trigger",
                    Description = "Auto-run scripts on page events",
                    IsComplete = () => HasFlag("Checklist_EventTriggerCreated"),
                    ArticleId = "event-triggers",
                },
                new ChecklistItem
                {
                    Id = "run-multi-tab",
                    Title = "Run a multi-tab workflow",
                    Description = "Use g.tabs.newBrowserTab() in a script to open and control tabs",
                    IsComplete = () => HasFlag("Checklist_MultiTabUsed"),
                    ArticleId = "multi-tab-workflows",
                },
                new ChecklistItem
                {
                    Id = "create-workflow",
                    Title = "Create a workflow",
                    Description = "Organize triggers, workers, and tools into a named workflow",
                    IsComplete = () => HasFlag("Checklist_WorkflowCreated"),
                    ArticleId = "workflow-management",
                },
            ],
        };
    }

    /// <summary>
    /// Mixes one repository-based item with five flag-based ones.
    /// </summary>
    private Checklist BuildDataCollection()
    {
        return new Checklist
        {
            Id = "data-collection",
            Title = "Data Collection",
            RequiredGoal = UserGoals.DataCollection,
            Items =
            [
                new ChecklistItem
                {
                    // Uses the same recent-workspaces test as "create-workspace" in
                    // "getting-started", so opening any workspace completes both.
                    Id = "create-workspace-dc",
                    Title = "Create a workspace",
                    Description = "Set up a workspace for your project",
                    IsComplete = () => _recentWorkspacesRepo.GetRecent().Any(),
                    ArticleId = "create-workspace",
                },
                new ChecklistItem
                {
                    Id = "save-to-store",
                    Title = "Save data to the store",
                    Description = "Use g.store.put() to persist data",
                    IsComplete = () => HasFlag("Checklist_StoreUsed"),
                    ArticleId = "store-basics",
                },
                new ChecklistItem
                {
                    Id = "search-store",
                    Title = "Search your stored data",
                    Description = "Use g.store.search() to find documents",
                    IsComplete = () => HasFlag("Checklist_StoreSearched"),
                    ArticleId = "store-basics",
                },
                new ChecklistItem
                {
                    Id = "set-up-queue",
                    Title = "Set up a queue",
                    Description = "Use g.queue.enqueue() for batch work",
                    IsComplete = () => HasFlag("Checklist_QueueUsed"),
                    ArticleId = "queue-basics",
                },
                new ChecklistItem
                {
                    Id = "start-workers",
                    Title = "Start queue workers",
                    Description = "Process queue items with g.workers.start()",
                    IsComplete = () => HasFlag("Checklist_WorkersStarted"),
                    ArticleId = "queue-workers",
                },
                new ChecklistItem
                {
                    Id = "set-up-search-index",
                    Title = "Set up a search index",
                    Description = "Full-text search with g.search.index()",
                    IsComplete = () => HasFlag("Checklist_SearchIndexUsed"),
                    ArticleId = "search-index",
                },
            ],
        };
    }

    /// <summary>
    /// "configure-ai" completes when a non-empty LLM provider is saved or the terminal-opened flag
    /// is set, so either path counts. "enable-mcp" reads `McpServerEnabled` as a bool defaulting to
    /// false, and "connect-external-ai" depends entirely on the audit probe.
    /// </summary>
    private Checklist BuildAiSetup()
    {
        return new Checklist
        {
            Id = "ai-setup",
            Title = "AI Setup",
            RequiredGoal = UserGoals.AiAssistedBrowsing,
            Items =
            [
                new ChecklistItem
                {
                    // Marked complete by the flag recorded when the AI article is read, not by any
                    // configuration.
                    Id = "decide-ai-approach",
                    Title = "Decide your AI approach",
                    Description = "Local models vs. MCP integration",
                    IsComplete = () => HasFlag("Checklist_AiArticleRead"),
                    ArticleId = "ai-setup-guide",
                },
                new ChecklistItem
                {
                    Id = "configure-ai",
                    Title = "Configure your chosen approach",
                    Description = "Set up Ollama, LlamaSharp, or MCP",
                    IsComplete = () =>
                        !string.IsNullOrEmpty(_aiSettingsRepo.Load().LlmProvider)
                        || HasFlag("Checklist_TerminalOpened"),
                    ArticleId = "ai-setup-guide",
                },
                new ChecklistItem
                {
                    Id = "enable-mcp",
                    Title = "Enable the MCP server",
                    Description = "Allow external AI tools to connect",
                    IsComplete = () => _appSettings.Get<bool>("McpServerEnabled", false),
                    ArticleId = "mcp-overview",
                },
                new ChecklistItem
                {
                    Id = "review-mcp-security",
                    Title = "Review your security settings",
                    Description = "Configure tool approval and audit",
                    IsComplete = () => HasFlag("Checklist_McpSettingsVisited"),
                    ArticleId = "security-model",
                },
                new ChecklistItem
                {
                    Id = "connect-external-ai",
                    Title = "Connect an external AI tool",
                    Description = "Use Claude Code or another MCP client",
                    IsComplete = () => _mcpAuditState.HasAuditEntries(),
                    ArticleId = "mcp-overview",
                },
                new ChecklistItem
                {
                    Id = "review-audit-log",
                    Title = "Review the audit log",
                    Description = "Check MCP tool call history",
                    IsComplete = () => HasFlag("Checklist_McpHistoryOpened"),
                    ArticleId = "mcp-overview",
                },
            ],
        };
    }
}
