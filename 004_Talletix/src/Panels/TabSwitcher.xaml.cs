using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Talletix.Panels;

/// <summary>
/// The Ctrl+Tab switcher: lists the browser tabs, most recently used first, with the previous tab
/// selected; Enter or a double-click activates the selected one. Closing only hides it.
/// </summary>
public partial class TabSwitcher : Window
{
    private BrowserTabManager? _tabManager;

    public TabSwitcher()
    {
        InitializeComponent();
        Deactivated += (_, _) => Hide();
    }

    public void SetTabManager(BrowserTabManager tabManager) => _tabManager = tabManager;

    public void SetOwnerWindow(Window owner) => Owner = owner;

    public void Toggle()
    {
        if (IsVisible) { Hide(); return; }
        if (_tabManager == null) return;
        var tabs = _tabManager.GetTabsByMru().ToList();
        if (tabs.Count == 0) return;
        TabList.ItemsSource = tabs;
        TabList.SelectedIndex = tabs.Count > 1 ? 1 : 0;
        Show();
        Activate();
        TabList.Focus();
    }

    private void SwitchToSelected()
    {
        if (TabList.SelectedItem is BrowserTabInfo tab)
            _tabManager?.SetActiveTab(tab.Id);
        Hide();
    }

    private void TabList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { SwitchToSelected(); e.Handled = true; }
        else if (e.Key == Key.Escape) { Hide(); e.Handled = true; }
        else if (e.Key == Key.Tab)
        {
            TabList.SelectedIndex = (TabList.SelectedIndex + 1) % Math.Max(TabList.Items.Count, 1);
            e.Handled = true;
        }
    }

    private void TabList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SwitchToSelected();

    protected override void OnClosing(CancelEventArgs e)
    {
        // The switcher lives as long as the app; closing the window hides it.
        if (Application.Current?.MainWindow?.IsLoaded == true)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
