/*
 * Draws a 4-row by 5-column grid of rectangles on a canvas, highlights the block from the top-left
 * corner to the cell under the pointer, and on click raises GridSelected with (rows, cols). Mouse
 * moves map the pointer to a cell, and UpdateHover stores the hovered size in
 * _hoverRows/_hoverCols and repaints. The label is then refreshed from that stored state. Cell
 * brushes are chosen once from ThemeService.IsDark in the static constructor, so every picker
 * instance shares them for the life of the process.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Talletix.Services;

namespace Talletix.Panels;

/// <summary>
/// Visual grid picker for choosing a column count (1-5) and row count (1-4) when
/// applying a dynamic arrangement layout.
/// </summary>
public partial class GridLayoutPicker : UserControl
{
    public event Action<int, int>? GridSelected;

    private const int MaxRows = 4;
    private const int MaxCols = 5;
    private const double CellSize = 24;
    private const double CellGap = 2;

    /// <summary>
    /// Hovered size as one-based counts. Zero in either field means nothing is hovered, and clicks
    /// are then ignored.
    /// </summary>
    private int _hoverRows;
    private int _hoverCols;

    static GridLayoutPicker()
    {
        NormalBrush = ThemeService.IsDark
            ? new SolidColorBrush(Color.FromRgb(60, 60, 60))
            : new SolidColorBrush(Color.FromRgb(230, 230, 230));
        NormalBrush.Freeze();

        CellBorderBrush = ThemeService.IsDark
            ? new SolidColorBrush(Color.FromRgb(80, 80, 80))
            : new SolidColorBrush(Color.FromRgb(200, 200, 200));
        CellBorderBrush.Freeze();

        HoverBrush = new SolidColorBrush(Color.FromRgb(0, 172, 193));
    }

    private static readonly SolidColorBrush NormalBrush;
    private static readonly SolidColorBrush HoverBrush;
    private static readonly SolidColorBrush CellBorderBrush;
    private readonly Rectangle[,] _cells = new Rectangle[MaxRows, MaxCols];

    public GridLayoutPicker()
    {
        InitializeComponent();
        CreateGrid();
    }

    private void CreateGrid()
    {
        GridCanvas.Children.Clear();
        for (int r = 0; r < MaxRows; r++)
        {
            for (int c = 0; c < MaxCols; c++)
            {
                var cell = new Rectangle
                {
                    Width = CellSize,
                    Height = CellSize,
                    Fill = NormalBrush,
                    Stroke = CellBorderBrush,
                    StrokeThickness = 1,
                    RadiusX = 2,
                    RadiusY = 2
                };
                // Cells sit on a pitch of CellSize + CellGap = 26, so column 2 starts at x = 52.
                Canvas.SetLeft(cell, c * (CellSize + CellGap));
                Canvas.SetTop(cell, r * (CellSize + CellGap));
                _cells[r, c] = cell;
                GridCanvas.Children.Add(cell);
            }
        }
        UpdateSizeLabel();
    }

    private void GridCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(GridCanvas);
        // Integer division by the 26-unit pitch picks the cell. For example, pos.X = 60 gives col
        // 2, and cellX = 8 then lands inside the cell, so the hovered column count is 3.
        int col = (int)(pos.X / (CellSize + CellGap));
        int row = (int)(pos.Y / (CellSize + CellGap));

        // Clamping catches pointers past the last cell, and the gap check below then rejects them.
        // For example, pos.X = 200 clamps to col 4, but cellX = 96 exceeds 24, so nothing changes.
        col = Math.Clamp(col, 0, MaxCols - 1);
        row = Math.Clamp(row, 0, MaxRows - 1);

        // Check if mouse is within the cell bounds (not in the gap)
        double cellX = pos.X - col * (CellSize + CellGap);
        double cellY = pos.Y - row * (CellSize + CellGap);

        // Edges count as inside: cellX = 24 still hovers. In a gap the previous hover is kept
        // rather than cleared.
        if (cellX >= 0 && cellX <= CellSize && cellY >= 0 && cellY <= CellSize)
        {
            UpdateHover(row + 1, col + 1);
        }
    }

    private void GridCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the canvas clears the highlight so a click outside cannot select a stale size.
        UpdateHover(0, 0);
    }

    private void GridCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_hoverRows > 0 && _hoverCols > 0)
        {
            GridSelected?.Invoke(_hoverRows, _hoverCols);
        }
    }

    private void UpdateHover(int rows, int cols)
    {
        // Skips repainting all 20 cells while the pointer stays within the same cell.
        if (rows == _hoverRows && cols == _hoverCols) return;
        _hoverRows = rows;
        _hoverCols = cols;

        for (int r = 0; r < MaxRows; r++)
        {
            for (int c = 0; c < MaxCols; c++)
            {
                // Highlights every cell above and left of the hovered one. Hovering row 2, column
                // 3 lights a 2 × 3 block.
                bool highlight = r < rows && c < cols;
                _cells[r, c].Fill = highlight ? HoverBrush : NormalBrush;
            }
        }

        UpdateSizeLabel();
    }

    private void UpdateSizeLabel()
    {
        if (_hoverRows > 0 && _hoverCols > 0)
        {
            SizeLabel.Text = $"{_hoverRows} × {_hoverCols}";
            SizeLabel.Foreground = HoverBrush;
            SizeLabel.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            SizeLabel.Text = "Select grid size";
            SizeLabel.Foreground = ThemeService.IsDark
                ? new SolidColorBrush(Color.FromRgb(158, 158, 158))
                : new SolidColorBrush(Color.FromRgb(102, 102, 102));
            SizeLabel.FontWeight = FontWeights.Normal;
        }
    }

    /// <summary>Reset hover state (call when popup re-opens).</summary>
    public void Reset()
    {
        // Going through UpdateHover repaints the cells and label, unless the state is already 0 ×
        // 0, in which case it returns early.
        UpdateHover(0, 0);
    }
}
