/*
 * Draws a narrow margin beside the editor that shows and toggles breakpoints. Breakpoints are held
 * as a set of document line numbers. Clicking a line toggles it, raises BreakpointToggled and
 * repaints, and OnRender draws a red dot at the vertical middle of each visible line that has one.
 * AddBreakpoint and RemoveBreakpoint repaint only when the set actually changes, and no mutator
 * other than ToggleBreakpoint raises the event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace Talletix.Scripting;

public class BreakpointMargin : AbstractMargin
{
    private const double MarginWidth = 16;
    private const double BreakpointRadius = 5;

    private readonly HashSet<int> _breakpoints = new();
    private readonly Brush _breakpointBrush = new SolidColorBrush(Color.FromRgb(234, 67, 53));
    private static readonly Brush MarginBackground;

    public event Action<int>? BreakpointToggled;

    static BreakpointMargin()
    {
        // The background is chosen once, when the type is first used, from the theme active at
        // that moment.
        MarginBackground = Services.ThemeService.IsDark
            ? new SolidColorBrush(Color.FromRgb(30, 30, 30))
            : new SolidColorBrush(Color.FromRgb(240, 240, 240));
        MarginBackground.Freeze();
    }

    public IReadOnlySet<int> Breakpoints => _breakpoints;

    public void AddBreakpoint(int line)
    {
        if (_breakpoints.Add(line))
            InvalidateVisual();
    }

    public void RemoveBreakpoint(int line)
    {
        if (_breakpoints.Remove(line))
            InvalidateVisual();
    }

    public void ToggleBreakpoint(int line)
    {
        if (_breakpoints.Contains(line))
            _breakpoints.Remove(line);
        else
            _breakpoints.Add(line);

        InvalidateVisual();
        BreakpointToggled?.Invoke(line);
    }

    public void ClearBreakpoints()
    {
        _breakpoints.Clear();
        InvalidateVisual();
    }

    public bool HasBreakpoint(int line) => _breakpoints.Contains(line);

    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        // Returning a hit for every point lets the margin receive clicks even where nothing has
        // been drawn.
        return new PointHitTestResult(this, hitTestParameters.HitPoint);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);

        var textView = TextView;
        if (textView == null) return;

        var position = e.GetPosition(textView);
        // The click position is relative to the viewport, so adding the scroll offset converts it
        // to the document visual top that GetVisualLineFromVisualTop expects.
        var line = textView.GetVisualLineFromVisualTop(position.Y + textView.ScrollOffset.Y);
        if (line == null) return;

        // A visual line that spans several document lines is keyed by its first one.
        int lineNumber = line.FirstDocumentLine.LineNumber;
        ToggleBreakpoint(lineNumber);
        e.Handled = true;
    }

    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
    {
        return new System.Windows.Size(MarginWidth, 0);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var textView = TextView;
        if (textView == null || !textView.VisualLinesValid) return;

        // Background
        drawingContext.DrawRectangle(MarginBackground, null, new System.Windows.Rect(0, 0, ActualWidth, ActualHeight));

        // Draw breakpoints for visible lines
        foreach (var visualLine in textView.VisualLines)
        {
            int lineNumber = visualLine.FirstDocumentLine.LineNumber;
            if (!_breakpoints.Contains(lineNumber)) continue;

            // The dot is centered on the middle of the line's first text row, converted from
            // document to viewport coordinates; x = 8 is half the 16-unit margin width.
            double y = visualLine.GetTextLineVisualYPosition(visualLine.TextLines[0], VisualYPosition.TextMiddle) - textView.ScrollOffset.Y;

            drawingContext.DrawEllipse(_breakpointBrush, null, new Point(8, y), BreakpointRadius, BreakpointRadius);
        }
    }
}
