using System.ComponentModel;
using System.Windows.Media;
using Talletix.Scripting;

namespace Talletix.Panels;

/// <summary>
/// A row of the Task Manager: one script task with its origin, status and duration as text and
/// colour. UpdateFrom copies a fresh snapshot of the task; RefreshDuration advances the clock of a
/// running task.
/// </summary>
public sealed class TaskViewModel : INotifyPropertyChanged
{
    private static readonly Brush RunningBrush = Frozen(Color.FromRgb(33, 150, 243));
    private static readonly Brush DoneBrush = Frozen(Color.FromRgb(76, 175, 80));
    private static readonly Brush FailedBrush = Frozen(Color.FromRgb(211, 47, 47));
    private static readonly Brush StoppedBrush = Frozen(Color.FromRgb(249, 168, 37));
    private static readonly Brush OriginUserBrush = Frozen(Color.FromRgb(120, 120, 120));
    private static readonly Brush OriginAutoBrush = Frozen(Color.FromRgb(156, 39, 176));

    public TaskViewModel(ScriptTask task) => Task = task;

    public ScriptTask Task { get; private set; }
    public string Id => Task.Id;
    public string Name => Task.Name;
    public ScriptTaskStatus Status => Task.Status;
    public DateTime StartTime => Task.StartTime;
    public DateTime? EndTime => Task.EndTime;
    public string? Error => Task.Error;

    public string OriginText => Task.Origin switch
    {
        ScriptTaskOrigin.QueueProcessor => "Queue",
        ScriptTaskOrigin.ToolCall => "Tool",
        ScriptTaskOrigin.Mcp => "MCP",
        var origin => origin.ToString()
    };

    public Brush OriginColor => Task.Origin == ScriptTaskOrigin.User ? OriginUserBrush : OriginAutoBrush;

    public string StatusText => Task.Status.ToString();

    public Brush StatusColor => Task.Status switch
    {
        ScriptTaskStatus.Queued or ScriptTaskStatus.Running or ScriptTaskStatus.Promised => RunningBrush,
        ScriptTaskStatus.Completed => DoneBrush,
        ScriptTaskStatus.Failed => FailedBrush,
        _ => StoppedBrush
    };

    /// <summary>Elapsed time up to the end, or up to now while the task runs.</summary>
    public string DurationText
    {
        get
        {
            var elapsed = (Task.EndTime ?? DateTime.UtcNow) - Task.StartTime;
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            return elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss")
                : elapsed.TotalMinutes >= 1 ? elapsed.ToString(@"m\:ss")
                : $"{elapsed.TotalSeconds:0.0}s";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void UpdateFrom(ScriptTask task)
    {
        Task = task;
        // An empty name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public void RefreshDuration() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationText)));

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
