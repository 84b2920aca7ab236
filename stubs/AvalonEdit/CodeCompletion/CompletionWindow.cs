// Stand-in for AvalonEdit: the completion list popup and the overload (signature help) popup. Both
// open at the caret without taking focus; the text area's keys drive them.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public interface ICompletionData
{
    ImageSource? Image { get; }
    string Text { get; }
    object? Content { get; }
    object? Description { get; }
    double Priority { get; }
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

public interface IOverloadProvider : INotifyPropertyChanged
{
    int SelectedIndex { get; set; }
    int Count { get; }
    string? CurrentIndexText { get; }
    object? CurrentHeader { get; }
    object? CurrentContent { get; }
}

/// <summary>A popup window bound to a text area, placed under the caret and closed when the caret leaves its range.</summary>
public abstract class CompletionWindowBase : Window
{
    protected CompletionWindowBase(TextArea textArea)
    {
        TextArea = textArea;
        StartOffset = EndOffset = textArea.Caret.Offset;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Owner = GetWindow(textArea);
        textArea.Caret.PositionChanged += OnCaretChanged;
        textArea.PreviewKeyDown += OnTextAreaKeyDown;
        textArea.LostKeyboardFocus += OnLostFocus;
        var rect = textArea.Box.GetRectFromCharacterIndex(textArea.Caret.Offset);
        if (!rect.IsEmpty && PresentationSource.FromVisual(textArea.Box) != null)
        {
            var screen = textArea.Box.PointToScreen(rect.BottomLeft);
            Left = screen.X; Top = screen.Y;
        }
    }

    public TextArea TextArea { get; }
    public int StartOffset { get; set; }
    public int EndOffset { get; set; }

    protected virtual void OnCaretChanged(object? sender, EventArgs e)
    {
        var caret = TextArea.Caret.Offset;
        if (caret < StartOffset) Close();
        else EndOffset = Math.Max(EndOffset, caret);
    }

    void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!IsKeyboardFocusWithin) Close();
    }

    protected virtual void OnTextAreaKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }

    protected override void OnClosed(EventArgs e)
    {
        TextArea.Caret.PositionChanged -= OnCaretChanged;
        TextArea.PreviewKeyDown -= OnTextAreaKeyDown;
        TextArea.LostKeyboardFocus -= OnLostFocus;
        base.OnClosed(e);
    }
}

public class CompletionList : ListBox
{
    public CompletionList()
    {
        MaxHeight = 240;
        MinWidth = 200;
        ItemsSource = CompletionData;
        DisplayMemberPath = nameof(ICompletionData.Text);
    }

    public ObservableCollection<ICompletionData> CompletionData { get; } = new();

    public event EventHandler<EventArgs>? InsertionRequested;

    public void RequestInsertion(EventArgs e) => InsertionRequested?.Invoke(this, e);

    /// <summary>Selects the best entry for the typed prefix: an exact start first, then any containing it.</summary>
    public void SelectItem(string text)
    {
        // This only selects a matching entry and ignores Priority; the list is never narrowed.
        // AvalonEdit's list, which filters by default, hides entries that do not match the typed
        // text and ranks the matches.
        var match = CompletionData.FirstOrDefault(d => d.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                    ?? CompletionData.FirstOrDefault(d => d.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
        SelectedItem = match;
        if (match != null) ScrollIntoView(match);
    }
}

public class CompletionWindow : CompletionWindowBase
{
    public CompletionWindow(TextArea textArea) : base(textArea)
    {
        Content = CompletionList;
        CompletionList.InsertionRequested += (_, e) => Complete(e);
        CompletionList.MouseDoubleClick += (_, e) => Complete(e);
        Loaded += (_, _) => { if (CompletionList.SelectedIndex < 0 && CompletionList.Items.Count > 0) CompletionList.SelectedIndex = 0; };
    }

    public CompletionList CompletionList { get; } = new();

    void Complete(EventArgs e)
    {
        if (CompletionList.SelectedItem is ICompletionData data)
        {
            var end = Math.Min(Math.Max(EndOffset, TextArea.Caret.Offset), TextArea.Document.TextLength);
            data.Complete(TextArea, new TextSegment { StartOffset = StartOffset, EndOffset = end }, e);
        }
        Close();
    }

    protected override void OnCaretChanged(object? sender, EventArgs e)
    {
        base.OnCaretChanged(sender, e);
        if (!IsVisible) return;
        var caret = TextArea.Caret.Offset;
        if (caret >= StartOffset && caret <= TextArea.Document.TextLength)
            CompletionList.SelectItem(TextArea.Document.GetText(StartOffset, caret - StartOffset));
    }

    protected override void OnTextAreaKeyDown(object sender, KeyEventArgs e)
    {
        base.OnTextAreaKeyDown(sender, e);
        if (e.Handled) return;
        switch (e.Key)
        {
            case Key.Down: CompletionList.SelectedIndex = Math.Min(CompletionList.SelectedIndex + 1, CompletionList.Items.Count - 1); e.Handled = true; break;
            case Key.Up: CompletionList.SelectedIndex = Math.Max(CompletionList.SelectedIndex - 1, 0); e.Handled = true; break;
            case Key.Enter or Key.Tab: CompletionList.RequestInsertion(e); e.Handled = true; break;
        }
    }
}

public class OverloadInsightWindow : CompletionWindowBase
{
    IOverloadProvider? _provider;
    readonly ContentControl _header = new() { FontWeight = FontWeights.SemiBold };
    readonly ContentControl _content = new();

    public OverloadInsightWindow(TextArea textArea) : base(textArea)
    {
        var panel = new StackPanel { Margin = new Thickness(6), MaxWidth = 500 };
        panel.Children.Add(_header);
        panel.Children.Add(_content);
        Content = new Border { BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Child = panel };
    }

    public IOverloadProvider? Provider
    {
        get => _provider;
        set
        {
            if (_provider != null) _provider.PropertyChanged -= OnProviderChanged;
            _provider = value;
            if (_provider != null) _provider.PropertyChanged += OnProviderChanged;
            Refresh();
        }
    }

    void OnProviderChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    /// <summary>
    /// Only the header and content are shown. CurrentIndexText is never displayed, and Up/Down do
    /// not change SelectedIndex. AvalonEdit's overload window shows the overload counter and steps
    /// through overloads with the arrow keys when there is more than one.
    /// </summary>
    void Refresh()
    {
        _header.Content = _provider?.CurrentHeader;
        _content.Content = _provider?.CurrentContent;
    }
}
