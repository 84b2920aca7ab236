/*
 * Keeps one docked editor tab per action step, keyed by step Id, inside an AvalonDock layout.
 * Initialize must supply the docking manager before any script is opened, or opening throws. A new
 * editor goes into the first document pane. Its tab title gains a leading asterisk while it has
 * unsaved edits, and its Applied event is re-raised as ScriptApplied with the step. Closing a tab
 * with unsaved edits prompts to save, and the entry is dropped once the tab has closed.
 */
using System.ComponentModel;
using System.Windows;
using AvalonDock;
using AvalonDock.Layout;
using Talletix.Actions;
using Talletix.Panels;

namespace Talletix.Scripting;

public class ScriptDocumentManager
{
    private DockingManager _dockingManager;
    private readonly Dictionary<string, ScriptDocument> _openDocuments = new();

    public event EventHandler<ActionStep> ScriptApplied;

    public void Initialize(DockingManager dockingManager)
    {
        _dockingManager = dockingManager;
    }

    public void OpenScript(ActionStep step, int position)
    {
        // When the step is already open, its tab is simply activated, so the position passed now
        // is ignored and the old title number remains.
        if (_openDocuments.TryGetValue(step.Id, out var existing))
        {
            existing.LayoutDoc.IsActive = true;
            return;
        }

        var editor = new ScriptDocumentControl(step, position);
        editor.Applied += (s, e) => ScriptApplied?.Invoke(this, step);

        var layoutDoc = new LayoutDocument
        {
            Title = GetTabTitle(step, position, false),
            ContentId = $"script_{step.Id}",
            Content = editor,
            CanClose = true,
        };

        editor.DirtyChanged += (s, isDirty) =>
        {
            layoutDoc.Title = GetTabTitle(step, position, isDirty);
        };

        layoutDoc.Closing += (s, e) =>
        {
            OnDocumentClosing(step.Id, editor, e);
        };

        layoutDoc.Closed += (s, e) =>
        {
            _openDocuments.Remove(step.Id);
        };

        // This throws when Initialize has not run, and the editor and handlers built above are
        // then discarded.
        var root =
            _dockingManager?.Layout
            ?? throw new InvalidOperationException(
                "Docking manager layout is not available"
            );
        var documentPane = root.Descendents()
            .OfType<LayoutDocumentPane>()
            .FirstOrDefault();
        documentPane?.Children.Add(layoutDoc);
        layoutDoc.IsActive = true;

        // The entry is recorded only after the tab is placed; the Closed handler removes it, while
        // Closing can still veto the close.
        _openDocuments[step.Id] = new ScriptDocument(step, editor, layoutDoc);
    }

    public void CloseScript(string stepId)
    {
        if (_openDocuments.TryGetValue(stepId, out var doc))
        {
            doc.LayoutDoc.Close();
        }
    }

    public bool HasUnsavedChanges()
    {
        return _openDocuments.Values.Any(d => d.Editor.IsDirty);
    }

    private string GetTabTitle(ActionStep step, int position, bool isDirty)
    {
        // For example, an empty description with Id "a1b2c3d4" at position 3 gives "Script: #3
        // (a1b2c3)"; Substring needs an Id of at least six characters.
        var baseTitle =
            string.IsNullOrWhiteSpace(step.Description)
                ? $"Script: #{position} ({step.Id.Substring(0, 6)})"
                : $"Script: #{position} {step.Description}";
        return isDirty ? $"* {baseTitle}" : baseTitle;
    }

    private void OnDocumentClosing(
        string stepId,
        ScriptDocumentControl editor,
        CancelEventArgs e
    )
    {
        if (editor.IsDirty)
        {
            var result = MessageBox.Show(
                "This script has unsaved changes. Save before closing?",
                "Unsaved Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning
            );

            // Cancel keeps the tab open, Yes applies the edits before closing, and No closes the
            // tab and discards the edits.
            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (result == MessageBoxResult.Yes)
            {
                editor.Apply();
            }
        }
    }
}

/// <summary>
/// Bundles a step with its editor and its tab, so a lookup by step Id reaches all three.
/// </summary>
public record ScriptDocument(
    ActionStep Step,
    ScriptDocumentControl Editor,
    LayoutDocument LayoutDoc
);
