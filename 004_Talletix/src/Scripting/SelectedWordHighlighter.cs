using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using System.Windows.Media;

namespace Talletix.Scripting;

/// <summary>
/// Background renderer that highlights occurrences of the word at the caret position.
/// </summary>
public class SelectedWordHighlighter : IBackgroundRenderer
{
    private static readonly System.Windows.Media.Brush HighlightBrush;

    static SelectedWordHighlighter()
    {
        HighlightBrush = new SolidColorBrush(Color.FromArgb(40, 100, 150, 255));
        HighlightBrush.Freeze();
    }

    private readonly TextView _textView;
    private List<(int offset, int length)> _matches = new();
    /// <summary>
    /// -1 never falls inside a match, so after Clear every occurrence is drawn.
    /// </summary>
    private int _caretOffset = -1; // track caret so we can exclude the word under it

    public SelectedWordHighlighter(TextView textView)
    {
        _textView = textView;
    }

    /// <summary>
    /// Receive caret offset so Draw can skip the segment the caret is on.
    /// </summary>
    public int CaretOffset
    {
        get => _caretOffset;
        set
        {
            // Unlike Matches, setting this does not invalidate the layer; the new value only shows
            // at the next redraw.
            _caretOffset = value;
        }
    }

    public List<(int offset, int length)> Matches
    {
        get => _matches;
        set
        {
            _matches = value ?? new List<(int, int)>();
            _textView.InvalidateLayer(Layer);
        }
    }

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, System.Windows.Media.DrawingContext drawingContext)
    {
        if (_matches.Count == 0) return;

        textView.EnsureVisualLines();

        var document = textView.Document;
        if (document == null) return;

        foreach (var (offset, length) in _matches)
        {
            // Skip the occurrence the caret is currently on
            if (_caretOffset >= offset && _caretOffset <= offset + length)
                continue;

            // Skips matches left over from a longer document so no segment runs past the end.
            if (offset + length > document.TextLength) continue;

            var segment = new TextSegment
            {
                StartOffset = offset,
                Length = length
            };

            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
            {
                drawingContext.DrawRectangle(HighlightBrush, null, rect);
            }
        }
    }

    public void Clear()
    {
        _matches = new List<(int, int)>();
        _caretOffset = -1;
        _textView.InvalidateLayer(Layer);
    }
}
