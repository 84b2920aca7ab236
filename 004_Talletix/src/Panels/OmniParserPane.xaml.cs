/*
 * Lets the user capture the active WebView viewport or load an image file, send it to an
 * OmniParser endpoint, and browse the detected UI elements. The image bytes and the parse result
 * are kept in fields, and a new image clears the old result through ResetParseState. Parsing fills
 * the element table and text preview and enables the Show Boxes and Group toggles and the gap
 * slider. Each toggle or slider change redraws the box overlay on the annotated image and rebuilds
 * the table. Grouping stores one cluster label per element, and the overlay colors and table order
 * both read those labels.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Talletix.Scripting;
using Talletix.Services;
using SkiaSharp;

namespace Talletix.Panels;

public partial class OmniParserPane : UserControl
{
    // Cluster colors
    private static readonly SKColor[] ClusterColors = new[]
    {
        SKColors.Cyan, SKColors.Magenta, SKColors.Yellow, SKColors.LimeGreen, SKColors.Orange,
        SKColors.DeepPink, SKColors.DodgerBlue, SKColors.Red, SKColors.SpringGreen, SKColors.Gold
    };

    /// <summary>
    /// Raw bytes of the image last captured or loaded, and the only input Parse_Click sends to the
    /// endpoint.
    /// </summary>
    private byte[]? _currentImage;
    /// <summary>
    /// Null until a parse succeeds and again after every new image, and the toggle, overlay and
    /// table methods return early while it is null.
    /// </summary>
    private OmniParserResult? _parsedResult;
    /// <summary>The status line sits in the control template, so it is looked up there.</summary>
    private TextBlock StatusText => (TextBlock)Template.FindName("StatusText", this);
    /// <summary>
    /// Indexed in step with _parsedResult.Elements, so it must be recomputed whenever the element
    /// list changes.
    /// </summary>
    private int[]? _clusterLabels; // 1-based cluster ID per element, null = no grouping

    /// <summary>Provides access to the active WebView2 CoreWebView2 instance</summary>
    public Func<Microsoft.Web.WebView2.Core.CoreWebView2?>? GetActiveWebView { get; set; }

    /// <summary>Log output target</summary>
    public IConsoleLogger? Logger { get; set; }

    private void Log(string message)
    {
        // Every line is stamped with local time and sent under the "OmniParser" category, and
        // nothing is logged when no logger has been assigned.
        Logger?.Log("OmniParser", $"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    public OmniParserPane()
    {
        InitializeComponent();
    }

    // ═══════════════════════════════════════════════════════════
    // CAPTURE
    // ═══════════════════════════════════════════════════════════

    private async void Screenshot_Click(object sender, RoutedEventArgs e)
    {
        // When the delegate itself is unset, the result is null and is handled like a missing
        // WebView.
        var cdp = GetActiveWebView?.Invoke();
        if (cdp == null)
        {
            StatusText.Text = "No active WebView";
            return;
        }

        try
        {
            StatusText.Text = "Capturing...";
            _currentImage = await new CdpPageService().CaptureViewportAsync(cdp);
            DisplayImage(_currentImage);
            // The old boxes and labels describe the previous image, so they are cleared before the
            // new one can be parsed.
            ResetParseState();
            ParseButton.IsEnabled = true;
            StatusText.Text = "Screenshot captured";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Capture error: {ex.Message}";
        }
    }

    private void LoadImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp|All Files|*.*",
            Title = "Select an image"
        };

        // A cancelled or closed dialog leaves the current image and parse state untouched.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Any readable file is accepted here, and a file that is not a valid image only fails
            // when DisplayImage decodes it, inside the same try.
            _currentImage = File.ReadAllBytes(dialog.FileName);
            DisplayImage(_currentImage);
            ResetParseState();
            ParseButton.IsEnabled = true;
            StatusText.Text = $"Loaded: {Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Load error: {ex.Message}";
        }
    }

    // ═══════════════════════════════════════════════════════════
    // PARSE
    // ═══════════════════════════════════════════════════════════

    private async void Parse_Click(object sender, RoutedEventArgs e)
    {
        // The Parse button is only enabled after an image has been captured or loaded, so this
        // guard matters only for unexpected calls.
        if (_currentImage == null) return;

        var endpoint = EndpointBox.Text.Trim();
        if (string.IsNullOrEmpty(endpoint))
        {
            StatusText.Text = "No endpoint URL specified";
            return;
        }

        // The button stays disabled while the request is awaited, so a second click cannot start a
        // parallel parse.
        ParseButton.IsEnabled = false;
        StatusText.Text = "Parsing with OmniParser...";
        Log($"POST {endpoint} — image size: {_currentImage.Length} bytes");

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The progress callback is wrapped in Dispatcher.Invoke so the log call runs on the UI
            // thread, whichever thread reports progress.
            _parsedResult = await OmniParserService.ParseAsync(endpoint, _currentImage,
                progress: msg => Dispatcher.Invoke(() => Log(msg)));
            sw.Stop();

            // Labels from an earlier parse would not line up with the new element list, so
            // grouping and both toggles restart in the off state.
            _clusterLabels = null;
            ShowBoxesToggle.IsChecked = false;
            GroupToggle.IsChecked = false;

            Log($"Response received — {_parsedResult.Elements.Count} elements, {sw.Elapsed.TotalSeconds:F1}s (API: {_parsedResult.Latency:F1}s)");

            DisplayImage(_parsedResult.AnnotatedImage);
            PopulateTable();

            // Enable downstream toggles
            ShowBoxesToggle.IsEnabled = true;
            GroupToggle.IsEnabled = true;
            GapSlider.IsEnabled = true;
            StatusText.Text = $"Parsed {_parsedResult.Elements.Count} elements — {sw.Elapsed.TotalSeconds:F1}s (API: {_parsedResult.Latency:F1}s)";
        }
        catch (Exception ex)
        {
            Log($"ERROR: {ex}");
            StatusText.Text = $"Parse error: {ex.Message}";
            MessageBox.Show(ex.Message, "OmniParser Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on failure as well, so the user can retry once an error message is dismissed.
            ParseButton.IsEnabled = true;
        }
    }

    // ═══════════════════════════════════════════════════════════
    // SHOW BOXES / GROUP TOGGLES
    // ═══════════════════════════════════════════════════════════

    /// <summary>Show Boxes toggled — just redraw overlay.
    /// If turning OFF while Group is on, cascade Group OFF first.</summary>
    private void ShowBoxes_Click(object sender, RoutedEventArgs e)
    {
        if (_parsedResult == null) return;
        // Keeps the rule that grouping is only on while boxes are shown, since the overlay only
        // paints cluster colors when boxes are drawn.
        if (ShowBoxesToggle.IsChecked != true && GroupToggle.IsChecked == true)
            GroupToggle.IsChecked = false;

        RedrawOverlay();
        PopulateTable();
    }

    /// <summary>Group toggled — compute XY-cut grouping, then redraw.
    /// If turning ON, cascade Show Boxes ON.</summary>
    private void Group_Click(object sender, RoutedEventArgs e)
    {
        if (_parsedResult == null) return;
        // Turning Group off keeps the old labels, but RedrawOverlay and PopulateTable check the
        // toggle as well, so they fall back to cyan boxes and the flat table.
        if (GroupToggle.IsChecked == true)
        {
            ShowBoxesToggle.IsChecked = true;
            RunGrouping();
        }

        RedrawOverlay();
        PopulateTable();
    }

    private void GapSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while the XAML is still loading, before GapValueText and
        // GroupToggle are assigned, which is why both are null-checked.
        if (GapValueText != null)
            GapValueText.Text = $"{GapSlider.Value:F3}";

        // Regrouping only happens while grouping is active, so moving the slider with Group off
        // just updates the number shown.
        if (_parsedResult != null && GroupToggle?.IsChecked == true)
        {
            RunGrouping();
            RedrawOverlay();
            PopulateTable();
        }
    }

    /// <summary>Run XY-cut grouping on parsed elements.</summary>
    private void RunGrouping()
    {
        if (_parsedResult == null) return;
        double gap = GapSlider.Value;
        _clusterLabels = OmniParserService.GroupByXYCut(_parsedResult.Elements, gap);
        // Counts distinct label values, for example labels {1,1,2,3,3} give 3 groups.
        int groups = _clusterLabels.Distinct().Count();
        Log($"XY-cut (gap={gap:F3}): {groups} groups from {_parsedResult.Elements.Count} elements");
    }

    // ═══════════════════════════════════════════════════════════
    // OVERLAY DRAWING
    // ═══════════════════════════════════════════════════════════

    /// <summary>Redraw bounding box overlay on current image based on toggle state.
    /// Uses ClusterColors when grouped, cyan when just showing boxes.</summary>
    private void RedrawOverlay()
    {
        if (_parsedResult == null) return;

        // With boxes off, the annotated image from the service is shown as it is.
        if (ShowBoxesToggle.IsChecked != true)
        {
            DisplayImage(_parsedResult.AnnotatedImage);
            return;
        }

        // The overlay is always drawn on a fresh decode of the annotated image, so boxes from
        // earlier redraws never pile up.
        using var ms = new MemoryStream(_parsedResult.AnnotatedImage);
        using var bmp = SKBitmap.Decode(ms);
        using var canvas = new SKCanvas(bmp);

        var elements = _parsedResult.Elements;
        bool useClusterColors = GroupToggle.IsChecked == true && _clusterLabels != null;

        for (int i = 0; i < elements.Count; i++)
        {
            var bb = elements[i].BoundingBox;
            // Elements without four coordinates get no rectangle, but the index keeps advancing so
            // cluster labels stay aligned.
            if (bb.Length < 4) continue;

            // Coordinates are treated as fractions of the image size, for example [0.1, 0.2, 0.5,
            // 0.4] on a 1000x800 image gives the rectangle 100,160 to 500,320.
            float x1 = (float)(bb[0] * bmp.Width);
            float y1 = (float)(bb[1] * bmp.Height);
            float x2 = (float)(bb[2] * bmp.Width);
            float y2 = (float)(bb[3] * bmp.Height);
            var rect = new SKRect(x1, y1, x2, y2);

            SKColor strokeColor;
            if (useClusterColors)
            {
                int cluster = _clusterLabels![i];
                // Labels are 1-based and the palette repeats every 10 colors, so cluster 1 is Cyan
                // and cluster 12 gives (12-1)%10 = 1, which is Magenta.
                strokeColor = ClusterColors[(cluster - 1) % ClusterColors.Length];
            }
            else
            {
                strokeColor = SKColors.Cyan;
            }

            // The fill uses the stroke color at alpha 40 of 255, so the box tints the image
            // without hiding what lies underneath.
            using var fillPaint = new SKPaint { Color = strokeColor.WithAlpha(40), Style = SKPaintStyle.Fill };
            canvas.DrawRect(rect, fillPaint);
            using var strokePaint = new SKPaint { Color = strokeColor, Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true };
            canvas.DrawRect(rect, strokePaint);
        }

        using var spng = new MemoryStream();
        bmp.Encode(spng, SKEncodedImageFormat.Png, 100);
        DisplayImage(spng.ToArray());
    }

    // ═══════════════════════════════════════════════════════════
    // TABLE POPULATION
    // ═══════════════════════════════════════════════════════════

    /// <summary>Populate DataGrid and text preview from parsed results.</summary>
    private void PopulateTable()
    {
        if (_parsedResult == null) return;

        // Show/hide the Group column based on whether grouping is active
        bool grouped = GroupToggle.IsChecked == true && _clusterLabels != null;
        // A width of 0 hides the Group column without removing it from the grid.
        GroupColumn.Width = grouped ? 45 : 0;

        var elements = _parsedResult.Elements;

        if (grouped)
        {
            // Sort by group ID, then topmost element (lowest Y) in group first
            var rows = elements
                .Select((el, i) => new
                {
                    Group = _clusterLabels![i].ToString(),
                    SortGroup = _clusterLabels![i],
                    RawIndex = i + 1,
                    Type = el.Type,
                    Content = el.Content ?? "",
                    Interactable = el.Interactivity ? "yes" : "no",
                    BBox = FormatBBox(el.BoundingBox),
                    Y = el.BoundingBox.Length >= 2 ? el.BoundingBox[1] : 0.0
                })
                .OrderBy(x => x.SortGroup)
                .ThenBy(x => x.Y)
                .ToList();

            ResultsList.ItemsSource = rows;
            // Table rows are sorted within each group by their top edge, for example group 1
            // elements with y of 0.50 and 0.10 list the 0.10 element first, while RawIndex keeps
            // the original position.
            TextPreview.Text = OmniParserService.FormatElementsGrouped(elements, _clusterLabels);
        }
        else
        {
            var rows = elements.Select((el, i) => new
            {
                Group = "",
                RawIndex = i + 1,
                Type = el.Type,
                Content = el.Content ?? "",
                Interactable = el.Interactivity ? "yes" : "no",
                BBox = FormatBBox(el.BoundingBox)
            }).ToList();

            ResultsList.ItemsSource = rows;
            TextPreview.Text = OmniParserService.FormatElementsFlat(elements);
        }
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(TextPreview.Text))
            Clipboard.SetText(TextPreview.Text);
    }

    // ═══════════════════════════════════════════════════════════
    // HELPERS
    // ═══════════════════════════════════════════════════════════

    private static string FormatBBox(double[] bbox)
    {
        // Only a box of exactly four values is printed, each to two decimals, and any other length
        // leaves the cell empty.
        if (bbox.Length != 4) return "";
        return $"{bbox[0]:F2},{bbox[1]:F2},{bbox[2]:F2},{bbox[3]:F2}";
    }

    private void ResetParseState()
    {
        _parsedResult = null;
        _clusterLabels = null;
        ResultsList.ItemsSource = null;
        TextPreview.Text = "";
        ShowBoxesToggle.IsChecked = false;
        ShowBoxesToggle.IsEnabled = false;
        GroupToggle.IsChecked = false;
        GroupToggle.IsEnabled = false;
        GapSlider.IsEnabled = false;
        GroupColumn.Width = 0;
    }

    private void DisplayImage(byte[] imageBytes)
    {
        PreviewImage.Source = BytesToBitmapImage(imageBytes);
    }

    private static BitmapImage BytesToBitmapImage(byte[] bytes)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs the
        // MemoryStream afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(bytes);
        bmp.EndInit();
        // Freezing makes the bitmap read-only and lets it be used from threads other than the one
        // that created it.
        bmp.Freeze();
        return bmp;
    }
}
