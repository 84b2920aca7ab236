using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;
using Talletix.Services;

namespace Talletix.Scripting;

/// <summary>
/// Renders a persistent highlight on the line where the caret/selection is at.
/// Theme-aware: uses a light tint on dark themes, a dark tint on light themes.
/// </summary>
public class CaretLineHighlighter : IBackgroundRenderer
{
    // Semi-transparent overlay that works on both light and dark themes
    private static readonly Brush LineBrush;

    static CaretLineHighlighter()
    {
        // The tint is chosen once per process, when the type is first used, so a theme switch
        // afterwards keeps the old tint.
        LineBrush = ThemeService.IsDark
            ? new SolidColorBrush(Color.FromArgb(25, 255, 255, 255)) // subtle white for dark
            : new SolidColorBrush(Color.FromArgb(25, 0, 0, 0));      // subtle black for light
        // Freezing makes the shared static brush immutable, so it can be used across all editor
        // instances and threads.
        LineBrush.Freeze();
    }

    private readonly TextView _textView;
    private int _line = 0;

    public CaretLineHighlighter(TextView textView)
    {
        _textView = textView;
    }

    public int Line
    {
        get => _line;
        set
        {
            // Invalidating only on change avoids redrawing the background on every caret move
            // within the same line.
            if (_line != value)
            {
                _line = value;
                _textView.InvalidateLayer(Layer);
            }
        }
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Line numbers are 1-based, so zero (the initial value) or a negative value means no
        // highlight.
        if (_line <= 0)
            return;

        textView.EnsureVisualLines();

        var document = textView.Document;
        // A stale line number beyond the end of a shortened document is ignored rather than passed
        // to GetLineByNumber, which would throw.
        if (document == null || _line > document.LineCount)
            return;

        var line = document.GetLineByNumber(_line);
        var segment = new ICSharpCode.AvalonEdit.Document.TextSegment
        {
            StartOffset = line.Offset,
            Length = line.Length
        };

        foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
        {
            // The rectangle spans the full view width from x = 0, so short and empty lines are
            // highlighted across the whole row.
            var fullLineRect = new Rect(0, rect.Top, textView.ActualWidth, rect.Height);
            drawingContext.DrawRectangle(LineBrush, null, fullLineRect);
        }
    }
}
