/*
 * Shows script tasks in a list, with a detail panel and a log view for the selected task. The task
 * list is rebuilt from the task manager when the pane loads and when the manager or a clear event
 * arrives. Event-bus subscriptions refresh single tasks, and a one-second timer picks up running
 * tasks that ended without an event. Selecting a task fills the header and loads its logs, and new
 * entries arrive either from the bus or, when there is no bus, from the task's own LogAdded event.
 * Updates that come from other threads are passed to the UI dispatcher before they touch the bound
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels;

public partial class TaskManagerPane : UserControl
{
	/// <summary>
	/// Bound to TaskListView, so it is only changed on the UI thread, either through
	/// ScheduleDispatcherAction or in click handlers.
	/// </summary>
	private readonly ObservableCollection<TaskViewModel> _tasks = [];
	/// <summary>
	/// Holds only the entries that pass the level filter, while _allLogItems holds every entry
	/// loaded for the selected task.
	/// </summary>
	private readonly ObservableCollection<LogDisplayItem> _logItems = [];
	private ScriptTaskManager? _taskManager;
	private readonly DispatcherTimer _durationTimer;
	/// <summary>
	/// Set only when no event bus is present, so that UnsubscribeLiveLogs can detach exactly the
	/// one handler it attached.
	/// </summary>
	private ScriptTask? _subscribedTask;
	private TaskViewModel? _selectedTaskVm;
	private List<LogDisplayItem> _allLogItems = [];
	/// <summary>
	/// When true, log entries from the bus are not appended; LoadLogs resets it to false.
	/// </summary>
	private bool _showingLogSearchResults;
	private IOperationalEventBus? _operationalEvents;
	/// <summary>
	/// Groups every bus subscription into one disposable so they can be dropped together; null
	/// means the pane is not subscribed.
	/// </summary>
	private System.Reactive.Disposables.CompositeDisposable? _operationalSubscriptions;

	public TaskLogRepository? TaskLogRepository { get; set; }

	public TaskManagerPane()
	{
		InitializeComponent();
		TaskListView.ItemsSource = _tasks;
		LogListView.ItemsSource = _logItems;

		_durationTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(1)
		};
		// DispatcherTimer ticks on the UI thread, so the handler can touch the collections
		// directly. Reconciling first lets the summary count tasks that finished since the last
		// tick.
		_durationTimer.Tick += (_, _) =>
		{
			ReconcileRunningTasksFromManager();
			UpdateSummary();
			RefreshDetailDuration();
		};
		_durationTimer.Start();

		// Unloaded disposes the subscriptions and stops the timer, so both are restored here if
		// the pane is loaded again.
		Loaded += (_, _) =>
		{
			if (_operationalEvents is not null && _operationalSubscriptions is null)
				SubscribeOperationalEvents(_operationalEvents);

			ReloadTasksFromManager();
			_durationTimer.Start();
		};
		Unloaded += (_, _) =>
		{
			_operationalSubscriptions?.Dispose();
			_operationalSubscriptions = null;
			UnsubscribeLiveLogs();
			_durationTimer.Stop();
		};
	}

	public ScriptTaskManager? TaskManager
	{
		get => _taskManager;
		set
		{
			_taskManager = value;
			// Rebuilds the list at once; a null manager gives an empty list.
			ReloadTasksFromManager();
		}
	}

	public IOperationalEventBus? OperationalEvents
	{
		get => _operationalEvents;
		set
		{
			// Setting the same bus again does nothing while it is subscribed. After Unloaded has
			// disposed the subscriptions, the same bus resubscribes.
			if (ReferenceEquals(_operationalEvents, value) && _operationalSubscriptions is not null)
				return;

			_operationalSubscriptions?.Dispose();
			_operationalSubscriptions = null;
			_operationalEvents = value;

			// With a bus, live entries arrive as ScriptTaskLogAddedEvent, so a direct LogAdded
			// hook would add every line twice.
			if (_operationalEvents is not null)
				UnsubscribeLiveLogs();

			if (_operationalEvents is not null)
				SubscribeOperationalEvents(_operationalEvents);
		}
	}

	private void SubscribeOperationalEvents(IOperationalEventBus events)
	{
		var subscriptions = new System.Reactive.Disposables.CompositeDisposable();
		// Started events insert unknown tasks at the top, while status changes only update tasks
		// already in the list.
		subscriptions.Add(events.Observe<ScriptTaskStartedEvent>().Subscribe(evt =>
		{
			RefreshTaskFromManager(evt.TaskId, insertAtTop: true);
		}));

		subscriptions.Add(events.Observe<ScriptTaskStatusChangedEvent>().Subscribe(evt =>
		{
			RefreshTaskFromManager(evt.TaskId, insertAtTop: false);
		}));

		// Buffer gathers log events into 100 ms windows, so a burst of 50 lines costs one
		// dispatcher call; empty windows are dropped.
		subscriptions.Add(events.Observe<ScriptTaskLogAddedEvent>()
			.Buffer(TimeSpan.FromMilliseconds(100))
			.Where(entries => entries.Count > 0)
			.Subscribe(entries => ScheduleDispatcherAction(() =>
			{
				foreach (var entry in entries)
					OnTaskLogAdded(entry);
			})));

		subscriptions.Add(events.Observe<ScriptTasksClearedEvent>().Subscribe(_ =>
		{
			ReloadTasksFromManager();
		}));

		_operationalSubscriptions = subscriptions;
	}

	private void ReloadTasksFromManager()
	{
		// The manager is read on the calling thread, and only the rebuild of the collection is
		// marshalled.
		var tasks = _taskManager?.GetTasks() ?? [];
		ScheduleDispatcherAction(() =>
		{
			_tasks.Clear();
			foreach (var task in tasks)
				_tasks.Add(new TaskViewModel(task));
			UpdateSummary();
		});
	}

	/// <summary>
	/// An unknown id returns silently. A task missing from the list is added only for a start
	/// event, so a status change for it is ignored.
	/// </summary>
	private void RefreshTaskFromManager(string taskId, bool insertAtTop)
	{
		var task = _taskManager?.GetTask(taskId);
		if (task is null)
			return;

		ScheduleDispatcherAction(() =>
		{
			var existing = _tasks.FirstOrDefault(t => t.Id == task.Id);
			if (existing is not null)
			{
				existing.UpdateFrom(task);
				if (_selectedTaskVm?.Id == task.Id)
					PopulateDetailHeader(existing);
			}
			else if (insertAtTop)
			{
				_tasks.Insert(0, new TaskViewModel(task));
			}

			UpdateSummary();
		});
	}

	private void ReconcileRunningTasksFromManager()
	{
		// ToList takes a snapshot of the running view models before UpdateFrom changes their
		// Status. A task the manager no longer knows, or one still running, only has its duration
		// refreshed.
		foreach (var vm in _tasks.Where(t => t.Status == ScriptTaskStatus.Running).ToList())
		{
			var task = _taskManager?.GetTask(vm.Id);
			if (task is null || task.Status == ScriptTaskStatus.Running)
			{
				vm.RefreshDuration();
				continue;
			}

			vm.UpdateFrom(task);
			if (_selectedTaskVm?.Id == task.Id)
				PopulateDetailHeader(vm);
		}
	}

	private void ScheduleDispatcherAction(Action action)
	{
		// Runs at once on the UI thread; otherwise it is queued at Background priority, so the
		// action may not have run when this returns.
		if (Dispatcher.CheckAccess())
			action();
		else
			Dispatcher.BeginInvoke(action, DispatcherPriority.Background);
	}

	private void UpdateSummary()
	{
		// For example, 2 running, 0 completed and 1 failed gives "2 running, 1 failed". Other
		// statuses are not counted but still keep the empty hint hidden.
		var running = _tasks.Count(t => t.Status == ScriptTaskStatus.Running);
		var completed = _tasks.Count(t => t.Status == ScriptTaskStatus.Completed);
		var failed = _tasks.Count(t => t.Status == ScriptTaskStatus.Failed);

		var parts = new List<string>();
		if (running > 0)
			parts.Add($"{running} running");
		if (completed > 0)
			parts.Add($"{completed} done");
		if (failed > 0)
			parts.Add($"{failed} failed");

		SummaryText.Text = parts.Count > 0 ? string.Join(", ", parts) : "No tasks";
		EmptyHint.Visibility = _tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		TaskListView.Visibility = _tasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void TaskListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Unsubscribe from previous live-log feed
		UnsubscribeLiveLogs();

		// A cleared selection, or one that is not a TaskViewModel, hides the detail panel and
		// empties both log lists.
		if (TaskListView.SelectedItem is not TaskViewModel vm)
		{
			HideDetail();
			return;
		}

		_selectedTaskVm = vm;
		PopulateDetailHeader(vm);
		LoadLogs(vm);
		ShowDetail();
	}

	private void PopulateDetailHeader(TaskViewModel vm)
	{
		DetailName.Text = vm.Name;
		DetailId.Text = "[" + vm.Id + "]";

		DetailOrigin.Text = vm.OriginText;
		DetailOrigin.Foreground = vm.OriginColor;

		DetailStatus.Text = vm.StatusText;
		DetailStatus.Foreground = vm.StatusColor;

		DetailDuration.Text = vm.DurationText;

		// Times are shown in local time; a finished task shows a start-to-end range.
		var startLocal = vm.StartTime.ToLocalTime();
		if (vm.EndTime.HasValue)
		{
			var endLocal = vm.EndTime.Value.ToLocalTime();
			DetailTime.Text = $"{startLocal:HH:mm:ss} → {endLocal:HH:mm:ss}";
		}
		else
		{
			DetailTime.Text = $"Started {startLocal:HH:mm:ss}";
		}

		// Error section
		if (!string.IsNullOrEmpty(vm.Error))
		{
			DetailErrorText.Text = vm.Error;
			DetailErrorSection.Visibility = Visibility.Visible;
		}
		else
		{
			DetailErrorSection.Visibility = Visibility.Collapsed;
		}

		// Context chips
		var contextParts = new List<string>();
		// Each chip appears only when its value is set, and the chips are joined with a spaced
		// bar.
		if (!string.IsNullOrEmpty(vm.Task.QueueName))
			contextParts.Add("Queue: " + vm.Task.QueueName);
		if (!string.IsNullOrEmpty(vm.Task.QueueItemKey))
			contextParts.Add("Item: " + vm.Task.QueueItemKey);
		if (vm.Task.WorkerIndex.HasValue)
			contextParts.Add($"Worker #{vm.Task.WorkerIndex}");
		if (!string.IsNullOrEmpty(vm.Task.McpToolName))
			contextParts.Add("Tool: " + vm.Task.McpToolName);
		if (!string.IsNullOrEmpty(vm.Task.TriggerEvent))
			contextParts.Add("Trigger: " + vm.Task.TriggerEvent);
		if (!string.IsNullOrEmpty(vm.Task.TriggerPattern))
			contextParts.Add("Pattern: " + vm.Task.TriggerPattern);

		if (contextParts.Count > 0)
		{
			DetailContext.Text = string.Join("  |  ", contextParts);
			DetailContextSection.Visibility = Visibility.Visible;
		}
		else
		{
			DetailContextSection.Visibility = Visibility.Collapsed;
		}
	}

	private void LoadLogs(TaskViewModel vm)
	{
		_showingLogSearchResults = false;
		List<TaskLogEntry> rawLogs;
		// Running tasks show a copy of their RecentLogs buffer. Other tasks read from the
		// repository, and a null repository gives no entries.
		if (vm.Status == ScriptTaskStatus.Running)
		{
			// Running tasks: show live RecentLogs buffer
			rawLogs = [.. vm.Task.RecentLogs];

			// Subscribe to new live log entries.
			if (_operationalEvents is null)
			{
				_subscribedTask = vm.Task;
				_subscribedTask.LogAdded += OnSelectedTaskLogAdded;
			}
		}
		else
		{
			// Completed tasks: read from durable repository
			rawLogs = TaskLogRepository?.GetByTaskId(vm.Id) ?? [];
		}

		_allLogItems = [.. rawLogs.Select(LogDisplayItem.FromEntry)];
		ApplyFilter();
	}

	private void OnTaskLogAdded(ScriptTaskLogAddedEvent evt)
	{
		// Entries for any task other than the selected one are ignored.
		if (_selectedTaskVm?.Id != evt.TaskId || _showingLogSearchResults)
			return;

		// OccurredAt is converted to UTC here, and FromEntry later shows it in local time.
		AddSelectedTaskLog(new TaskLogEntry
		{
			TaskId = evt.TaskId,
			Level = evt.Level,
			Message = evt.Message,
			Timestamp = evt.OccurredAt.UtcDateTime
		});
	}

	private void OnSelectedTaskLogAdded(TaskLogEntry entry)
	{
		AddSelectedTaskLog(entry);
	}

	private void AddSelectedTaskLog(TaskLogEntry entry)
	{
		// LogAdded fires on a background thread — marshal to UI
		Dispatcher.Invoke(() =>
		{
			var item = LogDisplayItem.FromEntry(entry);
			_allLogItems.Add(item);

			if (PassesFilter(item))
			{
				_logItems.Add(item);
				UpdateLogCount();
				LogListView.ScrollIntoView(item);
			}
		});
	}

	private void UnsubscribeLiveLogs()
	{
		if (_subscribedTask is not null)
		{
			_subscribedTask.LogAdded -= OnSelectedTaskLogAdded;
			_subscribedTask = null;
		}
	}

	private void ShowDetail()
	{
		DetailSplitter.Visibility = Visibility.Visible;
		DetailPanel.Visibility = Visibility.Visible;
		// Opens the detail row at a fixed 200 pixels.
		DetailRow.Height = new GridLength(200);
	}

	private void HideDetail()
	{
		_selectedTaskVm = null;
		DetailSplitter.Visibility = Visibility.Collapsed;
		DetailPanel.Visibility = Visibility.Collapsed;
		DetailRow.Height = new GridLength(0);
		_logItems.Clear();
		_allLogItems.Clear();
	}

	private void RefreshDetailDuration()
	{
		// Only a running selected task needs its header duration refreshed each tick.
		if (_selectedTaskVm is { Status: ScriptTaskStatus.Running })
			DetailDuration.Text = _selectedTaskVm.DurationText;
	}

	private void LevelFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		ApplyFilter();
	}

	private void ApplyFilter()
	{
		_logItems.Clear();
		foreach (var item in _allLogItems)
		{
			if (PassesFilter(item))
				_logItems.Add(item);
		}
		UpdateLogCount();
	}

	private bool PassesFilter(LogDisplayItem item)
	{
		// Index 0 or no selection (-1) shows all levels. Otherwise an entry matches when its Level
		// equals the chosen item's text, ignoring case.
		if (LevelFilter.SelectedIndex <= 0)
			return true;

		var selected = (LevelFilter.SelectedItem as ComboBoxItem)?.Content?.ToString();
		return string.Equals(item.Level, selected, StringComparison.OrdinalIgnoreCase);
	}

	private void UpdateLogCount()
	{
		// Returns quietly when the label has not been created yet.
		if (LogCountLabel is null)
			return;
		// For example, 12 shown out of 40 reads "12 / 40 entries".
		LogCountLabel.Text = _logItems.Count == _allLogItems.Count
			? $"{_logItems.Count} entries"
			: $"{_logItems.Count} / {_allLogItems.Count} entries";
	}

	private void CopyLogs_Click(object sender, RoutedEventArgs e)
	{
		// Copies every loaded entry, not only the filtered ones.
		if (_allLogItems.Count == 0)
			return;

		var lines = new System.Text.StringBuilder();
		foreach (var item in _allLogItems)
			lines.AppendLine($"[{item.TimeText}] [{item.Level}] {item.Message}");

		Clipboard.SetText(lines.ToString());
	}

	private void CopyReport_Click(object sender, RoutedEventArgs e)
	{
		if (_selectedTaskVm is null)
			return;

		var vm = _selectedTaskVm;
		// Dates use the round-trip "o" format, and logs holds every loaded entry whatever the
		// filter.
		var report = new
		{
			taskId = vm.Id,
			name = vm.Name,
			origin = vm.OriginText,
			status = vm.StatusText,
			startTime = vm.StartTime.ToString("o"),
			endTime = vm.EndTime?.ToString("o"),
			duration = vm.DurationText,
			error = vm.Error,
			queueName = vm.Task.QueueName,
			queueItemKey = vm.Task.QueueItemKey,
			workerIndex = vm.Task.WorkerIndex,
			mcpToolName = vm.Task.McpToolName,
			triggerEvent = vm.Task.TriggerEvent,
			triggerPattern = vm.Task.TriggerPattern,
			logs = _allLogItems.Select(l => new { time = l.TimeText, level = l.Level, message = l.Message }).ToArray()
		};

		var json = System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions
		{
			WriteIndented = true
		});
		Clipboard.SetText(json);
	}

	private void ClearCompleted_Click(object sender, RoutedEventArgs e)
	{
		// Clears finished tasks in the manager, then removes every non-running row locally, and
		// hides the detail if the selected task is gone.
		_taskManager?.ClearCompleted();
		var toRemove = _tasks.Where(t => t.Status != ScriptTaskStatus.Running).ToList();
		foreach (var task in toRemove)
			_tasks.Remove(task);
		if (_selectedTaskVm is not null && !_tasks.Any(t => t.Id == _selectedTaskVm.Id))
			HideDetail();
		UpdateSummary();
	}

	private void StopAll_Click(object sender, RoutedEventArgs e)
	{
		_taskManager?.StopAll();
	}

	private void StopTask_Click(object sender, RoutedEventArgs e)
	{
		// Each row's stop button carries its task id in Tag.
		if (sender is Button btn && btn.Tag is string taskId)
			_taskManager?.Stop(taskId);
	}
}

/// <summary>
/// Lightweight display model for log entries in the Task Manager pane.
/// </summary>
public class LogDisplayItem
{
	public string TimeText { get; set; } = "";
	public string Level { get; set; } = "";
	public string Message { get; set; } = "";
	public Brush LevelColor { get; set; } = Brushes.Gray;

	/// <summary>
	/// Frozen in the static constructor so the two brushes can be shared by all items and threads.
	/// </summary>
	private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(211, 47, 47));
	private static readonly Brush WarnBrush = new SolidColorBrush(Color.FromRgb(249, 168, 37));

	static LogDisplayItem()
	{
		ErrorBrush.Freeze();
		WarnBrush.Freeze();
	}

	public static LogDisplayItem FromEntry(TaskLogEntry entry) => new()
	{
		TimeText = entry.Timestamp.ToLocalTime().ToString("HH:mm:ss.fff"),
		Level = entry.Level,
		Message = entry.Message,
		LevelColor = entry.Level switch
		{
			"ERROR" => ErrorBrush,
			"WARN" => WarnBrush,
			"INFO" => Brushes.DodgerBlue,
			_ => Brushes.Gray
		}
	};
}
