/*
 * Syncs visuals to the layout, finds a tab's pane index, activates tabs.
 */
namespace Talletix;

public interface IBrowserVisualHost
{
    void SyncToLayout();
    int GetCurrentPaneIndexForTab(string tabId);
    void Activate(string tabId);
}
