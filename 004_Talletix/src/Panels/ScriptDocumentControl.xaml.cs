/*
 * Edits one action step's script and language, and keeps a baseline copy so it can tell whether
 * edits are pending. IsDirty compares the editor text and the selected language against that
 * baseline. Each edit, language change, apply and revert raises PropertyChanged for IsDirty,
 * raises DirtyChanged with the new value and refreshes the Apply and Revert buttons. Apply writes
 * both values into the step and moves the baseline to them. Revert restores the editor and the
 * selector from the baseline and leaves the step untouched.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Talletix.Actions;
using Talletix.Scripting;

namespace Talletix.Panels;

public partial class ScriptDocumentControl : UserControl, INotifyPropertyChanged
{
    private readonly ActionStep _step;
    private readonly int _position;
    /// <summary>
    /// Changed only by Apply. A missing step script is stored as an empty string so that it
    /// compares with the editor text.
    /// </summary>
    private string _originalScript;
    private ScriptLanguage _originalLanguage;
    /// <summary>
    /// Makes LanguageSelector_SelectionChanged return early while the constructor selects the
    /// initial language, so setup raises no dirty notifications.
    /// </summary>
    private bool _isInitializing = true;

    public event EventHandler? Applied;
    public event EventHandler<bool>? DirtyChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// This compares content, not edit history. Typing a character and then deleting it makes
    /// IsDirty false again.
    /// </summary>
    public bool IsDirty => ScriptEditor.Text != _originalScript ||
                           GetSelectedLanguage() != _originalLanguage;

    /// <summary>
    /// The position is used only in the header label. When the description is blank, the label
    /// shows the first six characters of the step Id instead.
    /// </summary>
    public ScriptDocumentControl(ActionStep step, int position)
    {
        InitializeComponent();

        _step = step;
        _position = position;
        _originalScript = step.Script ?? "";
        _originalLanguage = step.ScriptLanguage;

        // Set step name
        StepNameText.Text = !string.IsNullOrWhiteSpace(step.Description)
            ? $"#{position} {step.Description}"
            : $"#{position} ({step.Id.Substring(0, 6)})";

        // Set initial language selector
        SetLanguageSelector(step.ScriptLanguage);

        // Apply language to editor
        ScriptEditor.Language = step.ScriptLanguage;

        // Set editor text
        ScriptEditor.Text = _originalScript;

        // Track changes
        ScriptEditor.TextChanged += (s, e) =>
        {
            // The handler is attached after the initial text is set, so loading the script does
            // not count as an edit.
            OnPropertyChanged(nameof(IsDirty));
            DirtyChanged?.Invoke(this, IsDirty);
            UpdateButtonStates();
        };

        // Update cursor position display
        ScriptEditor.CaretPositionChanged += (line, col) =>
        {
            CursorPositionText.Text = $"Ln {line}, Col {col}";
        };

        // Cleared only after the selector and editor are populated.
        _isInitializing = false;
        UpdateButtonStates();
    }

    /// <summary>
    /// Compares each item's Tag text with the enum name and selects the first match. If nothing
    /// matches, the current selection stays as it is.
    /// </summary>
    private void SetLanguageSelector(ScriptLanguage language)
    {
        foreach (ComboBoxItem item in LanguageSelector.Items)
        {
            if (item.Tag?.ToString() == language.ToString())
            {
                item.IsSelected = true;
                break;
            }
        }
    }

    private ScriptLanguage GetSelectedLanguage()
    {
        if (LanguageSelector.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag?.ToString();
            // Tag strings here must match the Tags used by SetLanguageSelector. For example, Tag
            // "Janet" maps to ScriptLanguage.Janet.
            return tag switch
            {
                "JavaScript" => ScriptLanguage.JavaScript,
                "Janet" => ScriptLanguage.Janet,
                _ => ScriptLanguage.Lua
            };
        }
        // No selection and unrecognized tags both read as Lua.
        return ScriptLanguage.Lua;
    }

    /// <summary>
    /// Only the editor is retargeted here; the step keeps its old language until Apply.
    /// </summary>
    private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;

        var newLanguage = GetSelectedLanguage();
        ScriptEditor.Language = newLanguage;
        OnPropertyChanged(nameof(IsDirty));
        DirtyChanged?.Invoke(this, IsDirty);
        UpdateButtonStates();
    }

    private void UpdateButtonStates()
    {
        ApplyButton.IsEnabled = IsDirty;
        RevertButton.IsEnabled = IsDirty;
    }

    /// <summary>
    /// The baseline moves after the step is written. As a result, DirtyChanged carries false before
    /// Applied is raised.
    /// </summary>
    public void Apply()
    {
        _step.Script = ScriptEditor.Text;
        _step.ScriptLanguage = GetSelectedLanguage();

        // Update baseline
        _originalScript = ScriptEditor.Text;
        _originalLanguage = _step.ScriptLanguage;

        OnPropertyChanged(nameof(IsDirty));
        DirtyChanged?.Invoke(this, IsDirty);
        UpdateButtonStates();
        Applied?.Invoke(this, EventArgs.Empty);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        Apply();
    }

    /// <summary>
    /// Restoring the text and selector may trigger the change handlers as well. The final explicit
    /// notification ensures that listeners see the state after both values are restored.
    /// </summary>
    private void Revert_Click(object sender, RoutedEventArgs e)
    {
        ScriptEditor.Text = _originalScript;
        SetLanguageSelector(_originalLanguage);
        ScriptEditor.Language = _originalLanguage;
        OnPropertyChanged(nameof(IsDirty));
        DirtyChanged?.Invoke(this, IsDirty);
        UpdateButtonStates();
    }

    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
