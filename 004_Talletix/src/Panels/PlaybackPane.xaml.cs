/*
 * Hosts the playback view for a PlaybackViewModel and forwards UI actions to it, while keeping the
 * embedded script debug panel in step with the view model. SetViewModel swaps the subscriptions to
 * property changes and scroll requests, and each property change pushes the script, current line,
 * variables, pause state or debugger into the panel. Segment clicks toggle breakpoints, the view
 * buttons and filter combo set view-model properties, and scroll requests are routed to whichever
 * step list is currently shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.ViewModels;

namespace Talletix.Panels;

public partial class PlaybackPane : UserControl
{
    private PlaybackViewModel? _viewModel;

    public PlaybackPane()
    {
        // The debug panel buttons are wired to the view-model commands through _viewModel at click
        // time, so they follow later SetViewModel calls and do nothing before one is made.
        InitializeComponent();
        
        // Wire up debug panel events
        ScriptDebugPanel.ContinueClicked += () => _viewModel?.ScriptContinueCommand.Execute(null);
        ScriptDebugPanel.StepIntoClicked += () => _viewModel?.ScriptStepIntoCommand.Execute(null);
        ScriptDebugPanel.StepOverClicked += () => _viewModel?.ScriptStepOverCommand.Execute(null);
        ScriptDebugPanel.StopClicked += () => _viewModel?.ScriptStopCommand.Execute(null);
    }

    public void SetViewModel(PlaybackViewModel viewModel)
    {
        // Unsubscribe from old view model
        if (_viewModel != null)
        {
            // Detaching the old view model stops its events from driving this pane after a swap
            // and stops the same handlers from being attached twice.
            _viewModel.ScrollToStepRequested -= OnScrollToStepRequested;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        
        _viewModel = viewModel;
        DataContext = viewModel;
        
        // Subscribe to new view model events
        if (_viewModel != null)
        {
            _viewModel.ScrollToStepRequested += OnScrollToStepRequested;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }
    
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_viewModel == null) return;
        
        switch (e.PropertyName)
        {
            case nameof(PlaybackViewModel.IsScriptDebugPanelVisible):
                // The script is loaded only when the panel becomes visible, and hiding the panel
                // clears it, so a hidden panel never shows stale script text.
                if (_viewModel.IsScriptDebugPanelVisible)
                {
                    if (!string.IsNullOrEmpty(_viewModel.CurrentScript))
                        ScriptDebugPanel.LoadScript(_viewModel.CurrentScript, _viewModel.CurrentScriptLanguage);
                }
                else
                {
                    ScriptDebugPanel.Clear();
                }
                break;
                
            case nameof(PlaybackViewModel.CurrentScript):
                if (_viewModel.IsScriptDebugPanelVisible && !string.IsNullOrEmpty(_viewModel.CurrentScript))
                    ScriptDebugPanel.LoadScript(_viewModel.CurrentScript, _viewModel.CurrentScriptLanguage);
                break;
                
            case nameof(PlaybackViewModel.CurrentScriptLine):
                if (_viewModel.IsScriptDebugPanelVisible)
                    ScriptDebugPanel.SetCurrentLine(_viewModel.CurrentScriptLine);
                break;
                
            // The button state is updated even while the panel is hidden, so the buttons are
            // already correct when it opens.
            case nameof(PlaybackViewModel.IsScriptPaused):
                ScriptDebugPanel.UpdateButtonStates(_viewModel.IsScriptPaused);
                break;
                
            case nameof(PlaybackViewModel.ScriptVariables):
                if (_viewModel.IsScriptDebugPanelVisible)
                    ScriptDebugPanel.SetVariables(_viewModel.ScriptVariables);
                break;
                
            case nameof(PlaybackViewModel.CurrentDebugger):
                // Wire up the debugger when it changes
                ScriptDebugPanel.SetDebugger(_viewModel.CurrentDebugger);
                break;
        }
    }

    public PlaybackViewModel? ViewModel => _viewModel;

    private void StepSegment_Click(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel == null) return;

        // Find the step associated with this segment
        if (sender is FrameworkElement element && element.DataContext is StepPlaybackAttempt step)
        {
            // Clicking a step segment toggles the breakpoint at that step's index, and clicks on
            // elements whose DataContext is not a step attempt are ignored.
            _viewModel.ToggleBreakpoint(step.StepIndex);
        }
    }

    private void OutlookViewToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
            _viewModel.ViewMode = PlaybackViewMode.Outlook;
    }

    private void FullListViewToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
            _viewModel.ViewMode = PlaybackViewMode.FullList;
    }

    private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null) return;

        // Maps the combo position to a filter, for example index 1 gives Failed, and any other
        // index, including -1 for no selection, falls back to All.
        _viewModel.StatusFilter = FilterCombo.SelectedIndex switch
        {
            0 => StepStatusFilter.All,
            1 => StepStatusFilter.Failed,
            2 => StepStatusFilter.Completed,
            3 => StepStatusFilter.Running,
            _ => StepStatusFilter.All
        };
    }

    private void OnScrollToStepRequested(StepPlaybackAttempt step)
    {
        if (step == null) return;
        // The scroll is queued on the dispatcher rather than run at once, and the view model is
        // checked again because it may have been replaced before the queued work runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (_viewModel == null) return;
            // The debug list takes priority over the view mode, so while the debug panel is
            // visible the Outlook and full lists are never scrolled.
            if (_viewModel.IsScriptDebugPanelVisible)
                DebugStepList.ScrollIntoView(step);
            else if (_viewModel.IsOutlookView)
                OutlookStepList.ScrollIntoView(step);
            else
                FullStepList.ScrollIntoView(step);
        });
    }
}
