/*
 * Holds the display state of one step segment for WPF binding: an index, description, status and
 * selection flag, from which brushes, an icon and text are computed on each read. Setting Status
 * or IsSelected also raises change notices for the computed properties that depend on them, so
 * bound views refresh together.
 */
namespace Talletix.Panels
{
    /// <summary>
    /// ViewModel for a step segment in the task bar.
    /// </summary>
    public class StepSegmentViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private StepSegmentStatus _status;
        private bool _isSelected;

        public int Index { get; set; }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); }
        }

        public StepSegmentStatus Status
        {
            get => _status;
            // StatusColor and StatusIcon are computed from Status, so their notices are raised
            // here; without them bound views would keep the old color and icon.
            set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusColor)); OnPropertyChanged(nameof(StatusIcon)); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            // BorderBrush depends on IsSelected, so it is notified alongside.
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); OnPropertyChanged(nameof(BorderBrush)); }
        }

        /// <summary>
        /// A new brush is created on every read; any status outside the five listed falls back to
        /// light gray.
        /// </summary>
        public System.Windows.Media.Brush StatusColor => Status switch
        {
            StepSegmentStatus.Pending => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
            StepSegmentStatus.Running => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0)),
            StepSegmentStatus.Success => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80)),
            StepSegmentStatus.Failed => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54)),
            StepSegmentStatus.Skipped => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 235, 59)),
            _ => System.Windows.Media.Brushes.LightGray
        };

        public System.Windows.Media.Brush BorderBrush => IsSelected
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 150, 243))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 180, 180));

        public string StatusIcon => Status switch
        {
            StepSegmentStatus.Pending => "",
            StepSegmentStatus.Running => "●",
            StepSegmentStatus.Success => "✓",
            StepSegmentStatus.Failed => "✗",
            StepSegmentStatus.Skipped => "→",
            _ => ""
        };

        /// <summary>
        /// Index is zero-based while the label is one-based: Index 0 shows "1".
        /// </summary>
        public string DisplayText => $"{Index + 1}";

        /// <summary>
        /// A null Description shows as "No description", e.g. Index 2 with status Failed reads
        /// "Step 3: No description" then "Status: Failed" on a second line.
        /// </summary>
        public string TooltipText => $"Step {Index + 1}: {Description ?? "No description"}\nStatus: {Status}";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        private string _description = "";

        public string StepId { get; set; } = "";
    }
}
