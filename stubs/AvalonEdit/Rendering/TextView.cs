// Stand-in for AvalonEdit: the text view, drawn over the typing surface. It lists the visual lines in
// view, draws the background renderers and answers position and hover questions.
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer { Background, Selection, Text, Caret }

public enum VisualYPosition { LineTop, TextTop, TextBottom, LineBottom, TextMiddle, Baseline }

public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>One row of text as shown; without word wrap a visual line has exactly one.</summary>
public sealed class VisualTextLine(double top, double height)
{
    public double Top { get; } = top;
    public double Height { get; } = height;
}

public sealed class VisualLine
{
    internal VisualLine(DocumentLine line, double visualTop, IReadOnlyList<VisualTextLine> textLines)
    {
        FirstDocumentLine = line; VisualTop = visualTop; TextLines = textLines;
    }

    public DocumentLine FirstDocumentLine { get; }
    /// <summary>
    /// Always the first line in this stub; in AvalonEdit, folding can make a visual line span
    /// several document lines, so the last can differ.
    /// </summary>
    public DocumentLine LastDocumentLine => FirstDocumentLine;
    /// <summary>Top of the line in document coordinates (before scrolling).</summary>
    public double VisualTop { get; }
    public double Height => TextLines.Sum(t => t.Height);
    public IReadOnlyList<VisualTextLine> TextLines { get; }

    /// <summary>
    /// Baseline is fixed here at 80% of the row height, where AvalonEdit takes it from the
    /// formatted text's font metrics.
    /// </summary>
    public double GetTextLineVisualYPosition(VisualTextLine line, VisualYPosition position) => position switch
    {
        VisualYPosition.LineBottom or VisualYPosition.TextBottom => line.Top + line.Height,
        VisualYPosition.TextMiddle => line.Top + line.Height / 2,
        VisualYPosition.Baseline => line.Top + line.Height * 0.8,
        _ => line.Top
    };
}

public class TextView : FrameworkElement
{
    readonly TextArea _area;
    /// <summary>
    /// A fixed 400 ms hover delay, unlike AvalonEdit, which uses the system's mouse hover time.
    /// </summary>
    readonly DispatcherTimer _hoverTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    List<VisualLine>? _visualLines;
    bool _hovering;

    internal TextView(TextArea area)
    {
        _area = area;
        IsHitTestVisible = false;
        area.Box.MouseMove += (_, _) =>
        {
            if (_hovering) { _hovering = false; MouseHoverStopped?.Invoke(this, NewMouseArgs()); }
            _hoverTimer.Stop(); _hoverTimer.Start();
        };
        area.Box.MouseLeave += (_, _) =>
        {
            _hoverTimer.Stop();
            if (_hovering) { _hovering = false; MouseHoverStopped?.Invoke(this, NewMouseArgs()); }
        };
        _hoverTimer.Tick += (_, _) => { _hoverTimer.Stop(); _hovering = true; MouseHover?.Invoke(this, NewMouseArgs()); };
    }

    static MouseEventArgs NewMouseArgs() => new(Mouse.PrimaryDevice, Environment.TickCount);

    public TextDocument Document => _area.Document;
    public TextEditorOptions Options => _area.Options;
    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
    public Vector ScrollOffset => new(_area.Box.HorizontalOffset, _area.Box.VerticalOffset);
    public bool VisualLinesValid => _visualLines != null;

    public double WideSpaceWidth
    {
        get
        {
            var typeface = new Typeface(_area.Box.FontFamily, _area.Box.FontStyle, _area.Box.FontWeight, _area.Box.FontStretch);
            return new FormattedText("x", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, _area.Box.FontSize, Brushes.Black, 1.0).WidthIncludingTrailingWhitespace;
        }
    }

    public IReadOnlyList<VisualLine> VisualLines
    {
        get { EnsureVisualLines(); return _visualLines!; }
    }

    public event MouseEventHandler? MouseHover;
    public event MouseEventHandler? MouseHoverStopped;
    public event EventHandler? VisualLinesChanged;

    /// <summary>Builds the visual lines for the rows the box shows now.</summary>
    public void EnsureVisualLines()
    {
        if (_visualLines != null) return;
        var lines = new List<VisualLine>();
        var box = _area.Box;
        var first = box.GetFirstVisibleLineIndex();
        var last = box.GetLastVisibleLineIndex();
        if (first >= 0 && last >= first && Document.TextLength >= 0)
        {
            var seen = new HashSet<int>();
            for (var i = first; i <= last; i++)
            {
                var start = box.GetCharacterIndexFromLineIndex(i);
                if (start < 0 || start > Document.TextLength) continue;
                var docLine = Document.GetLineByOffset(start);
                if (!seen.Add(docLine.LineNumber)) continue;
                var rect = box.GetRectFromCharacterIndex(docLine.Offset);
                if (rect.IsEmpty) continue;
                var end = box.GetRectFromCharacterIndex(docLine.EndOffset);
                var height = Math.Max(rect.Height, end.Bottom - rect.Top);
                var top = rect.Top + ScrollOffset.Y;
                // Each line gets a single text row even when the box wraps, unlike AvalonEdit,
                // which gives a wrapped line one text line per row.
                lines.Add(new VisualLine(docLine, top, [new VisualTextLine(top, height)]));
            }
        }
        _visualLines = lines;
    }

    public VisualLine? GetVisualLineFromVisualTop(double visualTop)
    {
        foreach (var line in VisualLines)
            if (visualTop >= line.VisualTop && visualTop < line.VisualTop + line.Height) return line;
        return null;
    }

    public VisualLine? GetVisualLine(int documentLineNumber) =>
        VisualLines.FirstOrDefault(l => l.FirstDocumentLine.LineNumber == documentLineNumber);

    /// <summary>The text position under a point in document coordinates, or null off the text.</summary>
    public TextViewPosition? GetPositionFloor(Point visualPosition)
    {
        var p = visualPosition - ScrollOffset;
        var index = _area.Box.GetCharacterIndexFromPoint(p, true);
        if (index < 0 || index > Document.TextLength) return null;
        var location = Document.GetLocation(index);
        return new TextViewPosition(location.Line, location.Column);
    }

    /// <summary>Rectangles, in view coordinates, covering a range of text on one line.</summary>
    internal IEnumerable<Rect> RectsFor(int start, int end)
    {
        var a = _area.Box.GetRectFromCharacterIndex(start);
        var b = _area.Box.GetRectFromCharacterIndex(end);
        if (a.IsEmpty || b.IsEmpty) yield break;
        yield return new Rect(a.Left, a.Top, Math.Max(b.Left - a.Left, 0), Math.Max(a.Height, 1));
    }

    /// <summary>
    /// The layer is ignored and the whole view is redrawn; AvalonEdit invalidates only the named
    /// layer.
    /// </summary>
    public void InvalidateLayer(KnownLayer layer) => InvalidateVisual();

    public void Redraw()
    {
        _visualLines = null;
        InvalidateVisual();
        // Raised here at once, before the lines are rebuilt; AvalonEdit raises it during layout,
        // after it has built the new visual lines.
        VisualLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        _visualLines = null;
        foreach (var layer in new[] { KnownLayer.Background, KnownLayer.Selection, KnownLayer.Text, KnownLayer.Caret })
            foreach (var renderer in BackgroundRenderers.Where(r => r.Layer == layer).ToList())
                renderer.Draw(this, drawingContext);
    }
}

public sealed class BackgroundGeometryBuilder
{
    readonly List<Rect> _rects = [];

    public double CornerRadius { get; set; }
    /// <summary>
    /// Stored but never read in this stub; AvalonEdit snaps the geometry to device pixels when this
    /// is set.
    /// </summary>
    public bool AlignToWholePixels { get; set; }

    public void AddSegment(TextView textView, ISegment segment) => _rects.AddRange(GetRectsForSegment(textView, segment));
    public void AddRectangle(TextView textView, Rect rectangle) => _rects.Add(rectangle);

    public Geometry? CreateGeometry()
    {
        if (_rects.Count == 0) return null;
        var group = new GeometryGroup();
        // The rectangles stay separate, each with its own rounded corners, where AvalonEdit merges
        // neighbouring rows into one outline.
        foreach (var r in _rects) group.Children.Add(new RectangleGeometry(r, CornerRadius, CornerRadius));
        return group;
    }

    /// <summary>One rectangle per visible line the segment touches, in view coordinates.</summary>
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment)
    {
        foreach (var line in textView.VisualLines)
        {
            var doc = line.FirstDocumentLine;
            var start = Math.Max(segment.Offset, doc.Offset);
            var end = Math.Min(segment.EndOffset, doc.EndOffset);
            if (start > end || (start == end && segment.Length > 0 && end != doc.EndOffset)) continue;
            foreach (var r in textView.RectsFor(start, end))
            {
                // A segment running past the line end covers the rest of the row.
                yield return segment.EndOffset > doc.EndOffset ? new Rect(r.Left, r.Top, Math.Max(textView.ActualWidth - r.Left, 0), r.Height) : r;
            }
        }
    }
}
