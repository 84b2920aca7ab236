/*
 * Keeps a newest-first history of LLM requests for a WPF panel: it fills source and model filter
 * lists from that history, shows the matching subset in a list, sums up all requests in a stats
 * strip, and shows the selected request in a detail view. AddRequest inserts a request, rebuilds
 * the filter lists, re-filters, refreshes the stats and then selects the new item. Selecting an
 * item runs RequestList_SelectionChanged, which calls ShowDetail. ShowDetail stores the request in
 * _selectedRequest, and the copy buttons read from it. Export and the stats always use the full
 * history, not the filtered view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Talletix.Scripting;
using Talletix.Services;
using Newtonsoft.Json;

namespace Talletix.Panels;

public partial class LlmInsightPane : UserControl
{
    private readonly NotificationService _notificationService;
    /// <summary>
    /// Full history with index 0 as the newest entry, because AddRequest inserts at the front; this
    /// is the source for filtering, stats and export.
    /// </summary>
    private readonly ObservableCollection<LlmRequestViewModel> _allRequests = new();
    /// <summary>
    /// Subset of _allRequests bound to RequestList; ApplyFilter clears and rebuilds it, so the list
    /// keeps the history's newest-first order.
    /// </summary>
    private readonly ObservableCollection<LlmRequestViewModel> _filteredRequests = new();
    /// <summary>
    /// Set only by ShowDetail and set to null only by ClearAnalysis; the copy handlers read it.
    /// </summary>
    private LlmRequestInfo? _selectedRequest;

    public LlmInsightPane(NotificationService notificationService)
    {
        _notificationService = notificationService;
        InitializeComponent();
        // Binds the list to the filtered collection, so ApplyFilter changes what is shown by
        // mutating that collection.
        RequestList.ItemsSource = _filteredRequests;
    }

    public void AddRequest(LlmRequestInfo request)
    {
        var viewModel = new LlmRequestViewModel(request);
        // UpdateFilters must run before ApplyFilter, because ApplyFilter reads the combo
        // selections, and a newly seen source or model only gets a combo entry once UpdateFilters
        // rebuilds the lists.
        _allRequests.Insert(0, viewModel);
        UpdateFilters();
        ApplyFilter();
        UpdateStats();
        
        // Auto-select newest request
        RequestList.SelectedItem = viewModel;
    }

    /// <summary>
    /// Creates an LlmRequestInfo from existing data for display.
    /// </summary>
    public void UpdateAnalysis(LlmAnalysisResult result)
    {
        // Wraps a vision analysis result as a request so it goes through the same AddRequest path;
        // HasImage is always true here, and both token counts are estimates from the prompt and
        // response text.
        var request = new LlmRequestInfo
        {
            RequestId = Guid.NewGuid().ToString("N")[..8],
            Model = result.Model,
            Prompt = result.Prompt,
            Response = result.Response,
            HasImage = true,
            PromptTokens = LlmRequestInfo.EstimateTokens(result.Prompt),
            ResponseTokens = LlmRequestInfo.EstimateTokens(result.Response),
            Duration = result.Duration,
            Timestamp = result.Timestamp,
            Success = result.Success,
            Error = result.Error,
            Source = "VisionAnalysis"
        };
        AddRequest(request);
    }

    public void ClearAnalysis()
    {
        // Resets the history, the view, the selection and the stats; StatusFilter keeps its
        // current choice, while the source and model lists go back to just their "All" entries.
        _allRequests.Clear();
        _filteredRequests.Clear();
        _selectedRequest = null;
        UpdateStats();
        ShowNoSelection();
        
        // Rebuild filters (will reset to defaults since no requests)
        SourceFilter.Items.Clear();
        SourceFilter.Items.Add(new ComboBoxItem { Content = "All Sources", IsSelected = true });
        
        ModelFilter.Items.Clear();
        ModelFilter.Items.Add(new ComboBoxItem { Content = "All Models", IsSelected = true });
    }

    /// <summary>
    /// Rebuilds both filter lists from the distinct values in the history, in order of first
    /// appearance (newest first), then reselects the earlier choice by matching its text. If the
    /// earlier choice is gone or was empty, it falls back to the "All" entry at index 0.
    /// </summary>
    private void UpdateFilters()
    {
        // Preserve selections before rebuilding filter lists
        var prevSource = (SourceFilter.SelectedItem as ComboBoxItem)?.Content?.ToString();
        var prevModel = (ModelFilter.SelectedItem as ComboBoxItem)?.Content?.ToString();

        // Source filter
        var sources = _allRequests.Select(r => r.Source).Distinct().ToList();
        SourceFilter.Items.Clear();
        SourceFilter.Items.Add(new ComboBoxItem { Content = "All Sources" });
        foreach (var source in sources)
            SourceFilter.Items.Add(new ComboBoxItem { Content = source });

        // Restore filter selection
        foreach (ComboBoxItem item in SourceFilter.Items)
        {
            if (item.Content?.ToString() == prevSource)
            {
                item.IsSelected = true;
                break;
            }
        }
        if (SourceFilter.SelectedItem == null)
            ((ComboBoxItem)SourceFilter.Items[0]).IsSelected = true;

        // Model filter
        var models = _allRequests.Select(r => r.Model).Distinct().ToList();
        ModelFilter.Items.Clear();
        ModelFilter.Items.Add(new ComboBoxItem { Content = "All Models" });
        foreach (var model in models)
            ModelFilter.Items.Add(new ComboBoxItem { Content = model });

        // Restore model selection
        foreach (ComboBoxItem item in ModelFilter.Items)
        {
            if (item.Content?.ToString() == prevModel)
            {
                item.IsSelected = true;
                break;
            }
        }
        if (ModelFilter.SelectedItem == null)
            ((ComboBoxItem)ModelFilter.Items[0]).IsSelected = true;
    }

    private void ApplyFilter()
    {
        // Returns early while any named combo is still unassigned, which can happen if a selection
        // event runs during InitializeComponent.
        if (SourceFilter == null || ModelFilter == null || StatusFilter == null)
            return;

        // Filters compare the displayed Content text, so the sentinel strings "All Sources" and
        // "All Models" must match the entries UpdateFilters adds.
        var sourceFilter = (SourceFilter.SelectedItem as ComboBoxItem)?.Content?.ToString();
        var modelFilter = (ModelFilter.SelectedItem as ComboBoxItem)?.Content?.ToString();
        var statusFilter = (StatusFilter.SelectedItem as ComboBoxItem)?.Content?.ToString();

        _filteredRequests.Clear();

        foreach (var request in _allRequests)
        {
            // Source filter
            if (sourceFilter != "All Sources" && request.Source != sourceFilter)
                continue;

            // Model filter
            if (modelFilter != "All Models" && request.Model != modelFilter)
                continue;

            // Status filter
            if (statusFilter == "Success" && !request.Request.Success)
                continue;
            // Any status choice other than "Success" or "Failed" lets every request through.
            if (statusFilter == "Failed" && request.Request.Success)
                continue;

            _filteredRequests.Add(request);
        }
    }

    private void UpdateStats()
    {
        var requests = _allRequests.Select(r => r.Request).ToList();
        if (requests.Count == 0)
        {
            SummaryText.Text = "No requests yet";
            TotalRequestsText.Text = "0";
            SuccessRateText.Text = "--%";
            AvgLatencyText.Text = "--s";
            TotalTokensText.Text = "0";
            return;
        }

        // Worked example: 3 successes out of 4 requests gives 75.0, which displays as "75%".
        var successRate = requests.Count(r => r.Success) / (double)requests.Count * 100;
        var avgLatency = requests.Average(r => r.Duration.TotalSeconds);
        var totalTokens = requests.Sum(r => r.PromptTokens + r.ResponseTokens);
        var uniqueModels = requests.Select(r => r.Model).Distinct().Count();

        SummaryText.Text = $"{requests.Count} requests across {uniqueModels} models";
        TotalRequestsText.Text = requests.Count.ToString();
        SuccessRateText.Text = $"{successRate:F0}%";
        AvgLatencyText.Text = $"{avgLatency:F1}s";
        // Totals above 1000 display in thousands with one decimal (2450 becomes "2.5k"); exactly
        // 1000 still displays as "1000".
        TotalTokensText.Text = totalTokens > 1000 ? $"{totalTokens / 1000.0:F1}k" : totalTokens.ToString();
    }

    private void ShowNoSelection()
    {
        NoSelectionText.Visibility = Visibility.Visible;
        DetailContent.Visibility = Visibility.Collapsed;
    }

    private void ShowDetail(LlmRequestInfo request)
    {
        _selectedRequest = request;
        NoSelectionText.Visibility = Visibility.Collapsed;
        DetailContent.Visibility = Visibility.Visible;

        // Status
        if (request.Success)
        {
            // FindResource throws if the SuccessBg or ErrorBg brush key cannot be found in the
            // resource lookup chain.
            StatusBorder.Background = (Brush)FindResource("SuccessBg");
            StatusIcon.Text = "✔";
            StatusIcon.Foreground = Brushes.Green;
            ErrorBorder.Visibility = Visibility.Collapsed;
        }
        else
        {
            StatusBorder.Background = (Brush)FindResource("ErrorBg");
            StatusIcon.Text = "✖";
            StatusIcon.Foreground = Brushes.Red;
            
            // The error box appears only for a failed request that carries a non-empty message;
            // successful requests always hide it.
            if (!string.IsNullOrEmpty(request.Error))
            {
                ErrorBorder.Visibility = Visibility.Visible;
                ErrorText.Text = request.Error;
            }
            else
            {
                ErrorBorder.Visibility = Visibility.Collapsed;
            }
        }

        // Metadata
        DetailSourceText.Text = request.Source;
        DetailModelText.Text = request.Model;
        DetailDurationText.Text = $"{request.Duration.TotalSeconds:F2}s";
        DetailTokensText.Text = $"~{request.PromptTokens + request.ResponseTokens} tokens";

        // Prompt
        PromptTextBox.Text = string.IsNullOrEmpty(request.Prompt) ? "(No prompt)" : request.Prompt;
        PromptTokensText.Text = $"~{request.PromptTokens} tokens";
        HasImageText.Text = request.HasImage ? "🖼 Image attached" : "";

        // Response - try to format JSON
        ResponseTextBox.Text = string.IsNullOrEmpty(request.Response) ? "(No response)" : FormatJson(request.Response);
        ResponseTokensText.Text = $"~{request.ResponseTokens} tokens";
        // Throughput stays blank when TokensPerSecond is zero or negative.
        ThroughputText.Text = request.TokensPerSecond > 0 ? $"{request.TokensPerSecond:F1} tok/s" : "";
    }

    /// <summary>
    /// Pretty-prints text only when, after trimming, it starts with '{' or '['. Otherwise, or when
    /// Newtonsoft parsing throws, it returns the input untrimmed. For example, "  {\"a\":1}" comes
    /// back indented over several lines, while plain prose is returned unchanged.
    /// </summary>
    private string FormatJson(string json)
    {
        var trimmed = json.Trim();
        if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '['))
            return json;

        try
        {
            var parsed = JsonConvert.DeserializeObject(trimmed);
            return JsonConvert.SerializeObject(parsed, Formatting.Indented);
        }
        catch
        {
            return json;
        }
    }

    #region Event Handlers

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>
    /// When selection is lost, for example because filtering removed the item or the history was
    /// cleared, the placeholder replaces the detail view.
    /// </summary>
    private void RequestList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RequestList.SelectedItem is LlmRequestViewModel vm)
        {
            ShowDetail(vm.Request);
        }
        else
        {
            ShowNoSelection();
        }
    }

    private void CopyPrompt_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no request has been shown yet or the prompt is empty.
        if (_selectedRequest != null && !string.IsNullOrEmpty(_selectedRequest.Prompt))
        {
            Clipboard.SetText(_selectedRequest.Prompt);
        }
    }

    private void CopyResponse_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRequest != null && !string.IsNullOrEmpty(_selectedRequest.Response))
        {
            Clipboard.SetText(_selectedRequest.Response);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // An empty history gives a status notification instead of opening the save dialog.
        if (_allRequests.Count == 0)
        {
            _notificationService.Add(Models.NotificationType.Status, "No Data", "No requests to export.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            DefaultExt = ".json",
            FileName = $"llm_requests_{DateTime.Now:yyyyMMdd_HHmmss}.json"
        };

        // Cancelling the dialog does nothing; a failure while serializing or writing is caught and
        // reported as an Error-severity notification.
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // Exports every stored request, whatever the current filters, serialized from the
                // underlying request objects rather than the view models.
                var allRequests = _allRequests.Select(r => r.Request).ToList();
                var json = JsonConvert.SerializeObject(allRequests, Formatting.Indented);
                System.IO.File.WriteAllText(dialog.FileName, json);
                _notificationService.Add(Models.NotificationType.Status, "Export Complete", 
                    $"Exported {allRequests.Count} requests.");
            }
            catch (Exception ex)
            {
                _notificationService.Add(Models.NotificationType.Status, "Error", $"Failed to export: {ex.Message}", Models.NotificationSeverity.Error);
            }
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The Clear button reuses ClearAnalysis, so the history, the stats and the source and
        // model filters all reset together.
        ClearAnalysis();
    }

    #endregion
}
