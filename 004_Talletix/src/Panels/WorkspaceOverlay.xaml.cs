/*
 * Code-behind for a two-by-two pane overlay whose four panes can be filled with content, given
 * titles, shown and hidden. Each toggle flips one pane's visibility and then calls AdjustLayout.
 * That method sizes rows and columns so any row or column without a visible pane collapses to
 * zero, while the others share space as equal stars with minimum sizes. Close buttons toggle their
 * pane and raise PaneClosed with the same lowercase key that TogglePane accepts.
 */
using System.Windows;
using System.Windows.Controls;

namespace Talletix.Panels;

public partial class WorkspaceOverlay : UserControl
{
    private GridLength _savedTopRowHeight;
    private GridLength _savedBottomRowHeight;
    private GridLength _savedLeftColumnWidth;
    private GridLength _savedRightColumnWidth;

    /// <summary>
    /// The string argument is the pane key, one of "topleft", "topright", "bottomleft" or
    /// "bottomright".
    /// </summary>
    public event EventHandler<string>? PaneClosed;

    public WorkspaceOverlay()
    {
        InitializeComponent();
        // Must follow InitializeComponent, because the named grid rows and columns do not exist
        // before it runs.
        SaveLayoutState();
    }

    private void SaveLayoutState()
    {
        _savedTopRowHeight = TopRow.Height;
        _savedBottomRowHeight = BottomRow.Height;
        _savedLeftColumnWidth = LeftColumn.Width;
        _savedRightColumnWidth = RightColumn.Width;
    }

    /// <summary>
    /// Each setter replaces the pane's content and title but leaves its visibility unchanged.
    /// </summary>
    public void SetTopLeftContent(UIElement content, string title = "Steps")
    {
        TopLeftContent.Content = content;
        TopLeftTitle.Text = title;
    }

    public void SetTopRightContent(UIElement content, string title = "Sequences")
    {
        TopRightContent.Content = content;
        TopRightTitle.Text = title;
    }

    public void SetBottomLeftContent(UIElement content, string title = "Console")
    {
        BottomLeftContent.Content = content;
        BottomLeftTitle.Text = title;
    }

    public void SetBottomRightContent(UIElement content, string title = "Candidates")
    {
        BottomRightContent.Content = content;
        BottomRightTitle.Text = title;
    }

    /// <summary>
    /// Matching ignores case through ToLower, and an unrecognised name does nothing.
    /// </summary>
    public void TogglePane(string pane)
    {
        switch (pane.ToLower())
        {
            case "topleft":
                ToggleTopLeft();
                break;
            case "topright":
                ToggleTopRight();
                break;
            case "bottomleft":
                ToggleBottomLeft();
                break;
            case "bottomright":
                ToggleBottomRight();
                break;
        }
    }

    public void ToggleTopLeft()
    {
        // Toggles rather than sets, so calling it twice restores the original visibility.
        TopLeftPane.Visibility = TopLeftPane.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        AdjustLayout();
    }

    public void ToggleTopRight()
    {
        TopRightPane.Visibility = TopRightPane.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        AdjustLayout();
    }

    public void ToggleBottomLeft()
    {
        BottomLeftPane.Visibility = BottomLeftPane.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        AdjustLayout();
    }

    public void ToggleBottomRight()
    {
        BottomRightPane.Visibility = BottomRightPane.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        AdjustLayout();
    }

    /// <summary>
    /// Row and column sizing is rebuilt from the four pane visibilities. For example, if only
    /// TopLeft is visible, the top row and left column become 1* while the bottom row and right
    /// column drop to 0, so TopLeft fills the overlay. Minimums of 100 and 150 apply only to rows
    /// and columns that have content, so an empty one does not keep a leftover strip.
    /// </summary>
    private void AdjustLayout()
    {
        var hasTopPanes = TopLeftPane.Visibility == Visibility.Visible || TopRightPane.Visibility == Visibility.Visible;
        var hasBottomPanes = BottomLeftPane.Visibility == Visibility.Visible || BottomRightPane.Visibility == Visibility.Visible;
        var hasLeftPanes = TopLeftPane.Visibility == Visibility.Visible || BottomLeftPane.Visibility == Visibility.Visible;
        var hasRightPanes = TopRightPane.Visibility == Visibility.Visible || BottomRightPane.Visibility == Visibility.Visible;

        TopRow.Height = hasTopPanes ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        TopRow.MinHeight = hasTopPanes ? 100 : 0;

        BottomRow.Height = hasBottomPanes ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        BottomRow.MinHeight = hasBottomPanes ? 100 : 0;

        LeftColumn.Width = hasLeftPanes ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        LeftColumn.MinWidth = hasLeftPanes ? 150 : 0;

        RightColumn.Width = hasRightPanes ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        RightColumn.MinWidth = hasRightPanes ? 150 : 0;
    }

    public bool AnyPaneVisible()
    {
        return TopLeftPane.Visibility == Visibility.Visible ||
               TopRightPane.Visibility == Visibility.Visible ||
               BottomLeftPane.Visibility == Visibility.Visible ||
               BottomRightPane.Visibility == Visibility.Visible;
    }

    /// <summary>
    /// Unlike the per-pane toggles, this forces every pane visible whatever its current state
    /// before recomputing the layout.
    /// </summary>
    public void ShowAllPanes()
    {
        TopLeftPane.Visibility = Visibility.Visible;
        TopRightPane.Visibility = Visibility.Visible;
        BottomLeftPane.Visibility = Visibility.Visible;
        BottomRightPane.Visibility = Visibility.Visible;
        AdjustLayout();
    }

    public void HideAllPanes()
    {
        TopLeftPane.Visibility = Visibility.Collapsed;
        TopRightPane.Visibility = Visibility.Collapsed;
        BottomLeftPane.Visibility = Visibility.Collapsed;
        BottomRightPane.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The event is raised after toggling, so subscribers see the pane's updated visibility.
    /// Because this toggles, closing a pane that is already hidden would show it again.
    /// </summary>
    private void CloseTopLeft_Click(object sender, RoutedEventArgs e)
    {
        ToggleTopLeft();
        PaneClosed?.Invoke(this, "topleft");
    }

    private void CloseTopRight_Click(object sender, RoutedEventArgs e)
    {
        ToggleTopRight();
        PaneClosed?.Invoke(this, "topright");
    }

    private void CloseBottomLeft_Click(object sender, RoutedEventArgs e)
    {
        ToggleBottomLeft();
        PaneClosed?.Invoke(this, "bottomleft");
    }

    private void CloseBottomRight_Click(object sender, RoutedEventArgs e)
    {
        ToggleBottomRight();
        PaneClosed?.Invoke(this, "bottomright");
    }
}
