/*
 * Draws a FlowGraph onto a WPF Canvas as positioned node cards joined by orthogonal arrows. Each
 * Render clears the canvas, then either shows a placeholder text or draws every edge and then
 * every node, so the cards sit on top of the lines. Node positions come from the graph's X/Y
 * values, and the canvas is sized afterwards to enclose them. Theme brushes are looked up on
 * resourceSource by key, so "TextPrimary", "TextSecondary" and "TextTertiary" must resolve there.
 * Clicking a node raises one of two events, and ledger evidence takes precedence over a file path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Talletix.Data;

namespace Talletix.Panels;

/// <summary>
/// Carries the queue name and sample item id from a clicked node's ledger evidence to
/// LedgerEvidenceClicked subscribers.
/// </summary>
public sealed record WorkflowFlowLedgerNavigationRequest(string QueueName, string SampleItemId);

public class WorkflowFlowRenderer
{
    /// <summary>
    /// Raised with the node's FilePath only when the clicked node has a file path and no ledger
    /// evidence.
    /// </summary>
    public event EventHandler<string>? NodeClicked;
    public event EventHandler<WorkflowFlowLedgerNavigationRequest>? LedgerEvidenceClicked;

    /// <summary>
    /// These sizes are shared by card drawing, edge anchoring and canvas sizing, so edges stay
    /// attached to the cards when they change.
    /// </summary>
    private const double NodeWidth = 130.0;
    private const double NodeHeight = 56.0;
    private const double ArrowSize = 6.0;

    /// <summary>
    /// Read with the indexer in DrawNode, so a FlowNodeType missing from this table or from
    /// NodeIcons throws KeyNotFoundException. Icons are looked up even for missing nodes.
    /// </summary>
    private static readonly Dictionary<FlowNodeType, Color> NodeColors = new()
    {
        [FlowNodeType.Trigger] = Color.FromRgb(0xFF, 0xB7, 0x4D),
        [FlowNodeType.Script] = Color.FromRgb(0x64, 0xB5, 0xF6),
        [FlowNodeType.Queue] = Color.FromRgb(0x81, 0xC7, 0x84),
        [FlowNodeType.Worker] = Color.FromRgb(0xCE, 0x93, 0xD8),
        [FlowNodeType.View] = Color.FromRgb(0x4D, 0xD0, 0xE1),
        [FlowNodeType.Tool] = Color.FromRgb(0xEF, 0x9A, 0x9A)
    };

    private static readonly Dictionary<FlowNodeType, string> NodeIcons = new()
    {
        [FlowNodeType.Trigger] = "⚡",
        [FlowNodeType.Script] = "📄",
        [FlowNodeType.Queue] = "📦",
        [FlowNodeType.Worker] = "⚙",
        [FlowNodeType.View] = "📋",
        [FlowNodeType.Tool] = "🔧"
    };

    /// <summary>
    /// Replaces the type colour for nodes whose reference is missing.
    /// </summary>
    private static readonly Color ErrorColor = Color.FromRgb(0xEF, 0x53, 0x50);

    public void Render(Canvas canvas, FlowGraph graph, FrameworkElement resourceSource)
    {
        // Clearing first makes each Render replace the previous drawing instead of stacking on top
        // of it.
        canvas.Children.Clear();

        if (graph.Nodes.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "No workflow components found.\nAdd triggers, scripts, workers, views, or tools to see the flow.",
                Foreground = (Brush)resourceSource.FindResource("TextSecondary"),
                FontSize = 12,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(20, 40, 20, 0)
            };
            Canvas.SetLeft(empty, 20);
            Canvas.SetTop(empty, 40);
            canvas.Children.Add(empty);
            // The canvas Width and Height keep whatever values the previous render set.
            return;
        }

        // Draw edges first (behind nodes)
        foreach (var edge in graph.Edges)
            DrawEdge(canvas, edge, resourceSource);

        // Draw nodes
        foreach (var node in graph.Nodes)
            DrawNode(canvas, node, resourceSource);

        // Set canvas size to fit content
        double maxX = 0, maxY = 0;
        // Each node adds 20 px of padding right and below; for example, a node at (300, 120) makes
        // the canvas at least 450 wide and 196 high.
        foreach (var node in graph.Nodes)
        {
            maxX = Math.Max(maxX, node.X + NodeWidth + 20);
            maxY = Math.Max(maxY, node.Y + NodeHeight + 20);
        }

        canvas.Width = maxX;
        canvas.Height = maxY;
    }

    private void DrawNode(Canvas canvas, FlowNode node, FrameworkElement resourceSource)
    {
        // Missing nodes get a fainter fill (alpha 0x18 rather than 0x28) but a stronger border
        // (0xCC rather than 0x80). The brushes are frozen because the hover handlers reuse them.
        var color = node.IsMissing ? ErrorColor : NodeColors[node.Type];
        var bgColor = node.IsMissing
            ? Color.FromArgb(0x18, color.R, color.G, color.B)
            : Color.FromArgb(0x28, color.R, color.G, color.B);
        var bgBrush = new SolidColorBrush(bgColor);
        var borderBrush = new SolidColorBrush(node.IsMissing
            ? Color.FromArgb(0xCC, color.R, color.G, color.B)
            : Color.FromArgb(0x80, color.R, color.G, color.B));
        bgBrush.Freeze();
        borderBrush.Freeze();

        var icon = NodeIcons[node.Type];

        // Parse multi-line label: first line is name, second is metadata
        var lines = node.Label.Split('\n');
        // Only the first two label lines appear on the card, but the tooltip shows the whole label
        // with its line breaks turned into spaces.
        var mainLabel = lines[0];
        var subLabel = lines.Length > 1 ? lines[1] : null;

        // Content panel inside the card
        var contentPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };

        // Icon
        contentPanel.Children.Add(new TextBlock
        {
            Text = icon,
            FontSize = 13,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        // Text stack
        var textStack = new StackPanel();

        // Main label (name — truncate if needed)
        var nameLabel = new TextBlock
        {
            Text = mainLabel,
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = (Brush)resourceSource.FindResource("TextPrimary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 90
        };
        textStack.Children.Add(nameLabel);

        // Sub-label (metadata)
        if (subLabel != null)
        {
            var metaLabel = new TextBlock
            {
                Text = subLabel,
                FontSize = 9,
                Foreground = (Brush)resourceSource.FindResource("TextSecondary"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 90
            };
            textStack.Children.Add(metaLabel);
        }

        // The badge turns red when the queue has any problems; otherwise it uses the secondary
        // text colour.
        if (node.LedgerEvidence is not null)
        {
            textStack.Children.Add(new TextBlock
            {
                Text = FormatEvidenceBadge(node.LedgerEvidence),
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Foreground = node.LedgerEvidence.ProblemCount > 0
                    ? new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50))
                    : (Brush)resourceSource.FindResource("TextSecondary"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 90
            });
        }

        contentPanel.Children.Add(textStack);

        FrameworkElement nodeElement;

        // Border cannot draw a dashed outline, so missing nodes use a Grid with a dashed
        // Rectangle. The rectangle is added first so it sits behind the content, and the hover
        // code expects to find it at Children[0].
        if (node.IsMissing)
        {
            // Dashed border for missing references
            var grid = new Grid
            {
                Width = NodeWidth,
                Height = NodeHeight
            };

            var rect = new System.Windows.Shapes.Rectangle
            {
                Fill = bgBrush,
                Stroke = borderBrush,
                StrokeThickness = 1.5,
                RadiusX = 8,
                RadiusY = 8,
                StrokeDashArray = new DoubleCollection { 4, 2 }
            };
            grid.Children.Add(rect);
            grid.Children.Add(contentPanel);
            nodeElement = grid;
        }
        else
        {
            // Border card
            var border = new Border
            {
                Width = NodeWidth,
                Height = NodeHeight,
                Background = bgBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Child = contentPanel
            };
            nodeElement = border;
        }

        // Make clickable if it has a file path or ledger evidence
        nodeElement.Cursor = node.LedgerEvidence is not null || node.FilePath is not null
            ? System.Windows.Input.Cursors.Hand
            : System.Windows.Input.Cursors.Arrow;
        // Global nodes are dimmed to 70% opacity so workflow-scoped nodes stand out.
        nodeElement.Opacity = node.IsGlobal ? 0.7 : 1.0;

        // Tooltip
        var scopeLabel = node.IsGlobal ? "Global" : "Workflow";
        var cleanLabel = node.Label.Replace('\n', ' ');
        // For example, Label "Import\n3 steps" with Tooltip "x" on a workflow node gives "Import 3
        // steps\n[Workflow] x". The missing-reference warning is prepended last so it stays on the
        // first line.
        var tooltip = !string.IsNullOrEmpty(node.Tooltip)
            ? $"{cleanLabel}\n[{scopeLabel}] {node.Tooltip}"
            : $"{cleanLabel}\n[{scopeLabel}]";
        if (node.LedgerEvidence is not null)
            tooltip += "\n\nLedger evidence\n" + FormatEvidenceTooltip(node.LedgerEvidence);
        if (node.IsMissing)
            tooltip = "⚠ Missing reference\n" + tooltip;
        nodeElement.ToolTip = tooltip;

        // Hover highlight
        var hoverBrush = new SolidColorBrush(Color.FromArgb(0x40, color.R, color.G, color.B));
        hoverBrush.Freeze();

        // Hover swaps the fill between two frozen brushes, and the card's own shape decides which
        // property is changed.
        if (nodeElement is Border solidBorder)
        {
            nodeElement.MouseEnter += (s, e) => solidBorder.Background = hoverBrush;
            nodeElement.MouseLeave += (s, e) => solidBorder.Background = bgBrush;
        }
        else if (nodeElement is Grid grid && grid.Children[0] is System.Windows.Shapes.Rectangle gridRect)
        {
            nodeElement.MouseEnter += (s, e) => gridRect.Fill = hoverBrush;
            nodeElement.MouseLeave += (s, e) => gridRect.Fill = bgBrush;
        }

        // Click handler
        if (node.LedgerEvidence is not null)
        {
            // The evidence and path are copied into locals so that each handler captures its own
            // node's values.
            var evidence = node.LedgerEvidence;
            nodeElement.MouseLeftButtonUp += (s, e) =>
            {
                LedgerEvidenceClicked?.Invoke(this, new WorkflowFlowLedgerNavigationRequest(evidence.QueueName, evidence.SampleItemId));
                // Marking the event handled stops the click from bubbling up to the canvas or its
                // ancestors.
                e.Handled = true;
            };
        }
        else if (node.FilePath is not null)
        {
            var path = node.FilePath;
            nodeElement.MouseLeftButtonUp += (s, e) =>
            {
                NodeClicked?.Invoke(this, path);
                e.Handled = true;
            };
        }

        Canvas.SetLeft(nodeElement, node.X);
        Canvas.SetTop(nodeElement, node.Y);
        canvas.Children.Add(nodeElement);
    }

    /// <summary>
    /// Edges always leave the middle of the source card's right side and enter the middle of the
    /// target card's left side.
    /// </summary>
    private void DrawEdge(Canvas canvas, FlowEdge edge, FrameworkElement resourceSource)
    {
        // Always draw from right edge of source to left edge of target
        double fromX = edge.From.X + NodeWidth;
        // For example, From at (0, 0) and To at (200, 100) give a start of (130, 28) and an end of
        // (200, 128).
        double fromY = edge.From.Y + NodeHeight / 2;
        double toX = edge.To.X;
        double toY = edge.To.Y + NodeHeight / 2;

        var edgeBrush = (Brush)resourceSource.FindResource("TextTertiary");

        // A zero-length edge, such as a self-loop on a node, draws neither a line nor an
        // arrowhead.
        if (Math.Abs(fromX - toX) < 1 && Math.Abs(fromY - toY) < 1)
            return;

        // Forward edges are solid and turn at the horizontal midpoint; in the example above, midX
        // is 165.
        if (toX > fromX)
        {
            // Left-to-right: right-angled step through the horizontal midpoint
            double midX = (fromX + toX) / 2;
            var path = new Path
            {
                Stroke = edgeBrush,
                StrokeThickness = 1.5,
                Data = new PathGeometry(new[]
                {
                    new PathFigure(
                        new Point(fromX, fromY),
                        new PathSegment[]
                        {
                            new LineSegment(new Point(midX, fromY), true),
                            new LineSegment(new Point(midX, toY), true),
                            new LineSegment(new Point(toX, toY), true)
                        },
                        false)
                })
            };
            canvas.Children.Add(path);
        }
        else
        {
            // Right-to-left or same column: route around the outside
            double maxX = Math.Max(fromX, toX) + 30;
            var path = new Path
            {
                Stroke = edgeBrush,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Data = new PathGeometry(new[]
                {
                    new PathFigure(
                        new Point(fromX, fromY),
                        new PathSegment[]
                        {
                            new LineSegment(new Point(maxX, fromY), true),
                            new LineSegment(new Point(maxX, toY), true),
                            new LineSegment(new Point(toX, toY), true)
                        },
                        false)
                })
            };
            canvas.Children.Add(path);
        }

        // Arrowhead at target
        DrawArrowhead(canvas, toX, toY, edgeBrush);
    }

    /// <summary>
    /// Draws a filled triangle with its tip on the target anchor, pointing in the +X direction; for
    /// example, a tip at (200, 128) gives points (200, 128), (194, 125) and (194, 131).
    /// </summary>
    private static void DrawArrowhead(Canvas canvas, double tipX, double tipY, Brush brush)
    {
        var arrow = new Polygon
        {
            Points = new PointCollection
            {
                new Point(tipX, tipY),
                new Point(tipX - ArrowSize, tipY - ArrowSize / 2),
                new Point(tipX - ArrowSize, tipY + ArrowSize / 2)
            },
            Fill = brush
        };
        canvas.Children.Add(arrow);
    }

    private static string FormatEvidenceBadge(WorkflowFlowQueueEvidence evidence)
    {
        // For example, 12 items with 2 problems give "12 items, 2 problem", and 12 items with no
        // problems give "12 ledger items".
        return evidence.ProblemCount > 0
            ? $"{evidence.ItemCount} items, {evidence.ProblemCount} problem"
            : $"{evidence.ItemCount} ledger items";
    }

    private static string FormatEvidenceTooltip(WorkflowFlowQueueEvidence evidence)
    {
        // States are sorted by count, highest first, then by key; for example, {Pending: 2, Done:
        // 5, Failed: 2} gives "Done: 5, Failed: 2, Pending: 2".
        var states = evidence.ItemCountsByState.Count == 0
            ? "none"
            : string.Join(", ", evidence.ItemCountsByState.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).Select(pair => $"{pair.Key}: {pair.Value}"));
        // The last-seen line is shown in local time and is left out entirely when there is no
        // timestamp.
        var lastSeen = evidence.LastSeenAt is null
            ? ""
            : $"\nLast seen: {evidence.LastSeenAt.Value.ToLocalTime():MM/dd HH:mm:ss}";

        return $"Queue: {evidence.QueueName}\nItems: {evidence.ItemCount}\nProblems: {evidence.ProblemCount}\nStates: {states}{lastSeen}";
    }
}
