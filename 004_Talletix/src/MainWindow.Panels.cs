using AvalonDock.Layout;

namespace Talletix;

public partial class MainWindow
{
    /// <summary>
    /// Toggles a layout anchorable's visibility. If it doesn't belong to the layout tree, re-adds it
    /// and restores its content via <see cref="GetContentForContentId"/>.
    /// </summary>
    private void ToggleAnchorable(LayoutAnchorable? anchorable, bool? show = null)
    {
        // A null anchorable means RegisterAnchorable never received that ContentId.
        if (anchorable == null) return;

        // The instance in the layout tree can differ from the stored prototype, so matching is by
        // ContentId, not by reference.
        var contentId = anchorable.ContentId;

        // Check if an equivalent anchorable exists in the layout tree
        var existing = DockingManager.Layout.Descendents().OfType<LayoutAnchorable>()
            .FirstOrDefault(a => a.ContentId == contentId);

        // Fallback: check hidden
        if (existing == null)
            existing = DockingManager.Layout.Hidden.FirstOrDefault(a => a.ContentId == contentId);

        // The prototype is used only when no instance with this ContentId is in the tree or in
        // Hidden.
        var target = existing ?? anchorable;

        // The default is to show unless the panel is active. A panel that is visible but not
        // active is brought forward, not hidden.
        var shouldShow = show ?? !target.IsActive;
        // Asking to hide a panel that is not visible does nothing here, apart from the menu sync
        // below.
        if (!shouldShow && target.IsVisible)
        {
            // Hide moves the anchorable into Layout.Hidden, where the fallback lookup above finds
            // it next time.
            target.Hide();
        }
        else if (shouldShow)
        {
            // Ensure content is set (may have been released when closed/hidden)
            target.Content ??= GetContentForContentId(contentId);

            // If not part of the layout tree, re-add it
            if (target.Parent == null || target.Root == null || DockingManager.Layout.Hidden.Contains(target))
            {
                // The anchorable is taken out of Hidden before it is added to a pane.
                if (DockingManager.Layout.Hidden.Contains(target))
                    DockingManager.Layout.Hidden.Remove(target);

                // Try to add to an existing anchorable pane first
                var firstPane = DockingManager.Layout.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
                // It joins the first anchorable pane in tree order. Only when the layout has no
                // such pane does it dock on the left.
                if (firstPane != null)
                    firstPane.Children.Add(target);
                else
                    target.AddToLayout(DockingManager, AnchorableShowStrategy.Left);
            }

            // First untag auto-hide if necessary, they're basically the same thing functionality wise, but
            // if you are auto-hidden (but not visible) then you claim to be visible with target.Show()
            // even when not actually visible, making it seemingly never appear
            if (target.IsAutoHidden)
                target.ToggleAutoHide();
            
            // IsActive and IsSelected are set after Show so the panel takes focus and becomes the
            // selected tab in its pane.
            target.Show();
            target.IsActive = true;
            target.IsSelected = true;
        }
        
        // Runs on every path so menu check marks follow the panel state.
        SyncMenuState();
    }

    /// <summary>
    /// Returns the prototype content object for a given content ID.
    /// </summary>
    private object? GetContentForContentId(string contentId) => contentId switch
    {
        "console" => _consolePane,
        "secrets" => _secretsPane,
        "workspace" => _workspacePane,
        "llminsight" => _llmInsightPane,
        "taskmanager" => _taskManagerPane,
        "history" => _historyPane,
        "searchIndex" => _searchPane,
        "store" => _storePane,
        "queues" => _queuePane,
        "workflowledger" => _workflowLedgerPane,
        "queueprocessor" => _queueProcessorPane,
        "workers" => _workersPane,
        "mcphistory" => _mcpHistoryPane,
        "approvalcenter" => _approvalCenterPane,
        "intercept" => _interceptPane,
        "httpclient" => _httpClientPane,
        "terminal" => _terminalPane,
        "help" => _helpPane,
        _ => null
    };

    /// <summary>
    /// Returns the layout anchorable prototype for a given content ID.
    /// </summary>
    private LayoutAnchorable? GetAnchorableByContentId(string contentId) => contentId switch
    {
        "console" => ConsoleAnchorable,
        "stepeditor" => StepEditorAnchorable,
        "secrets" => SecretsAnchorable,
        "workspace" => WorkspaceAnchorable,
        "llminsight" => LlmInsightAnchorable,
        "taskmanager" => TaskManagerAnchorable,
        "history" => HistoryAnchorable,
        "searchIndex" => SearchAnchorable,
        "store" => StoreAnchorable,
        "queues" => QueueAnchorable,
        "workflowledger" => WorkflowLedgerAnchorable,
        "queueprocessor" => QueueProcessorAnchorable,
        "workers" => WorkersAnchorable,
        "mcphistory" => McpHistoryAnchorable,
        "approvalcenter" => ApprovalCenterAnchorable,
        "intercept" => InterceptAnchorable,
        "httpclient" => HttpClientAnchorable,
        "terminal" => TerminalAnchorable,
        "help" => HelpAnchorable,
        _ => null
    };

    /// <summary>
    /// Registers a layout anchorable prototype by its content ID.
    /// </summary>
    private void RegisterAnchorable(LayoutAnchorable anchorable)
    {
        // The case strings must match the ContentId values used in the two lookup methods above,
        // including case, as in "searchIndex". An unknown ContentId is ignored, and a second
        // registration with the same id replaces the first.
        switch (anchorable.ContentId)
        {
            case "console":
                ConsoleAnchorable = anchorable;
                break;
            case "secrets":
                SecretsAnchorable = anchorable;
                break;
            case "workspace":
                WorkspaceAnchorable = anchorable;
                break;
            case "llminsight":
                LlmInsightAnchorable = anchorable;
                break;
            case "taskmanager":
                TaskManagerAnchorable = anchorable;
                break;
            case "history":
                HistoryAnchorable = anchorable;
                break;
            case "searchIndex":
                SearchAnchorable = anchorable;
                break;
            case "store":
                StoreAnchorable = anchorable;
                break;
            case "queues":
                QueueAnchorable = anchorable;
                break;
            case "workflowledger":
                WorkflowLedgerAnchorable = anchorable;
                break;
            case "queueprocessor":
                QueueProcessorAnchorable = anchorable;
                break;
            case "workers":
                WorkersAnchorable = anchorable;
                break;
            case "mcphistory":
                McpHistoryAnchorable = anchorable;
                break;
            case "approvalcenter":
                ApprovalCenterAnchorable = anchorable;
                break;
            case "intercept":
                InterceptAnchorable = anchorable;
                break;
            case "httpclient":
                HttpClientAnchorable = anchorable;
                break;
            case "terminal":
                TerminalAnchorable = anchorable;
                break;
            case "help":
                HelpAnchorable = anchorable;
                break;
        }
    }
}
