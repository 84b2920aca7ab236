using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Talletix.Actions;

namespace Talletix.ViewModels;

/// <summary>
/// Tracks the playback state of an individual step.
/// </summary>
public class StepPlaybackAttempt : INotifyPropertyChanged
{
    /// <summary>
    /// Defaults to the first enum member until a setter or Reset assigns Pending or another status.
    /// </summary>
    private AttemptStatus _status;
    private string? _statusMessage;
    private string? _errorMessage;
    private string? _errorDetails;
    private int? _progressPercent;
    private string? _progressText;
    /// <summary>
    /// Starts at 1 so a fresh attempt is not reported as a retry; Reset restores this value.
    /// </summary>
    private int _attemptNumber = 1;
    private bool _isBreakpoint;
    private DateTime? _startedAt;
    private DateTime? _completedAt;
    /// <summary>
    /// Elapsed reads this stopwatch rather than subtracting StartedAt from CompletedAt, so
    /// wall-clock changes cannot make the duration negative.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _stopwatch = new();

    /// <summary>
    /// Initializes a new step playback attempt.
    /// </summary>
    public StepPlaybackAttempt(ActionStep step, int stepIndex)
    {
        // A null step is rejected here because almost every display property dereferences Step
        // without a null check.
        Step = step ?? throw new ArgumentNullException(nameof(step));
        StepIndex = stepIndex;
    }

    /// <summary>
    /// Gets the step being played.
    /// </summary>
    public ActionStep Step { get; }

    /// <summary>
    /// Gets the step index.
    /// </summary>
    public int StepIndex { get; private set; }

    /// <summary>
    /// Updates the step index. Used when the underlying content collection is reordered.
    /// </summary>
    public void UpdateIndex(int newIndex)
    {
        if (StepIndex != newIndex)
        {
            // TooltipText is raised too, because its first line prints StepIndex + 1. StepNumber
            // also depends on the index but is not raised here.
            StepIndex = newIndex;
            OnPropertyChanged(nameof(StepIndex));
            OnPropertyChanged(nameof(TooltipText));
        }
    }

    /// <summary>
    /// Gets the attempt number (1 = first attempt).
    /// </summary>
    public int AttemptNumber
    {
        get => _attemptNumber;
        private set
        {
            // The guard keeps Reset from raising IsRetry when the attempt number is already 1.
            if (_attemptNumber != value)
            {
                _attemptNumber = value;
                OnPropertyChanged(nameof(AttemptNumber));
                OnPropertyChanged(nameof(IsRetry));
            }
        }
    }

    /// <summary>
    /// Gets or sets whether this step is a breakpoint.
    /// </summary>
    public bool IsBreakpoint
    {
        get => _isBreakpoint;
        set
        {
            if (_isBreakpoint != value)
            {
                _isBreakpoint = value;
                OnPropertyChanged(nameof(IsBreakpoint));
                // BorderBrush is computed from IsBreakpoint, so bindings to it must be told to
                // refresh.
                OnPropertyChanged(nameof(BorderBrush));
            }
        }
    }

    /// <summary>
    /// Gets when the step started executing.
    /// </summary>
    public DateTime? StartedAt
    {
        get => _startedAt;
        private set
        {
            // This setter has no equality guard, so Reset raises the notification even when the
            // value is already null.
            _startedAt = value;
            OnPropertyChanged(nameof(StartedAt));
            OnPropertyChanged(nameof(StartedAtText));
        }
    }

    /// <summary>
    /// Gets or sets when the step completed.
    /// </summary>
    public DateTime? CompletedAt
    {
        get => _completedAt;
        set
        {
            _completedAt = value;
            OnPropertyChanged(nameof(CompletedAt));
            OnPropertyChanged(nameof(CompletedAtText));
            // Elapsed is raised with CompletedAt because a running stopwatch is not observable;
            // the UI refreshes the duration only when the completion time is set. While a step
            // runs, ElapsedText stays stale unless something else re-reads it.
            OnPropertyChanged(nameof(Elapsed));
            OnPropertyChanged(nameof(ElapsedText));
        }
    }

    /// <summary>
    /// Gets the elapsed time for this step attempt.
    /// Uses Stopwatch internally which guarantees monotonic, non-negative time regardless of timezone changes.
    /// </summary>
    public TimeSpan Elapsed => _stopwatch.Elapsed;

    /// <summary>
    /// Gets the elapsed time formatted for display.
    /// </summary>
    public string ElapsedText
    {
        get
        {
            var elapsed = Elapsed;
            // The switch to seconds happens at 1 s: 999 ms shows as "999ms", and 1 234 ms shows as
            // "1.2s".
            return elapsed.TotalSeconds >= 1
                ? $"{elapsed.TotalSeconds:F1}s"
                : $"{elapsed.TotalMilliseconds:F0}ms";
        }
    }

    /// <summary>
    /// Gets or sets the attempt status.
    /// </summary>
    public AttemptStatus Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
                // Every property derived from Status is raised here; a new derived property must
                // be added to this list or its bindings will go stale.
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsComplete));
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(StatusIcon));
                OnPropertyChanged(nameof(RowBackground));
                OnPropertyChanged(nameof(StatusIndicator));
            }
        }
    }

    /// <summary>
    /// Gets or sets the status message.
    /// </summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (_statusMessage != value)
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }
    }

    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
                // HasError is computed only from Status, so this notification causes a re-read but
                // does not change its value.
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    /// <summary>
    /// Gets or sets the error details (stack trace, etc.).
    /// </summary>
    public string? ErrorDetails
    {
        get => _errorDetails;
        set
        {
            if (_errorDetails != value)
            {
                _errorDetails = value;
                OnPropertyChanged(nameof(ErrorDetails));
            }
        }
    }

    /// <summary>
    /// Gets or sets the progress percentage (0-100).
    /// Null indicates indeterminate progress.
    /// </summary>
    public int? ProgressPercent
    {
        get => _progressPercent;
        set
        {
            if (_progressPercent != value)
            {
                _progressPercent = value;
                OnPropertyChanged(nameof(ProgressPercent));
                // HasProgress is true for any value, including 0, and false only for null
                // (indeterminate).
                OnPropertyChanged(nameof(HasProgress));
            }
        }
    }

    /// <summary>
    /// Gets or sets the progress text.
    /// </summary>
    public string? ProgressText
    {
        get => _progressText;
        set
        {
            if (_progressText != value)
            {
                _progressText = value;
                OnPropertyChanged(nameof(ProgressText));
            }
        }
    }

    /// <summary>
    /// Gets whether progress is being reported.
    /// </summary>
    public bool HasProgress => ProgressPercent.HasValue;

    /// <summary>
    /// Gets whether there was an error.
    /// </summary>
    public bool HasError => Status == AttemptStatus.Failed;

    /// <summary>
    /// Gets whether the step is complete (succeeded or skipped).
    /// </summary>
    public bool IsComplete => Status == AttemptStatus.Succeeded || Status == AttemptStatus.Skipped;

    /// <summary>
    /// Gets whether this is a retry attempt.
    /// </summary>
    public bool IsRetry => AttemptNumber > 1;

    /// <summary>
    /// Gets the display name for UI (truncated if needed).
    /// </summary>
    public string DisplayName
    {
        get
        {
            // The selector falls back to Value, then Key. An empty but non-null Selector is not
            // skipped, so the fallback applies only to null.
            var selector = Step.Selector ?? Step.Value ?? Step.Key ?? "";
            // This is truncated to 40 characters in total: 37 characters plus "..."; a
            // 41-character selector becomes 37 + 3.
            if (selector.Length > 40)
                selector = selector[..37] + "...";
            // When all three fields are null or empty, only the step type is shown.
            return string.IsNullOrEmpty(selector) ? Step.Type.ToString() : $"{Step.Type}: {selector}";
        }
    }

    /// <summary>
    /// Gets the tooltip text for the step.
    /// </summary>
    public string TooltipText
    {
        get
        {
            // StepIndex is zero-based, so it is shown one higher here for users.
            var lines = new List<string>
            {
                $"Step {StepIndex + 1}: {Step.Type}",
                $"Status: {Status}",
            };

            if (!string.IsNullOrEmpty(Step.Selector))
                lines.Add($"Selector: {Step.Selector} ({Step.SelectorType})");

            if (!string.IsNullOrEmpty(Step.Value))
                lines.Add($"Value: {Step.Value}");

            // The error line appears only in the Failed state; an ErrorMessage set under another
            // status is not shown.
            if (HasError)
                lines.Add($"Error: {ErrorMessage}");

            if (IsRetry)
                lines.Add($"Attempt: {AttemptNumber}");

            if (IsBreakpoint)
                lines.Add("(Breakpoint)");

            return string.Join("\n", lines);
        }
    }

    #region Color Coding (Badge Dot - no background, just the colored dot)

    /// <summary>
    /// Gets the status color for the badge dot indicator only.
    /// </summary>
    public Brush StatusColor => Status switch
    {
        AttemptStatus.Pending => new SolidColorBrush(Color.FromRgb(200, 200, 200)),   // Gray
        AttemptStatus.Running => new SolidColorBrush(Color.FromRgb(66, 133, 244)),   // Google Blue
        AttemptStatus.Succeeded => new SolidColorBrush(Color.FromRgb(52, 168, 83)), // Google Green
        AttemptStatus.Failed => new SolidColorBrush(Color.FromRgb(234, 67, 53)),   // Google Red
        AttemptStatus.Skipped => new SolidColorBrush(Color.FromRgb(251, 188, 4)),   // Google Yellow
        _ => new SolidColorBrush(Color.FromRgb(200, 200, 200))
    };

    /// <summary>
    /// Gets the status icon.
    /// </summary>
    public string StatusIcon => Status switch
    {
        AttemptStatus.Pending => "○",      // Empty circle
        AttemptStatus.Running => "▶",      // Play arrow
        AttemptStatus.Succeeded => "■",    // Square (different from type flag)
        AttemptStatus.Failed => "✗",       // X mark (for failed, overrides flag)
        AttemptStatus.Skipped => "○",      // Empty circle
        _ => "○"
    };

    #endregion

    #region Color Coding (For Hosting LLM - Borders, Background, Status Indicators)

    /// <summary>
    /// Gets the border brush - red border for breakpoints, clear otherwise.
    /// </summary>
    public Brush BorderBrush => IsBreakpoint
        ? new SolidColorBrush(Color.FromRgb(234, 67, 53))  // Red for breakpoint
        : new SolidColorBrush(Colors.Transparent);          // Clear otherwise

    /// <summary>
    /// Gets the background brush for step attempts.
    /// Failed, running and succeeded steps get colored backgrounds; all others are transparent.
    /// </summary>
    public Brush RowBackground => Status switch
    {
        AttemptStatus.Failed => new SolidColorBrush(Color.FromRgb(255, 235, 235)),   // Red - failure
        AttemptStatus.Running => new SolidColorBrush(Color.FromRgb(232, 243, 255)),  // Light blue - in progress
        AttemptStatus.Succeeded => new SolidColorBrush(Color.FromRgb(235, 255, 235)), // Light green - success
        _ => new SolidColorBrush(Colors.Transparent)
    };

    /// <summary>
    /// Gets the compact display string (Type + Selector in monospace style).
    /// </summary>
    public string CompactDisplay
    {
        get
        {
            var type = Step.Type.ToString();
            var selector = SelectorShort;
            return $"{type}  {selector}";
        }
    }

    /// <summary>
    /// Gets the short selector display (truncated).
    /// </summary>
    public string SelectorShort
    {
        get
        {
            var selector = Step.Selector ?? Step.Value ?? Step.Key ?? "";
            // Same fallback chain as DisplayName, with a tighter limit of 25 characters: 22
            // characters plus "...".
            return selector.Length > 25 ? selector[..22] + "..." : selector;
        }
    }

    /// <summary>
    /// Gets the full selector text (not truncated) for expandable display.
    /// </summary>
    public string SelectorFull
    {
        get
        {
            // The selector type is printed even when the shown text came from Value or Key, and it
            // defaults to "css" when SelectorType is null.
            var selector = Step.Selector ?? Step.Value ?? Step.Key ?? "";
            if (string.IsNullOrEmpty(selector))
                return "(none)";
            var selectorType = Step.SelectorType ?? "css";
            return $"{selector} ({selectorType.ToUpperInvariant()})";
        }
    }

    /// <summary>
    /// Gets formatted start time for display.
    /// </summary>
    public string StartedAtText => StartedAt?.ToString("HH:mm:ss.fff") ?? "-";

    /// <summary>
    /// Gets formatted completion time for display.
    /// </summary>
    public string CompletedAtText => CompletedAt?.ToString("HH:mm:ss.fff") ?? "-";

    /// <summary>
    /// Gets the 1-based step number for display.
    /// </summary>
    public int StepNumber => StepIndex + 1;

    /// <summary>
    /// Gets the status indicator symbol for the right column (space-efficient).
    /// Empty string if no special status needed.
    /// </summary>
    public string StatusIndicator => Status switch
    {
        AttemptStatus.Failed => "⚠",       // Warning
        AttemptStatus.Skipped => "→",      // Skipped
        _ => ""                            // No indicator for normal states
    };

    /// <summary>
    /// Gets the timeout in milliseconds for display.
    /// </summary>
    public string TimeoutText => Step.TimeoutMs > 0
        ? $"{Step.TimeoutMs}ms"
        : "-";

    #endregion

    #region Run Script Display

    /// <summary>
    /// Gets whether this is a RunScript step.
    /// </summary>
    public bool IsRunScriptStep => Step.Type == ActionStepType.RunScript;

    /// <summary>
    /// Gets the script source code of the step.
    /// </summary>
    public string? ScriptSource => Step.Script;

    /// <summary>
    /// Gets whether this step has script content to display.
    /// </summary>
    public bool HasScript => !string.IsNullOrEmpty(Step.Script);

    /// <summary>
    /// Gets the script language display string.
    /// </summary>
    public string ScriptLanguageDisplay => Step.ScriptLanguage.ToString();

    /// <summary>
    /// Gets a preview of the script (first few lines).
    /// </summary>
    public string ScriptPreview
    {
        get
        {
            if (string.IsNullOrEmpty(Step.Script))
                return "(no script)";

            // The script is split on '\n' only, so a trailing '\r' from CRLF text stays in each
            // line. The preview keeps 5 lines: a 7-line script shows lines 1–5 followed by "...".
            var lines = Step.Script.Split('\n');
            var preview = string.Join("\n", lines.Take(5));
            if (lines.Length > 5)
                preview += "\n...";
            return preview;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Marks the step as starting execution.
    /// </summary>
    public void StartTimer()
    {
        // StartedAt is a wall-clock time for display only; the duration comes from the stopwatch,
        // which Restart zeroes so each retry is timed on its own.
        StartedAt = DateTime.Now;
        _stopwatch.Restart();
    }

    /// <summary>
    /// Marks the step as complete.
    /// </summary>
    public void StopTimer()
    {
        // The stopwatch is stopped before CompletedAt is set, because that setter raises Elapsed
        // and ElapsedText and they should read the final value.
        _stopwatch.Stop();
        CompletedAt = DateTime.Now;
    }

    /// <summary>
    /// Increments the attempt number for retries.
    /// </summary>
    public void IncrementAttempt()
    {
        // This goes through the private setter so that AttemptNumber and IsRetry are notified.
        AttemptNumber++;
    }

    /// <summary>
    /// Resets the attempt for re-execution.
    /// </summary>
    public void Reset()
    {
        Status = AttemptStatus.Pending;
        StatusMessage = null;
        ErrorMessage = null;
        ErrorDetails = null;
        ProgressPercent = null;
        ProgressText = null;
        // Passing through the setters raises all dependent notifications. IsBreakpoint is
        // deliberately left unchanged across resets.
        AttemptNumber = 1;
        StartedAt = null;
        CompletedAt = null;
        // The stopwatch is reset last; the CompletedAt notification above still reports the old
        // elapsed time until the next read.
        _stopwatch.Reset();
    }

    #endregion

    #region INotifyPropertyChanged

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event for the specified property.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The event is raised on the calling thread; WPF marshals PropertyChanged for scalar
        // bindings.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
