// Stand-in for AvalonEdit: the text area. A plain WPF TextBox is the typing surface, kept in step
// with the TextDocument; the TextView is drawn over it and the left margins sit beside it.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : Control
{
    readonly Grid _root = new();
    readonly StackPanel _margins = new() { Orientation = Orientation.Horizontal };
    TextDocument _document = new();
    bool _fromBox, _fromDocument;

    internal TextBox Box { get; } = new()
    {
        AcceptsReturn = true, AcceptsTab = true, BorderThickness = new Thickness(0),
        TextWrapping = TextWrapping.NoWrap, Padding = new Thickness(2, 0, 0, 0)
    };

    public TextArea()
    {
        TextView = new TextView(this);
        Caret = new Caret(this);
        Selection = new Selection(this);
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(Box, 1);
        Grid.SetColumn(TextView, 1);
        _root.Children.Add(_margins);
        _root.Children.Add(Box);
        _root.Children.Add(TextView);
        AddVisualChild(_root);
        Box.SetBinding(BackgroundProperty, new System.Windows.Data.Binding(nameof(Background)) { Source = this });
        LeftMargins.CollectionChanged += (_, e) =>
        {
            _margins.Children.Clear();
            foreach (var m in LeftMargins)
            {
                if (m is AbstractMargin margin) margin.TextView = TextView;
                _margins.Children.Add(m);
            }
        };
        Box.PreviewTextInput += (_, e) => TextEntering?.Invoke(this, e);
        Box.AddHandler(TextInputEvent, new TextCompositionEventHandler((_, e) => TextEntered?.Invoke(this, e)), true);
        Box.TextChanged += (_, _) => OnBoxTextChanged();
        Box.SelectionChanged += (_, _) => { Caret.RaisePositionChanged(); TextView.Redraw(); };
        Box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => TextView.Redraw()));
        Document = _document;
    }

    public TextView TextView { get; }
    public Caret Caret { get; }
    public Selection Selection { get; }
    public ObservableCollection<UIElement> LeftMargins { get; } = new();
    public TextEditorOptions Options { get; set; } = new();

    public TextDocument Document
    {
        get => _document;
        set
        {
            _document.Changed -= OnDocumentChanged;
            // Setting null gives a new empty document here, so Document is never null. AvalonEdit
            // lets a text area have no document.
            _document = value ?? new TextDocument();
            _document.Changed += OnDocumentChanged;
            _fromDocument = true;
            Box.Text = _document.Text;
            _fromDocument = false;
            DocumentChanged?.Invoke(this, EventArgs.Empty);
            TextView.Redraw();
        }
    }

    public bool IsReadOnly { get => Box.IsReadOnly; set => Box.IsReadOnly = value; }

    public event TextCompositionEventHandler? TextEntering;
    public event TextCompositionEventHandler? TextEntered;
    public event EventHandler? DocumentChanged;

    /// <summary>Typing in the box: the one changed range (common prefix and suffix left out) goes to the document.</summary>
    void OnBoxTextChanged()
    {
        if (_fromDocument) return;
        var oldText = _document.Text;
        var newText = Box.Text;
        var prefix = 0;
        while (prefix < oldText.Length && prefix < newText.Length && oldText[prefix] == newText[prefix]) prefix++;
        var suffix = 0;
        while (suffix < oldText.Length - prefix && suffix < newText.Length - prefix
               && oldText[^(suffix + 1)] == newText[^(suffix + 1)]) suffix++;
        _fromBox = true;
        try { _document.Replace(prefix, oldText.Length - prefix - suffix, newText.Substring(prefix, newText.Length - prefix - suffix)); }
        finally { _fromBox = false; }
    }

    /// <summary>A document edit made in code: replayed on the box, the caret moving with the text after it.</summary>
    void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (_fromBox) return;
        var caret = Box.CaretIndex;
        _fromDocument = true;
        try
        {
            Box.Select(e.Offset, e.RemovalLength);
            Box.SelectedText = e.InsertedText;
            Box.CaretIndex = caret >= e.Offset + e.RemovalLength ? caret + e.InsertionLength - e.RemovalLength
                : caret >= e.Offset ? e.Offset + e.InsertionLength : caret;
        }
        finally { _fromDocument = false; }
        TextView.Redraw();
    }

    protected override int VisualChildrenCount => 1;
    protected override System.Windows.Media.Visual GetVisualChild(int index) => _root;
    protected override Size MeasureOverride(Size constraint) { _root.Measure(constraint); return _root.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { _root.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) Box.Focus();
    }
}

public readonly record struct TextViewPosition(int Line, int Column)
{
    public TextLocation Location => new(Line, Column);
}

public sealed class Caret
{
    readonly TextArea _area;

    internal Caret(TextArea area) => _area = area;

    public int Offset
    {
        get => Math.Min(_area.Box.CaretIndex, _area.Document.TextLength);
        set => _area.Box.CaretIndex = Math.Clamp(value, 0, _area.Document.TextLength);
    }

    public TextLocation Location => _area.Document.GetLocation(Offset);
    public int Line { get => Location.Line; set => Offset = _area.Document.GetOffset(value, Column); }
    public int Column { get => Location.Column; set => Offset = _area.Document.GetOffset(Line, value); }
    public TextViewPosition Position => new(Line, Column);

    public event EventHandler? PositionChanged;

    internal void RaisePositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);

    public void BringCaretToView()
    {
        var line = Line - 1;
        if (line >= 0 && line < _area.Box.LineCount) _area.Box.ScrollToLine(line);
    }
}

public sealed class Selection
{
    readonly TextArea _area;

    internal Selection(TextArea area) => _area = area;

    public bool IsEmpty => _area.Box.SelectionLength == 0;
    public int Length => _area.Box.SelectionLength;
    public ISegment SurroundingSegment => new TextSegment { StartOffset = _area.Box.SelectionStart, Length = _area.Box.SelectionLength };
    public string GetText() => _area.Box.SelectedText;
    public TextViewPosition StartPosition => Position(_area.Box.SelectionStart);
    public TextViewPosition EndPosition => Position(_area.Box.SelectionStart + _area.Box.SelectionLength);

    TextViewPosition Position(int offset)
    {
        var location = _area.Document.GetLocation(Math.Min(offset, _area.Document.TextLength));
        return new(location.Line, location.Column);
    }
}

/// <summary>A margin left of the text; it knows the text view so it can draw per visual line.</summary>
public abstract class AbstractMargin : FrameworkElement
{
    TextView? _textView;

    public TextView? TextView
    {
        get => _textView;
        internal set
        {
            if (_textView != null) _textView.VisualLinesChanged -= OnVisualLinesChanged;
            _textView = value;
            if (_textView != null) _textView.VisualLinesChanged += OnVisualLinesChanged;
            InvalidateVisual();
        }
    }

    public TextDocument? Document => _textView?.Document;

    void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();
}
