/*
 * Lets the user pick where scripting support files go (clipboard, application folder or current
 * workspace) and which outputs to produce. Generate stores the choice in Destination and
 * SelectedOutputs and closes the dialog with a true DialogResult. Cancel closes it with false and
 * leaves both properties at their defaults. UpdateState re-applies the rules after every
 * destination or checkbox change. Without a workspace, it disables and clears the workspace
 * destination and the four workspace-only outputs, and clipboard mode keeps at most one output
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Talletix.Scripting;

namespace Talletix.Panels;

public partial class ScriptingSupportExportDialog : Window
{
    private readonly bool _hasWorkspace;
    /// <summary>
    /// Set while the dialog itself changes checkboxes, so OutputCheckBox_Changed ignores the events
    /// those changes raise.
    /// </summary>
    private bool _updating;

    public ScriptingSupportDestination Destination { get; private set; }
    public IReadOnlyList<ScriptingSupportOutput> SelectedOutputs { get; private set; } = Array.Empty<ScriptingSupportOutput>();

    public ScriptingSupportExportDialog(bool hasWorkspace)
    {
        InitializeComponent();
        _hasWorkspace = hasWorkspace;
        // Without a workspace, index 1 is chosen, the same item UpdateState falls back to when the
        // workspace destination is unavailable.
        DestinationComboBox.SelectedIndex = hasWorkspace ? 2 : 1;

        TypeScriptCheckBox.IsChecked = true;
        LuaGuideCheckBox.IsChecked = true;
        JanetGuideCheckBox.IsChecked = true;
        ApiManifestCheckBox.IsChecked = true;
        // UpdateState would clear this box anyway without a workspace, so it starts checked only
        // when one exists.
        WorkspaceInstructionsCheckBox.IsChecked = hasWorkspace;

        UpdateState();
    }

    private void DestinationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateState();
    }

    private void OutputCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Skips events caused by the dialog's own IsChecked assignments, which would otherwise
        // re-enter this rule.
        if (_updating)
        {
            return;
        }

        // In clipboard mode, the newly checked box wins. For example, with TypeScript checked,
        // checking the Lua guide leaves only the Lua guide checked.
        if (GetDestination() == ScriptingSupportDestination.Clipboard &&
            sender is CheckBox changed && changed.IsChecked == true)
        {
            _updating = true;
            foreach (var checkBox in GetOutputCheckBoxes())
            {
                if (!ReferenceEquals(checkBox, changed))
                {
                    checkBox.IsChecked = false;
                }
            }
            _updating = false;
        }

        UpdateState();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        var selectedOutputs = GetSelectedOutputs().ToList();
        // The Generate button is already disabled with nothing selected, but the count is checked
        // again before closing.
        if (selectedOutputs.Count == 0)
        {
            ErrorText.Text = "Select at least one output.";
            return;
        }

        Destination = GetDestination();
        SelectedOutputs = selectedOutputs;
        DialogResult = true;
        Close();
    }

    private void UpdateState()
    {
        // SelectionChanged can fire while the XAML is still loading. This skips the rules until
        // initialization finishes and the constructor's own call runs them.
        if (!IsInitialized)
        {
            return;
        }

        _updating = true;
        WorkspaceDestinationItem.IsEnabled = _hasWorkspace;
        // Disabling the workspace item does not change the current selection, so the selection is
        // moved to index 1 explicitly.
        if (!_hasWorkspace && GetDestination() == ScriptingSupportDestination.CurrentWorkspace)
        {
            DestinationComboBox.SelectedIndex = 1;
        }

        var destination = GetDestination();
        // Unlike OutputCheckBox_Changed, this keeps the first checked box in list order. For
        // example, switching to clipboard with TypeScript and the Lua guide checked leaves only
        // TypeScript. ToList snapshots the checked boxes before any are unchecked.
        if (destination == ScriptingSupportDestination.Clipboard)
        {
            var first = true;
            foreach (var checkBox in GetOutputCheckBoxes().Where(c => c.IsChecked == true).ToList())
            {
                if (!first)
                {
                    checkBox.IsChecked = false;
                }

                first = false;
            }
        }

        var workspaceEnabled = _hasWorkspace;
        // Without a workspace these outputs are disabled and unchecked, so they can never reach
        // SelectedOutputs.
        foreach (var checkBox in GetWorkspaceOnlyCheckBoxes())
        {
            checkBox.IsEnabled = workspaceEnabled;
            if (!workspaceEnabled)
            {
                checkBox.IsChecked = false;
            }
        }

        _updating = false;

        // Counted after the rules above have run, so the button state and message match what
        // Generate would return.
        var selectedCount = GetSelectedOutputs().Count();
        GenerateButton.IsEnabled = selectedCount > 0;
        ErrorText.Text = selectedCount == 0 ? "Select at least one output." : "";

        DestinationText.Text = destination switch
        {
            ScriptingSupportDestination.Clipboard => "Clipboard mode copies exactly one selected output.",
            ScriptingSupportDestination.AppFolder => "Files will be written to the application folder.",
            ScriptingSupportDestination.CurrentWorkspace => "Files will be written to the current workspace root.",
            _ => ""
        };
    }

    private ScriptingSupportDestination GetDestination()
    {
        // The selected item's Tag string is parsed as an enum name. A missing or unparsable tag
        // falls back to AppFolder.
        if (DestinationComboBox.SelectedItem is ComboBoxItem { Tag: string tag } &&
            Enum.TryParse(tag, out ScriptingSupportDestination destination))
        {
            return destination;
        }

        return ScriptingSupportDestination.AppFolder;
    }

    /// <summary>
    /// Yields in checkbox order, which becomes the order of SelectedOutputs.
    /// </summary>
    private IEnumerable<ScriptingSupportOutput> GetSelectedOutputs()
    {
        if (TypeScriptCheckBox.IsChecked == true)
        {
            yield return ScriptingSupportOutput.TypeScriptDefinitions;
        }

        if (LuaGuideCheckBox.IsChecked == true)
        {
            yield return ScriptingSupportOutput.LuaGuide;
        }

        if (JanetGuideCheckBox.IsChecked == true)
        {
            yield return ScriptingSupportOutput.JanetGuide;
        }

        if (ApiManifestCheckBox.IsChecked == true)
        {
            yield return ScriptingSupportOutput.ApiManifest;
        }

        if (WorkspaceInstructionsCheckBox.IsChecked == true)
        {
            yield return ScriptingSupportOutput.WorkspaceInstructions;
        }

        if (TsConfigCheckBox.IsChecked == true)
        {
            yield return ScriptingSupportOutput.TsConfig;
        }

        if (BuildScriptCheckBox.IsChecked == true)
        {
            yield return ScriptingSupportOutput.BuildScript;
        }

        if (PackageJsonCheckBox.IsChecked == true)
        {
            yield return ScriptingSupportOutput.PackageJson;
        }
    }

    private IEnumerable<CheckBox> GetOutputCheckBoxes()
    {
        yield return TypeScriptCheckBox;
        yield return LuaGuideCheckBox;
        yield return JanetGuideCheckBox;
        yield return ApiManifestCheckBox;
        yield return WorkspaceInstructionsCheckBox;
        yield return TsConfigCheckBox;
        yield return BuildScriptCheckBox;
        yield return PackageJsonCheckBox;
    }

    private IEnumerable<CheckBox> GetWorkspaceOnlyCheckBoxes()
    {
        yield return WorkspaceInstructionsCheckBox;
        yield return TsConfigCheckBox;
        yield return BuildScriptCheckBox;
        yield return PackageJsonCheckBox;
    }
}
