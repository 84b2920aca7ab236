using System.Windows;
using Talletix.Models;

namespace Talletix.Panels;

/// <summary>
/// The card of a running tour: it shows one step at a time beside the step's target (a pane by
/// ContentId, or a named element of the main window), with Back, Next and the step's action.
/// Next on the last step completes the tour; Close ends it without completing.
/// </summary>
public partial class TourOverlay : Window
{
    private TourDefinition? _tour;
    private int _index;

    public Func<string, FrameworkElement?>? GetPaneContent { get; set; }
    public Action<string>? EnsurePaneVisible { get; set; }
    public Func<string, FrameworkElement?>? FindElementByName { get; set; }

    /// <summary>Raised when the user steps past the last card.</summary>
    public event EventHandler? TourCompleted;

    public TourOverlay()
    {
        InitializeComponent();
    }

    public void StartTour(TourDefinition tour)
    {
        _tour = tour;
        _index = 0;
        if (tour.Steps.Count == 0) return;
        Show();
        ShowStep();
    }

    private void ShowStep()
    {
        var step = _tour!.Steps[_index];
        StepCounter.Text = $"{_tour.Title} · {_index + 1} of {_tour.Steps.Count}";
        StepTitle.Text = step.Title;
        StepBody.Text = step.Body;
        BackButton.IsEnabled = _index > 0;
        NextButton.Content = _index == _tour.Steps.Count - 1 ? "Finish" : "Next";
        ActionButton.Visibility = step.OnAction != null && !string.IsNullOrEmpty(step.ActionLabel) ? Visibility.Visible : Visibility.Collapsed;
        ActionButton.Content = step.ActionLabel;

        if (step.EnsureVisible && step.TargetContentId != null)
            EnsurePaneVisible?.Invoke(step.TargetContentId);
        var target = step.TargetContentId != null ? GetPaneContent?.Invoke(step.TargetContentId)
            : step.TargetElementName != null ? FindElementByName?.Invoke(step.TargetElementName) : null;
        Dispatcher.BeginInvoke(new Action(() => PlaceBeside(target, step.PreferredPosition)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Puts the card on the preferred side of the target, or centred over the owner without one.</summary>
    private void PlaceBeside(FrameworkElement? target, HintPosition position)
    {
        if (target == null || !target.IsVisible || PresentationSource.FromVisual(target) == null)
        {
            if (Owner != null)
            {
                Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
                Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
            }
            return;
        }
        var topLeft = target.PointToScreen(new Point(0, 0));
        var source = PresentationSource.FromVisual(target)!.CompositionTarget!.TransformFromDevice;
        var origin = source.Transform(topLeft);
        (Left, Top) = position switch
        {
            HintPosition.Left => (origin.X - ActualWidth - 8, origin.Y),
            HintPosition.Top => (origin.X, origin.Y - ActualHeight - 8),
            HintPosition.Bottom => (origin.X, origin.Y + target.ActualHeight + 8),
            _ => (origin.X + target.ActualWidth + 8, origin.Y),
        };
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_tour == null) return;
        if (_index < _tour.Steps.Count - 1)
        {
            _index++;
            ShowStep();
            return;
        }
        TourCompleted?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_tour == null || _index == 0) return;
        _index--;
        ShowStep();
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        _tour?.Steps[_index].OnAction?.Invoke();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
