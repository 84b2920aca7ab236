/*
 * Paints a filled, outlined band across the full editor width behind one document line, chosen by
 * the 1-based CurrentLine. A value of zero or below, including the initial -1, draws nothing.
 */
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace Talletix.Scripting;

/// <summary>
/// Highlights the current executing line in the debugger
/// </summary>
public class CurrentLineBackgroundRenderer : IBackgroundRenderer
{
    private static readonly Brush CurrentLineBrush;
    private static readonly Pen CurrentLinePen;

    static CurrentLineBackgroundRenderer()
    {
        CurrentLineBrush = new SolidColorBrush(Color.FromArgb(200, 255, 255, 150)); // Yellow highlight
        CurrentLinePen = new Pen(new SolidColorBrush(Color.FromRgb(200, 200, 100)), 1);

        // Frozen brushes and pens are read-only, so every instance can share them without change
        // tracking.
        CurrentLineBrush.Freeze();
        CurrentLinePen.Freeze();
    }

    private readonly TextView _textView;
    private int _currentLine = -1;

    public CurrentLineBackgroundRenderer(TextView textView)
    {
        _textView = textView ?? throw new ArgumentNullException(nameof(textView));
    }

    public int CurrentLine
    {
        get => _currentLine;
        set
        {
            // Only a real change invalidates the background layer, so setting the same line
            // repeatedly causes no redraw.
            if (_currentLine != value)
            {
                _currentLine = value;
                _textView.InvalidateLayer(Layer);
            }
        }
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_currentLine <= 0)
            return;

        textView.EnsureVisualLines();

        var document = textView.Document;
        // A line past the end, such as 12 in a 10-line document after an edit, is skipped instead
        // of being passed to GetLineByNumber, which would throw.
        if (document == null || _currentLine > document.LineCount)
            return;

        var line = document.GetLineByNumber(_currentLine);
        var segment = new ICSharpCode.AvalonEdit.Document.TextSegment
        {
            StartOffset = line.Offset,
            Length = line.Length
        };

        foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
        {
            // A wrapped line yields one rect per visual row. Each rect is widened to run from x 0
            // to the view's ActualWidth, so the band spans the editor and not just the text.
            var fullLineRect = new Rect(0, rect.Top, textView.ActualWidth, rect.Height);
            drawingContext.DrawRectangle(CurrentLineBrush, CurrentLinePen, fullLineRect);
        }
    }
}
