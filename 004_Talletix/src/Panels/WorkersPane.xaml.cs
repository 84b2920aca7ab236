/*
 * Shows the queue-worker pools of a worker service as a list with a summary line and buttons that
 * pause, resume, stop, start, reload or run one item. The list is rebuilt by merging live pool
 * statuses with configured pool definitions. Rebuilds come from a five-second timer that runs
 * while the pane is visible, from worker events on an operational event bus, and from definition
 * changes. Events pass through a flag so that at most one rebuild is queued on the dispatcher at a
 * time. Loaded attaches the service handler and bus subscription, and Unloaded drops them. Each
 * pool row is a view model that works out its own state, icon, colour and text and raises change
 * notices after every update.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using Talletix.Scripting;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.Panels;

public partial class WorkersPane : UserControl
{
    private IQueueWorkerService? _workerService;
    private readonly ObservableCollection<WorkerPoolViewModel> _pools = [];
    private readonly DispatcherTimer _refreshTimer;
    private IOperationalEventBus? _operationalEvents;
    private CompositeDisposable? _operationalSubscriptions;
    /// <summary>
    /// Is 1 while a dispatcher refresh is queued and 0 otherwise; it is set with Interlocked and
    /// cleared once the refresh has run.
    /// </summary>
    private int _operationalRefreshScheduled;

    public WorkersPane()
    {
        InitializeComponent();
        ((ItemsControl)PoolListView).ItemsSource = _pools;

        // A DispatcherTimer ticks on the dispatcher thread, so RefreshStatus can change the bound
        // collection directly.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _refreshTimer.Tick += (s, e) => RefreshStatus();

        // Polling runs only while the pane is visible; when it is hidden the timer stops, and
        // event-driven refreshes still happen.
        IsVisibleChanged += (s, e) =>
        {
            if (IsVisible)
                _refreshTimer.Start();
            else
                _refreshTimer.Stop();
        };

        // Loaded undoes what Unloaded did, so a pane taken out of the visual tree and put back
        // gets its handlers again. A bus subscription is made only if a bus is set and no
        // subscription is alive.
        Loaded += (_, _) =>
        {
            AttachWorkerServiceEvents();
            if (_operationalEvents is not null && _operationalSubscriptions is null)
            {
                SubscribeOperationalEvents(_operationalEvents);
            }
            if (IsVisible)
            {
                _refreshTimer.Start();
            }
        };
        // The bus reference stays set so the next Loaded can subscribe to it again.
        Unloaded += (_, _) =>
        {
            DetachWorkerServiceEvents();
            _operationalSubscriptions?.Dispose();
            _operationalSubscriptions = null;
            _refreshTimer.Stop();
        };
    }

    public Workspace? Workspace { get; set; }

    public IQueueWorkerService? WorkerService
    {
        get => _workerService;
        set
        {
            // Unhooking from the old service first keeps a replaced service from still calling
            // this pane.
            DetachWorkerServiceEvents();
            _workerService = value;
            AttachWorkerServiceEvents();
        }
    }

    public IOperationalEventBus? OperationalEvents
    {
        get => _operationalEvents;
        set
        {
            // Assigning the same bus again while subscribed does nothing; in every other case the
            // old subscription is disposed first, so no more than one is alive.
            if (ReferenceEquals(_operationalEvents, value) && _operationalSubscriptions is not null)
                return;

            _operationalSubscriptions?.Dispose();
            _operationalSubscriptions = null;
            _operationalEvents = value;

            if (_operationalEvents is not null)
            {
                SubscribeOperationalEvents(_operationalEvents);
            }
        }
    }

    private void SubscribeOperationalEvents(IOperationalEventBus events)
    {
        // Worker events are filtered, passed through CoalesceOperationalEvents with a one-second
        // span, and each value that comes out asks for one refresh.
        _operationalSubscriptions = new CompositeDisposable
        {
            events.ObserveAll()
                .Where(IsWorkerEvent)
                .CoalesceOperationalEvents(TimeSpan.FromSeconds(1))
                .Subscribe(_ => ScheduleOperationalRefresh())
        };
    }

    private void ScheduleOperationalRefresh()
    {
        // Exchange returns the old flag value, so when a refresh is already queued this call
        // returns at once. Ten events that arrive before the dispatcher runs therefore cause one
        // refresh.
        if (Interlocked.Exchange(ref _operationalRefreshScheduled, 1) != 0)
        {
            return;
        }

        // Background priority lets input and rendering run before the refresh, which runs on the
        // pane's own dispatcher thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                RefreshStatus();
            }
            finally
            {
                // Clearing the flag in finally means that if RefreshStatus throws, later events
                // can still queue a refresh.
                Volatile.Write(ref _operationalRefreshScheduled, 0);
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Worker pool and worker item events trigger a refresh; other operational events are ignored.
    /// </summary>
    private static bool IsWorkerEvent(IOperationalEvent evt) =>
        evt is WorkerPoolStartedEvent or
            WorkerPoolStoppedEvent or
            WorkerPoolPausedEvent or
            WorkerPoolResumedEvent or
            WorkerItemStartedEvent or
            WorkerItemCompletedEvent or
            WorkerItemFailedEvent;

    private void AttachWorkerServiceEvents()
    {
        if (_workerService is null)
            return;

        // Removing before adding keeps a single registration, since this runs both from the
        // WorkerService setter and from every Loaded.
        _workerService.DefinitionsChanged -= OnDefinitionsChanged;
        _workerService.DefinitionsChanged += OnDefinitionsChanged;
    }

    private void DetachWorkerServiceEvents()
    {
        if (_workerService is not null)
            _workerService.DefinitionsChanged -= OnDefinitionsChanged;
    }

    private void OnDefinitionsChanged()
    {
        ScheduleOperationalRefresh();
    }

    private void RefreshStatus()
    {
        if (_workerService is null)
            return;

        var statuses = _workerService.GetStatus(true);
        var definitions = _workerService.Definitions;

        // Build sets for fast lookup
        var runningQueues = statuses.Select(s => s.Queue).ToHashSet();
        var definedQueues = definitions.Select(d => d.Queue).ToHashSet();

        // Remove pools that are no longer active and no longer defined
        var toRemove = _pools.Where(p =>
            !runningQueues.Contains(p.QueueName) && !definedQueues.Contains(p.QueueName)).ToList();
        foreach (var p in toRemove)
            _pools.Remove(p);

        // Update existing or add new running pools
        foreach (var status in statuses)
        {
            // Queue names are compared with ordinal, case-sensitive equality, the same comparison
            // the hash sets above use.
            var existing = _pools.FirstOrDefault(p => p.QueueName == status.Queue);
            if (existing is not null)
            {
                existing.UpdateFrom(status);
            }
            else
            {
                _pools.Add(new WorkerPoolViewModel(status));
            }
        }

        // Add defined-but-not-running pools
        foreach (var def in definitions)
        {
            // Running queues were already handled by the status loop. A queue that was running
            // earlier but is now only defined is reset through SetDefined, which clears its
            // counters.
            if (!runningQueues.Contains(def.Queue))
            {
                // The queue count is read again for each stopped definition on every refresh.
                int remaining = _workerService.GetQueueCount(def.Queue);
                var existing = _pools.FirstOrDefault(p => p.QueueName == def.Queue);
                if (existing is not null)
                {
                    existing.SetDefined(def, remaining);
                }
                else
                {
                    _pools.Add(new WorkerPoolViewModel(def, remaining));
                }
            }
        }

        UpdateSummary();
    }

    private void UpdateSummary()
    {
        if (_pools.Count == 0)
        {
            SummaryText.Text = "";
            EmptyHint.Visibility = Visibility.Visible;
            PoolListView.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyHint.Visibility = Visibility.Collapsed;
        PoolListView.Visibility = Visibility.Visible;

        // "Active" means every state except Defined, so paused, waiting and idle pools are counted
        // as running in the summary. An unknown Remaining counts as 0. For example, three pools,
        // two of them active with 5 and 7 processed, give "3 pool(s), 2 running, 12 done".
        var active = _pools.Where(p => p.State != PoolState.Defined).ToList();
        int totalProcessed = active.Sum(p => p.Processed);
        int totalFailed = active.Sum(p => p.Failed);
        int totalRemaining = active.Sum(p => p.Remaining ?? 0);

        var parts = new List<string> { $"{_pools.Count} pool(s)" };
        if (active.Count > 0) parts.Add($"{active.Count} running");
        if (totalProcessed > 0) parts.Add($"{totalProcessed} done");
        if (totalFailed > 0) parts.Add($"{totalFailed} failed");
        if (totalRemaining > 0) parts.Add($"{totalRemaining} queued");

        SummaryText.Text = string.Join(", ", parts);
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => _workerService?.Pause();
    private void Resume_Click(object sender, RoutedEventArgs e) => _workerService?.Resume();

    /// <summary>
    /// Passing null to Stop, unlike StopPool_Click, which passes one queue name.
    /// </summary>
    private void StopAll_Click(object sender, RoutedEventArgs e) => _workerService?.Stop(null);

    private void StopPool_Click(object sender, RoutedEventArgs e)
    {
        // The queue name comes from the button's Tag; any other sender is ignored.
        if (sender is Button { Tag: string queue })
            _workerService?.Stop(queue);
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        // Reload does nothing unless both a service and a workspace are set.
        if (_workerService is not null && Workspace is not null)
            _workerService.LoadConfig(Workspace);
    }

    /// <summary>
    /// The call runs on the thread pool so the UI stays responsive. Exceptions are caught and shown
    /// here because in an async void handler they would otherwise surface on the dispatcher.
    /// DebugOne_Click differs only in passing true.
    /// </summary>
    private async void RunOne_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string queueName } && _workerService is not null)
        {
            try
            {
                await Task.Run(() => _workerService.RunOne(queueName, false));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Run One", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async void DebugOne_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string queueName } && _workerService is not null)
        {
            try
            {
                await Task.Run(() => _workerService.RunOne(queueName, true));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Debug One", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async void StartPool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string queueName } && _workerService is not null)
        {
            try
            {
                await Task.Run(() => _workerService.StartPool(queueName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Start Pool", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

/// <summary>
/// Defined marks a configured pool with no live status; UpdateFrom chooses among the other four.
/// </summary>
public enum PoolState
{
    Running = 1,
    Paused = 4,
    Waiting = 3,
    Defined = 0,
    RunningIdle = 2
}

public class WorkerPoolViewModel : INotifyPropertyChanged
{
    public string QueueName { get; }
    public string ScriptName { get; }
    public string? DequeueStrategy { get; private set; }
    public int Concurrency { get; private set; }
    public PoolState State { get; private set; }
    public int ActiveWorkers { get; private set; }
    public int InFlightItems { get; private set; }
    public int Processed { get; private set; }
    public int Failed { get; private set; }
    public int? Remaining { get; private set; }
    public int EligibleRemaining { get; private set; }
    public int HeldItemCount { get; private set; }
    public int HeldGroupCount { get; private set; }
    public DateTimeOffset? NextEligibleAt { get; private set; }
    public string? WaitingReason { get; private set; }
    public int ActiveRunOneCount { get; private set; }

    /// <summary>
    /// QueueName and ScriptName are fixed here and UpdateFrom never changes them; it fills in the
    /// live counters.
    /// </summary>
    public WorkerPoolViewModel(Talletix.Scripting.WorkerPoolStatus status)
    {
        QueueName = status.Queue;
        ScriptName = Path.GetFileName(status.Script);
        DequeueStrategy = status.DequeueStrategy;
        Concurrency = status.Concurrency;
        UpdateFrom(status);
    }

    public WorkerPoolViewModel(Talletix.Scripting.WorkerPoolDefinition def, int remaining = 0)
    {
        QueueName = def.Queue;
        ScriptName = Path.GetFileName(def.Script);
        DequeueStrategy = def.Dequeue;
        Concurrency = def.Concurrency;
        Remaining = remaining;
        State = PoolState.Defined;
    }

    public void UpdateFrom(Talletix.Scripting.WorkerPoolStatus status)
    {
        // Paused wins first, then any in-flight item means Running, then a "waiting" status string
        // means Waiting, and everything else is RunningIdle. A paused pool with 2 items in flight
        // is therefore Paused.
        State = status.Paused ? PoolState.Paused
            : status.InFlightItems > 0 ? PoolState.Running
            : status.State == "waiting" ? PoolState.Waiting
            : PoolState.RunningIdle;
        Concurrency = status.Concurrency;
        ActiveWorkers = status.ActiveWorkers;
        InFlightItems = status.InFlightItems;
        Processed = status.Processed;
        Failed = status.Failed;
        // Null means the service could not tell how many items remain.
        Remaining = status.RemainingKnown ? status.Remaining : null;
        EligibleRemaining = status.EligibleRemaining;
        HeldItemCount = status.HeldItemCount;
        HeldGroupCount = status.HeldGroupCount;
        NextEligibleAt = status.NextEligibleAt;
        WaitingReason = status.WaitingReason;
        ActiveRunOneCount = status.ActiveRunOneCount;
        // Raising notices for the raw values and for the derived display properties lets bindings
        // to the computed text update as well.
        NotifyAll();
    }

    /// <summary>
    /// Resets every live counter to zero so a pool that has stopped shows no stale progress.
    /// </summary>
    public void SetDefined(Talletix.Scripting.WorkerPoolDefinition def, int remaining)
    {
        State = PoolState.Defined;
        Concurrency = def.Concurrency;
        ActiveWorkers = 0;
        InFlightItems = 0;
        ActiveRunOneCount = 0;
        Processed = 0;
        Failed = 0;
        Remaining = remaining;
        EligibleRemaining = remaining;
        HeldItemCount = 0;
        HeldGroupCount = 0;
        NextEligibleAt = null;
        WaitingReason = null;
        NotifyAll();
    }

    /// <summary>
    /// Defined and RunningIdle share an icon and are told apart by StatusColor.
    /// </summary>
    public string StatusIcon => State switch
    {
        PoolState.Defined => "○",
        PoolState.Paused => "■",
        PoolState.Waiting => "◐",
        PoolState.RunningIdle => "○",
        _ => "●",
    };

    /// <summary>
    /// The brushes are looked up in application resources each time the getter runs, and
    /// FindResource throws if a key is missing.
    /// </summary>
    public Brush StatusColor => State switch
    {
        PoolState.Defined => (Brush)Application.Current.FindResource("TextSecondary"),
        PoolState.Paused => (Brush)Application.Current.FindResource("AccentOrange"),
        PoolState.Waiting => (Brush)Application.Current.FindResource("AccentOrange"),
        PoolState.RunningIdle => (Brush)Application.Current.FindResource("AccentBlue"),
        _ => (Brush)Application.Current.FindResource("AccentGreen"),
    };

    /// <summary>
    /// Checks run in order. For example, a Running pool with 2 of 4 workers and 1 run-one gives
    /// "2/4 workers + 1 run one"; with 0 workers and 1 run-one it gives "Run one active".
    /// </summary>
    public string WorkersText => State == PoolState.Defined
        ? $"{Concurrency} worker(s)"
        : State == PoolState.Waiting
            ? $"Waiting ({HeldItemCount} held in {HeldGroupCount} group(s))"
            : State == PoolState.RunningIdle
                ? $"Idle ({ActiveWorkers} pool loop(s))"
                : ActiveRunOneCount > 0 && ActiveWorkers == 0
                    ? "Run one active"
                    : ActiveRunOneCount > 0
                        ? $"{ActiveWorkers}/{Concurrency} workers + {ActiveRunOneCount} run one"
                        : $"{InFlightItems} in flight / {ActiveWorkers} pool loop(s)";

    public string StatsText
    {
        get
        {
            // A null Remaining compares as not greater than 0, so it shows plain "Stopped".
            if (State == PoolState.Defined)
                return Remaining > 0 ? $"Stopped · {Remaining} queued" : "Stopped";

            var parts = new List<string>();
            if (ActiveRunOneCount > 0)
                parts.Add("Run one active");
            // With 5 processed, 0 failed and 3 remaining this builds "5 done / 3 queued".
            parts.Add($"{Processed} done");
            if (Failed > 0) parts.Add($"{Failed} failed");
            if (State == PoolState.Waiting && NextEligibleAt is not null)
                parts.Add($"next {NextEligibleAt.Value.ToLocalTime():HH:mm:ss}");
            parts.Add($"{Remaining} queued");
            return string.Join(" / ", parts);
        }
    }

    public string SubtitleText
    {
        get
        {
            // The subtitle is the script file name, followed by the dequeue strategy when one is
            // set.
            var parts = new List<string> { ScriptName };
            if (!string.IsNullOrEmpty(DequeueStrategy))
                parts.Add(DequeueStrategy);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// This is true for Waiting and RunningIdle too, not only for Running and Paused.
    /// </summary>
    public bool IsRunningOrPaused => State != PoolState.Defined;
    public bool IsDefined => State == PoolState.Defined;

    private void NotifyAll()
    {
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(ActiveWorkers));
        OnPropertyChanged(nameof(InFlightItems));
        OnPropertyChanged(nameof(ActiveRunOneCount));
        OnPropertyChanged(nameof(Concurrency));
        OnPropertyChanged(nameof(Processed));
        OnPropertyChanged(nameof(Failed));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(EligibleRemaining));
        OnPropertyChanged(nameof(HeldItemCount));
        OnPropertyChanged(nameof(HeldGroupCount));
        OnPropertyChanged(nameof(NextEligibleAt));
        OnPropertyChanged(nameof(WaitingReason));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(WorkersText));
        OnPropertyChanged(nameof(StatsText));
        OnPropertyChanged(nameof(IsRunningOrPaused));
        OnPropertyChanged(nameof(IsDefined));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
