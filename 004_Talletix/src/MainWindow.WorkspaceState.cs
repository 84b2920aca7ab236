using System.IO;
using AvalonDock.Layout;

namespace Talletix;

public partial class MainWindow
{
    /// <summary>
    /// Saves the current workspace state before closing.
    /// </summary>
    private void SaveWorkspaceState()
    {
        // Any failure is ignored so closing the window goes ahead. If the failure comes before
        // WorkspaceManager.Save, no workspace state is written.
        try
        {
            // Collect script tab states before closing editor documents
            var scriptTabs = _openScriptDocuments
                .Where(kvp => !kvp.Key.StartsWith("scratchpad_"))
                .Where(kvp => File.Exists(kvp.Key))
                .Select(kvp => new ScriptTabState
                {
                    FilePath = kvp.Key,
                    IsActive = kvp.Value.IsActive
                })
                .ToList();

            // Close all script tabs so the editors get their final save to disk
            // before we capture the rest of the workspace state
            foreach (var doc in _openScriptDocuments.Values.ToList())
                doc.Close();
            // Script documents are closed even when the sync service is absent and nothing is
            // saved.
            _openScriptDocuments.Clear();
            
            // Browser tabs and layout are saved only when the sync service exists.
            if (_workspaceSyncService != null)
            {
                var state = _workspaceSyncService.CaptureFromLayout();
                state.ScriptTabs = scriptTabs;

                // Capture browser tabs
                state.Tabs = _browserTabManager?.GetAllTabs().Select(t => new BrowserTabState
                {
                    Id = t.Id,
                    Name = t.Name,
                    Url = t.Url,
                    ViewportName = t.Viewport?.IsNative == true ? null : t.Viewport?.Name,
                    ViewportWidth = t.Viewport?.Width ?? 0,
                    ViewportHeight = t.Viewport?.Height ?? 0,
                    IsActive = t.Id == _browserTabManager.ActiveTabId,
                    DocumentPaneIndex = _tabSyncService?.GetCurrentPaneIndexForTab(t.Id) ?? 0
                }).ToList() ?? [];

                // Browser tabs on a native viewport are saved with a null viewport name, and tabs
                // with no viewport are saved with size 0 × 0.
                WorkspaceManager.Save(state);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Restores script tabs from the loaded workspace state.
    /// </summary>
    private void RestoreScriptTabs()
    {
        // These early returns leave _loadedWorkspaceState set. Only a completed restore clears it.
        if (_loadedWorkspaceState?.ScriptTabs == null || _loadedWorkspaceState.ScriptTabs.Count == 0)
            return;

        if (!_appSettings.Get("ReopenEditorTabs", true))
            return;
        
        string? activePath = null;

        foreach (var tab in _loadedWorkspaceState.ScriptTabs)
        {
            // Files deleted since the workspace was saved are skipped without notice.
            if (!File.Exists(tab.FilePath)) continue;
        
            OpenScriptFile(tab.FilePath);
            // If more than one tab is marked active, the last one in the list wins.
            if (tab.IsActive) activePath = tab.FilePath;
        }

        // Activate the tab that was active when the workspace was saved
        if (activePath != null && _openScriptDocuments.TryGetValue(activePath, out var activeDoc))
            activeDoc.IsActive = true;
        
        // Cleared so the restore runs only once for this loaded state.
        _loadedWorkspaceState = null;
    }
}
