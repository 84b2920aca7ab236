/*
 * Passes pane-layout commands from scripts to the context's layout service, which is looked up on
 * each call and throws when absent. Document ids and pane indexes are passed on unchanged. arrange
 * keeps only the string entries of a list, so ["a", 5, "b"] arranges a and then b.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.layout: how open documents are split over panes.</summary>
[ScriptNamespace("layout", "Pane layout of the open documents.")]
public sealed class LayoutNamespace(ScriptContext ctx)
{
    private IDocumentLayoutService Layout => ctx.Layout ?? throw new InvalidOperationException("Layout service not available");

    [Description("One pane.")]
    public void single() => Layout.ApplySingleLayout();

    [Description("Two panes side by side.")]
    public void horizontal() => Layout.ApplyHorizontalLayout();

    [Description("Two panes stacked.")]
    public void vertical() => Layout.ApplyVerticalLayout();

    [Description("Four panes.")]
    public void quad() => Layout.ApplyQuadLayout();

    /// <summary>
    /// The service takes rows before columns, so the arguments are swapped: grid(3, 2) calls
    /// ApplyGridLayout(2, 3) for three columns and two rows.
    /// </summary>
    [Description("A grid of the given columns and rows.")]
    public void grid(int columns, int rows) => Layout.ApplyGridLayout(rows, columns);

    [Description("Moves the document to the pane at the given index.")]
    public void moveToPane(string documentId, int paneIndex) => Layout.MoveDocumentToPane(documentId, paneIndex);

    [Description("Focuses the pane at the given index.")]
    public void focusPane(int paneIndex) => Layout.FocusPane(paneIndex);

    [Description("The panes as { index, documentIds }.")]
    public List<PaneInfo> getPanes() => Layout.GetPanes();

    /// <summary>Only string ids are kept; an argument that is not a list arranges an empty list.</summary>
    [Description("Arranges the documents with the given ids, in order, over the panes.")]
    public void arrange(object? documentIds) =>
        Layout.ArrangeDocuments((documentIds as List<object?> ?? []).OfType<string>().ToArray());

    [Description("Arranges the documents whose URL matches the pattern.")]
    public void arrangeByPattern(string pattern) => Layout.ArrangeByPattern(pattern);
}
