/*
 * A WPF control that edits one ActionStep in place. EditStep hands it a step, LoadStep copies the
 * step's fields into the controls, and UpdateVisibility shows only the fields the chosen step type
 * uses. Save runs ValidateInput, then ApplyToStep writes the controls back into that same step
 * object, closes the editor and raises SaveRequested. Initialize supplies the script executor, an
 * optional element picker, the sequences to choose from and an optional input service, and the
 * picker and test paths need it to have run. Test builds a separate step from the controls and
 * runs it either through the input service or through an embedded JavaScript action player.
 */
using System.Windows;
using System.Windows.Controls;
using Talletix.Actions;
using Talletix.Input;
using Newtonsoft.Json;

namespace Talletix.Panels
{
    using Talletix.Scripting;
    using Talletix.Scripting.Contracts;

    /// <summary>
    /// A panel for editing action steps
    /// </summary>
    public partial class StepEditorPanel : UserControl
    {
        /// <summary>
        /// Declared non-nullable but holds nothing until Initialize assigns it. The test paths
        /// check it for null before use.
        /// </summary>
        private IScriptExecutor _scriptExecutor;
        /// <summary>
        /// Optional. When it is null, the Pick button shows a warning and Select Parent does
        /// nothing.
        /// </summary>
        private IPickerProvider? _pickerProvider;
        /// <summary>
        /// Needed only to test Click, EnterText and PressKey steps. Without it those tests throw,
        /// and the exception ends up in the test error message box.
        /// </summary>
        private Talletix.Input.IWebViewInputService? _inputService;
        /// <summary>
        /// The caller's own step instance, not a copy, so ApplyToStep changes the object the caller
        /// holds. It is null while the editor is closed, and Save and Test then do nothing.
        /// </summary>
        private ActionStep? _step;
        /// <summary>
        /// Tells the Pick button whether to enable or disable pick mode. Close, the selection
        /// handler and the button itself reset it.
        /// </summary>
        private bool _pickerModeActive;
        /// <summary>
        /// Handed back in StepEditorSaveEventArgs so the host can tell an added step from an edited
        /// one.
        /// </summary>
        private bool _isNewStep;
        /// <summary>
        /// Starts as an empty array so the sequence combo box never binds to null.
        /// </summary>
        private IReadOnlyList<ActionSequence> _availableSequences = Array.Empty<ActionSequence>();

        /// <summary>
        /// Event raised when user saves the step
        /// </summary>
        public event EventHandler<StepEditorSaveEventArgs>? SaveRequested;

        /// <summary>
        /// Event raised when user cancels editing
        /// </summary>
        public event EventHandler? CancelRequested;

        /// <summary>
        /// Gets the current step being edited
        /// </summary>
        public ActionStep? Step => _step;

        /// <summary>
        /// Gets whether this is a new step being added
        /// </summary>
        public bool IsNewStep => _isNewStep;

        /// <summary>
        /// Creates a new action step editor panel
        /// </summary>
        public StepEditorPanel()
        {
            // Must run first, because InitializeStepTypes fills StepTypeComboBox, which only
            // exists once the XAML has loaded.
            InitializeComponent();
            InitializeStepTypes();
        }

        /// <summary>
        /// Initializes the editor with a script executor and picker provider
        /// </summary>
        public void Initialize(IScriptExecutor scriptExecutor, IPickerProvider? pickerProvider, IReadOnlyList<ActionSequence> availableSequences, Talletix.Input.IWebViewInputService? inputService = null)
        {
            // Nothing here is validated. A null executor is only caught later, when a test runs.
            _scriptExecutor = scriptExecutor;
            _pickerProvider = pickerProvider;
            _inputService = inputService;
            // A null list becomes an empty array. LoadStep later selects from these items by
            // SelectedValue.
            _availableSequences = availableSequences ?? Array.Empty<ActionSequence>();
            SequenceIdComboBox.ItemsSource = _availableSequences;

            // Subscribe to picker events
            if (_pickerProvider != null)
            {
                // One handler is added per Initialize call, and this class never removes it.
                _pickerProvider.PickerElementSelected += OnPickerElementSelected;
            }
        }

        /// <summary>
        /// Opens the editor for editing an existing step
        /// </summary>
        public void EditStep(ActionStep step, bool isNew = false)
        {
            // A null step is replaced by a fresh ActionStep, so the form opens with that type's
            // default values.
            _step = step ?? new ActionStep();
            _isNewStep = isNew;
            this.HeaderText.Text = isNew ? "Add Step" : "Edit Step";
            // The overlay covers the form while no step is loaded, and Close shows it again.
            this.NoStepOverlay.Visibility = Visibility.Collapsed;

            // Must follow the assignment of _step, because LoadStep returns early when _step is
            // null.
            LoadStep();
        }

        /// <summary>
        /// Closes the editor without saving
        /// </summary>
        public void Close()
        {
            // Disable picker mode if active
            if (_pickerModeActive && _pickerProvider != null)
            {
                // Not awaited, so Close returns at once and any exception from disabling is not
                // observed here.
                _ = _pickerProvider.DisablePickerModeAsync();
                _pickerModeActive = false;
                PickElementButton.Content = "Pick";
            }

            // Clearing the step makes Save and Test no-ops until EditStep runs again.
            // SaveButton_Click therefore keeps its own reference before calling Close.
            _step = null;
            this.NoStepOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Pick mode is turned off before the selection is used. The control updates go through
        /// Dispatcher.Invoke so they run on the control's thread, whichever thread raised the
        /// event.
        /// </summary>
        private async void OnPickerElementSelected(object? sender, global::PickerSelectionEventArgs e)
        {
            // Disable picker mode FIRST before any UI updates
            if (_pickerModeActive && _pickerProvider != null)
            {
                // Failures are swallowed so that a failed disable still lets the selection fill
                // the box. The flag is reset either way.
                try
                {
                    await _pickerProvider.DisablePickerModeAsync();
                }
                catch
                {
                    // Ignore errors disabling picker mode
                }
                _pickerModeActive = false;
            }

            // Then update UI on the dispatcher thread
            Dispatcher.Invoke(() =>
            {
                // The selector type checked right now decides which field of the selection is
                // copied.
                var selectorType = GetSelectedSelectorType();

                // For xpath and css, update the TextBox with the respective field
                switch (selectorType)
                {
                    // Example: with Text Contains checked, a selection whose text is "  Submit "
                    // fills the box with "Submit", and null text gives an empty box. Any type
                    // other than css and the two text types takes the Xpath field.
                    case "css":
                        SelectorTextBox.Text = e.CssSelector;
                        break;
                    case "text":
                    case "text-contains":
                        SelectorTextBox.Text = (e.Text?.Trim() ?? "");
                        break;
                    default: // xpath
                        SelectorTextBox.Text = e.Xpath;
                        break;
                }
                // Select Parent is enabled only when the element has a parent and the selector is
                // xpath or css. A text selector leaves it disabled.
                SelectParentButton.IsEnabled = e.HasParent && (selectorType == "xpath" || selectorType == "css");
                // The label is reset even if pick mode was already off when the event arrived.
                PickElementButton.Content = "Pick";
            });
        }

        /// <summary>
        /// Toggles pick mode in the page.
        /// </summary>
        private async void PickElementButton_Click(object sender, RoutedEventArgs e)
        {
            if (_pickerProvider == null)
            {
                MessageBox.Show("Element picker is not available.", "Picker Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The flag and label are set after the await, so when the call throws they stay as
            // they were and only the error box appears.
            try
            {
                if (!_pickerModeActive)
                {
                    // Enable picker mode
                    await _pickerProvider.EnablePickerModeAsync();
                    _pickerModeActive = true;
                    PickElementButton.Content = "Picking...";
                    // Disabled while picking. The selection handler re-enables it when the picked
                    // element has a parent.
                    SelectParentButton.IsEnabled = false;
                }
                else
                {
                    // Disable picker mode
                    await _pickerProvider.DisablePickerModeAsync();
                    _pickerModeActive = false;
                    PickElementButton.Content = "Pick";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Picker error: {ex.Message}", "Picker Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void SelectParentButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a picker provider this returns silently, unlike the Pick button, which
            // warns.
            if (_pickerProvider == null) return;

            try
            {
                // Errors are reported in a message box rather than thrown, because this is an
                // async void handler.
                await _pickerProvider.SelectParentAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error selecting parent: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The combo box holds the enum values themselves, in declaration order, not strings.
        /// LoadStep selects by value and UpdateVisibility and ValidateInput cast or pattern-match
        /// back to ActionStepType.
        /// </summary>
        private void InitializeStepTypes()
        {
            StepTypeComboBox.Items.Clear();
            foreach (ActionStepType type in Enum.GetValues(typeof(ActionStepType)))
            {
                StepTypeComboBox.Items.Add(type);
            }
        }

        /// <summary>
        /// Copies _step into the controls. Fields the current step type does not use are loaded
        /// too, so switching type in the form keeps their values.
        /// </summary>
        private void LoadStep()
        {
            if (_step == null) return;

            // Step type
            StepTypeComboBox.SelectedItem = _step.Type;

            // Selector type
            var selectorType = _step.SelectorType ?? "text-contains";
            // A null or unknown selector type checks Text Contains. Example: a stored "id" shows
            // as Text Contains, and saving writes "text-contains" back, because ApplyToStep reads
            // the radio buttons.
            switch (selectorType)
            {
                case "text-contains":
                    SelectorTypeTextContains.IsChecked = true;
                    break;
                case "text":
                    SelectorTypeText.IsChecked = true;
                    break;
                case "css":
                    SelectorTypeCss.IsChecked = true;
                    break;
                case "xpath":
                    SelectorTypeXpath.IsChecked = true;
                    break;
                default:
                    SelectorTypeTextContains.IsChecked = true;
                    break;
            }

            // Other fields
            SelectorTextBox.Text = _step.Selector ?? "";
            ValueTextBox.Text = _step.Value ?? "";
            DescriptionTextBox.Text = _step.Description ?? "";
            TimeoutTextBox.Text = _step.TimeoutMs.ToString();
            ExpectedTextTextBox.Text = _step.ExpectedText ?? "";
            ExpectedCountTextBox.Text = _step.ExpectedCount.ToString();
            OptionalCheckBox.IsChecked = _step.Optional;
            // A stored value of 0 or below shows "100", so saving such a step writes 100.
            MaxIterationsTextBox.Text = _step.MaxIterations > 0 ? _step.MaxIterations.ToString() : "100";
            // An empty variable name shows "item", which also keeps ForEach validation from
            // failing on a blank name.
            IterationVarTextBox.Text = !string.IsNullOrEmpty(_step.IterationVariableName) ? _step.IterationVariableName : "item";

            // Key selection
            if (!string.IsNullOrEmpty(_step.Key))
            {
                // Matches on the item's text. If the key is empty or no item matches, the combo
                // box keeps whatever it showed before, and ApplyToStep saves that.
                foreach (ComboBoxItem item in KeyComboBox.Items)
                {
                    if (item.Content.ToString() == _step.Key)
                    {
                        KeyComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            // === RunSequence fields ===
            MatchByUrlCheckBox.IsChecked = _step.MatchByUrl;
            
            // Set sequence type filter dropdown
            SequenceTypeFilterComboBox.SelectedItem = null;
            // The filter was cleared just before, so a step without a filter does not inherit the
            // previous step's choice. Items are matched against the enum name.
            if (_step.SequenceTypeFilter.HasValue)
            {
                var filterValue = _step.SequenceTypeFilter.Value.ToString();
                foreach (ComboBoxItem item in SequenceTypeFilterComboBox.Items)
                {
                    if (item.Content.ToString() == filterValue)
                    {
                        SequenceTypeFilterComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            
            // Set sequence to run dropdown
            SequenceIdComboBox.SelectedItem = null;
            // Selected by id through SelectedValue. An id that is not among the available
            // sequences leaves nothing selected, and saving then stores null.
            if (!string.IsNullOrEmpty(_step.SequenceId))
            {
                SequenceIdComboBox.SelectedValue = _step.SequenceId;
            }

            // Called explicitly because re-selecting the same step type raises no
            // SelectionChanged, and the MatchByUrl state also affects what is shown.
            UpdateVisibility();
        }

        private void StepTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateVisibility();
        }

        private void SelectorType_Changed(object sender, RoutedEventArgs e)
        {
            // Guards against the handler running before these named controls exist, such as while
            // the XAML is still loading.
            if (SelectorLabel == null || SelectParentButton == null) return;
            
            var selectorType = GetSelectedSelectorType();
            var isTextType = selectorType == "text" || selectorType == "text-contains";
            SelectorLabel.Text = isTextType ? "Text to Match" : "Selector";
            // UpdateVisibility also sets this button's visibility, making it visible for every
            // step type that needs a selector, so whichever of the two ran last decides.
            SelectParentButton.Visibility = isTextType ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Checked in a fixed order, and text-contains is returned when nothing is checked. The
        /// null-conditional access covers calls made before the controls exist.
        /// </summary>
        private string GetSelectedSelectorType()
        {
            if (SelectorTypeTextContains?.IsChecked == true) return "text-contains";
            if (SelectorTypeText?.IsChecked == true) return "text";
            if (SelectorTypeCss?.IsChecked == true) return "css";
            if (SelectorTypeXpath?.IsChecked == true) return "xpath";
            return "text-contains";
        }

        /// <summary>
        /// Returns early while no step type is selected, leaving visibility unchanged.
        /// </summary>
        private void UpdateVisibility()
        {
            if (StepTypeComboBox.SelectedItem == null) return;

            var stepType = (ActionStepType)StepTypeComboBox.SelectedItem;

            // Hide all conditional fields first
            ValueLabel.Visibility = Visibility.Collapsed;
            // Every conditional field is hidden first so that switching types never leaves the
            // previous type's fields showing.
            ValueTextBox.Visibility = Visibility.Collapsed;
            KeyLabel.Visibility = Visibility.Collapsed;
            KeyComboBox.Visibility = Visibility.Collapsed;
            ExpectedTextLabel.Visibility = Visibility.Collapsed;
            ExpectedTextTextBox.Visibility = Visibility.Collapsed;
            ExpectedCountLabel.Visibility = Visibility.Collapsed;
            ExpectedCountTextBox.Visibility = Visibility.Collapsed;
            MaxIterationsLabel.Visibility = Visibility.Collapsed;
            MaxIterationsTextBox.Visibility = Visibility.Collapsed;
            IterationVarLabel.Visibility = Visibility.Collapsed;
            IterationVarTextBox.Visibility = Visibility.Collapsed;
            ChildStepsLabel.Visibility = Visibility.Collapsed;
            ChildStepsInfo.Visibility = Visibility.Collapsed;
            ScriptLabel.Visibility = Visibility.Collapsed;
            ScriptHint.Visibility = Visibility.Collapsed;
            
            // Hide RunSequence fields
            MatchByUrlLabel.Visibility = Visibility.Collapsed;
            MatchByUrlCheckBox.Visibility = Visibility.Collapsed;
            SequenceTypeFilterLabel.Visibility = Visibility.Collapsed;
            SequenceTypeFilterComboBox.Visibility = Visibility.Collapsed;
            SequenceIdLabel.Visibility = Visibility.Collapsed;
            SequenceIdComboBox.Visibility = Visibility.Collapsed;

            // Get metadata for the step type
            var metadata = stepType.GetMetadata();

            // Show selector fields if needed
            SelectorLabel.Visibility = metadata.RequiresSelector ? Visibility.Visible : Visibility.Collapsed;
            // The selector box, type choice, Pick and Select Parent all follow the metadata's
            // RequiresSelector flag.
            SelectorTextBox.Visibility = metadata.RequiresSelector ? Visibility.Visible : Visibility.Collapsed;
            SelectorTypeLabel.Visibility = metadata.RequiresSelector ? Visibility.Visible : Visibility.Collapsed;
            SelectorTypePanel.Visibility = metadata.RequiresSelector ? Visibility.Visible : Visibility.Collapsed;
            PickElementButton.Visibility = metadata.RequiresSelector ? Visibility.Visible : Visibility.Collapsed;
            SelectParentButton.Visibility = metadata.RequiresSelector ? Visibility.Visible : Visibility.Collapsed;

            // Show timeout if needed
            TimeoutLabel.Visibility = metadata.HasTimeout ? Visibility.Visible : Visibility.Collapsed;
            // The timeout row follows HasTimeout, the same flag ValidateInput uses to decide
            // whether to check it.
            TimeoutTextBox.Visibility = metadata.HasTimeout ? Visibility.Visible : Visibility.Collapsed;

            // Show specific fields based on step type
            if (stepType == ActionStepType.EnterText)
            {
                ValueLabel.Visibility = Visibility.Visible;
                ValueTextBox.Visibility = Visibility.Visible;
            }

            if (stepType == ActionStepType.PressKey)
            {
                KeyLabel.Visibility = Visibility.Visible;
                KeyComboBox.Visibility = Visibility.Visible;
            }

            if (stepType == ActionStepType.WaitForText)
            {
                ExpectedTextLabel.Visibility = Visibility.Visible;
                ExpectedTextTextBox.Visibility = Visibility.Visible;
            }

            if (stepType == ActionStepType.WaitForElementCount)
            {
                ExpectedCountLabel.Visibility = Visibility.Visible;
                ExpectedCountTextBox.Visibility = Visibility.Visible;
            }

            if (stepType == ActionStepType.ForEach)
            {
                MaxIterationsLabel.Visibility = Visibility.Visible;
                MaxIterationsTextBox.Visibility = Visibility.Visible;
                IterationVarLabel.Visibility = Visibility.Visible;
                IterationVarTextBox.Visibility = Visibility.Visible;
                ChildStepsLabel.Visibility = Visibility.Visible;
                ChildStepsInfo.Visibility = Visibility.Visible;
            }

            if (stepType == ActionStepType.RunScript)
            {
                ScriptLabel.Visibility = Visibility.Visible;
                ScriptHint.Visibility = Visibility.Visible;
            }

            // RunSequence shows exactly one way to choose a sequence: the type filter when
            // Auto-match by URL is checked, or a fixed sequence otherwise.
            if (stepType == ActionStepType.RunSequence)
            {
                MatchByUrlLabel.Visibility = Visibility.Visible;
                MatchByUrlCheckBox.Visibility = Visibility.Visible;
                
                // Show appropriate fields based on MatchByUrl state
                var isMatchByUrl = MatchByUrlCheckBox.IsChecked == true;
                SequenceTypeFilterLabel.Visibility = isMatchByUrl ? Visibility.Visible : Visibility.Collapsed;
                SequenceTypeFilterComboBox.Visibility = isMatchByUrl ? Visibility.Visible : Visibility.Collapsed;
                SequenceIdLabel.Visibility = isMatchByUrl ? Visibility.Collapsed : Visibility.Visible;
                SequenceIdComboBox.Visibility = isMatchByUrl ? Visibility.Collapsed : Visibility.Visible;
            }

            // Enable/disable test command (not available for steps that require JavaScript execution)
            TestButton.IsEnabled = stepType != ActionStepType.ForEach 
                                && stepType != ActionStepType.RunScript 
                                && stepType != ActionStepType.RunSequence;
        }

        /// <summary>
        /// Re-runs the whole visibility pass so the filter and sequence rows swap.
        /// </summary>
        private void MatchByUrlCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateVisibility();
        }

        /// <summary>
        /// Close and Cancel share one path: clear the editor, then notify the host. No step changes
        /// are applied.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Order matters: validate, write the controls into the step, capture it, close, then raise
        /// the event.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_step == null) return;

            // Validate
            if (!ValidateInput()) return;

            // Apply changes to step
            ApplyToStep();

            // Save the step reference before closing (close sets _step to null)
            var savedStep = _step;
            // Close clears _step, so both values are captured first.
            var savedIsNew = _isNewStep;

            // Close the editor first, then raise event
            // This ensures the editor is closed even if the event handler throws
            Close();

            // Raise event after closing
            SaveRequested?.Invoke(this, new StepEditorSaveEventArgs(savedStep!, savedIsNew));
        }

        /// <summary>
        /// Writes every field whatever the step type, including fields hidden for that type. A
        /// number box that does not parse leaves the step's old value. Example: a timeout box
        /// reading "abc" on a type without a timeout keeps the existing TimeoutMs.
        /// </summary>
        private void ApplyToStep()
        {
            if (_step == null) return;

            if (StepTypeComboBox.SelectedItem is ActionStepType stepType)
                _step.Type = stepType;

            _step.SelectorType = GetSelectedSelectorType();
            // Selector and Description are trimmed. Value is stored as typed, so leading or
            // trailing spaces in entered text are kept.
            _step.Selector = SelectorTextBox.Text.Trim();
            _step.Value = ValueTextBox.Text;
            _step.Description = DescriptionTextBox.Text.Trim();
            _step.Optional = OptionalCheckBox.IsChecked ?? false;

            // Parse timeout
            if (int.TryParse(TimeoutTextBox.Text, out var timeout))
                _step.TimeoutMs = timeout;

            // Parse expected count
            if (int.TryParse(ExpectedCountTextBox.Text, out var expectedCount))
                _step.ExpectedCount = expectedCount;

            // Expected text
            _step.ExpectedText = ExpectedTextTextBox.Text;

            // Parse max iterations
            if (int.TryParse(MaxIterationsTextBox.Text, out var maxIter))
                _step.MaxIterations = maxIter;

            // Iteration variable name
            _step.IterationVariableName = IterationVarTextBox.Text.Trim();

            // Key selection
            _step.Key = (KeyComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "Enter";
            
            // RunSequence fields
            _step.MatchByUrl = MatchByUrlCheckBox.IsChecked == true;
            // Null when no sequence is selected or the selected value is not a string.
            _step.SequenceId = SequenceIdComboBox.SelectedValue as string;
            
            // Sequence type filter
            var filterValue = (SequenceTypeFilterComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
            // An empty selection or "(Any)" clears the filter. A name that does not parse as
            // SequenceType leaves the step's existing filter untouched.
            if (!string.IsNullOrEmpty(filterValue) && filterValue != "(Any)")
            {
                if (Enum.TryParse<SequenceType>(filterValue, out var filterType))
                    _step.SequenceTypeFilter = filterType;
            }
            else
            {
                _step.SequenceTypeFilter = null;
            }
        }

        /// <summary>
        /// Stops at the first failing rule, shows a warning, focuses the offending control and
        /// returns false. Only fields relevant to the chosen type are checked.
        /// </summary>
        private bool ValidateInput()
        {
            // Validate step type is selected
            if (StepTypeComboBox.SelectedItem is not ActionStepType stepType)
            {
                MessageBox.Show("Please select a step type.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                StepTypeComboBox.Focus();
                return false;
            }

            // Get metadata for validation
            var metadata = stepType.GetMetadata();

            // Validate selector is required and provided
            if (metadata.RequiresSelector && string.IsNullOrWhiteSpace(SelectorTextBox.Text))
            {
                MessageBox.Show("Selector is required for this step type.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                SelectorTextBox.Focus();
                return false;
            }

            // Validate timeout for types that have timeout
            if (metadata.HasTimeout)
            {
                // The timeout must parse as a positive integer. "0", "-5" and "abc" are all
                // rejected.
                if (!int.TryParse(TimeoutTextBox.Text, out var timeout) || timeout <= 0)
                {
                    MessageBox.Show("Please enter a valid timeout value.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TimeoutTextBox.Focus();
                    return false;
                }
            }

            // Validate step-specific fields
            if (stepType == ActionStepType.WaitForElementCount)
            {
                // The expected count must be at least 1 for WaitForElementCount.
                if (!int.TryParse(ExpectedCountTextBox.Text, out var expectedCount) || expectedCount <= 0)
                {
                    MessageBox.Show("Please enter a valid expected count.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ExpectedCountTextBox.Focus();
                    return false;
                }
            }

            // Validate ForEach-specific fields
            if (stepType == ActionStepType.ForEach)
            {
                // ForEach needs a positive iteration cap and a variable name that is not blank.
                if (!int.TryParse(MaxIterationsTextBox.Text, out var maxIter) || maxIter <= 0)
                {
                    MessageBox.Show("Please enter a valid max iterations value.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    MaxIterationsTextBox.Focus();
                    return false;
                }
                
                if (string.IsNullOrWhiteSpace(IterationVarTextBox.Text))
                {
                    MessageBox.Show("Please enter a variable name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    IterationVarTextBox.Focus();
                    return false;
                }
            }
            
            // Validate RunSequence-specific fields
            if (stepType == ActionStepType.RunSequence)
            {
                // RunSequence passes if either URL matching is on or a sequence id is selected.
                var isMatchByUrl = MatchByUrlCheckBox.IsChecked == true;
                var selectedSequenceId = SequenceIdComboBox.SelectedValue as string;
                
                if (!isMatchByUrl && string.IsNullOrEmpty(selectedSequenceId))
                {
                    MessageBox.Show("Please select a sequence to run, or enable 'Auto-match by URL'.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    SequenceIdComboBox.Focus();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tests the values currently in the form, not _step. _step only has to be non-null,
        /// meaning the editor is open, and nothing is written back to it.
        /// </summary>
        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            if (_step == null || _scriptExecutor == null)
            {
                MessageBox.Show("No step to test.", "Test Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidateInput()) return;

            // The button is disabled while the test runs, and the finally block restores it even
            // when the test throws.
            TestButton.IsEnabled = false;
            TestButton.Content = "Testing...";

            // Timeout falls back to 5000 ms and expected count to 1 when their boxes do not parse,
            // which can happen for types whose validation skips those boxes. The temporary step
            // carries no description, iteration or sequence fields.
            try
            {
                // Build a temporary step from current UI values
                var testStep = new ActionStep
                {
                    Type = (ActionStepType)StepTypeComboBox.SelectedItem!,
                    SelectorType = GetSelectedSelectorType(),
                    Selector = SelectorTextBox.Text.Trim(),
                    Value = ValueTextBox.Text,
                    TimeoutMs = int.TryParse(TimeoutTextBox.Text, out var timeout) ? timeout : 5000,
                    ExpectedText = ExpectedTextTextBox.Text,
                    ExpectedCount = int.TryParse(ExpectedCountTextBox.Text, out var expectedCount) ? expectedCount : 1,
                    Key = (KeyComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "Enter"
                };

                // For pointer inputs, use CDP directly (authentic click with isTrusted=true)
                if (IsInputStep(testStep.Type))
                {
                    // Click, EnterText and PressKey go through the input service. All other types
                    // go to the action player script.
                    await ExecuteInputStepViaCdpAsync(testStep);
                }
                else
                {
                    await ExecuteStepViaJavaScriptAsync(testStep);
                }
            }
            catch (Exception ex)
            {
                // Any exception from either path, including the InvalidOperationExceptions below,
                // ends here as a message box.
                MessageBox.Show($"Test error: {ex.Message}", "Test Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The label is reset to "Test Step" whatever text it had before the test.
                TestButton.IsEnabled = true;
                TestButton.Content = "Test Step";
            }
        }
        
        /// <summary>
        /// Whether the step is an input step (Click, EnterText, PressKey) that is executed using CDP directly
        /// CDP provides authentic input events (isTrusted=true) that websites accept
        /// </summary>
        private static bool IsInputStep(ActionStepType type) => type switch
        {
            ActionStepType.Click => true,
            ActionStepType.EnterText => true,
            ActionStepType.PressKey => true,
            _ => false
        };
        
        /// <summary>
        /// Needs the input service, the executor and the executor's current WebView, and throws
        /// InvalidOperationException if any is missing. The success box appears only when
        /// ExecuteStepAsync completes without throwing.
        /// </summary>
        private async Task ExecuteInputStepViaCdpAsync(ActionStep step)
        {
            if (_inputService == null)
            {
                throw new InvalidOperationException("Input service not available. CDP is required for input steps.");
            }
            
            if (_scriptExecutor == null)
            {
                throw new InvalidOperationException("Script executor not available.");
            }
            
            var webView = _scriptExecutor.GetCurrentWebView();
            if (webView == null)
            {
                throw new InvalidOperationException("WebView not available for CDP input.");
            }
            
            // The target is set before each run so the input goes to whichever WebView is current
            // now.
            _inputService.SetTarget(webView);
            await _inputService.ExecuteStepAsync(step);
            MessageBox.Show("Step executed successfully!", "Test Result", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        
        /// <summary>
        /// Execute non-input steps (Wait, Read, FindText, etc.) via JavaScript
        /// </summary>
        private async Task ExecuteStepViaJavaScriptAsync(ActionStep step)
        {
            // Ensure actionPlayer is available
            if (_scriptExecutor == null)
            {
                throw new InvalidOperationException("Script executor not available.");
            }
            
            // The player script is loaded before every test. The step is then serialized twice:
            // the first pass gives the step's JSON and the second turns that text into a JSON
            // string literal, so executeStep receives the step as a string rather than an object.
            await _scriptExecutor.ExecuteEmbeddedScriptAsync("Talletix.actionPlayer.js");

            // Serialize step to JSON
            var stepJson = JsonConvert.SerializeObject(JsonConvert.SerializeObject(step));

            // Execute the step through the embedded action player
            var script = $@"
if (!window.__actionPlayer || !window.__actionPlayer.executeStep) {{
    return {{ success: false, error: 'actionPlayer not available' }};
}}
const result = await window.__actionPlayer.executeStep({stepJson});
return result || {{ success: false, error: 'No result' }};";

            // The script gets the step's own timeout plus a 5000 ms margin, or 30000 ms when
            // TimeoutMs is zero or below. Example: TimeoutMs 5000 gives 10000.
            var timeoutMs = step.TimeoutMs > 0 ? step.TimeoutMs + 5000 : 30000;
            // A null result from the executor is treated as "{}".
            var resultJson = await _scriptExecutor.ExecuteAsyncScriptAsync(script, timeoutMs) ?? "{}";

            StepResult? result;
            try
            {
                result = JsonConvert.DeserializeObject<StepResult>(resultJson);
                // A body such as "null" deserializes to null and becomes a failure that shows the
                // raw text.
                if (result == null)
                {
                    result = new StepResult { Success = false, Error = "No result returned. Raw: " + resultJson };
                }
                
                // Handle empty result for non-input steps (like Wait)
                if (resultJson == "{}" && step.Type.TreatEmptyAsSuccess())
                {
                    // Only an exact "{}" combined with a step type whose TreatEmptyAsSuccess
                    // returns true is overridden to success. Any other result keeps what was
                    // deserialized.
                    result = new StepResult { Success = true };
                }
            }
            catch (Exception parseEx)
            {
                // Malformed JSON becomes a failure whose message carries both the parse error and
                // the raw text.
                result = new StepResult { Success = false, Error = $"Failed to parse result: {parseEx.Message}. Raw: {resultJson}" };
            }

            // Only an explicit Success of true counts as success.
            if (result?.Success == true)
            {
                MessageBox.Show("Step executed successfully!", "Test Result", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // A failure without an error message is reported as "Unknown error".
                MessageBox.Show($"Step failed: {result?.Error ?? "Unknown error"}", "Test Result", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
