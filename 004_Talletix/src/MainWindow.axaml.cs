/*
 * Restores the saved workspace when the main window loads. It applies the layout first, then fills
 * the panes, then recreates the tabs, then hands over each tab's saved pane index, and finally
 * syncs the tabs to the layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using AvalonDock.Layout;
using Talletix.Data;
using Talletix.Services;

namespace Talletix;

public partial class MainWindow : Window, INotifyPropertyChanged, IPaneManager, IPickerProvider
{
    // ---------- docking & state ----------

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Must run before ApplyToLayout so the service can resolve content ids and register
        // anchorables while the layout is applied.
        _workspaceSyncService.Initialize(DockingManager, GetContentForContentId, RegisterAnchorable);

        try
        {
            // Load from the single workspace file
            var workspaceState = WorkspaceManager.Load();
            _loadedWorkspaceState = workspaceState;

            _workspaceSyncService.ApplyToLayout(workspaceState);
            RefreshAnchorableReferences();
            EnsurePaneContent();

            // Restore the tabs
            await RestoreTabsFromStateAsync(workspaceState.Tabs);

            // Pass saved pane assignments to the sync service.
            if (_tabSyncService != null)
            {
                // Tabs with empty ids are skipped. Duplicate ids make ToDictionary throw, which
                // sends control to the catch block.
                var assignments = workspaceState.Tabs
                    .Where(t => !string.IsNullOrEmpty(t.Id))
                    .ToDictionary(t => t.Id, t => t.DocumentPaneIndex);
                _tabSyncService.SetPaneAssignments(assignments);
            }

            _tabSyncService?.SyncToLayout();
        }
        catch (Exception)
        {
            // In the fallback, the panes are still filled and no tabs are loaded. A failure here
            // is swallowed so that SyncToLayout still runs.
            EnsurePaneContent();
            try
            {
                await RestoreTabsFromStateAsync(new List<BrowserTabState>());
            }
            catch
            {
            }
            _tabSyncService?.SyncToLayout();
        }
    }
}
