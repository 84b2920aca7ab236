/*
 * Shows three separately paged grids for the current workspace: monitoring targets, campaigns and
 * findings. It also shows the work items of the selected campaign. Initialize must supply the
 * services first; until then RefreshAllAsync returns without loading anything. Each grid has its
 * own skip offset and its own filter controls. Each also has a Load method that queries its
 * service on a worker thread, then updates the grid, the paging buttons and the range text once
 * the await resumes. A workspace change resets every offset and reloads all three grids.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.Panels;

public partial class MonitoringConsoleWindow : Window
{
    const int TargetPageSize = 100;
    const int CampaignPageSize = 50;
    const int FindingPageSize = 50;

    IMonitoringTargetService? _targets;
    IMonitoringCampaignService? _campaigns;
    IMonitoringHistoryService? _history;
    WorkspaceServiceManager? _workspaceServices;
    int _targetSkip;
    int _campaignSkip;
    int _findingSkip;
    /// <summary>
    /// Stops RefreshAllAsync runs from overlapping, for example a Refresh click while the Loaded
    /// refresh is still awaiting. The second call simply returns.
    /// </summary>
    bool _refreshing;

    public MonitoringConsoleWindow()
    {
        InitializeComponent();
        // The first refresh runs on Loaded, so Initialize must be called before the window is
        // shown for it to load anything.
        Loaded += async (_, _) => await RefreshAllAsync();
    }

    public void Initialize(
        IMonitoringTargetService targets,
        IMonitoringCampaignService campaigns,
        IMonitoringHistoryService history,
        WorkspaceServiceManager workspaceServices)
    {
        // Unsubscribes from the previous manager, so calling Initialize again leaves no duplicate
        // or stale handler.
        if (_workspaceServices != null)
            _workspaceServices.WorkspaceServicesChanged -= WorkspaceServicesChanged;
        _targets = targets;
        _campaigns = campaigns;
        _history = history;
        _workspaceServices = workspaceServices;
        _workspaceServices.WorkspaceServicesChanged += WorkspaceServicesChanged;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        if (_workspaceServices != null)
            _workspaceServices.WorkspaceServicesChanged -= WorkspaceServicesChanged;
        base.OnClosed(e);
    }

    void WorkspaceServicesChanged()
    {
        // Goes through the Dispatcher because the reset and reload touch controls. Offsets return
        // to the first page because the old positions may lie past the new workspace's data.
        Dispatcher.BeginInvoke(async () =>
        {
            _targetSkip = 0;
            _campaignSkip = 0;
            _findingSkip = 0;
            await RefreshAllAsync();
        });
    }

    async Task RefreshAllAsync()
    {
        // The three loads run in order. The first exception stops the rest and its message
        // replaces the status text.
        if (_refreshing || _targets == null || _campaigns == null || _history == null)
            return;
        _refreshing = true;
        StatusText.Text = "Refreshing...";
        try
        {
            await LoadTargetsAsync();
            await LoadCampaignsAsync();
            await LoadFindingsAsync();
            // Example: a workspace named Alpha with Operations null shows "Alpha | operations
            // closed".
            ContextText.Text = _workspaceServices?.CurrentWorkspace == null
                ? "No workspace open"
                : _workspaceServices.CurrentWorkspace.Name + " | operations " +
                  (_workspaceServices.Operations == null ? "closed" : "open");
            StatusText.Text = $"Updated {System.DateTimeOffset.Now:HH:mm:ss}";
        }
        catch (System.Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            _refreshing = false;
        }
    }

    async Task LoadTargetsAsync()
    {
        // Filter values and the skip are read on the UI thread before Task.Run, because WPF
        // controls can't be read from the worker thread.
        var service = _targets;
        var skip = _targetSkip;
        var search = NullIfBlank(TargetSearchBox.Text);
        var type = SelectedTag(TargetKindCombo);
        var lifecycle = SelectedTag(TargetLifecycleCombo);
        var dueOnly = DueOnlyCheckBox.IsChecked == true;
        var query = new MonitoringTargetQuery(skip, TargetPageSize, Search: search,
            TargetKind: type, Lifecycle: lifecycle, DueOnly: dueOnly);
        var page = await Task.Run(() => service!.ReadCurrentWorkspace(query));
        TargetsGrid.ItemsSource = page.Items;
        TargetsPreviousButton.IsEnabled = page.Skip > 0;
        TargetsNextButton.IsEnabled = page.HasMore;
        // Uses FilteredCount as the total, where the campaign and finding grids use TotalCount.
        TargetsPageText.Text = PageText(page.Skip, page.Items.Count, page.FilteredCount);
    }

    async Task LoadCampaignsAsync()
    {
        // Campaign summaries come from the history service. The campaign service is only used for
        // the selected campaign's status.
        var service = _history;
        var query = new MonitoringCampaignQuery
        {
            State = SelectedTag(CampaignStateCombo),
            Skip = _campaignSkip,
            Take = CampaignPageSize,
        };
        var page = await Task.Run(() => service!.QueryCampaignSummaries(query));
        CampaignsGrid.ItemsSource = page.Items;
        CampaignsPreviousButton.IsEnabled = page.Skip > 0;
        CampaignsNextButton.IsEnabled = page.HasMore;
        CampaignsPageText.Text = PageText(page.Skip, page.Items.Count, page.TotalCount);
        // A reload replaces the campaign rows, so the previous selection's work items and detail
        // text are cleared with them.
        CampaignWorkGrid.ItemsSource = null;
        CampaignDetailText.Text = string.Empty;
    }

    async Task LoadFindingsAsync()
    {
        var service = _history;
        var query = new MonitoringFindingQuery
        {
            State = SelectedTag(FindingStateCombo),
            Skip = _findingSkip,
            Take = FindingPageSize,
        };
        var page = await Task.Run(() => service!.QueryFindingSummaries(query));
        FindingsGrid.ItemsSource = page.Items;
        FindingsPreviousButton.IsEnabled = page.Skip > 0;
        FindingsNextButton.IsEnabled = page.HasMore;
        FindingsPageText.Text = PageText(page.Skip, page.Items.Count, page.TotalCount);
    }

    async void CampaignsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler also fires when a reload clears the selection. The pattern match then fails
        // and it returns.
        if (_campaigns == null ||
            CampaignsGrid.SelectedItem is not MonitoringCampaignSummaryRecord selected)
            return;
        try
        {
            // Reads from offset 0 with TargetPageSize, so at most 100 work items are shown for a
            // campaign.
            var status = await Task.Run(() =>
                _campaigns.GetStatus(selected.CampaignId, 0, TargetPageSize));
            CampaignWorkGrid.ItemsSource = status.Items;
            // The terminal count adds completed, failed, cancelled and blocked. Example: 7, 2, 0
            // and 1 of 12 planned gives "{State} | 10/12 terminal | 2 failed | 1 blocked".
            CampaignDetailText.Text = $"{status.State} | {status.CompletedCount + status.FailedCount + status.CancelledCount + status.BlockedCount}/" +
                $"{status.PlannedCount} terminal | {status.FailedCount} failed | " +
                $"{status.BlockedCount} blocked";
        }
        catch (System.Exception ex)
        {
            CampaignWorkGrid.ItemsSource = null;
            CampaignDetailText.Text = ex.Message;
        }
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAllAsync();

    /// <summary>
    /// Used for single-grid loads so an exception shows in StatusText instead of leaving an async
    /// void handler. It does not check or set _refreshing.
    /// </summary>
    async Task RunLoadAsync(System.Func<Task> load)
    {
        try
        {
            await load();
        }
        catch (System.Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    async void ApplyTargetFilter_Click(object sender, RoutedEventArgs e)
    {
        // A new filter starts again at the first page, so the old offset cannot point past the
        // filtered results.
        _targetSkip = 0;
        await RunLoadAsync(LoadTargetsAsync);
    }

    async void ApplyCampaignFilter_Click(object sender, RoutedEventArgs e)
    {
        _campaignSkip = 0;
        await RunLoadAsync(LoadCampaignsAsync);
    }

    async void ApplyFindingFilter_Click(object sender, RoutedEventArgs e)
    {
        _findingSkip = 0;
        await RunLoadAsync(LoadFindingsAsync);
    }

    async void TargetsPrevious_Click(object sender, RoutedEventArgs e)
    {
        // Clamped at zero so Previous never gives a negative skip. Next has no upper clamp and
        // depends on its button being disabled when HasMore is false.
        _targetSkip = System.Math.Max(0, _targetSkip - TargetPageSize);
        await RunLoadAsync(LoadTargetsAsync);
    }

    async void TargetsNext_Click(object sender, RoutedEventArgs e)
    {
        _targetSkip += TargetPageSize;
        await RunLoadAsync(LoadTargetsAsync);
    }

    async void CampaignsPrevious_Click(object sender, RoutedEventArgs e)
    {
        _campaignSkip = System.Math.Max(0, _campaignSkip - CampaignPageSize);
        await RunLoadAsync(LoadCampaignsAsync);
    }

    async void CampaignsNext_Click(object sender, RoutedEventArgs e)
    {
        _campaignSkip += CampaignPageSize;
        await RunLoadAsync(LoadCampaignsAsync);
    }

    async void FindingsPrevious_Click(object sender, RoutedEventArgs e)
    {
        _findingSkip = System.Math.Max(0, _findingSkip - FindingPageSize);
        await RunLoadAsync(LoadFindingsAsync);
    }

    async void FindingsNext_Click(object sender, RoutedEventArgs e)
    {
        _findingSkip += FindingPageSize;
        await RunLoadAsync(LoadFindingsAsync);
    }

    /// <summary>
    /// Filters come from each item's Tag, not its shown text. An item with no Tag or a blank Tag
    /// means no filter.
    /// </summary>
    static string? SelectedTag(ComboBox combo) =>
        NullIfBlank((combo.SelectedItem as ComboBoxItem)?.Tag?.ToString());

    static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Shows a 1-based inclusive range. Example: skip 100, count 37 and total 137 give "101-137 of
    /// 137"; a total of 0 shows just "0".
    /// </summary>
    static string PageText(int skip, int count, int total) =>
        total == 0 ? "0" : $"{skip + 1}-{skip + count} of {total}";
}
