// Stand-in for AvalonEdit: the TextEditor control around a TextArea, with its options, line numbers
// and the editing shortcuts (selection, scrolling, text).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

public class TextEditorOptions
{
    public bool EnableHyperlinks { get; set; } = true;
    public bool EnableEmailHyperlinks { get; set; } = true;
    public bool ConvertTabsToSpaces { get; set; }
    public int IndentationSize { get; set; } = 4;
    public bool ShowBoxForControlCharacters { get; set; } = true;
    public bool HighlightCurrentLine { get; set; }
    public string IndentationString => ConvertTabsToSpaces ? new string(' ', IndentationSize) : "\t";
}

public class TextEditor : Control
{
    readonly LineNumberMargin _lineNumbers = new();
    bool _showLineNumbers;

    public TextEditor()
    {
        TextArea = new TextArea();
        AddVisualChild(TextArea);
        TextArea.SetBinding(BackgroundProperty, new System.Windows.Data.Binding(nameof(Background)) { Source = this });
        TextArea.Options = Options;
        TextArea.DocumentChanged += (_, _) => HookDocument();
        HookDocument();
    }

    void HookDocument() => Document.TextChanged += (s, e) => { if (s == Document) TextChanged?.Invoke(this, EventArgs.Empty); };

    public TextArea TextArea { get; }
    public TextEditorOptions Options { get; } = new();
    /// <summary>
    /// Only stored: nothing here applies it, whereas AvalonEdit installs a highlighting colorizer
    /// when it is set.
    /// </summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public TextDocument Document { get => TextArea.Document; set => TextArea.Document = value; }
    /// <summary>
    /// AvalonEdit also clears the document's undo stack after setting the text; this stub does not.
    /// </summary>
    public string Text { get => Document.Text; set { Document.Text = value ?? ""; CaretOffset = 0; } }
    public int LineCount => Document.LineCount;
    public bool IsReadOnly { get => TextArea.IsReadOnly; set => TextArea.IsReadOnly = value; }

    public bool WordWrap
    {
        get => TextArea.Box.TextWrapping == TextWrapping.Wrap;
        set => TextArea.Box.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => TextArea.Box.HorizontalScrollBarVisibility;
        set => TextArea.Box.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => TextArea.Box.VerticalScrollBarVisibility;
        set => TextArea.Box.VerticalScrollBarVisibility = value;
    }

    public bool ShowLineNumbers
    {
        get => _showLineNumbers;
        set
        {
            _showLineNumbers = value;
            if (value && !TextArea.LeftMargins.Contains(_lineNumbers)) TextArea.LeftMargins.Insert(0, _lineNumbers);
            else if (!value) TextArea.LeftMargins.Remove(_lineNumbers);
        }
    }

    public Brush LineNumbersForeground { get => _lineNumbers.Foreground; set { _lineNumbers.Foreground = value; _lineNumbers.InvalidateVisual(); } }

    public int CaretOffset { get => TextArea.Caret.Offset; set => TextArea.Caret.Offset = value; }
    public int SelectionStart { get => TextArea.Box.SelectionStart; set => TextArea.Box.SelectionStart = value; }
    public int SelectionLength { get => TextArea.Box.SelectionLength; set => TextArea.Box.SelectionLength = value; }
    public string SelectedText { get => TextArea.Box.SelectedText; set => TextArea.Box.SelectedText = value; }

    public event EventHandler? TextChanged;

    public void Select(int start, int length) => TextArea.Box.Select(start, length);
    public void SelectAll() => TextArea.Box.SelectAll();
    public void Clear() => Text = "";
    public void AppendText(string text) => Document.Insert(Document.TextLength, text);
    public bool Undo() => TextArea.Box.Undo();
    public bool Redo() => TextArea.Box.Redo();
    public void Copy() => TextArea.Box.Copy();
    public void Cut() => TextArea.Box.Cut();
    public void Paste() => TextArea.Box.Paste();
    public void ScrollToEnd() => TextArea.Box.ScrollToEnd();
    public void ScrollToHome() => TextArea.Box.ScrollToHome();
    public void ScrollToLine(int line) => ScrollTo(line, 1);

    public void ScrollTo(int line, int column)
    {
        // The column is ignored, so only vertical scrolling happens; AvalonEdit also scrolls
        // horizontally to the column.
        if (line >= 1 && line <= TextArea.Box.LineCount) TextArea.Box.ScrollToLine(line - 1);
    }

    public new bool Focus() => TextArea.Box.Focus();

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => TextArea;
    protected override Size MeasureOverride(Size constraint) { TextArea.Measure(constraint); return TextArea.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { TextArea.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }
}

/// <summary>Line numbers of the visible lines, right-aligned.</summary>
sealed class LineNumberMargin : AbstractMargin
{
    public Brush Foreground { get; set; } = Brushes.Gray;

    /// <summary>
    /// The width is estimated at 8 pixels per digit, with at least three digits, plus 8, so 1500
    /// lines give 4 × 8 + 8 = 40; AvalonEdit measures the digits in the current font instead.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(Math.Max(3, (Document?.LineCount ?? 1).ToString().Length) * 8 + 8, 0);

    protected override void OnRender(DrawingContext dc)
    {
        if (TextView == null) return;
        var typeface = new Typeface(System.Windows.Documents.TextElement.GetFontFamily(TextView), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var size = System.Windows.Documents.TextElement.GetFontSize(TextView);
        foreach (var line in TextView.VisualLines)
        {
            var text = new FormattedText(line.FirstDocumentLine.LineNumber.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, size, Foreground, 1.0);
            dc.DrawText(text, new Point(ActualWidth - text.Width - 4, line.VisualTop - TextView.ScrollOffset.Y));
        }
    }
}
