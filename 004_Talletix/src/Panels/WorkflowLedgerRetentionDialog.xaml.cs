/*
 * A modal window that collects pruning options; Preview validates the day count, records the days
 * and workflow name, and closes with DialogResult true. The caller reads the properties only after
 * ShowDialog returns true, while the two checkbox flags are read live from the controls.
 */
using System.Windows;

namespace Talletix.Panels
{
    public partial class WorkflowLedgerRetentionDialog : Window
    {
        /// <summary>
        /// Set only when Preview accepts the input, and then always positive.
        /// </summary>
        public int OlderThanDays { get; private set; }
        public string? WorkflowName { get; private set; }
        public bool IncludeStandaloneTerminalItems => IncludeStandaloneCheckBox.IsChecked == true;
        public bool Vacuum => VacuumCheckBox.IsChecked == true;

        public WorkflowLedgerRetentionDialog(string? defaultWorkflowName)
        {
            InitializeComponent();
            WorkflowNameTextBox.Text = defaultWorkflowName ?? "";
            Loaded += (_, _) => DaysTextBox.Focus();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            // Input such as "0", "-5", "1.5" or "abc" is rejected and the dialog stays open.
            if (!int.TryParse(DaysTextBox.Text.Trim(), out var days) || days <= 0)
            {
                ErrorText.Text = "Older than days must be a positive whole number.";
                DaysTextBox.Focus();
                return;
            }

            OlderThanDays = days;
            // Blank text becomes null; other text is trimmed.
            WorkflowName = string.IsNullOrWhiteSpace(WorkflowNameTextBox.Text) ? null : WorkflowNameTextBox.Text.Trim();
            DialogResult = true;
            Close();
        }
    }
}
