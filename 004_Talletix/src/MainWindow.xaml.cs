/*
 * Keeps the docking layout's tool panes tied to the window's pane objects, and drives the
 * first-run experience: the setup wizard, guided tours and contextual hint cards. Anchorable
 * references are found by ContentId, either by searching the layout tree or by creating missing
 * anchorables and recording the new instance. Wizard results are persisted to settings, applied to
 * pane visibility, and then handed off to a tour or help article once the UI has settled.
 * Successful script runs feed checklist flags and one-shot hint triggers, and hints surface as a
 * popup that closes by button, action or a 15-second timer.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AvalonDock.Layout;
using Talletix.Data;
using Talletix.Models;
using Talletix.Panels;
using Talletix.Scripting;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;
using TalletixScriptTask = Talletix.Scripting.ScriptTask;

namespace Talletix;

public partial class MainWindow : Window, INotifyPropertyChanged, Services.IPaneManager, IPickerProvider
{
    /// <summary>
    /// Rebinds every known anchorable field and its content by ContentId; ids not listed in the
    /// switch are left untouched.
    /// </summary>
    private void RefreshAnchorableReferences()
    {
        // Hidden anchorables live in Layout.Hidden rather than under the layout tree, so both are
        // scanned; ToList snapshots the sequence before anything is reassigned.
        foreach (var anchorable in FindAllInLayout<LayoutAnchorable>(DockingManager.Layout).Concat(DockingManager.Layout.Hidden).ToList())
        {
            switch (anchorable.ContentId)
            {
                case "console": ConsoleAnchorable = anchorable; anchorable.Content = _consolePane; break;
                case "secrets": SecretsAnchorable = anchorable; anchorable.Content = _secretsPane; break;
                case "workspace": WorkspaceAnchorable = anchorable; anchorable.Content = _workspacePane; break;
                case "llminsight": LlmInsightAnchorable = anchorable; anchorable.Content = _llmInsightPane; break;
                case "taskmanager": TaskManagerAnchorable = anchorable; anchorable.Content = _taskManagerPane; break;
                case "history": HistoryAnchorable = anchorable; anchorable.Content = _historyPane; break;
                case "searchIndex": SearchAnchorable = anchorable; anchorable.Content = _searchPane; break;
                case "store": StoreAnchorable = anchorable; anchorable.Content = _storePane; break;
                case "queues": QueueAnchorable = anchorable; anchorable.Content = _queuePane; break;
                case "workflowledger": WorkflowLedgerAnchorable = anchorable; anchorable.Content = _workflowLedgerPane; break;
                case "queueprocessor": QueueProcessorAnchorable = anchorable; anchorable.Content = _queueProcessorPane; break;
                case "workers": WorkersAnchorable = anchorable; anchorable.Content = _workersPane; break;
                case "mcphistory": McpHistoryAnchorable = anchorable; anchorable.Content = _mcpHistoryPane; break;
                case "approvalcenter": ApprovalCenterAnchorable = anchorable; anchorable.Content = _approvalCenterPane; break;
                case "intercept": InterceptAnchorable = anchorable; anchorable.Content = _interceptPane; break;
                case "httpclient": HttpClientAnchorable = anchorable; anchorable.Content = _httpClientPane; break;
                case "terminal": TerminalAnchorable = anchorable; anchorable.Content = _terminalPane; break;
                case "help": HelpAnchorable = anchorable; anchorable.Content = _helpPane; break;
            }
        }
    }

    /// <summary>
    /// Collects every element of type T in a depth-first, pre-order walk, including the starting
    /// element itself if it matches; returns an empty list when nothing matches.
    /// </summary>
    private List<T> FindAllInLayout<T>(ILayoutElement element) where T : class, ILayoutElement
    {
        var results = new List<T>();
        FindAllInLayoutRecursive(element, results);
        return results;
    }

    /// <summary>
    /// Adds the element before descending, so parents precede their children in the result; only
    /// ILayoutContainer nodes are recursed into.
    /// </summary>
    private void FindAllInLayoutRecursive<T>(ILayoutElement element, List<T> results) where T : class, ILayoutElement
    {
        if (element is T match)
        {
            results.Add(match);
        }

        if (element is ILayoutContainer container)
        {
            foreach (var child in container.Children)
            {
                FindAllInLayoutRecursive(child, results);
            }
        }
    }

    /// <summary>
    /// Returns the first document pane met in depth-first order, or null if the layout has none.
    /// </summary>
    private LayoutDocumentPane? FindDocumentPane()
    {
        return FindInLayout<LayoutDocumentPane>(DockingManager.Layout);
    }

    private List<LayoutDocumentPane> FindAllDocumentPanes()
    {
        return FindAllInLayout<LayoutDocumentPane>(DockingManager.Layout);
    }

    /// <summary>
    /// Stops at the first match in depth-first, pre-order order, so a matching root wins over any
    /// descendant; returns null when no element of type T exists.
    /// </summary>
    private T? FindInLayout<T>(ILayoutElement element) where T : class, ILayoutElement
    {
        if (element is T target)
        {
            return target;
        }

        if (element is ILayoutContainer container)
        {
            foreach (var child in container.Children)
            {
                var found = FindInLayout<T>(child);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Makes sure each tool pane exists in the layout with its content and display title, keyed by
    /// the same ContentIds that RefreshAnchorableReferences uses.
    /// </summary>
    private void EnsurePaneContent()
    {
        EnsureAnchorable(ConsoleAnchorable!, _consolePane, "Console", "console");
        EnsureAnchorable(SecretsAnchorable!, _secretsPane, "Secrets", "secrets");
        EnsureAnchorable(WorkspaceAnchorable!, _workspacePane, "Workspace", "workspace");
        EnsureAnchorable(LlmInsightAnchorable!, _llmInsightPane, "LLM Insight", "llminsight");
        EnsureAnchorable(TaskManagerAnchorable!, _taskManagerPane, "Task Manager", "taskmanager");
        EnsureAnchorable(HistoryAnchorable!, _historyPane, "History", "history");
        EnsureAnchorable(SearchAnchorable!, _searchPane, "Search Index", "searchIndex");
        EnsureAnchorable(StoreAnchorable!, _storePane, "Store", "store");
        EnsureAnchorable(QueueAnchorable!, _queuePane, "Queues", "queues");
        EnsureAnchorable(WorkflowLedgerAnchorable!, _workflowLedgerPane, "Workflow Ledger", "workflowledger");
        EnsureAnchorable(QueueProcessorAnchorable!, _queueProcessorPane, "Queue Processor", "queueprocessor");
        EnsureAnchorable(WorkersAnchorable!, _workersPane, "Workers", "workers");
        EnsureAnchorable(McpHistoryAnchorable!, _mcpHistoryPane, "MCP History", "mcphistory");
        EnsureAnchorable(ApprovalCenterAnchorable!, _approvalCenterPane, "Approval Center", "approvalcenter");
        EnsureAnchorable(InterceptAnchorable!, _interceptPane, "Intercept", "intercept");
        EnsureAnchorable(HttpClientAnchorable!, _httpClientPane, "HTTP Client", "httpclient");
        EnsureAnchorable(TerminalAnchorable!, _terminalPane, "Terminal", "terminal");
        EnsureAnchorable(HelpAnchorable!, _helpPane, "Help", "help");
    }

    /// <summary>
    /// The anchorable argument is not read; the lookup goes by contentId alone.
    /// </summary>
    private void EnsureAnchorable(LayoutAnchorable anchorable, object content, string title, string contentId)
    {
        // Finds an anchorable already in the layout with this id, so a pane is never added twice.
        var existing = DockingManager.Layout.Descendents().OfType<LayoutAnchorable>()
            .FirstOrDefault(a => a.ContentId == contentId);

        if (existing != null)
        {
            // Existing content is kept; content is only filled in when the slot is empty, while
            // the title is always overwritten.
            if (existing.Content == null)
            {
                existing.Content = content;
            }

            existing.Title = title;
            return;
        }

        // A created pane cannot be closed but can float and auto-hide, so the user can hide it
        // without losing it.
        var newAnchorable = new LayoutAnchorable
        {
            Title = title,
            ContentId = contentId,
            Content = content,
            CanClose = false,
            CanFloat = true,
            CanAutoHide = true
        };

        // Records the new instance in its field before placement, so later lookups by field see
        // the anchorable actually in the layout.
        UpdateAnchorableReference(contentId, newAnchorable);

        // Prefers joining the first anchorable pane of the first pane group so new panes appear
        // tabbed with existing ones; only when no such pane exists is it docked on the left.
        var existingPaneGroup = DockingManager.Layout.Descendents().OfType<LayoutAnchorablePaneGroup>().FirstOrDefault();
        if (existingPaneGroup != null)
        {
            var existingPane = existingPaneGroup.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
            if (existingPane != null)
            {
                existingPane.Children.Add(newAnchorable);
                return;
            }
        }

        newAnchorable.AddToLayout(DockingManager, AnchorableShowStrategy.Left);
    }

    /// <summary>
    /// Mirrors the mapping in RefreshAnchorableReferences without touching content; an unknown id
    /// changes nothing.
    /// </summary>
    private void UpdateAnchorableReference(string contentId, LayoutAnchorable anchorable)
    {
        switch (contentId)
        {
            case "console": ConsoleAnchorable = anchorable; break;
            case "secrets": SecretsAnchorable = anchorable; break;
            case "workspace": WorkspaceAnchorable = anchorable; break;
            case "llminsight": LlmInsightAnchorable = anchorable; break;
            case "taskmanager": TaskManagerAnchorable = anchorable; break;
            case "history": HistoryAnchorable = anchorable; break;
            case "httpclient": HttpClientAnchorable = anchorable; break;
            case "searchIndex": SearchAnchorable = anchorable; break;
            case "store": StoreAnchorable = anchorable; break;
            case "queues": QueueAnchorable = anchorable; break;
            case "workflowledger": WorkflowLedgerAnchorable = anchorable; break;
            case "queueprocessor": QueueProcessorAnchorable = anchorable; break;
            case "workers": WorkersAnchorable = anchorable; break;
            case "mcphistory": McpHistoryAnchorable = anchorable; break;
            case "approvalcenter": ApprovalCenterAnchorable = anchorable; break;
            case "intercept": InterceptAnchorable = anchorable; break;
            case "terminal": TerminalAnchorable = anchorable; break;
            case "help": HelpAnchorable = anchorable; break;
        }
    }

    /// <summary>
    /// Shows the wizard modally; completion is recorded on both confirm and skip, but a plain
    /// cancel records nothing.
    /// </summary>
    private void ShowFirstRunWizard()
    {
        var wizard = new FirstRunWizard(_appSettings) { Owner = this };
        var dialogResult = wizard.ShowDialog();

        if (dialogResult == true && wizard.Result != null)
        {
            var result = wizard.Result;

            _appSettings.Set("WizardCompleted", "True");
            // Goals are stored as a comma-separated name list that ParseUserGoals can read back;
            // with no goals this is an empty string.
            _appSettings.Set("UserGoals", string.Join(",", GetGoalNames(result.Goals)));

            ApplyWizardLayout(result);

            _helpPane.Goals = result.Goals;
            // Queued at Loaded priority so the handoff runs after pending layout and rendering
            // from ApplyWizardLayout rather than inside it.
            Dispatcher.BeginInvoke(
                new Action(() => ExecutePostWizardHandoff(result.Goals)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (wizard.UserSkipped)
        {
            _appSettings.Set("WizardCompleted", "True");
        }
    }

    /// <summary>
    /// Shows are applied before hides, so an id listed in both ends up hidden; ids with no matching
    /// anchorable are skipped.
    /// </summary>
    private void ApplyWizardLayout(WizardResult result)
    {
        foreach (var contentId in result.PanesToShow)
        {
            var anchorable = GetAnchorableByContentId(contentId);
            if (anchorable != null)
                ToggleAnchorable(anchorable, true);
        }

        foreach (var contentId in result.PanesToHide)
        {
            var anchorable = GetAnchorableByContentId(contentId);
            if (anchorable != null)
                ToggleAnchorable(anchorable, false);
        }
    }

    /// <summary>
    /// Checks goals in a fixed priority and acts on the first match only; for example WebAutomation
    /// plus DataCollection opens the script-writing article, not the workspace one.
    /// </summary>
    private void ExecutePostWizardHandoff(UserGoals goals)
    {
        // Exploring, or no goals at all, takes precedence over every other choice and starts the
        // overview tour.
        if (goals.HasFlag(UserGoals.Exploring) || goals == UserGoals.None)
        {
            StartTour("app-overview");
            return;
        }

        if (goals.HasFlag(UserGoals.AiAssistedBrowsing))
        {
            ToggleAnchorable(HelpAnchorable!, true);
            _helpPane.ShowArticle("ai-setup-guide");
            return;
        }

        if (goals.HasFlag(UserGoals.WebAutomation))
        {
            ToggleAnchorable(HelpAnchorable!, true);
            _helpPane.ShowArticle("write-first-script");
            return;
        }

        if (goals.HasFlag(UserGoals.DataCollection) || goals.HasFlag(UserGoals.ResearchMonitoring))
        {
            ToggleAnchorable(HelpAnchorable!, true);
            _helpPane.ShowArticle("create-workspace");
            return;
        }
    }

    /// <summary>
    /// Only a Succeeded status does anything; each hint fires once because its settings key is set
    /// before the hint is triggered.
    /// </summary>
    private void OnScriptTaskStatusChanged(object? sender, TalletixScriptTask task)
    {
        if (task.Status == ScriptTaskStatus.Succeeded &&
            _appSettings.Get("Hint_script-first-run_Fired") == null)
        {
            _appSettings.Set("Hint_script-first-run_Fired", "1");
            _hintService.TriggerHint("script-first-run");
        }

        if (task.Status == ScriptTaskStatus.Succeeded)
        {
            _checklistService.SetFlag("Checklist_ScriptRan");

            var src = task.ScriptSource;
            if (src != null)
            {
                // Flags are set by plain substring search of the script text, so a match inside a
                // comment or string also counts.
                if (src.Contains("waitFor"))
                    _checklistService.SetFlag("Checklist_WaitUsed");
                if (src.Contains("newBrowserTab"))
                    _checklistService.SetFlag("Checklist_MultiTabUsed");
            }

            // Heuristic: trigger queue workers suggestion if a queue has 5+ items
            if (_appSettings.Get("Hint_queue-workers-suggestion_Fired") == null)
            {
                var queue = _workspaceServices.Queue;
                if (queue != null)
                {
                    // Any exception from the queue is swallowed and the key stays unset, so the
                    // check is retried on the next successful script.
                    try
                    {
                        var queueNames = queue.GetQueueNames();
                        // Fires when any single queue holds 5 or more items and workers have not
                        // been started yet.
                        if (queueNames.Any(name => queue.Count(name) >= 5) &&
                            !_checklistService.HasFlag("Checklist_WorkersStarted"))
                        {
                            _appSettings.Set("Hint_queue-workers-suggestion_Fired", "1");
                            _hintService.TriggerHint("queue-workers-suggestion");
                        }
                    }
                    catch { }
                }
            }

            // Heuristic: trigger store search suggestion if a collection has 50+ docs
            if (_appSettings.Get("Hint_search-index-suggestion_Fired") == null)
            {
                var store = _workspaceServices.Store;
                if (store != null)
                {
                    try
                    {
                        // Counts are summed across all collections, so 30 and 25 documents give 55
                        // and meet the threshold of 50 even though neither collection does alone.
                        var total = store.GetCollections().Sum(c => store.Count(c));
                        if (total >= 50 && !_checklistService.HasFlag("Checklist_SearchIndexUsed"))
                        {
                            _appSettings.Set("Hint_search-index-suggestion_Fired", "1");
                            _hintService.TriggerHint("search-index-suggestion");
                        }
                    }
                    catch { }
                }
            }
        }
    }

    /// <summary>
    /// Emits names in a fixed order regardless of flag values; None yields nothing.
    /// </summary>
    private static IEnumerable<string> GetGoalNames(UserGoals goals)
    {
        if (goals.HasFlag(UserGoals.WebAutomation)) yield return "WebAutomation";
        if (goals.HasFlag(UserGoals.DataCollection)) yield return "DataCollection";
        if (goals.HasFlag(UserGoals.AiAssistedBrowsing)) yield return "AiAssistedBrowsing";
        if (goals.HasFlag(UserGoals.ResearchMonitoring)) yield return "ResearchMonitoring";
        if (goals.HasFlag(UserGoals.Exploring)) yield return "Exploring";
    }

    /// <summary>
    /// Empty and whitespace-only entries are dropped and names are trimmed; names that do not parse
    /// are ignored, so "WebAutomation, Bogus" gives WebAutomation.
    /// </summary>
    private static UserGoals ParseUserGoals(string csv)
    {
        var goals = UserGoals.None;
        foreach (var name in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Enum.TryParse<UserGoals>(name, out var goal))
                goals |= goal;
        }
        return goals;
    }

    #region Tours and Hints

    /// <summary>
    /// An unknown tour id does nothing; any running overlay is closed first so only one tour is
    /// ever shown.
    /// </summary>
    private void StartTour(string tourId)
    {
        var tour = _tourService.GetTour(tourId);
        if (tour == null) return;

        _tourOverlay?.Close();
        _tourOverlay = new TourOverlay { Owner = this };
        // The overlay resolves panes and named elements through these callbacks instead of holding
        // references to the window's panes.
        _tourOverlay.GetPaneContent = contentId =>
        {
            var content = GetContentForContentId(contentId);
            return content as FrameworkElement;
        };
        _tourOverlay.EnsurePaneVisible = contentId =>
        {
            var anchorable = GetAnchorableByContentId(contentId);
            if (anchorable != null)
                ToggleAnchorable(anchorable, true);
        };

        _tourOverlay.FindElementByName = name =>
            FindName(name) as FrameworkElement;
        // Clearing the field on completion lets a later StartTour see that no overlay is open.
        _tourOverlay.TourCompleted += (_, _) =>
        {
            _tourService.MarkCompleted(tourId);
            _tourOverlay = null;
        };

        // For these two tours the final step's action opens a scratchpad seeded with a sample
        // script.
        if (tourId == "your-first-script")
        {
            var lastStep = tour.Steps[^1];
            lastStep.OnAction = () =>
            {
                OpenScratchpadWithContent("First Script",
                    """
                    await g.tabs.newBrowserTab();
                    await g.nav.navigateToUrl('https://example.com');

                    // Read the page
                    const url = await g.page.getUrl();
                    g.log('Current URL: ' + url);

                    const text = await g.dom.extractContent('h1');
                    g.log('Heading: ' + text);
                    """);
            };
        }
        else if (tourId == "your-first-workspace")
        {
            var lastStep = tour.Steps[^1];
            lastStep.OnAction = () =>
            {
                OpenScratchpadWithContent("Workspace Example",
                    """
                    g.store.put('items', 'key1', { title: 'Hello', timestamp: Date.now() });
                    g.log('Stored successfully');

                    const doc = g.store.get('items', 'key1');
                    g.log('Retrieved: ' + JSON.stringify(doc));
                    """);
            };
        }

        _tourOverlay.StartTour(tour);
    }

    private void StartAppOverviewTour_Click(object sender, RoutedEventArgs e)
    {
        StartTour("app-overview");
    }

    /// <summary>
    /// Dispatcher.Invoke builds the card on the window's UI thread whatever thread raised the
    /// request, and blocks the caller until it has been shown.
    /// </summary>
    private void OnHintRequested(HintRule hint)
    {
        Dispatcher.Invoke(() => ShowHintCard(hint));
    }

    private void ShowHintCard(HintRule hint)
    {
        _activeHint = hint;
        HintTitle.Text = hint.Title;
        HintBody.Text = hint.Body;
        // The checkbox is reset for every card so a previous "don't show again" choice does not
        // carry over.
        HintDontShowAgain.IsChecked = false;

        if (!string.IsNullOrEmpty(hint.ActionLabel))
        {
            HintActionButton.Content = hint.ActionLabel;
            HintActionButton.Visibility = Visibility.Visible;
        }
        else
        {
            HintActionButton.Visibility = Visibility.Collapsed;
        }

        // A target pane ContentId is preferred over a named element; with neither, or when the
        // lookup finds nothing, the popup anchors to the DockingManager.
        FrameworkElement? targetElement = null;
        if (!string.IsNullOrEmpty(hint.TargetContentId))
            targetElement = GetContentForContentId(hint.TargetContentId) as FrameworkElement;
        else if (!string.IsNullOrEmpty(hint.TargetElementName))
            targetElement = FindName(hint.TargetElementName) as FrameworkElement;

        HintPopup.PlacementTarget = targetElement ?? (UIElement)DockingManager;
        HintPopup.IsOpen = true;

        _hintService.RecordShown(hint.Id);

        // Any earlier timer is stopped first so it cannot close this new card early; each card
        // gets a fresh 15-second countdown.
        _hintDismissTimer?.Stop();
        _hintDismissTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        _hintDismissTimer.Tick += (_, _) => DismissHintCard();
        _hintDismissTimer.Start();
    }

    /// <summary>
    /// Closing only suppresses the hint for good when the checkbox is ticked; otherwise the hint
    /// service may show it again.
    /// </summary>
    private void DismissHintCard()
    {
        _hintDismissTimer?.Stop();
        _hintDismissTimer = null;

        if (_activeHint != null && HintDontShowAgain.IsChecked == true)
        {
            _hintService.Dismiss(_activeHint.Id);
        }

        HintPopup.IsOpen = false;
        _activeHint = null;
    }

    private void HintDismiss_Click(object sender, RoutedEventArgs e)
    {
        DismissHintCard();
    }

    private void HintAction_Click(object sender, RoutedEventArgs e)
    {
        // The hint's action runs before dismissal, while _activeHint still refers to it.
        _activeHint?.OnAction?.Invoke();
        DismissHintCard();
    }

    /// <summary>
    /// Places the popup inside the target's bottom-right corner with an 8-pixel margin; a 300x100
    /// popup on an 800x600 target lands at (492, 492).
    /// </summary>
    private CustomPopupPlacement[] HintPopup_Placement(
        Size popupSize,
        Size targetSize,
        Point offset)
    {
        return new[]
        {
            new CustomPopupPlacement(new Point(
                targetSize.Width - popupSize.Width - 8,
                targetSize.Height - popupSize.Height - 8),
                PopupPrimaryAxis.Horizontal)
        };
    }

    #endregion
}
