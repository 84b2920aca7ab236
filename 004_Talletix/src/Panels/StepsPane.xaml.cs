/*
 * Code-behind for a WPF pane that lists action steps and turns button clicks, menu choices and
 * double-clicks into events for a host; the pane never changes the steps itself. The host supplies
 * the collection through BindSteps, drives the record buttons through SetRecordingState and reads
 * or sets the sequence name. Per-step handlers act on the current list selection and raise nothing
 * when no step is selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Actions;

namespace Talletix.Panels
{
    public partial class StepsPane : UserControl
    {
        public event EventHandler? RecordRequested;
        public event EventHandler? StopRecordRequested;
        public event EventHandler? AddStepRequested;
        public event EventHandler? AddScriptStepRequested;
        public event EventHandler? ClearAllRequested;
        public event EventHandler<ActionStep>? EditStepRequested;
        /// <summary>
        /// Carries the step with its one-based position in the list, not the zero-based
        /// SelectedIndex.
        /// </summary>
        public event EventHandler<(ActionStep Step, int Index)>? EditScriptRequested;
        public event EventHandler<ActionStep>? DuplicateStepRequested;
        public event EventHandler<ActionStep>? DeleteStepRequested;
        public event EventHandler<ActionStep>? MoveUpRequested;
        public event EventHandler<ActionStep>? MoveDownRequested;
        public event EventHandler<ActionStep>? CopyAsLuaRequested;
        public event EventHandler<string>? SaveSequenceRequested;

        public StepsPane()
        {
            InitializeComponent();
        }

        public ListBox StepsList => StepsListView;

        /// <summary>
        /// ItemsSource is assigned only when a different collection is passed, so rebinding the
        /// same one leaves the list alone; edits inside the ObservableCollection reach the list
        /// through its own notifications.
        /// </summary>
        public void BindSteps(ObservableCollection<ActionStep> steps)
        {
            if (StepsListView.ItemsSource != steps)
            {
                StepsListView.ItemsSource = steps;
            }
        }

        /// <summary>
        /// Null when nothing is selected or the selected item is not an ActionStep.
        /// </summary>
        public ActionStep? SelectedStep => StepsListView.SelectedItem as ActionStep;

        /// <summary>
        /// Record and Stop are kept opposite: true disables Record, enables Stop and shows
        /// "Recording..."; false reverses both and clears the text.
        /// </summary>
        public void SetRecordingState(bool isRecording)
        {
            RecordButton.IsEnabled = !isRecording;
            StopRecordButton.IsEnabled = isRecording;
            RecordingStatusText.Text = isRecording ? "Recording..." : "";
        }

        /// <summary>
        /// Reads the text box as typed, without the trimming applied when saving.
        /// </summary>
        public string SequenceName
        {
            get => SequenceNameTextBox.Text;
            set => SequenceNameTextBox.Text = value;
        }

        private void RecordButton_Click(object sender, RoutedEventArgs e) => RecordRequested?.Invoke(this, EventArgs.Empty);
        private void StopRecordButton_Click(object sender, RoutedEventArgs e) => StopRecordRequested?.Invoke(this, EventArgs.Empty);
        private void AddStep_Click(object sender, RoutedEventArgs e) => AddStepRequested?.Invoke(this, EventArgs.Empty);
        private void AddScriptStep_Click(object sender, RoutedEventArgs e) => AddScriptStepRequested?.Invoke(this, EventArgs.Empty);
        private void ClearAll_Click(object sender, RoutedEventArgs e) => ClearAllRequested?.Invoke(this, EventArgs.Empty);

        private void SaveSequence_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed and no event is raised when it is null, empty or whitespace
            // only, e.g. "  Login  " is sent as "Login" while "   " sends nothing.
            var name = SequenceNameTextBox.Text?.Trim();
            if (!string.IsNullOrEmpty(name))
                SaveSequenceRequested?.Invoke(this, name);
        }

        private void StepsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no selection does nothing; script steps go to the script edit
            // event, all others to the general edit event.
            if (SelectedStep == null) return;
            
            if (SelectedStep.Type == ActionStepType.RunScript)
            {
                var index = StepsListView.SelectedIndex + 1;
                EditScriptRequested?.Invoke(this, (SelectedStep, index));
            }
            else
            {
                EditStepRequested?.Invoke(this, SelectedStep);
            }
        }
        
        /// <summary>
        /// Unlike the double-click, this raises the general edit event for any step type, RunScript
        /// included.
        /// </summary>
        private void EditStep_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedStep != null)
                EditStepRequested?.Invoke(this, SelectedStep);
        }
        
        private void EditScript_Click(object sender, RoutedEventArgs e)
        {
            // Only RunScript steps are sent; the index is SelectedIndex + 1, so the third row
            // gives 3.
            if (SelectedStep != null && SelectedStep.Type == ActionStepType.RunScript)
            {
                var index = StepsListView.SelectedIndex + 1;
                EditScriptRequested?.Invoke(this, (SelectedStep, index));
            }
        }
        
        /// <summary>
        /// With no selection the null-conditional comparison is false, so the Edit Script item is
        /// collapsed.
        /// </summary>
        private void StepsListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Show/hide Edit Script based on step type
            EditScriptMenuItem.Visibility = 
                SelectedStep?.Type == ActionStepType.RunScript 
                    ? Visibility.Visible 
                    : Visibility.Collapsed;
        }
        
        /// <summary>
        /// The duplicate, delete, move and copy handlers all pass the selected step to the host and
        /// do nothing without a selection; the host performs the change.
        /// </summary>
        private void DuplicateStep_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedStep != null)
                DuplicateStepRequested?.Invoke(this, SelectedStep);
        }
        
        private void DeleteStep_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedStep != null)
                DeleteStepRequested?.Invoke(this, SelectedStep);
        }
        
        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedStep != null)
                MoveUpRequested?.Invoke(this, SelectedStep);
        }
        
        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedStep != null)
                MoveDownRequested?.Invoke(this, SelectedStep);
        }
        
        private void CopyAsLua_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedStep != null)
                CopyAsLuaRequested?.Invoke(this, SelectedStep);
        }
    }
}
