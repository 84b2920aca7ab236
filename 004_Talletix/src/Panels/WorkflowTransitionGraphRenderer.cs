/*
 * Draws a workflow transition graph onto a WPF Canvas, with one column per stage and node boxes
 * stacked by activity inside each column. Render clears the canvas, gets every node's top-left
 * corner from ComputePositions, draws all edges and then all nodes, and finally sizes the canvas
 * to fit the farthest box. DrawEdge adds an arrowhead and a count label for each drawn connector.
 * Colours come from schema status, problem counts and state, and theme brushes are looked up by
 * key on resourceSource. Clicks on boxes and lines go to the caller's callbacks.
 */
using Talletix.Data;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Talletix.Panels;

public sealed class WorkflowTransitionGraphRenderer
{
    private const double NodeWidth = 132;
    private const double NodeHeight = 58;
    private const double ColumnGap = 70;
    private const double RowGap = 18;
    private const double Padding = 18;
    private const double ArrowSize = 6;

    public void Render(Canvas canvas, WorkflowTransitionGraph graph, FrameworkElement resourceSource, Action<WorkflowTransitionNode> nodeClicked, Action<WorkflowTransitionEdge> edgeClicked)
    {
        // Clearing first lets Render be called again on the same canvas, since every call rebuilds
        // all children.
        canvas.Children.Clear();
        // An empty graph must return here, because the Max calls below throw on an empty sequence.
        if (graph.Nodes.Count == 0)
        {
            canvas.Width = 0;
            canvas.Height = 0;
            return;
        }

        var positions = ComputePositions(graph);
        // Edges are added before nodes so the boxes, added later, sit above the lines in the
        // canvas z-order and hide where the lines meet them.
        foreach (var edge in graph.Edges)
        {
            DrawEdge(canvas, edge, positions, resourceSource, edgeClicked);
        }

        foreach (var node in graph.Nodes)
        {
            DrawNode(canvas, node, positions[node.Id], resourceSource, nodeClicked);
        }

        // Worked size: if the rightmost column is index 2, its X is 18 + 2 * (132 + 70) = 422, so
        // the width is 422 + 132 + 18 = 572.
        canvas.Width = positions.Values.Max(point => point.X) + NodeWidth + Padding;
        canvas.Height = positions.Values.Max(point => point.Y) + NodeHeight + Padding;
    }

    private static Dictionary<string, Point> ComputePositions(WorkflowTransitionGraph graph)
    {
        // Stages are sorted ordinally and each stage's index becomes its column. Within a stage,
        // nodes with a higher CurrentItemCount + EventCount get lower rows, and ties are broken by
        // State. For example, column 1, row 2 lands at X = 18 + 1 * 202 = 220 and Y = 18 + 2 * 76
        // = 170.
        var stages = graph.Nodes.Select(node => node.Stage).Distinct(StringComparer.Ordinal).OrderBy(stage => stage, StringComparer.Ordinal).ToList();
        var positions = new Dictionary<string, Point>(StringComparer.Ordinal);
        foreach (var (stage, column) in stages.Select((stage, index) => (stage, index)))
        {
            var nodes = graph.Nodes.Where(node => node.Stage == stage)
                .OrderByDescending(node => node.CurrentItemCount + node.EventCount)
                .ThenBy(node => node.State, StringComparer.Ordinal)
                .ToList();
            for (var index = 0; index < nodes.Count; index++)
            {
                positions[nodes[index].Id] = new Point(Padding + column * (NodeWidth + ColumnGap), Padding + index * (NodeHeight + RowGap));
            }
        }

        return positions;
    }

    private static void DrawNode(Canvas canvas, WorkflowTransitionNode node, Point point, FrameworkElement resourceSource, Action<WorkflowTransitionNode> nodeClicked)
    {
        // Colour precedence is grey for schema_only, even when it has problems, then red for
        // problems, then green for completed, then blue.
        var hasProblems = node.SchemaStatus == "unexpected" || node.ErrorCount > 0 || node.State is "dead" or "failed" or "cancelled";
        var color = node.SchemaStatus == "schema_only"
            ? Color.FromRgb(176, 176, 176)
            : hasProblems
                ? Color.FromRgb(239, 83, 80)
                : node.State == "completed"
                    ? Color.FromRgb(102, 187, 106)
                    : Color.FromRgb(100, 181, 246);
        // The same hue is reused at alpha 36 for a faint fill and alpha 204 for the border.
        var fill = new SolidColorBrush(Color.FromArgb(36, color.R, color.G, color.B));
        var border = new SolidColorBrush(Color.FromArgb(204, color.R, color.G, color.B));
        // FindResource throws when a key is not found, so resourceSource must be able to reach
        // these theme keys.
        var textBrush = (Brush)resourceSource.FindResource("TextPrimary");
        var subduedBrush = (Brush)resourceSource.FindResource("TextSecondary");
        var panel = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(new TextBlock { Text = node.Stage, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = textBrush, TextTrimming = TextTrimming.CharacterEllipsis });
        panel.Children.Add(new TextBlock { Text = node.State, FontSize = 10, Foreground = subduedBrush, TextTrimming = TextTrimming.CharacterEllipsis });
        // Reads like "3 current, 10 events, 2 problem", and the problem part appears only when
        // ErrorCount is above zero.
        panel.Children.Add(new TextBlock
        {
            Text = $"{node.CurrentItemCount} current, {node.EventCount} events{(node.ErrorCount > 0 ? $", {node.ErrorCount} problem" : "")}",
            FontSize = 9,
            Foreground = subduedBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var box = new Border
        {
            Width = NodeWidth,
            Height = NodeHeight,
            Background = fill,
            BorderBrush = border,
            BorderThickness = new Thickness(1.4),
            CornerRadius = new CornerRadius(7),
            Child = panel,
            Cursor = Cursors.Hand,
            Opacity = node.SchemaStatus == "schema_only" ? 0.62 : 1,
            ToolTip = $"{node.Stage} / {node.State}\nSchema: {FormatSchemaStatus(node.SchemaStatus)}\nCurrent items: {node.CurrentItemCount}\nEvents: {node.EventCount}\nProblem events: {node.ErrorCount}"
        };
        // Marking the event handled stops the click from bubbling up to the canvas or its
        // containers after the callback runs.
        box.MouseLeftButtonUp += (_, e) =>
        {
            nodeClicked(node);
            e.Handled = true;
        };
        Canvas.SetLeft(box, point.X);
        Canvas.SetTop(box, point.Y);
        canvas.Children.Add(box);
    }

    private static void DrawEdge(Canvas canvas, WorkflowTransitionEdge edge, IReadOnlyDictionary<string, Point> positions, FrameworkElement resourceSource, Action<WorkflowTransitionEdge> edgeClicked)
    {
        // Edges whose endpoints have no computed position are skipped without drawing anything.
        if (!positions.TryGetValue(edge.FromId, out var from) || !positions.TryGetValue(edge.ToId, out var to))
        {
            return;
        }

        // Connectors run from the middle of the source box's right edge to the middle of the
        // target's left edge.
        var start = new Point(from.X + NodeWidth, from.Y + NodeHeight / 2);
        var end = new Point(to.X, to.Y + NodeHeight / 2);
        var hasProblems = edge.SchemaStatus == "unexpected" || edge.ErrorCount > 0 || edge.DeadLetterCount > 0;
        // Both schema_only and normal edges use the TextTertiary brush. Red is used only for
        // problem edges that are not schema_only.
        var brush = edge.SchemaStatus == "schema_only"
            ? (Brush)resourceSource.FindResource("TextTertiary")
            : hasProblems
                ? new SolidColorBrush(Color.FromRgb(239, 83, 80))
                : (Brush)resourceSource.FindResource("TextTertiary");
        // Thickness grows by 0.35 per transition, so Count 4 gives 2.6, and the cap of 4 is
        // reached at Count 8.
        var thickness = edge.SchemaStatus == "schema_only" ? 1.1 : Math.Min(4, 1.2 + edge.Count * 0.35);
        var midX = (start.X + end.X) / 2;
        // The path goes horizontally to midX, vertically to the target's row, then horizontally
        // into the target. The hand cursor shows only when SampleItemId is set, but the click
        // callback fires either way.
        var path = new Path
        {
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeDashArray = edge.SchemaStatus == "schema_only" ? new DoubleCollection { 4, 3 } : null,
            Opacity = edge.SchemaStatus == "schema_only" ? 0.55 : 1,
            Data = new PathGeometry(new[]
            {
                new PathFigure(start, new PathSegment[]
                {
                    new LineSegment(new Point(midX, start.Y), true),
                    new LineSegment(new Point(midX, end.Y), true),
                    new LineSegment(end, true)
                }, false)
            }),
            Cursor = edge.SampleItemId is null ? Cursors.Arrow : Cursors.Hand,
            ToolTip = $"{edge.FromStage}/{edge.FromState} -> {edge.ToStage}/{edge.ToState}\n" +
                $"Schema: {FormatSchemaStatus(edge.SchemaStatus)}\n" +
                $"Transitions: {edge.Count}\nProblems: {edge.ErrorCount}\nRetries: {edge.RetryCount}\nDead-letter: {edge.DeadLetterCount}"
        };
        path.MouseLeftButtonUp += (_, e) =>
        {
            edgeClicked(edge);
            e.Handled = true;
        };
        canvas.Children.Add(path);
        // The arrowhead tip sits at the path end and uses the same brush and opacity as the line.
        DrawArrowhead(canvas, end.X, end.Y, brush, edge.SchemaStatus == "schema_only" ? 0.55 : 1);
        // The label is placed on the midpoint of the vertical segment.
        DrawEdgeLabel(canvas, edge, midX, (start.Y + end.Y) / 2, resourceSource, brush);
    }

    private static void DrawEdgeLabel(Canvas canvas, WorkflowTransitionEdge edge, double x, double y, FrameworkElement resourceSource, Brush brush)
    {
        // The label text is "schema" for schema_only edges, "5 / 2" for 5 transitions with 2
        // errors, and otherwise just the count. The offsets of -12 and -11 roughly centre the
        // label on that point.
        var label = new Border
        {
            Background = (Brush)resourceSource.FindResource("BgPrimary"),
            BorderBrush = brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1, 5, 1),
            Child = new TextBlock
            {
                Text = edge.SchemaStatus == "schema_only" ? "schema" : edge.ErrorCount > 0 ? $"{edge.Count} / {edge.ErrorCount}" : edge.Count.ToString(),
                FontSize = 10,
                Foreground = brush
            }
        };
        Canvas.SetLeft(label, x - 12);
        Canvas.SetTop(label, y - 11);
        canvas.Children.Add(label);
    }

    private static void DrawArrowhead(Canvas canvas, double tipX, double tipY, Brush brush, double opacity)
    {
        // A right-pointing triangle with its tip at (tipX, tipY) and a base 6 units to the left,
        // spanning 3 units above and below.
        var arrow = new Polygon
        {
            Points = new PointCollection
            {
                new Point(tipX, tipY),
                new Point(tipX - ArrowSize, tipY - ArrowSize / 2),
                new Point(tipX - ArrowSize, tipY + ArrowSize / 2)
            },
            Fill = brush,
            Opacity = opacity
        };
        canvas.Children.Add(arrow);
    }

    /// <summary>
    /// Only schema_only gets different wording, and any unknown status is shown as given.
    /// </summary>
    private static string FormatSchemaStatus(string schemaStatus) => schemaStatus switch
    {
        "allowed" => "allowed",
        "unexpected" => "unexpected",
        "schema_only" => "configured only",
        "observed" => "observed",
        _ => schemaStatus
    };
}
