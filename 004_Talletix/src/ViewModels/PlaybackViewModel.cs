using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using Talletix.Actions;
using IScriptDebugger = Talletix.Scripting.IScriptDebugger;
using ScriptPauseInfo = Talletix.Scripting.ScriptPauseInfo;

namespace Talletix.ViewModels;

/// <summary>
/// ViewModel for playback step execution tracking.
/// Uses IActionPlayer for execution, provides UI-friendly step list.
/// </summary>
public class PlaybackViewModel : INotifyPropertyChanged
{
    private readonly IActionPlayer _player;
    private ActionSequence? _sequence;
    private StepPlaybackAttempt? _currentStep;
    private StepPlaybackAttempt? _selectedStep;
    private PlaybackMode _mode;
    private PlaybackViewMode _viewMode;
    private StepStatusFilter _statusFilter;
    private CancellationTokenSource? _playCts;
    private ObservableCollection<ActionStep>? _boundSteps;
    private ICollectionView? _filteredSteps;
    private bool _isScriptPaused;
    private bool _isScriptDebugPanelVisible;
    private ScriptPauseInfo? _currentPauseInfo;
    private string? _currentScript;
    private ScriptLanguage _currentScriptLanguage;
    private IReadOnlyDictionary<string, object?>? _scriptVariables;
    private IScriptDebugger? _currentDebugger;
    private string _statusText = "Add steps to begin";
    private bool _autoScrollEnabled = true;
    private bool _isStepping;
    private StepPlaybackAttempt? _passBreakpointStep;
    private int _runId;

    public PlaybackViewModel(IActionPlayer player)
    {
        _player = player;
        Steps = new ObservableCollection<StepPlaybackAttempt>();
        // The default view is shared by every binding to Steps, so installing the filter here
        // applies it wherever the list is shown.
        _filteredSteps = CollectionViewSource.GetDefaultView(Steps);
        _filteredSteps.Filter = FilterStep;

        _player.StateChanged += OnPlayerStateChanged;
        _player.WaitProgressChanged += OnWaitProgressChanged;
        _player.ScriptPaused += OnScriptPaused;
        _player.ScriptResumed += OnScriptResumed;
        _player.DebuggerAttached += OnDebuggerAttached;

        PlayCommand = new RelayCommand(ExecutePlay, CanPlay);
        PauseCommand = new RelayCommand(ExecutePause, CanPause);
        StepCommand = new RelayCommand(ExecuteStep, CanStep);
        StopCommand = new RelayCommand(ExecuteStop, CanStop);
        RetryCommand = new RelayCommand(ExecuteRetry, CanRetry);
        SkipCommand = new RelayCommand(ExecuteSkip, CanSkip);
        SetViewModeOutlookCommand = new RelayCommand(() => ViewMode = PlaybackViewMode.Outlook);
        SetViewModeFullListCommand = new RelayCommand(() => ViewMode = PlaybackViewMode.FullList);
        ToggleAutoScrollCommand = new RelayCommand(() => AutoScrollEnabled = !AutoScrollEnabled);

        // Script debug commands
        ScriptContinueCommand = new RelayCommand(ExecuteScriptContinue, () => IsScriptPaused);
        ScriptStepIntoCommand = new RelayCommand(ExecuteScriptStepInto, () => IsScriptPaused);
        ScriptStepOverCommand = new RelayCommand(ExecuteScriptStepOver, () => IsScriptPaused);
        ScriptStopCommand = new RelayCommand(ExecuteScriptStop, () => IsScriptPaused);
    }

    /// <summary>
    /// Binds this playback view model to the workbench's step collection.
    /// This allows dynamic updates when steps are added/removed while keeping player in sync.
    /// </summary>
    public void BindToSteps(ObservableCollection<ActionStep> steps)
    {
        // A previously bound collection is unhooked first, so its later changes no longer edit
        // Steps and a rebind never handles one change twice.
        if (_boundSteps != null)
        {
            _boundSteps.CollectionChanged -= OnStepsCollectionChanged;
        }

        _boundSteps = steps;
        _boundSteps.CollectionChanged += OnStepsCollectionChanged;

        // Build initial step list (con indici corretti e ordine rispettato)
        RebuildSteps();

        // Update status text
        UpdateStatusText();

        // Notify UI of property changes
        OnPropertyChanged(nameof(TotalSteps));
        OnPropertyChanged(nameof(HasSequence));
        RefreshCommandStates();

        // Set initial current step
        if (Steps.Count > 0)
        {
            // CurrentStep is set only when there are steps; with an empty collection it keeps its
            // previous value.
            CurrentStep = Steps[0];
        }
    }

    private void OnStepsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                // Rispetta l'index di inserimento specificato
                if (e.NewItems != null)
                {
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        var newStep = (ActionStep)e.NewItems[i]!;
                        var insertIndex = e.NewStartingIndex + i;
                        // Each new item goes at its own position, NewStartingIndex + i, so a
                        // multi-item insert keeps its source order. For example, two items at
                        // index 3 land at 3 and 4.
                        Steps.Insert(insertIndex, new StepPlaybackAttempt(newStep, insertIndex));
                    }
                    // Aggiorna indici degli step successivi
                    for (int i = e.NewStartingIndex + e.NewItems.Count; i < Steps.Count; i++)
                    {
                        Steps[i].UpdateIndex(i);
                    }
                }
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                if (e.OldItems != null)
                {
                    // Rimuovi dalla posizione specificata
                    for (int i = e.OldItems.Count - 1; i >= 0; i--)
                    {
                        Steps.RemoveAt(e.OldStartingIndex + i);
                    }
                    // Aggiorna indici degli step rimanenti
                    for (int i = e.OldStartingIndex; i < Steps.Count; i++)
                    {
                        Steps[i].UpdateIndex(i);
                    }
                }
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                // Sposta l'elemento mantenendo gli altri nella posizione corretta
                var movedItem = Steps[e.OldStartingIndex];
                Steps.RemoveAt(e.OldStartingIndex);
                Steps.Insert(e.NewStartingIndex, movedItem);
                // Aggiorna tutti gli indici
                for (int i = 0; i < Steps.Count; i++)
                {
                    Steps[i].UpdateIndex(i);
                }
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                // Replace only swaps an inline item in-place; steps after it are unchanged
                if (e.NewItems != null)
                {
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        var newStep = (ActionStep)e.NewItems[i]!;
                        var replaceIndex = e.NewStartingIndex + i;
                        // The replaced wrapper is read before it is overwritten so its breakpoint
                        // can be carried over to the new step at the same index.
                        var oldWrapper = Steps[replaceIndex];
                        // Only the breakpoint carries over; status, timing and errors start fresh
                        // for the replacing step.
                        var newWrapper = new StepPlaybackAttempt(newStep, replaceIndex);
                        newWrapper.IsBreakpoint = oldWrapper.IsBreakpoint;
                        Steps[replaceIndex] = newWrapper;
                    }
                }
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                // Full rebuild - preserva breakpoint
                RebuildSteps();
                break;
        }

        // Update status text
        UpdateStatusText();

        // Notify UI of property changes
        OnPropertyChanged(nameof(TotalSteps));
        OnPropertyChanged(nameof(HasSequence));
        RefreshCommandStates();

        // Set current step to first if not set
        if (CurrentStep == null && Steps.Count > 0)
        {
            CurrentStep = Steps[0];
        }
    }

    /// <summary>
    /// Ricostruisce la lista step preservando i breakpoint.
    /// </summary>
    private void RebuildSteps()
    {
        // Salva breakpoint correnti
        var breakpointIds = Steps
            .Where(s => s.IsBreakpoint)
            .Select(s => s.Step.Id)
            .ToHashSet();

        Steps.Clear();

        // With no bound collection the list stays empty and the collected breakpoints are dropped.
        if (_boundSteps == null) return;

        for (int i = 0; i < _boundSteps.Count; i++)
        {
            var stepWrapper = new StepPlaybackAttempt(_boundSteps[i], i);
            // Matching is by Id, not position, so a breakpoint follows its step even if the order
            // changed.
            if (breakpointIds.Contains(_boundSteps[i].Id))
            {
                stepWrapper.IsBreakpoint = true;
            }
            Steps.Add(stepWrapper);
        }
    }

    private void UpdateStatusText()
    {
        // The ready text is written only while idle, so an edit during playback or pause does not
        // overwrite the playback status.
        if (Steps.Count == 0)
        {
            StatusText = "Add steps to begin";
        }
        else if (Mode == PlaybackMode.Idle)
        {
            StatusText = $"{Steps.Count} steps ready";
        }
    }

    #region Properties

    /// <summary>
    /// The loaded sequence.
    /// </summary>
    public ActionSequence? Sequence
    {
        get => _sequence;
        private set
        {
            if (_sequence != value)
            {
                _sequence = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSequence));
            }
        }
    }

    /// <summary>
    /// All steps with execution details.
    /// </summary>
    public ObservableCollection<StepPlaybackAttempt> Steps { get; }

    /// <summary>
    /// Currently executing or selected step.
    /// </summary>
    public StepPlaybackAttempt? CurrentStep
    {
        get => _currentStep;
        private set
        {
            if (_currentStep != value)
            {
                _currentStep = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CurrentStepIndex));
            }
        }
    }

    /// <summary>
    /// Index of current step.
    /// </summary>
    public int CurrentStepIndex => CurrentStep?.StepIndex ?? -1;

    /// <summary>
    /// Total number of steps.
    /// </summary>
    public int TotalSteps => Steps.Count;

    /// <summary>
    /// Whether a sequence is loaded.
    /// </summary>
    public bool HasSequence => Steps.Count > 0;

    /// <summary>
    /// Current playback mode.
    /// </summary>
    public PlaybackMode Mode
    {
        get => _mode;
        private set
        {
            if (_mode != value)
            {
                _mode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsPlaying));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsIdle));
                RefreshCommandStates();
            }
        }
    }

    public bool IsPlaying => Mode == PlaybackMode.Playing;
    public bool IsPaused => Mode == PlaybackMode.Paused;
    public bool IsIdle => Mode == PlaybackMode.Idle;

    /// <summary>
    /// Currently selected step for detail view.
    /// </summary>
    public StepPlaybackAttempt? SelectedStep
    {
        get => _selectedStep;
        set
        {
            if (_selectedStep != value)
            {
                _selectedStep = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSelectedStep));
            }
        }
    }

    public bool HasSelectedStep => _selectedStep != null;

    /// <summary>
    /// Current view mode (Outlook or FullList).
    /// </summary>
    public PlaybackViewMode ViewMode
    {
        get => _viewMode;
        set
        {
            if (_viewMode != value)
            {
                _viewMode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsOutlookView));
                OnPropertyChanged(nameof(IsFullListView));
            }
        }
    }

    public bool IsOutlookView => ViewMode == PlaybackViewMode.Outlook;
    public bool IsFullListView => ViewMode == PlaybackViewMode.FullList;

    /// <summary>
    /// Current status filter.
    /// </summary>
    public StepStatusFilter StatusFilter
    {
        get => _statusFilter;
        set
        {
            if (_statusFilter != value)
            {
                _statusFilter = value;
                OnPropertyChanged();
                _filteredSteps?.Refresh();
            }
        }
    }

    /// <summary>
    /// Filtered view of steps collection.
    /// </summary>
    public ICollectionView? FilteredSteps => _filteredSteps;

    /// <summary>
    /// Whether to auto-scroll to keep current step visible.
    /// </summary>
    public bool AutoScrollEnabled
    {
        get => _autoScrollEnabled;
        set
        {
            if (_autoScrollEnabled != value)
            {
                _autoScrollEnabled = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Total elapsed time across all completed steps.
    /// </summary>
    public TimeSpan TotalElapsed
    {
        // Only steps that have started are counted. A running step adds whatever its Elapsed
        // reports at the time of reading.
        get
        {
            TimeSpan total = TimeSpan.Zero;
            foreach (var s in Steps)
            {
                if (s.StartedAt != null)
                    total += s.Elapsed;
            }
            return total;
        }
    }

    /// <summary>
    /// Total elapsed as formatted string.
    /// </summary>
    public string TotalElapsedText
    {
        // Takes the largest unit that reaches 1. For example, 90 s gives "1.5m", 2.5 s gives
        // "2.5s" and 0.4 s gives "400ms".
        get
        {
            var total = TotalElapsed;
            if (total.TotalMinutes >= 1)
                return $"{total.TotalMinutes:F1}m";
            if (total.TotalSeconds >= 1)
                return $"{total.TotalSeconds:F1}s";
            return $"{total.TotalMilliseconds:F0}ms";
        }
    }

    /// <summary>
    /// Count of failed steps.
    /// </summary>
    public int FailedCount => Steps.Count(s => s.Status == AttemptStatus.Failed);

    /// <summary>
    /// Count of succeeded steps.
    /// </summary>
    public int SucceededCount => Steps.Count(s => s.Status == AttemptStatus.Succeeded);

    /// <summary>
    /// Count of completed steps (succeeded + failed + skipped).
    /// </summary>
    public int CompletedCount => Steps.Count(s => s.IsComplete);

    /// <summary>
    /// Count of running steps.
    /// </summary>
    public int RunningCount => Steps.Count(s => s.Status == AttemptStatus.Running);

    /// <summary>
    /// Summary string like "15/23 (2 fail)".
    /// </summary>
    public string SummaryText => 
        $"{CompletedCount}/{TotalSteps}" + 
        (FailedCount > 0 ? $" ({FailedCount} fail)" : "");

    /// <summary>
    /// Status text for footer display.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (_statusText != value)
            {
                _statusText = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Whether script step-by-step debugging is enabled.
    /// </summary>
    public bool IsScriptDebuggingEnabled
    {
        get => _player.IsScriptDebuggingEnabled;
        set
        {
            _player.IsScriptDebuggingEnabled = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Whether script execution is currently paused at a breakpoint.
    /// </summary>
    public bool IsScriptPaused
    {
        get => _isScriptPaused;
        // Changing this re-evaluates the four script debug commands, whose CanExecute is exactly
        // this flag.
        private set
        {
            if (_isScriptPaused != value)
            {
                _isScriptPaused = value;
                OnPropertyChanged();
                RefreshScriptDebugCommands();
            }
        }
    }

    /// <summary>
    /// Current pause info when script is paused.
    /// </summary>
    public ScriptPauseInfo? CurrentPauseInfo
    {
        get => _currentPauseInfo;
        // There is no equality check, so every assignment notifies the line and reason properties
        // that derive from it.
        private set
        {
            _currentPauseInfo = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CurrentScriptLine));
            OnPropertyChanged(nameof(PauseReasonText));
        }
    }

    /// <summary>
    /// Current script line being executed.
    /// </summary>
    public int CurrentScriptLine => _currentPauseInfo?.Location?.Line ?? 0;

    /// <summary>
    /// Reason for pause display text.
    /// </summary>
    public string PauseReasonText => _currentPauseInfo?.Reason.ToString() ?? "";

    /// <summary>
    /// Whether the script debug panel is visible.
    /// </summary>
    public bool IsScriptDebugPanelVisible
    {
        get => _isScriptDebugPanelVisible;
        private set
        {
            if (_isScriptDebugPanelVisible != value)
            {
                _isScriptDebugPanelVisible = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Current script source for display during debugging.
    /// </summary>
    public string? CurrentScript
    {
        get => _currentScript;
        private set
        {
            if (_currentScript != value)
            {
                _currentScript = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Current script language for syntax highlighting.
    /// </summary>
    public ScriptLanguage CurrentScriptLanguage
    {
        get => _currentScriptLanguage;
        private set
        {
            if (_currentScriptLanguage != value)
            {
                _currentScriptLanguage = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Current script debugger for UI bindings.
    /// </summary>
    public IScriptDebugger? CurrentDebugger
    {
        get => _currentDebugger;
        private set
        {
            if (_currentDebugger != value)
            {
                _currentDebugger = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Variables in scope at current pause point.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? ScriptVariables
    {
        get => _scriptVariables;
        private set
        {
            _scriptVariables = value;
            OnPropertyChanged();
        }
    }

    #endregion

    #region Commands

    public ICommand PlayCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand StepCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand SkipCommand { get; }
    public ICommand SetViewModeOutlookCommand { get; }
    public ICommand SetViewModeFullListCommand { get; }
    public ICommand ToggleAutoScrollCommand { get; }
    public ICommand ScriptContinueCommand { get; }
    public ICommand ScriptStepIntoCommand { get; }
    public ICommand ScriptStepOverCommand { get; }
    public ICommand ScriptStopCommand { get; }

    private bool CanPlay()
    {
        // Play is allowed from Idle, Paused or StepByStep, but only when there is at least one
        // step.
        return HasSequence && (Mode == PlaybackMode.Idle || Mode == PlaybackMode.Paused || Mode == PlaybackMode.StepByStep);
    }

    private bool CanPause()
    {
        return Mode == PlaybackMode.Playing;
    }

    private bool CanStep()
    {
        return HasSequence && Mode != PlaybackMode.Playing && !_isStepping;
    }

    private bool CanStop()
    {
        return Mode != PlaybackMode.Idle;
    }

    private bool CanRetry()
    {
        // Retry is enabled for a step with an error, or in step-by-step mode regardless of the
        // step's state.
        return CurrentStep?.HasError == true || Mode == PlaybackMode.StepByStep;
    }

    private bool CanSkip()
    {
        return Mode == PlaybackMode.StepByStep || Mode == PlaybackMode.Paused;
    }

    /// <summary>
    /// Order matters: from Idle the player is resynced first, then Mode becomes Playing, then a fresh token
    /// is created before the loop reads it.
    /// </summary>
    private async void ExecutePlay()
    {
        if (!CanPlay()) return;

        _passBreakpointStep = Mode == PlaybackMode.Idle ? null : CurrentStep;
        if (Mode == PlaybackMode.Idle)
            await EnsurePlayerSequenceAsync();
        Mode = PlaybackMode.Playing;
        _playCts = new CancellationTokenSource();
        StatusText = "Playing...";

        await RunContinuousPlayAsync(_playCts.Token);
    }

    private void ExecutePause()
    {
        if (!CanPause()) return;

        // Cancelling stops the loop at its next token check or during its 50 ms delay. A step
        // already being awaited is not interrupted by this token.
        _playCts?.Cancel();
        Mode = PlaybackMode.Paused;
        StatusText = "Paused";
    }

    private async void ExecuteStep()
    {
        if (!CanStep()) return;

        _isStepping = true;
        RefreshCommandStates();
        try
        {
            if (Mode == PlaybackMode.Idle)
                await EnsurePlayerSequenceAsync();

            Mode = PlaybackMode.StepByStep;
            await ExecuteSingleStepAsync();
        }
        finally
        {
            _isStepping = false;
            RefreshCommandStates();
        }
    }

    private void ExecuteStop()
    {
        if (!CanStop()) return;

        // The loop is cancelled before the player and the wrappers are reset, then Mode returns to
        // Idle and CurrentStep goes back to the first step.
        _playCts?.Cancel();
        _runId++;
        _player.Reset();
        ResetSteps();
        Mode = PlaybackMode.Idle;
        StatusText = "Stopped";
    }

    private async void ExecuteRetry()
    {
        if (!CanRetry()) return;

        // The wrapper is returned to Pending with its error cleared before the player retries, and
        // its attempt count is incremented. The retry's result is then recorded like a step's.
        if (CurrentStep != null)
        {
            CurrentStep.IncrementAttempt();
            CurrentStep.Status = AttemptStatus.Pending;
            CurrentStep.ErrorMessage = null;
            CurrentStep.ErrorDetails = null;
        }
        await ExecuteSingleStepAsync(_player.RetryCurrentStepAsync);
    }

    private void ExecuteSkip()
    {
        if (!CanSkip()) return;

        // The wrapper is marked Skipped first; the player is then told to skip, and CurrentStep
        // advances to the next step when the player moved on and there is one.
        if (CurrentStep != null)
            CurrentStep.Status = AttemptStatus.Skipped;
        var playerIndex = _player.State.CurrentStepIndex;
        _player.SkipCurrentStep();
        if (CurrentStep != null && _player.State.CurrentStepIndex > playerIndex && CurrentStepIndex + 1 < Steps.Count)
            CurrentStep = Steps[CurrentStepIndex + 1];
    }

    /// <summary>
    /// Steps is rebuilt from the given sequence, not from the bound collection, and any existing
    /// breakpoints are discarded.
    /// </summary>
    public async Task LoadSequenceAsync(ActionSequence sequence)
    {
        Sequence = sequence;
        Steps.Clear();

        for (int i = 0; i < sequence.Steps.Count; i++)
        {
            Steps.Add(new StepPlaybackAttempt(sequence.Steps[i], i));
        }

        await _player.LoadSequenceAsync(sequence);
        Mode = PlaybackMode.Idle;
        StatusText = $"Loaded {Steps.Count} steps. Ready to play.";

        if (Steps.Count > 0)
        {
            CurrentStep = Steps[0];
        }

        OnPropertyChanged(nameof(TotalSteps));
        OnPropertyChanged(nameof(HasSequence));
    }

    /// <summary>
    /// An out-of-range index is ignored.
    /// </summary>
    public void ToggleBreakpoint(int stepIndex)
    {
        if (stepIndex >= 0 && stepIndex < Steps.Count)
        {
            Steps[stepIndex].IsBreakpoint = !Steps[stepIndex].IsBreakpoint;
        }
    }

    /// <summary>
    /// Select a step and show its details.
    /// </summary>
    public void SelectStep(StepPlaybackAttempt step)
    {
        SelectedStep = step;
    }

    /// <summary>
    /// Select a step by index.
    /// </summary>
    public void SelectStep(int stepIndex)
    {
        if (stepIndex >= 0 && stepIndex < Steps.Count)
        {
            SelectedStep = Steps[stepIndex];
        }
    }

    /// <summary>
    /// Request to scroll the list to a specific step (for view command).
    /// The view should listen to this and scroll accordingly.
    /// </summary>
    public event Action<StepPlaybackAttempt>? ScrollToStepRequested;

    /// <summary>
    /// Trigger scroll to current step (if AutoScrollEnabled).
    /// </summary>
    public void RequestScrollToCurrentStep()
    {
        if (CurrentStep != null && AutoScrollEnabled)
        {
            ScrollToStepRequested?.Invoke(CurrentStep);
        }
    }

    /// <summary>
    /// Refresh computed properties for UI binding.
    /// </summary>
    public void RefreshTotals()
    {
        OnPropertyChanged(nameof(TotalElapsed));
        OnPropertyChanged(nameof(TotalElapsedText));
        OnPropertyChanged(nameof(FailedCount));
        OnPropertyChanged(nameof(SucceededCount));
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(RunningCount));
        OnPropertyChanged(nameof(SummaryText));
    }

    private bool FilterStep(object item)
    {
        // Items that are not wrappers are hidden, and any filter value not listed shows
        // everything.
        if (item is not StepPlaybackAttempt step) return false;

        return StatusFilter switch
        {
            StepStatusFilter.All => true,
            StepStatusFilter.Failed => step.Status == AttemptStatus.Failed,
            StepStatusFilter.Completed => step.IsComplete,
            StepStatusFilter.Running => step.Status == AttemptStatus.Running,
            _ => true
        };
    }

    #endregion

    #region Private Helpers

    private async Task EnsurePlayerSequenceAsync()
    {
        // SAFEGUARD: sync player with current workbench steps before playing
        if (_boundSteps == null || _boundSteps.Count == 0) return;

        // A new Id is generated on every call, so each Play or Step started from Idle loads the
        // player with a new sequence built from a snapshot of the bound steps.
        var seq = new ActionSequence
        {
            Id = Guid.NewGuid().ToString(),
            Name = "Current Steps",
            Steps = _boundSteps.ToList()
        };
        await _player.LoadSequenceAsync(seq);
    }

    private async Task RunContinuousPlayAsync(CancellationToken token)
    {
        var runId = _runId;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Check if we're at end
                if (_player.State.Status == PlaybackStatus.Completed)
                {
                    Mode = PlaybackMode.Idle;
                    StatusText = "Playback complete";
                    return;
                }

                // IMPORTANT: Check breakpoint BEFORE executing the step
                if (CurrentStep?.IsBreakpoint == true && CurrentStep.Status == AttemptStatus.Pending && CurrentStep != _passBreakpointStep)
                {
                    Mode = PlaybackMode.Paused;
                    StatusText = $"Paused at breakpoint (step {CurrentStepIndex + 1})";
                    return;
                }

                var result = await ExecuteSingleStepAsync();

                // A Stop during the step has already reset playback, so the loop ends here.
                if (runId != _runId) return;

                // Step failed = also pause
                if (!result.Success && CurrentStep?.Step.Optional != true)
                {
                    Mode = PlaybackMode.Paused;
                    StatusText = $"Failed: {result.Error}";
                    return;
                }

                if (!result.Success && CurrentStepIndex + 1 < Steps.Count)
                {
                    CurrentStep = Steps[CurrentStepIndex + 1];
                }

                // The delay takes the token, so pausing during the wait throws
                // OperationCanceledException, which the catch below absorbs.
                await Task.Delay(50, token);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when Pause is clicked
        }
    }

    private async Task<StepResult> ExecuteSingleStepAsync(Func<Task<StepResult>>? runStep = null)
    {
        // With no current step this reports failure without touching the player. In the continuous
        // loop that failure pauses playback.
        if (CurrentStep == null)
        {
            return new StepResult { Success = false, Error = "No current step" };
        }

        // Switch current wrapper to Running
        CurrentStep.Status = AttemptStatus.Running;
        CurrentStep.StartTimer();
        StatusText = $"Step {CurrentStepIndex + 1}/{TotalSteps}: {CurrentStep.DisplayName}";

        // Notify elapsed time update
        RefreshTotals();

        // Auto-scroll to keep current step visible
        RequestScrollToCurrentStep();

        // Check if this is a RunScript step with debugging enabled
        bool isScriptStep = CurrentStep.IsRunScriptStep;
        // The debug panel opens only for RunScript steps that have a script and only while
        // debugging is enabled on the player.
        if (isScriptStep && IsScriptDebuggingEnabled && CurrentStep.HasScript)
        {
            CurrentScript = CurrentStep.ScriptSource;
            CurrentScriptLanguage = CurrentStep.Step.ScriptLanguage;
            IsScriptDebugPanelVisible = true;
        }

        var runId = _runId;
        var result = await (runStep ?? _player.ExecuteNextStepAsync)();

        // A Stop during the call has already reset the wrappers, so the outcome is not recorded.
        if (runId != _runId)
        {
            if (isScriptStep) CloseScriptDebugPanel();
            return result;
        }

        // The timer is stopped before the result is examined, so Elapsed covers only the player
        // call and the setup before it.
        CurrentStep.StopTimer();

        // Close debug panel if this was a script step
        if (isScriptStep && IsScriptDebugPanelVisible)
        {
            CloseScriptDebugPanel();
        }

        if (result.Success)
        {
            CurrentStep.Status = AttemptStatus.Succeeded;
            CurrentStep.StatusMessage = "Done";

            // On success CurrentStep advances. On the last step it stays put, so CurrentStep keeps
            // pointing at the completed final step.
            var nextIndex = CurrentStepIndex + 1;
            if (nextIndex < Steps.Count)
            {
                CurrentStep = Steps[nextIndex];
                // Scroll to show next step as pending
                RequestScrollToCurrentStep();
            }
        }
        else
        {
            // On failure CurrentStep is not advanced, which leaves Retry and Skip aimed at the
            // failed step.
            CurrentStep.Status = AttemptStatus.Failed;
            CurrentStep.ErrorMessage = result.Error ?? "Unknown error";
            CurrentStep.StatusMessage = "Failed";
        }

        // Refresh totals after step completion
        RefreshTotals();

        // Refresh filtered view
        _filteredSteps?.Refresh();

        return result;
    }

    private void OnPlayerStateChanged(PlaybackState state)
    {
        // Sync status if needed
        if (state.Status == PlaybackStatus.Completed && Mode == PlaybackMode.Playing)
        {
            Mode = PlaybackMode.Idle;
            StatusText = "Playback complete";
        }
    }

    private void OnWaitProgressChanged(WaitProgress progress)
    {
        if (CurrentStep != null)
        {
            // The cast truncates, so for example 99.9 percent shows as 99.
            CurrentStep.ProgressPercent = (int)progress.ProgressPercent;
            CurrentStep.ProgressText = progress.StatusText;
        }
    }

    private void OnScriptPaused(ScriptPauseInfo info)
    {
        // The player may raise this from another thread, so the bound properties are set on the UI
        // dispatcher. When there is no Application, nothing is updated.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            IsScriptPaused = true;
            CurrentPauseInfo = info;
            IsScriptDebugPanelVisible = true;
            StatusText = $"Script paused at line {info.Location.Line}";

            // Update script source from current step
            if (CurrentStep?.IsRunScriptStep == true)
            {
                CurrentScript = CurrentStep.ScriptSource;
                CurrentScriptLanguage = CurrentStep.Step.ScriptLanguage;
            }

            // The variables are those captured in the pause info, replaced on every pause.
            ScriptVariables = info.Variables;
        });
    }

    private void OnScriptResumed()
    {
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            IsScriptPaused = false;
            // The panel and script text stay visible on resume; they are cleared only by
            // CloseScriptDebugPanel.
            CurrentPauseInfo = null;
        });
    }

    private void OnDebuggerAttached(IScriptDebugger debugger)
    {
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            CurrentDebugger = debugger;
        });
    }

    /// <summary>
    /// Close the script debug panel.
    /// </summary>
    public void CloseScriptDebugPanel()
    {
        IsScriptDebugPanelVisible = false;
        CurrentScript = null;
        ScriptVariables = null;
    }

    private void ExecuteScriptContinue()
    {
        _player.ScriptContinue();
    }

    private void ExecuteScriptStepInto()
    {
        _player.ScriptStepInto();
    }

    private void ExecuteScriptStepOver()
    {
        _player.ScriptStepOver();
    }

    private void ExecuteScriptStop()
    {
        _player.ScriptStop();
    }

    private void RefreshScriptDebugCommands()
    {
        (ScriptContinueCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ScriptStepIntoCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ScriptStepOverCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ScriptStopCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void ResetSteps()
    {
        foreach (var step in Steps)
        {
            step.Reset();
        }

        if (Steps.Count > 0)
        {
            CurrentStep = Steps[0];
        }
    }

    private void RefreshCommandStates()
    {
        (PlayCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PauseCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (StepCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (StopCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RetryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SkipCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}

/// <summary>
/// Simple command implementation for ViewModel commands.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // A null action is rejected here, so Execute never needs a null check.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command is always enabled. The command parameter is ignored both
    /// here and in Execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
