/*
 * Paints translucent rectangles behind a list of text ranges held as offset-length pairs, with the
 * range at the current index drawn stronger and outlined. Callers replace the list or change the
 * current index, and each setter invalidates the renderer's layer so the editor calls Draw again.
 */
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using System.Windows;
using System.Windows.Media;

namespace Talletix.Scripting;

/// <summary>
/// Background renderer that highlights all search matches in the editor.
/// </summary>
public class SearchMatchHighlighter : IBackgroundRenderer
{
    private static readonly System.Windows.Media.Brush MatchBrush;
    private static readonly System.Windows.Media.Brush CurrentMatchBrush;
    private static readonly System.Windows.Media.Pen CurrentMatchPen;

    /// <summary>
    /// The brushes and pen are built once and frozen, so every instance shares them and WPF need
    /// not track them for changes.
    /// </summary>
    static SearchMatchHighlighter()
    {
        MatchBrush = new SolidColorBrush(Color.FromArgb(80, 255, 200, 0));
        CurrentMatchBrush = new SolidColorBrush(Color.FromArgb(150, 255, 165, 0));
        CurrentMatchPen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(255, 140, 0)), 1);
        MatchBrush.Freeze();
        CurrentMatchBrush.Freeze();
        CurrentMatchPen.Freeze();
    }

    private readonly TextView _textView;
    private List<(int offset, int length)> _matches = new();
    /// <summary>
    /// Minus one means no match is drawn as current. Any index outside the list has the same
    /// effect, because Draw only compares it with the loop counter.
    /// </summary>
    private int _currentMatchIndex = -1;

    public SearchMatchHighlighter(TextView textView)
    {
        _textView = textView;
    }

    public List<(int offset, int length)> Matches
    {
        get => _matches;
        set
        {
            // A null list is stored as empty, so Draw can read Count without a null check.
            _matches = value ?? new List<(int, int)>();
            _textView.InvalidateLayer(Layer);
        }
    }

    public int CurrentMatchIndex
    {
        get => _currentMatchIndex;
        set
        {
            _currentMatchIndex = value;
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

        for (int i = 0; i < _matches.Count; i++)
        {
            var (offset, length) = _matches[i];
            // Ranges ending past the text are skipped rather than drawn, for example offset 95
            // with length 10 in a 100-character document.
            if (offset + length > document.TextLength) continue;

            var segment = new TextSegment
            {
                StartOffset = offset,
                Length = length
            };

            var isCurrent = i == _currentMatchIndex;
            var brush = isCurrent ? CurrentMatchBrush : MatchBrush;
            var pen = isCurrent ? CurrentMatchPen : null;

            // A range that wraps or spans lines yields one rectangle per visual piece.
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
            {
                drawingContext.DrawRectangle(brush, pen, rect);
            }
        }
    }

    public void Clear()
    {
        _matches = new List<(int, int)>();
        _currentMatchIndex = -1;
        _textView.InvalidateLayer(Layer);
    }
}
