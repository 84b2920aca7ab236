/*
 * Hosts one browser tab in WPF around a WebView2 control. It wires the address bar, the back,
 * forward and refresh buttons, and the WebView2 navigation events. Navigations pass through
 * optional redirect blocking and a domain-approval policy, and each navigation id is recorded so
 * callers can check which page is current. An optional inspector sidebar extracts page elements
 * into a filterable list, streams LLM summaries and digests into text boxes, and reads text aloud
 * through TTS; the summary and navigation work each hold a CancellationTokenSource that later
 * runs, the cancel button, CollapseInspector and Dispose cancel. Viewport presets drive layout
 * metrics, zoom and CDP device emulation, and a version counter keeps a stale apply request from
 * reaching the emulation step. InitializeAsync must run before most features work, because
 * handlers return early while CoreWebView2 is null.
 */
namespace Talletix
{
    using Talletix.Browser;
    using Talletix.Data;
    using Talletix.Input;
    using Talletix.Scripting;
    using Talletix.Services;
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Single tab control containing a WebView2 instance
    /// </summary>
    public partial class BrowserTabControl : UserControl, IDisposable
    {
        /// <summary>
        /// Tab record shared with the tab manager, assigned in InitializeAsync. Handlers write the
        /// URL, title, viewport and input metrics into it, and every write is skipped while it is
        /// still null.
        /// </summary>
        private BrowserTabInfo? _tabInfo;
        private bool _disposed;
        /// <summary>
        /// Set to true around code that changes ViewportCombo's selection, so SelectionChanged does
        /// not call SetViewport again and apply the viewport a second time.
        /// </summary>
        private bool _suppressViewportEvent;
        private readonly IViewportRuntimeService _viewportRuntime;
        private readonly WebViewViewportEmulationService _viewportEmulation;
        private readonly BrowserSurfaceFeatureOptions _features;
        /// <summary>
        /// Last mode applied through CDP. It starts as a non-emulation mode, so
        /// ClearDeviceEmulationIfNeeded skips the clear until emulation has been applied or a
        /// caller forces it.
        /// </summary>
        private ViewportMode _appliedCdpMode = ViewportMode.DesktopFit;
        /// <summary>
        /// Parameter key of the last device emulation sent. It lets an unforced apply with
        /// identical settings be skipped, and it is reset to null whenever emulation is cleared.
        /// </summary>
        private string? _lastDeviceEmulationKey;
        /// <summary>
        /// Incremented through Interlocked by every apply request. An ApplyViewportAsync run
        /// touches CDP emulation only if its own version still equals this value when it reaches
        /// that step, so an older request cannot overwrite a newer one at that point.
        /// </summary>
        private int _viewportApplyVersion;
        /// <summary>
        /// Fed with navigation ids from NavigationStarting, ContentLoading and NavigationCompleted,
        /// queried through RequireCurrentNavigationGeneration, and closed in Dispose.
        /// </summary>
        private readonly CurrentNavigationGenerationState _navigationGeneration = new();

        // ML services
        public ILlmProvider? Llm { get; set; }
        /// <summary>
        /// TTS engine used by SpeakText. The Stop button and CollapseInspector call Stop on it;
        /// when it is null, read-aloud does nothing.
        /// </summary>
        public ITtsService? Tts { get; set; }

        // Tab manager reference
        public IBrowserTabManager? TabManager { get; set; }
        /// <summary>
        /// Consulted in NavigationStarting, and only for tabs whose origin is SiteNavigation; tabs
        /// opened any other way skip the domain check.
        /// </summary>
        public IBrowserDomainPolicy? DomainPolicy { get; set; }
        /// <summary>
        /// Receives a block record when a domain approval request ends in Block; when it is null,
        /// the block still happens but nothing is recorded.
        /// </summary>
        public IBrowserDomainAudit? DomainAudit { get; set; }

        // Create new tab function
        public Func<Task<BrowserTabInfo>>? CreateNewTab { get; set; }

        // State
        private CancellationTokenSource? _summaryCts;
        /// <summary>
        /// Shared by element analysis and digest generation, so starting either one cancels a run
        /// of the other that is still in progress.
        /// </summary>
        private CancellationTokenSource? _navCts;
        private List<DetectedElement>? _navElements;
        /// <summary>
        /// Unfiltered extraction result. _navElements always holds the subset chosen by
        /// ApplyElementFilters, and both are cleared on navigation and at the start of analysis.
        /// </summary>
        private List<DetectedElement>? _allNavElements; // Unfiltered list
        /// <summary>
        /// Cached extraction result. Digest generation reuses it instead of extracting again, and
        /// NavigationCompleted resets it so no data from the previous page survives.
        /// </summary>
        private NavigationResult? _navResult;
        private bool _sidebarVisible;
        /// <summary>
        /// True from an accepted NavigationStarting until NavigationCompleted. It decides whether
        /// the refresh/stop button stops the load or reloads the page.
        /// </summary>
        private bool _isNavigating;

        public bool InspectorEnabled => _features.InspectorEnabled;
        public bool DevToolsButtonEnabled => _features.DevToolsButtonEnabled;

        /// <summary>
        /// Passes the expected navigation id and a fixed true flag to the shared generation state.
        /// The snapshot, and any failure when the id is not current, come from that type.
        /// </summary>
        internal CurrentNavigationGenerationSnapshot RequireCurrentNavigationGeneration(string? expectedNavigationId)
            => _navigationGeneration.RequireCurrent(expectedNavigationId, true);

        /// <summary>
        /// Parameterless constructor used by XAML. It builds default runtime and emulation services
        /// and uses the Node feature options.
        /// </summary>
        public BrowserTabControl()
            : this(
                new ViewportRuntimeService(),
                new WebViewViewportEmulationService(new ViewportEmulationService()),
                BrowserSurfaceFeatureOptions.Node)
        {
        }

        /// <summary>
        /// Services must be assigned before InitializeComponent's follow-up calls run.
        /// ApplyFeatureOptions reads _features and named XAML elements, and
        /// InitializeViewportSelector reads _viewportRuntime.Presets, so both have to come after
        /// InitializeComponent.
        /// </summary>
        public BrowserTabControl(
            IViewportRuntimeService viewportRuntime,
            WebViewViewportEmulationService viewportEmulation,
            BrowserSurfaceFeatureOptions features)
        {
            _viewportRuntime = viewportRuntime;
            _viewportEmulation = viewportEmulation;
            _features = features;
            InitializeComponent();
            ApplyFeatureOptions();
            InitializeViewportSelector();

            // Subscribe to size changes
            this.SizeChanged += OnSizeChanged;
        }

        #region Action Buttons (overlay visualization)

        /// <summary>
        /// Show action buttons overlay at the bottom of the content area
        /// </summary>
        public void SetActionButtons(IReadOnlyList<TabActionButton> buttons)
        {
            // Clearing first makes each call replace the bar's contents instead of appending to
            // it.
            ActionButtonsPanel.Items.Clear();
            foreach (var btn in buttons)
            {
                // Tag keeps the source TabActionButton so the click handler can get it back. The
                // background falls back to a fixed gray when Color is missing or cannot be parsed.
                var button = new Button
                {
                    Content = btn.Label,
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 4, 0),
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = ParseButtonColor(btn.Color) ?? new SolidColorBrush(Color.FromRgb(96, 96, 96)),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = btn
                };
                button.Click += ActionButton_Click;
                ActionButtonsPanel.Items.Add(button);
            }
            // An empty list hides the whole bar, so an empty strip never stays visible.
            ActionBar.Visibility = buttons.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Clear all action buttons
        /// </summary>
        public void ClearActionButtons()
        {
            // Clears the buttons and hides the bar, the same state SetActionButtons leaves for an
            // empty list.
            ActionButtonsPanel.Items.Clear();
            ActionBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Event fired when an action button with a Script is clicked.
        /// </summary>
        public event Action<TabActionButton>? ActionButtonScriptRequested;

        /// <summary>
        /// A non-empty Script wins: it goes to ActionButtonScriptRequested and OnClick is not
        /// called. Exceptions from OnClick are swallowed, so a failing callback does not propagate
        /// out of the WPF click event.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is TabActionButton actionButton)
            {
                if (!string.IsNullOrEmpty(actionButton.Script))
                {
                    // Route the script to the subscriber
                    ActionButtonScriptRequested?.Invoke(actionButton);
                }
                else
                {
                    // Legacy OnClick callback
                    try { actionButton.OnClick?.Invoke(); } catch { }
                }
            }
        }

        /// <summary>
        /// Accepts any string ColorConverter understands, such as a hex code like "#FF0000" or a
        /// named color. Null, empty or unparsable input returns null, and the caller then uses its
        /// default brush.
        /// </summary>
        private static SolidColorBrush? ParseButtonColor(string? color)
        {
            if (string.IsNullOrEmpty(color)) return null;
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Debug Utilities

        /// <summary>
        /// Capture full-page screenshot (original behavior)
        /// </summary>
        private async void ScreenshotButton_Click(object sender, RoutedEventArgs e)
        {
            // Async void handler; any exception not caught inside the capture method would surface
            // on the UI dispatcher.
            await CaptureFullPageRegularAsync();
        }

        /// <summary>
        /// Capture full-page screenshot with cleanup
        /// </summary>
        private async void ScreenshotCleanButton_Click(object sender, RoutedEventArgs e)
        {
            await CaptureFullPageCleanAsync();
        }

        /// <summary>
        /// Flow: check WebView, ask for a file, disable the control, capture with progress, then
        /// write the PNG or report the error. The finally block re-applies the viewport with forced
        /// CDP and re-enables the control even when the capture throws.
        /// </summary>
        private async Task CaptureFullPageRegularAsync()
        {
            if (WebView?.CoreWebView2 == null)
            {
                MessageBox.Show("WebView not initialized.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The default file name carries a local timestamp, so repeated captures get different
            // suggested names.
            var dialog = new SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                DefaultExt = ".png",
                FileName = $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            // A cancelled dialog returns before the status or IsEnabled change, so no cleanup is
            // needed.
            if (dialog.ShowDialog() != true)
                return;

            StatusText.Text = "Capturing full page...";
            // Disabling the whole control blocks other input while the capture runs.
            IsEnabled = false;

            try
            {
                var captureService = new FullPageCaptureService();
                // Progress<T> captures the UI synchronization context when it is created here, so
                // the status updates it posts run on the UI thread.
                var progress = new Progress<string>(msg => StatusText.Text = msg);
                var result = await captureService.CaptureFullPageAsync(
                    WebView.CoreWebView2,
                    progress: progress);

                // A result marked Success but carrying no image data is reported as a failure, not
                // written to disk.
                if (result.Success && result.ImageData != null)
                {
                    System.IO.File.WriteAllBytes(dialog.FileName, result.ImageData);
                    StatusText.Text = $"Saved: {dialog.FileName}";
                }
                else
                {
                    StatusText.Text = $"Capture failed: {result.Error ?? "Unknown error"}";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error: {ex.Message}";
            }
            finally
            {
                // Sent with forceCdp, so emulation or clearing is sent again even when the cached
                // key and mode match.
                await ReapplyViewportAfterCdpOverrideAsync();
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Same flow as the regular capture, but it uses the clean capture service with fixed
        /// positional arguments and a file name that marks the clean variant.
        /// </summary>
        private async Task CaptureFullPageCleanAsync()
        {
            if (WebView?.CoreWebView2 == null)
            {
                MessageBox.Show("WebView not initialized.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                DefaultExt = ".png",
                FileName = $"screenshot_clean_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() != true)
                return;

            StatusText.Text = "Capturing full page (clean)...";
            IsEnabled = false;

            try
            {
                var captureService = new CleanFullPageCaptureService();
                var progress = new Progress<string>(msg => StatusText.Text = msg);
                var result = await captureService.CaptureFullPageAsync(
                    WebView.CoreWebView2,
                    CancellationToken.None,
                    1,
                    300,
                    progress,
                    true);

                if (result.Success && result.ImageData != null)
                {
                    System.IO.File.WriteAllBytes(dialog.FileName, result.ImageData);
                    StatusText.Text = $"Saved: {dialog.FileName}";
                }
                else
                {
                    StatusText.Text = $"Capture failed: {result.Error ?? "Unknown error"}";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error: {ex.Message}";
            }
            finally
            {
                await ReapplyViewportAfterCdpOverrideAsync();
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Saves the rendered DOM from CdpPageService. A null DOM leaves the status text unchanged;
        /// exceptions only update the status.
        /// </summary>
        private async void SaveDomButton_Click(object sender, RoutedEventArgs e)
        {
            if (WebView?.CoreWebView2 == null) return;

            var dialog = new SaveFileDialog
            {
                Filter = "HTML File|*.html",
                DefaultExt = ".html",
                FileName = $"dom_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var cdpService = new CdpPageService();
                // A new CdpPageService is created for each request, so no page-service state is
                // kept between clicks.
                var dom = await cdpService.GetRenderedDomAsync(WebView.CoreWebView2);
                if (dom != null)
                {
                    System.IO.File.WriteAllText(dialog.FileName, dom);
                    StatusText.Text = $"Saved: {dialog.FileName}";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Saves the original page source. Unlike the DOM save, a null result is reported as
        /// "Failed to get source".
        /// </summary>
        private async void SaveSourceButton_Click(object sender, RoutedEventArgs e)
        {
            if (WebView?.CoreWebView2 == null) return;

            var dialog = new SaveFileDialog
            {
                Filter = "HTML File|*.html",
                DefaultExt = ".html",
                FileName = $"source_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var cdpService = new CdpPageService();
                var source = await cdpService.GetOriginalSourceAsync(WebView.CoreWebView2);
                if (source != null)
                {
                    System.IO.File.WriteAllText(dialog.FileName, source);
                    StatusText.Text = $"Saved: {dialog.FileName}";
                }
                else
                {
                    StatusText.Text = "Failed to get source";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Copies the rendered DOM to the clipboard. A null result does nothing, and errors from
        /// the service or the clipboard go to the status bar.
        /// </summary>
        private async void CopyDomButton_Click(object sender, RoutedEventArgs e)
        {
            if (WebView?.CoreWebView2 == null) return;

            try
            {
                var cdpService = new CdpPageService();
                var dom = await cdpService.GetRenderedDomAsync(WebView.CoreWebView2);
                if (dom != null)
                {
                    Clipboard.SetText(dom);
                    StatusText.Text = "DOM copied to clipboard";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Clipboard counterpart of SaveSourceButton_Click, with the same null and error handling.
        /// </summary>
        private async void CopySourceButton_Click(object sender, RoutedEventArgs e)
        {
            if (WebView?.CoreWebView2 == null) return;

            try
            {
                var cdpService = new CdpPageService();
                var source = await cdpService.GetOriginalSourceAsync(WebView.CoreWebView2);
                if (source != null)
                {
                    Clipboard.SetText(source);
                    StatusText.Text = "Source copied to clipboard";
                }
                else
                {
                    StatusText.Text = "Failed to get source";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error: {ex.Message}";
            }
        }

        #endregion

        /// <summary>
        /// Shows the inspector toggle and DevTools button only when their features are on. A
        /// disabled inspector is also collapsed, which cancels any sidebar work and stops TTS.
        /// </summary>
        private void ApplyFeatureOptions()
        {
            SidebarToggle.Visibility = _features.InspectorEnabled ? Visibility.Visible : Visibility.Collapsed;
            DevToolsButton.Visibility = _features.DevToolsButtonEnabled ? Visibility.Visible : Visibility.Collapsed;

            if (!_features.InspectorEnabled)
            {
                CollapseInspector();
            }
        }

        /// <summary>
        /// visible only sets the indicator's visibility; inputEnabled chooses the label, background
        /// color and tooltip as a set, one for remote control and one for remote view.
        /// </summary>
        public void SetRemoteViewIndicator(bool visible, bool inputEnabled)
        {
            RemoteViewIndicator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            RemoteViewIndicatorText.Text = inputEnabled ? "Remote control" : "Remote view";
            RemoteViewIndicator.Background = new SolidColorBrush(inputEnabled
                ? Color.FromRgb(185, 28, 28)
                : Color.FromRgb(29, 78, 216));
            RemoteViewIndicator.ToolTip = inputEnabled
                ? "Remote control is active for this tab."
                : "Remote view is active for this tab.";
        }

        /// <summary>
        /// Initialize the WebView2 control
        /// </summary>
        public async Task InitializeAsync(CoreWebView2Environment environment, BrowserTabInfo tabInfo)
        {
            // Stored before anything is awaited, so the SetViewport call below and any event
            // handler can write into the tab record.
            _tabInfo = tabInfo;

            // Creates CoreWebView2 with the shared environment. From here on the CoreWebView2 null
            // checks in the handlers pass.
            await WebView.EnsureCoreWebView2Async(environment);

            // Subscribe to events
            WebView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            // Each handler added here is removed again in Dispose, so the two lists must stay in
            // step.
            WebView.CoreWebView2.ContentLoading += CoreWebView2_ContentLoading;
            WebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            WebView.CoreWebView2.DocumentTitleChanged += CoreWebView2_DocumentTitleChanged;
            WebView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

            // Apply initial viewport after WebView2 is initialized
            if (_tabInfo.Viewport != null)
            {
                // Restores the preset saved on the tab; SetViewport always forces the CDP step, so
                // emulation is sent to the new WebView.
                SetViewport(_tabInfo.Viewport);
            }
        }

        #region Keyboard Handling

        /// <summary>
        /// List keyboard shortcuts: Enter scrolls to the selected element, Space reads its text
        /// aloud. Handled is set before the await, while the event is still being routed, so the
        /// list doesn't also process the key; other keys pass through.
        /// </summary>
        private async void NavElementsList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var selectedElement = GetSelectedNavElement();
            if (selectedElement == null) return;

            if (e.Key == Key.Enter)
            {
                // Activate: scroll to element
                e.Handled = true;
                await ScrollToElementAsync(selectedElement);
            }
            else if (e.Key == Key.Space)
            {
                // Read aloud
                e.Handled = true;
                SpeakText(selectedElement.Text ?? "No text");
            }
        }

        /// <summary>
        /// Links are clicked through CDP, and every other element type is only scrolled into view.
        /// </summary>
        private async void NavCtx_Activate_Click(object sender, RoutedEventArgs e)
        {
            var selectedElement = GetSelectedNavElement();
            if (selectedElement == null) return;

            if (selectedElement.Type == ElementType.Link)
            {
                await ClickElementAsync(selectedElement);
            }
            else
            {
                await ScrollToElementAsync(selectedElement);
            }
        }

        private void NavCtx_ReadAloud_Click(object sender, RoutedEventArgs e)
        {
            var selectedElement = GetSelectedNavElement();
            if (selectedElement != null)
            {
                SpeakText(selectedElement.Text ?? "No text");
            }
        }

        /// <summary>
        /// Needs a non-empty Href. The status text is set whether or not CoreWebView2 exists.
        /// </summary>
        private void NavCtx_NavigateTo_Click(object sender, RoutedEventArgs e)
        {
            var selectedElement = GetSelectedNavElement();
            if (selectedElement == null || string.IsNullOrEmpty(selectedElement.Href)) return;

            WebView?.CoreWebView2?.Navigate(selectedElement.Href);
            StatusText.Text = $"Navigating to {selectedElement.Href}";
        }

        private void NavCtx_CopyText_Click(object sender, RoutedEventArgs e)
        {
            var selectedElement = GetSelectedNavElement();
            if (selectedElement != null && !string.IsNullOrEmpty(selectedElement.Text))
            {
                Clipboard.SetText(selectedElement.Text);
                StatusText.Text = "Text copied";
            }
        }

        private void NavCtx_CopyLink_Click(object sender, RoutedEventArgs e)
        {
            var selectedElement = GetSelectedNavElement();
            if (selectedElement != null && !string.IsNullOrEmpty(selectedElement.Href))
            {
                Clipboard.SetText(selectedElement.Href);
                StatusText.Text = "Link copied";
            }
        }

        /// <summary>
        /// Picks the selector the same way as GetBestSelector. With match counts [3, 1, 1] it takes
        /// the second selector; with [2, 4] there is no unique match, so it takes the first.
        /// </summary>
        private void NavCtx_CopySelector_Click(object sender, RoutedEventArgs e)
        {
            var selectedElement = GetSelectedNavElement();
            if (selectedElement == null) return;

            // Copy the first selector with a unique match, else the first one
            var bestSelector = selectedElement.AlternateSelectors
                .Where(s => s.MatchCount == 1)
                .FirstOrDefault()
                ?? selectedElement.AlternateSelectors.FirstOrDefault();

            if (bestSelector != null)
            {
                Clipboard.SetText(bestSelector.Value);
                StatusText.Text = $"Selector copied ({bestSelector.Type})";
            }
        }

        /// <summary>
        /// Runs before the menu opens, so link-only items are disabled unless the selection is a
        /// link with a non-empty Href.
        /// </summary>
        private void NavElementsList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Disable link menu items if no link is selected
            var selectedElement = GetSelectedNavElement();
            bool hasSelection = selectedElement != null;
            // The null-forgiving operator is valid because hasSelection has already been checked.
            bool hasLink = hasSelection && selectedElement!.Type == ElementType.Link && !string.IsNullOrEmpty(selectedElement.Href);

            NavCtx_NavigateTo.IsEnabled = hasLink;
            NavCtx_CopyLink.IsEnabled = hasLink;
        }

        private DetectedElement? GetSelectedNavElement()
        {
            if (NavElementsList.SelectedItem == null) return null;
            return GetElementFromDataContext(NavElementsList.SelectedItem);
        }

        /// <summary>
        /// Rows built in ApplyElementFilters are anonymous objects, so the element is read by
        /// reflection from their Element property. Any object without that property, or a null data
        /// context, gives null.
        /// </summary>
        private DetectedElement? GetElementFromDataContext(object? dataContext)
        {
            if (dataContext == null) return null;
            // The data context is an anonymous type with Element property
            var prop = dataContext.GetType().GetProperty("Element");
            return prop?.GetValue(dataContext) as DetectedElement;
        }

        /// <summary>
        /// Card buttons sit inside a row template, so their DataContext is the anonymous row object
        /// that holds the element.
        /// </summary>
        private async void CardScrollTo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var element = GetElementFromDataContext(btn.DataContext);
                if (element != null)
                {
                    await ScrollToElementAsync(element);
                }
            }
        }

        /// <summary>
        /// Unlike the context-menu Activate action, this click does not check the element type: any
        /// element is clicked through CDP.
        /// </summary>
        private async void CardClick_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var element = GetElementFromDataContext(btn.DataContext);
                if (element != null)
                {
                    await ClickElementAsync(element);
                }
            }
        }

        private void CardCopyText_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var element = GetElementFromDataContext(btn.DataContext);
                if (element != null && !string.IsNullOrEmpty(element.Text))
                {
                    Clipboard.SetText(element.Text);
                    StatusText.Text = "Text copied";
                }
            }
        }

        private void CardCopySelector_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var element = GetElementFromDataContext(btn.DataContext);
                if (element == null) return;

                var bestSelector = GetBestSelector(element);
                if (bestSelector != null)
                {
                    Clipboard.SetText(bestSelector.Value);
                    StatusText.Text = $"Selector copied ({bestSelector.Type})";
                }
            }
        }

        /// <summary>
        /// Navigates only when the element has a non-empty Href. The status text is set even if
        /// CoreWebView2 is null.
        /// </summary>
        private void CardNavigate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var element = GetElementFromDataContext(btn.DataContext);
                if (element != null && !string.IsNullOrEmpty(element.Href))
                {
                    WebView?.CoreWebView2?.Navigate(element.Href);
                    StatusText.Text = $"Navigating to {element.Href}";
                }
            }
        }

        #endregion

        #region Browser Interactions

        /// <summary>
        /// Get the first selector with a unique match, else the first selector
        /// </summary>
        private SelectorOption? GetBestSelector(DetectedElement element)
        {
            // A selector that matches exactly one node is preferred; otherwise the first selector
            // is used. An empty AlternateSelectors list returns null, and callers then do nothing.
            return element.AlternateSelectors
                .Where(s => s.MatchCount == 1)
                .FirstOrDefault()
                ?? element.AlternateSelectors.FirstOrDefault();
        }

        /// <summary>
        /// Scroll to an element using CDP
        /// </summary>
        private async Task ScrollToElementAsync(DetectedElement element)
        {
            // Each call creates a new CdpInputService targeting the current CoreWebView2 and
            // passes both the selector value and its type.
            if (WebView?.CoreWebView2 == null) return;

            var bestSelector = GetBestSelector(element);
            if (bestSelector == null || string.IsNullOrEmpty(bestSelector.Value)) return;

            try
            {
                var inputService = new CdpInputService();
                inputService.SetTarget(WebView.CoreWebView2);
                await inputService.ScrollToElementAsync(bestSelector.Value, bestSelector.Type);

                // Status text is cut to 50 characters: a 60-character text shows its first 50 plus
                // "...", while a null text shows an empty label.
                var shortText = (element.Text ?? "").Length > 50 ? element.Text!.Substring(0, 50) + "..." : (element.Text ?? "");
                StatusText.Text = $"Scrolled to: {shortText}";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Scroll error: {ex.Message}";
            }
        }

        /// <summary>
        /// Click an element using CDP
        /// </summary>
        private async Task ClickElementAsync(DetectedElement element)
        {
            // Same selector and status handling as ScrollToElementAsync, but it sends a CDP click
            // instead of a scroll.
            if (WebView?.CoreWebView2 == null) return;

            var bestSelector = GetBestSelector(element);
            if (bestSelector == null || string.IsNullOrEmpty(bestSelector.Value)) return;

            try
            {
                var inputService = new CdpInputService();
                inputService.SetTarget(WebView.CoreWebView2);
                await inputService.ClickElementAsync(bestSelector.Value, bestSelector.Type);

                var shortText = (element.Text ?? "").Length > 50 ? element.Text!.Substring(0, 50) + "..." : (element.Text ?? "");
                StatusText.Text = $"Clicked: {shortText}";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Click error: {ex.Message}";
            }
        }

        #endregion

        /// <summary>
        /// Repeat calls do nothing because of _disposed. It cancels the sidebar work, detaches the
        /// size and WebView2 handlers, closes the navigation-generation state, and then disposes
        /// the WebView.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _summaryCts?.Cancel();
            _navCts?.Cancel();
            this.SizeChanged -= OnSizeChanged;

            // CoreWebView2 is read before WebView.Dispose, because the handlers have to be removed
            // from that core instance.
            var coreWebView2 = WebView?.CoreWebView2;
            if (coreWebView2 != null)
            {
                coreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
                coreWebView2.ContentLoading -= CoreWebView2_ContentLoading;
                coreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
                coreWebView2.DocumentTitleChanged -= CoreWebView2_DocumentTitleChanged;
                coreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
            }

            _navigationGeneration.Close();
            WebView?.Dispose();
            _disposed = true;
        }

        #region Sidebar & Page Analysis

        /// <summary>
        /// When the inspector is disabled, the toggle only re-collapses the sidebar. Otherwise it
        /// flips between a 320-pixel sidebar with a 4-pixel splitter and zero-width hidden columns.
        /// </summary>
        private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
        {
            if (!_features.InspectorEnabled)
            {
                CollapseInspector();
                return;
            }

            _sidebarVisible = !_sidebarVisible;

            if (_sidebarVisible)
            {
                SidebarColumn.Width = new GridLength(320);
                SplitterColumn.Width = new GridLength(4);
                SidebarPanel.Visibility = Visibility.Visible;
                SidebarSplitter.Visibility = Visibility.Visible;
            }
            else
            {
                SidebarColumn.Width = new GridLength(0);
                SplitterColumn.Width = new GridLength(0);
                SidebarPanel.Visibility = Visibility.Collapsed;
                SidebarSplitter.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resets the sidebar layout and status and cancels the summary and navigation work. It
        /// also stops speech, so nothing keeps running for a hidden panel.
        /// </summary>
        private void CollapseInspector()
        {
            _sidebarVisible = false;
            SidebarColumn.Width = new GridLength(0);
            SplitterColumn.Width = new GridLength(0);
            SidebarPanel.Visibility = Visibility.Collapsed;
            SidebarSplitter.Visibility = Visibility.Collapsed;
            SidebarStatus.Visibility = Visibility.Collapsed;
            SidebarProgress.Visibility = Visibility.Collapsed;
            SidebarCancelButton.Visibility = Visibility.Collapsed;

            _summaryCts?.Cancel();
            _navCts?.Cancel();
            Tts?.Stop();
        }

        /// <summary>
        /// The feature check repeats the button's visibility rule, so the window won't open even if
        /// the handler is raised while the feature is off.
        /// </summary>
        private void OpenDevTools_Click(object sender, RoutedEventArgs e)
        {
            if (!_features.DevToolsButtonEnabled)
            {
                return;
            }

            WebView?.CoreWebView2?.OpenDevToolsWindow();
        }

        /// <summary>
        /// Segmented control visibility toggle
        /// </summary>
        private void Segment_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while the XAML is still loading, before SummaryPanel exists,
            // so this returns until it does. Each panel is shown only when its segment is checked.
            if (SummaryPanel == null) return;
            SummaryPanel.Visibility = SegSummary.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            DigestPanel.Visibility = SegDigest.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ElementsPanel.Visibility = SegElements.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Filter chip changed - refresh list
        /// </summary>
        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            ApplyElementFilters();
        }

        /// <summary>
        /// Context dropdown changed
        /// </summary>
        private void ContextFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyElementFilters();
        }

        /// <summary>
        /// Search text changed
        /// </summary>
        private void ElementSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyElementFilters();
        }

        /// <summary>
        /// Apply all filters to the element list
        /// </summary>
        private void ApplyElementFilters()
        {
            // Builds display rows from _allNavElements by type chips, search text, context and
            // suspicious flag. Each row is an anonymous object: text cut to 80 characters, missing
            // visibility shown as "visible", and the original element kept in Element for the
            // handlers. The null check covers filter events raised during XAML loading.
            if (NavElementsList == null) return;
            
            // Before any analysis there is nothing to filter, so the list is cleared instead of
            // filled.
            if (_allNavElements == null)
            {
                NavElementsList.ItemsSource = null;
                return;
            }

            var filtered = _allNavElements.AsEnumerable();

            // Type filter
            var allowedTypes = new List<ElementType>();
            if (FilterHeading.IsChecked == true) allowedTypes.Add(ElementType.Heading);
            if (FilterLink.IsChecked == true) allowedTypes.Add(ElementType.Link);
            if (FilterButton.IsChecked == true) allowedTypes.Add(ElementType.Button);
            if (FilterInput.IsChecked == true) allowedTypes.Add(ElementType.Input);
            
            // Only checked types pass, so unchecking all four chips empties the list.
            filtered = filtered.Where(e => allowedTypes.Contains(e.Type));

            // Search filter
            var searchText = ElementSearchBox?.Text?.Trim();
            // The search is trimmed and matched case-insensitively against Text or Href; for
            // example "login" matches a link whose href contains "Login".
            if (!string.IsNullOrEmpty(searchText))
            {
                filtered = filtered.Where(e =>
                    (e.Text ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (e.Href ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase));
            }

            // Context filter
            if (ContextFilterCombo != null && ContextFilterCombo.SelectedIndex > 0)
            {
                // Index 0 means no context filter. Any other choice compares the item's text
                // exactly with the element's Context.
                var contextValue = (ContextFilterCombo.SelectedItem as ComboBoxItem)?.Content?.ToString();
                if (!string.IsNullOrEmpty(contextValue))
                {
                    filtered = filtered.Where(e => e.Context == contextValue);
                }
            }

            // Suspicious elements are hidden unless the toggle is checked
            if (ShowSuspiciousToggle?.IsChecked != true)
            {
                // Elements whose Visibility is "suspicious" are dropped unless the toggle is
                // checked.
                filtered = filtered.Where(e => e.Visibility != "suspicious");
            }

            // Convert to list
            var resultList = filtered.ToList();
            
            // Store filtered list in _navElements
            _navElements = resultList;

            // Build flat list for ItemsControl
            NavElementsList.ItemsSource = resultList.Select(el => new
            {
                Type = el.Type.ToString(),
                Text = (el.Text ?? "").Length > 80 ? el.Text!.Substring(0, 80) + "..." : (el.Text ?? ""),
                Context = el.Context ?? "",
                Vis = el.Visibility ?? "visible",
                Href = el.Href ?? "",
                Level = el.HeadingLevel,
                Element = el
            }).ToList();

            // The hint shows the filtered count against the total, for example "12 of 40
            // elements", plus the keyboard help.
            ElementsHintText.Text = $"{resultList.Count} of {_allNavElements.Count} elements | Enter: activate | Space: read";
        }

        /// <summary>
        /// Speak text using TTS
        /// </summary>
        private async void SpeakText(string text)
        {
            // Async void helper. Blank text or no TTS service returns at once, and then the
            // Play/Stop buttons are not reset either.
            if (string.IsNullOrWhiteSpace(text) || Tts == null) return;

            try
            {
                // The slider value is read on the UI thread before the thread-pool hop, because
                // WPF controls can't be read from a background thread.
                var rate = (int)RateSlider.Value;
                // Speak runs on the thread pool so the UI thread isn't held while it runs; any
                // exception is ignored.
                await Task.Run(() => Tts.Speak(text, null, rate));
            }
            catch
            {
                // TTS error, ignore
            }
            // Runs after speech ends or fails, re-enabling Play and disabling Stop.
            Dispatcher.Invoke(() => {
                PlayButton.IsEnabled = true;
                StopButton.IsEnabled = false;
            });
        }

        /// <summary>
        /// Gets page text, title, URL and meta description, builds one prompt, and streams the LLM
        /// reply into SummaryText. Play becomes available only after a finished summary, and the
        /// finally block always re-enables the button.
        /// </summary>
        private async void SummarizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_features.InspectorEnabled)
            {
                return;
            }

            if (WebView?.CoreWebView2 == null) return;

            // A new click cancels any summary still streaming before it replaces the token source.
            _summaryCts?.Cancel();
            _summaryCts = new CancellationTokenSource();
            var ct = _summaryCts.Token;

            SummarizeButton.IsEnabled = false;
            PlayButton.IsEnabled = false;
            SummaryText.Text = "";

            ShowSidebarStatus("Getting page text...", true);

            try
            {
                // ExecuteScriptAsync returns the result as JSON, so the string is deserialized
                // instead of used raw.
                var jsonResult = await WebView.CoreWebView2.ExecuteScriptAsync("document.body.innerText");
                var pageText = JsonConvert.DeserializeObject<string>(jsonResult) ?? "";

                if (string.IsNullOrWhiteSpace(pageText))
                {
                    SummaryText.Text = "No text content found on page.";
                    ShowSidebarStatus("Done", false);
                    return;
                }

                // Long pages are cut to 4000 characters plus a marker; a 10,000-character page
                // sends its first 4000 characters followed by "[truncated]".
                if (pageText.Length > 4000)
                    pageText = pageText[..4000] + "\n\n[truncated]";

                var pageTitle = WebView.CoreWebView2.DocumentTitle ?? "";
                var pageUrl = WebView.CoreWebView2.Source ?? "";

                // Optional chaining with `|| ''` makes pages without a description meta tag return
                // an empty string instead of null.
                var descResult = await WebView.CoreWebView2.ExecuteScriptAsync(
                    "document.querySelector('meta[name=\"description\"]')?.content || ''");
                var pageDescription = JsonConvert.DeserializeObject<string>(descResult) ?? "";

                // Llm is checked only after the page text has been read. Returning here still runs
                // the finally block that re-enables SummarizeButton.
                if (Llm == null)
                {
                    ShowSidebarStatus("Local LLM service not available", false);
                    return;
                }

                ShowSidebarStatus("Summarizing...", true);

                var prompt = $"Page: {pageTitle}\nURL: {pageUrl}\nDescription: {pageDescription}\n\n{pageText}\n\nWrite a summary of this page. Start directly with the summary.";
                // The token stream and the later drain get the same token, so Cancel or a new
                // click stops the stream.
                var tokens = Llm.GenerateStreamAsync("gemma3:4b", prompt, "PageSummary", ct);

                await StreamToTextAsync(SummaryText, tokens, ct);

                PlayButton.IsEnabled = true;
                ShowSidebarStatus("Summary ready", false);
            }
            catch (OperationCanceledException)
            {
                ShowSidebarStatus("Summary cancelled", false);
            }
            catch (Exception ex)
            {
                ShowSidebarStatus($"Error: {ex.Message}", false);
            }
            finally
            {
                SummarizeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The checked segment decides what is read: the summary or the digest. With the Elements
        /// segment checked, nothing is read.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_features.InspectorEnabled)
            {
                return;
            }

            string? textToPlay = null;
            // The selected segment decides which text is read
            if (SegSummary.IsChecked == true)
                textToPlay = SummaryText.Text;
            else if (SegDigest.IsChecked == true)
                textToPlay = NavDigestText.Text;

            if (string.IsNullOrWhiteSpace(textToPlay)) return;

            SpeakText(textToPlay);
            // SpeakText runs without being awaited, so these button states apply at once;
            // SpeakText resets them when speech ends.
            PlayButton.IsEnabled = false;
            StopButton.IsEnabled = true;
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_features.InspectorEnabled)
            {
                return;
            }

            Tts?.Stop();
            PlayButton.IsEnabled = true;
            StopButton.IsEnabled = false;
        }

        /// <summary>
        /// Clears the previous results, extracts elements with PageNavigationService, then runs the
        /// current filters over the new list. Cancellation and errors end up as sidebar messages.
        /// </summary>
        private async void AnalyzeNavButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_features.InspectorEnabled)
            {
                return;
            }

            if (WebView?.CoreWebView2 == null) return;

            _navCts?.Cancel();
            _navCts = new CancellationTokenSource();
            var ct = _navCts.Token;

            AnalyzeNavButton.IsEnabled = false;
            NavElementsList.ItemsSource = null;
            _navElements = null;
            _allNavElements = null;
            _navResult = null;

            ShowSidebarStatus("Extracting elements...", true);

            try
            {
                var navService = new PageNavigationService();
                _navResult = await navService.ExtractAsync(WebView.CoreWebView2, ct);
                _allNavElements = _navResult.Elements;
                _navElements = _navResult.Elements;

                // The fields are already assigned here, but a cancelled run stops before it fills
                // the visible list.
                ct.ThrowIfCancellationRequested();
                ApplyElementFilters();

                ShowSidebarStatus($"Found {_navResult.Elements.Count} elements, {_navResult.Forms.Count} forms", false);
            }
            catch (OperationCanceledException)
            {
                ShowSidebarStatus("Analysis cancelled", false);
            }
            catch (Exception ex)
            {
                ShowSidebarStatus($"Analysis error: {ex.Message}", false);
            }
            finally
            {
                AnalyzeNavButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Generate digest using LLM (streams a guide document)
        /// </summary>
        private async void GenerateDigestButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds a categorized text catalog of the page's elements and forms and streams an
            // LLM guide into NavDigestText. It reuses _navResult when present and extracts first
            // otherwise.
            if (!_features.InspectorEnabled)
            {
                return;
            }

            if (WebView?.CoreWebView2 == null) return;

            if (Llm == null)
            {
                ShowSidebarStatus("Ollama not available", false);
                return;
            }

            // Shares _navCts with element analysis, so starting a digest cancels any analysis
            // still running.
            _navCts?.Cancel();
            _navCts = new CancellationTokenSource();
            var ct = _navCts.Token;

            GenerateDigestButton.IsEnabled = false;
            NavDigestText.Text = "";

            // Ensure extraction has run
            if (_navResult == null)
            {
                // Extraction happens only when nothing is cached. Its failure paths re-enable the
                // button and return here, because they run before the outer try whose finally
                // would do that.
                ShowSidebarStatus("Extracting elements...", true);
                try
                {
                    var navService = new PageNavigationService();
                    _navResult = await navService.ExtractAsync(WebView.CoreWebView2, ct);
                    _allNavElements = _navResult.Elements;
                    _navElements = _navResult.Elements;
                    ct.ThrowIfCancellationRequested();
                    ApplyElementFilters();
                }
                catch (OperationCanceledException)
                {
                    ShowSidebarStatus("Cancelled", false);
                    GenerateDigestButton.IsEnabled = true;
                    return;
                }
                catch (Exception ex)
                {
                    ShowSidebarStatus($"Extraction error: {ex.Message}", false);
                    GenerateDigestButton.IsEnabled = true;
                    return;
                }
            }

            ShowSidebarStatus("Building digest...", true);

            try
            {
                // A relative or empty URL leaves pageUri null, so pageHost is empty.
                var currentUrl = WebView.CoreWebView2.Source ?? "";
                Uri.TryCreate(currentUrl, UriKind.Absolute, out var pageUri);
                var pageHost = pageUri?.Host ?? "";
                // Host list used to tag links as social instead of simply external.
                var socialDomains = new HashSet<string> { "twitter.com", "x.com", "facebook.com", "linkedin.com", "instagram.com", "youtube.com" };

                // Group elements into categories based on type and context
                var categories = new Dictionary<string, List<(DetectedElement Element, string Annotation)>>();

                foreach (var el in _navResult.Elements)
                {
                    string category;
                    string annotation = "";

                    // Headings, buttons and inputs each get one category. Links are split by their
                    // Context into navigation, header, footer, content or other.
                    if (el.Type == ElementType.Heading)
                    {
                        category = "Headings";
                    }
                    else if (el.Type == ElementType.Button)
                    {
                        category = "Buttons";
                    }
                    else if (el.Type == ElementType.Input)
                    {
                        category = "Inputs";
                    }
                    else if (el.Type == ElementType.Link)
                    {
                        // Categorize links by context
                        if (el.Context == "nav")
                            category = "Navigation links";
                        else if (el.Context == "header")
                            category = "Header links";
                        else if (el.Context == "footer")
                            category = "Footer links";
                        else if (el.Context is "main" or "article")
                            category = "Content links";
                        else
                            category = "Other links";

                        // Compute external/social annotation
                        if (!string.IsNullOrEmpty(el.Href) && Uri.TryCreate(el.Href, UriKind.Absolute, out var linkUri))
                        {
                            // A link is annotated only when its host differs from the page host.
                            // The social test is a substring match, so a subdomain of a listed
                            // host, such as one beginning "m.", is also tagged social.
                            if (linkUri.Host != pageHost && !string.IsNullOrEmpty(linkUri.Host))
                            {
                                annotation = socialDomains.Any(d => linkUri.Host.Contains(d))
                                    ? " [social]"
                                    : " [external]";
                            }
                        }
                    }
                    else
                    {
                        // Element types outside the four known ones are left out of the digest.
                        continue; // Skip unknown types
                    }

                    // Creates the category list on first use; elements keep their extraction order
                    // inside each category.
                    if (!categories.ContainsKey(category))
                        categories[category] = new List<(DetectedElement, string)>();
                    categories[category].Add((el, annotation));
                }

                // Deduplicate within each category by (text, href)
                foreach (var key in categories.Keys.ToList())
                {
                    // Duplicates within a category are found by trimmed, lowercased text and href,
                    // and the first is kept. Links "Home" and " home " with the same href collapse
                    // to one entry.
                    categories[key] = categories[key]
                        .GroupBy(x => (x.Element.Text?.Trim().ToLower(), x.Element.Href?.Trim().ToLower()))
                        .Select(g => g.First())
                        .ToList();
                }

                // The title is read again here, after any awaited extraction, so the digest uses
                // the title current at that point.
                var pageTitle3 = WebView.CoreWebView2.DocumentTitle ?? "";

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Page: {pageTitle3}");
                sb.AppendLine($"URL: {currentUrl}");
                sb.AppendLine();

                // Output order
                var order = new[] { "Headings", "Navigation links", "Header links", "Content links", "Other links", "Footer links", "Buttons", "Inputs" };
                // Categories are written in this fixed order; missing or empty ones are skipped,
                // so the catalog has no empty headings.
                foreach (var catName in order)
                {
                    if (!categories.TryGetValue(catName, out var elements) || elements.Count == 0)
                        continue;

                    sb.AppendLine($"{catName}:");
                    foreach (var (el, annotation) in elements)
                    {
                        // Headings print their level and text, links print text, target and
                        // annotation, and other elements print text and context. Any of these gets
                        // a suspicious tag when flagged.
                        if (catName == "Headings")
                        {
                            sb.AppendLine($"  h{el.HeadingLevel}: \"{el.Text}\"{(el.Visibility == "suspicious" ? " [suspicious]" : "")}");
                        }
                        else if (el.Type == ElementType.Link)
                        {
                            sb.AppendLine($"  \"{el.Text}\" -> {el.Href}{annotation}{(el.Visibility == "suspicious" ? " [suspicious]" : "")}");
                        }
                        else
                        {
                            sb.AppendLine($"  \"{el.Text}\" ({el.Context}){(el.Visibility == "suspicious" ? " [suspicious]" : "")}");
                        }
                    }
                    sb.AppendLine();
                }

                // Forms
                if (_navResult.Forms.Count > 0)
                {
                    sb.AppendLine("Forms:");
                    foreach (var form in _navResult.Forms)
                    {
                        // Each field shows its label, or its type when the label is empty.
                        var fields = string.Join(", ", form.Fields.Select(f => string.IsNullOrEmpty(f.Label) ? f.Type : f.Label));
                        sb.AppendLine($"  {form.Name}: {form.Fields.Count} fields ({fields})");
                    }
                    sb.AppendLine();
                }

                // Best-practice guide instructions as user message
                var instructions = "Write a concise guide to what a user can do on this page. Group by activity. Name links by their text, never include URLs. Keep it brief. Use markdown syntax, no headers, no links. Start directly.";
                // The instructions go last so the model reads them after the catalog.
                sb.AppendLine(instructions);

                ShowSidebarStatus("Generating digest...", true);

                var catalogText = sb.ToString();
                // A catalog over 6000 characters is cut to 6000, and the instructions are appended
                // again so the cut does not remove them. A 9000-character catalog sends its first
                // 6000 characters, a marker and the instructions.
                if (catalogText.Length > 6000)
                {
                    catalogText = catalogText[..6000] + "\n\n[truncated]\n\n" + instructions;
                }

                var tokens = Llm.GenerateStreamAsync("gemma3:4b", catalogText, "PageNavigation", ct);

                await StreamToTextAsync(NavDigestText, tokens, ct);

                PlayButton.IsEnabled = true;
                ShowSidebarStatus("Digest ready", false);
            }
            catch (OperationCanceledException)
            {
                ShowSidebarStatus("Digest cancelled", false);
            }
            catch (Exception ex)
            {
                ShowSidebarStatus($"Error: {ex.Message}", false);
            }
            finally
            {
                GenerateDigestButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows a status line. With progress on, the spinner and cancel button appear; without it,
        /// the message hides itself about three seconds later.
        /// </summary>
        private void ShowSidebarStatus(string message, bool showProgress)
        {
            SidebarStatus.Visibility = Visibility.Visible;
            SidebarStatusText.Text = message;
            SidebarProgress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            SidebarCancelButton.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;

            if (!showProgress)
            {
                // The delay runs on the thread pool and returns to the UI thread through the
                // dispatcher before it touches any control.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    Dispatcher.Invoke(() =>
                    {
                        // Hides only if this same message is still shown and no progress has
                        // started since, so a newer status is not hidden by an older timer.
                        if (SidebarStatusText.Text == message && SidebarProgress.Visibility == Visibility.Collapsed)
                        {
                            SidebarStatus.Visibility = Visibility.Collapsed;
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Cancels both the summary and the navigation token sources at once, since the sidebar has
        /// a single cancel button for all of its work.
        /// </summary>
        private void CancelSidebar_Click(object sender, RoutedEventArgs e)
        {
            if (!_features.InspectorEnabled)
            {
                return;
            }

            _summaryCts?.Cancel();
            _navCts?.Cancel();
        }

        /// <summary>
        /// Drains a token stream into a textbox with 500ms throttling to prevent UI flicker.
        /// </summary>
        private async Task StreamToTextAsync(TextBox viewer, IAsyncEnumerable<string> tokens, CancellationToken ct)
        {
            // Tokens are buffered, and the text box is rewritten at most about every 500 ms. For
            // chunks arriving over 1200 ms, the box updates after 500 ms and after 1000 ms, then
            // once more at the end.
            var buf = new System.Text.StringBuilder();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // WithCancellation ends the enumeration with OperationCanceledException, which the
            // callers catch and report as cancelled.
            await foreach (var chunk in tokens.WithCancellation(ct))
            {
                buf.Append(chunk);
                if (sw.ElapsedMilliseconds >= 500)
                {
                    viewer.Text = buf.ToString();
                    sw.Restart();
                }
            }
            // The final assignment shows chunks that arrived after the last throttled update.
            viewer.Text = buf.ToString();
        }

        #endregion

        /// <summary>
        /// The generation state sees every navigation start, including ones cancelled just below.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            _navigationGeneration.ObserveNavigationStarting(e.NavigationId);

            // Cancel redirects if blocked
            if ((TabManager?.RedirectsBlocked ?? false) && e.IsRedirected)
            {
                // Redirects are cancelled only when the tab manager reports them blocked. The
                // address bar, status and _isNavigating are left unchanged.
                e.Cancel = true;
                return;
            }

            var domainPolicy = DomainPolicy;
            // Approval is needed only when a policy exists and is enabled, the tab was opened by
            // site navigation, the URI is non-empty, and its domain is not allowed.
            if (domainPolicy != null &&
                _tabInfo?.Origin == TabOrigin.SiteNavigation &&
                domainPolicy.IsEnabled &&
                !string.IsNullOrEmpty(e.Uri) &&
                !domainPolicy.IsDomainAllowed(e.Uri))
            {
                // The navigation is cancelled now and the approval runs asynchronously. A result
                // other than Block re-issues the navigation, which raises NavigationStarting again
                // and goes through these same checks.
                e.Cancel = true;
                var pendingUri = e.Uri;
                StatusText.Text = $"Awaiting approval: {domainPolicy.ExtractDomain(pendingUri) ?? pendingUri}";
                // InvokeAsync queues the approval on the dispatcher instead of waiting for it
                // inside the WebView2 event.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    var result = await domainPolicy.RequestDomainApprovalAsync(
                        pendingUri,
                        "IndirectNavigation");
                    if (result == BrowserDomainApprovalResult.Block)
                    {
                        var domain = domainPolicy.ExtractDomain(pendingUri) ?? pendingUri;
                        DomainAudit?.RecordDomainBlock(
                            "IndirectNavigation",
                            pendingUri,
                            domain,
                            DomainAudit.SessionId);
                        StatusText.Text = $"Blocked: {domain}";
                        return;
                    }

                    // Any result other than Block navigates to the held URI.
                    WebView.CoreWebView2?.Navigate(pendingUri);
                });
                return;
            }

            // URL and loading status are recorded only when a tab record exists; the address bar
            // below is updated in any case.
            if (_tabInfo != null)
            {
                _tabInfo.Url = e.Uri;
                StatusText.Text = $"Loading {e.Uri}...";
            }

            AddressBar.Text = e.Uri;
            _isNavigating = true;
            UpdateNavigationButtons();
        }

        /// <summary>
        /// Used only to pass the navigation id to the generation state.
        /// </summary>
        private void CoreWebView2_ContentLoading(object? sender, CoreWebView2ContentLoadingEventArgs e)
        {
            _navigationGeneration.ObserveContentLoading(e.NavigationId);
        }

        /// <summary>
        /// Records completion, sets URL and status, and resets the sidebar analysis state so
        /// results from the previous page aren't shown. On success it injects the page helper
        /// scripts.
        /// </summary>
        private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _navigationGeneration.ObserveNavigationCompleted(e.NavigationId);
            if (_tabInfo != null)
            {
                // WebView.Source gives the final URL after any redirects, which can differ from
                // the URI seen at NavigationStarting.
                _tabInfo.Url = WebView.Source?.ToString() ?? "";
                StatusText.Text = e.IsSuccess ? "Done" : $"Error: {e.WebErrorStatus}";
            }
            _isNavigating = false;
            UpdateNavigationButtons();

            // Reset analysis state for new page
            _navResult = null;
            _navElements = null;
            _allNavElements = null;
            SummaryText.Text = "";
            NavDigestText.Text = "";
            NavElementsList.ItemsSource = null;
            PlayButton.IsEnabled = false;

            // Inject DOM utilities
            if (e.IsSuccess)
            {
                if (WebView?.CoreWebView2 != null)
                {
                    try
                    {
                        // The DOM utilities are injected before the action player. Injection
                        // errors are ignored, so the page stays usable without the scripts.
                        await EmbeddedScriptLoader.InjectScriptAsync(WebView.CoreWebView2, "Talletix.domUtils.js");
                        await EmbeddedScriptLoader.InjectActionPlayerAsync(WebView.CoreWebView2);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Copies the new title into the tab record; WebView2 event arguments carry no title.
        /// </summary>
        private void CoreWebView2_DocumentTitleChanged(object? sender, object e)
        {
            if (_tabInfo != null && WebView?.CoreWebView2 != null)
            {
                _tabInfo.PageTitle = WebView.CoreWebView2.DocumentTitle;
            }
        }

        private async void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Intercept window.open() and link targets that would otherwise
            // spawn a separate popup. Open them as a new tab instead, handing
            // the new tab's CoreWebView2 back as e.NewWindow so the page's
            // `window.opener` relationship is preserved.
            if (CreateNewTab == null) return;

            // Handled is set before the await, so WebView2 does not open its own popup while the
            // tab is created. The deferral holds the request open until NewWindow is set or
            // skipped.
            e.Handled = true;
            var deferral = e.GetDeferral();
            try
            {
                var newTab = await CreateNewTab();

                if (newTab is not null
                    && TabManager is IWebView2TabAccessor tabAccessor
                    && tabAccessor.GetWebViewForTab(newTab.Id) is {} webView)
                {
                    // If the new tab's WebView cannot be resolved, NewWindow stays unset while the
                    // request is still handled, so no separate popup appears.
                    e.NewWindow = webView;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Only Enter navigates; typing alone never loads anything.
        /// </summary>
        private void AddressBar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                NavigateToUrl(AddressBar.Text);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            WebView?.CoreWebView2?.GoBack();
        }

        private void ForwardButton_Click(object sender, RoutedEventArgs e)
        {
            WebView?.CoreWebView2?.GoForward();
        }

        /// <summary>
        /// While a load runs the button stops it; otherwise it reloads. UpdateNavigationButtons
        /// keeps its glyph in step.
        /// </summary>
        private void RefreshStopButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isNavigating)
            {
                WebView?.CoreWebView2?.Stop();
            }
            else
            {
                WebView?.CoreWebView2?.Reload();
            }
        }

        /// <summary>
        /// Back and Forward follow WebView2 history and are disabled before the core exists. The
        /// combined button shows stop or refresh based on _isNavigating.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            var coreWebView2 = WebView?.CoreWebView2;
            BackButton.IsEnabled = coreWebView2?.CanGoBack ?? false;
            ForwardButton.IsEnabled = coreWebView2?.CanGoForward ?? false;

            if (_isNavigating)
            {
                RefreshStopButton.Content = "✕";
                RefreshStopButton.ToolTip = "Stop";
            }
            else
            {
                RefreshStopButton.Content = "↻";
                RefreshStopButton.ToolTip = "Refresh";
            }
        }

        private void CopyUrlButton_Click(object sender, RoutedEventArgs e)
        {
            var url = AddressBar.Text;
            if (!string.IsNullOrWhiteSpace(url))
            {
                Clipboard.SetText(url);
                StatusText.Text = "URL copied to clipboard";
            }
        }

        /// <summary>
        /// Opens the button's context menu on a normal click, placed at the button.
        /// </summary>
        private void PageToolsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void NavigateToUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            // Add protocol if missing
            if (!url.Contains("://"))
            {
                url = "https://" + url;
            }

            try
            {
                WebView.CoreWebView2?.Navigate(url);
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Selects the existing text so the user's typing replaces it.
        /// </summary>
        public void FocusAddressBar()
        {
            AddressBar.Focus();
            AddressBar.SelectAll();
        }

        #region Viewport Handling

        /// <summary>
        /// Current preset, read by every apply; it starts as Native until SetViewport runs.
        /// </summary>
        private ViewportPreset _currentViewport = ViewportPreset.Native;

        /// <summary>
        /// Fills the combo from the runtime presets and selects the first with events suppressed,
        /// so nothing is applied before the WebView exists.
        /// </summary>
        private void InitializeViewportSelector()
        {
            ViewportCombo.ItemsSource = _viewportRuntime.Presets;
            ViewportCombo.DisplayMemberPath = "DisplayName";
            _suppressViewportEvent = true;
            ViewportCombo.SelectedIndex = 0; // Select first (Native Dynamic)
            _suppressViewportEvent = false;
        }

        /// <summary>
        /// Programmatic selection changes are ignored, and only user choices reach SetViewport.
        /// </summary>
        private void ViewportCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressViewportEvent)
                return;

            if (ViewportCombo.SelectedItem is ViewportPreset preset)
            {
                SetViewport(preset);
            }
        }

        /// <summary>
        /// Stores the preset, saves it to the tab record, syncs the combo without raising an event,
        /// and applies with forced CDP so emulation is always re-sent for an explicit choice.
        /// </summary>
        public void SetViewport(ViewportPreset preset)
        {
            _currentViewport = preset;

            // Update tab info
            if (_tabInfo != null)
            {
                _tabInfo.Viewport = preset;
            }

            // Update combo selection without triggering event
            _suppressViewportEvent = true;
            ViewportCombo.SelectedItem = preset;
            _suppressViewportEvent = false;

            ApplyViewport(true);
        }

        /// <summary>
        /// Returns the apply task so callers can await it, unlike the fire-and-forget
        /// ApplyViewport.
        /// </summary>
        public Task ReapplyViewportAfterCdpOverrideAsync()
        {
            var version = Interlocked.Increment(ref _viewportApplyVersion);
            return ApplyViewportAsync(forceCdp: true, version);
        }

        /// <summary>
        /// Resizes apply without force, so unchanged emulation parameters are not sent again.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyViewport();
        }

        /// <summary>
        /// Fire-and-forget. The continuation reads task.Exception so a fault is observed and never
        /// raised as an unobserved task exception.
        /// </summary>
        private void ApplyViewport(bool forceCdp = false)
        {
            var version = Interlocked.Increment(ref _viewportApplyVersion);
            _ = ApplyViewportAsync(forceCdp, version).ContinueWith(
                task => _ = task.Exception,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Three layouts. Native stretches the WebView at zoom 1 and clears emulation. Device
        /// emulation centers a fixed-size frame and sends CDP emulation. Any other mode stretches
        /// the view and zooms by the computed visual scale. Layout changes always apply, but the
        /// CDP step runs only when this request is still the latest.
        /// </summary>
        private async Task ApplyViewportAsync(bool forceCdp, int version)
        {
            if (WebView == null) return;

            var preset = _currentViewport;

            // Native computes its metrics even for a zero-size container, unlike the other two
            // branches.
            if (preset.IsNative)
            {
                var metricsResult = _viewportRuntime.CalculateLayoutMetrics(
                    preset,
                    WebViewContainer.ActualWidth,
                    WebViewContainer.ActualHeight);

                ApplyStretchPreview();
                WebView.ZoomFactor = 1.0;
                ScaleIndicator.Text = metricsResult.ScaleText;
                UpdateViewportMetrics(metricsResult.VisualScale, metricsResult.OuterWidth, metricsResult.OuterHeight);
                // The version is compared right before the emulation step, so a request overtaken
                // by a newer one skips CDP.
                if (version == _viewportApplyVersion)
                {
                    await ClearDeviceEmulationIfNeeded(preset, forceCdp);
                }
            }
            // Check if device frame mode (with or without emulation)
            else if (preset.Mode == ViewportMode.DeviceEmulation)
            {
                // A zero-size container, for example before the first layout pass, returns without
                // changing anything.
                var containerWidth = WebViewContainer.ActualWidth;
                var containerHeight = WebViewContainer.ActualHeight;

                if (containerWidth <= 0 || containerHeight <= 0)
                    return;

                var metricsResult = _viewportRuntime.CalculateLayoutMetrics(preset, containerWidth, containerHeight);
                // The frame is sized to the metrics and zoom stays at 1, while scaling is left to
                // the CDP emulation below.
                ApplyDevicePreview(metricsResult);
                WebView.ZoomFactor = 1.0;
                UpdateViewportMetrics(metricsResult.VisualScale, metricsResult.OuterWidth, metricsResult.OuterHeight);
                ScaleIndicator.Text = metricsResult.ScaleText;

                if (version == _viewportApplyVersion)
                {
                    await ApplyDeviceEmulationIfNeeded(preset, metricsResult.VisualScale, forceCdp);
                }
            }
            else // Stretch mode - scale whole page to fit
            {
                // The stretch preview is applied before the size check, so a zero-size container
                // still loses any device frame.
                ApplyStretchPreview();
                var containerWidth = WebViewContainer.ActualWidth;
                var containerHeight = WebViewContainer.ActualHeight;

                if (containerWidth <= 0 || containerHeight <= 0)
                    return;

                var metricsResult = _viewportRuntime.CalculateLayoutMetrics(preset, containerWidth, containerHeight);
                // This branch scales the page with WebView2's zoom factor instead of emulation.
                WebView.ZoomFactor = metricsResult.VisualScale;
                UpdateViewportMetrics(metricsResult.VisualScale, metricsResult.OuterWidth, metricsResult.OuterHeight);
                ScaleIndicator.Text = metricsResult.ScaleText;

                if (version == _viewportApplyVersion)
                {
                    await ClearDeviceEmulationIfNeeded(preset, forceCdp);
                }
            }
        }

        /// <summary>
        /// Removes the container background and frame border. NaN width and height restore WPF
        /// auto-sizing, so the frame and WebView fill the container.
        /// </summary>
        private void ApplyStretchPreview()
        {
            WebViewContainer.ClearValue(Border.BackgroundProperty);
            DevicePreviewFrame.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            DevicePreviewFrame.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            DevicePreviewFrame.Width = double.NaN;
            DevicePreviewFrame.Height = double.NaN;
            DevicePreviewFrame.BorderThickness = new Thickness(0);

            WebView.Width = double.NaN;
            WebView.Height = double.NaN;
        }

        /// <summary>
        /// Centers a bordered frame of the computed size on a themed background, and sizes the
        /// WebView to the same dimensions.
        /// </summary>
        private void ApplyDevicePreview(ViewportLayoutMetrics metrics)
        {
            WebViewContainer.Background = (System.Windows.Media.Brush)FindResource("BgSecondary");
            DevicePreviewFrame.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            DevicePreviewFrame.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            DevicePreviewFrame.Width = metrics.WebViewWidth;
            DevicePreviewFrame.Height = metrics.WebViewHeight;
            DevicePreviewFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderStrong");
            DevicePreviewFrame.BorderThickness = new Thickness(1);

            WebView.Width = DevicePreviewFrame.Width;
            WebView.Height = DevicePreviewFrame.Height;
        }

        private async Task ApplyDeviceEmulationIfNeeded(ViewportPreset preset, double visualScale, bool force)
        {
            if (WebView?.CoreWebView2 == null)
                return;

            // The key combines every emulation input. The scale is formatted invariantly to three
            // decimals, so 0.66666 and 0.6667 both give "0.667" and count as the same settings.
            var key = string.Join(
                "|",
                preset.Name,
                preset.Width,
                preset.Height,
                preset.DeviceScaleFactor,
                preset.Mobile,
                preset.Touch,
                visualScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

            // Skipped when emulation with the same key is already active, unless forced.
            if (!force && _appliedCdpMode == ViewportMode.DeviceEmulation && _lastDeviceEmulationKey == key)
                return;

            // Mode and key are updated only after ApplyAsync succeeds, so a failed apply is tried
            // again next time.
            await _viewportEmulation.ApplyAsync(WebView.CoreWebView2, preset, visualScale);
            _appliedCdpMode = ViewportMode.DeviceEmulation;
            _lastDeviceEmulationKey = key;
        }

        /// <summary>
        /// Clears only when emulation is believed active, or when forced. Afterwards the preset's
        /// own mode is recorded and the key is dropped.
        /// </summary>
        private async Task ClearDeviceEmulationIfNeeded(ViewportPreset preset, bool force)
        {
            if (WebView?.CoreWebView2 == null)
                return;

            if (!force && _appliedCdpMode != ViewportMode.DeviceEmulation)
                return;

            await _viewportEmulation.ClearAsync(WebView.CoreWebView2);
            _appliedCdpMode = preset.Mode;
            _lastDeviceEmulationKey = null;
        }

        /// <summary>
        /// Copies the visual scale and the outer size into the tab record as whole pixel counts for
        /// input mapping.
        /// </summary>
        private void UpdateViewportMetrics(double scale, double inputWidth, double inputHeight)
        {
            if (_tabInfo != null)
            {
                _tabInfo.ViewportVisualScale = scale;
                _tabInfo.ViewportInputWidth = ToPositivePixelCount(inputWidth);
                _tabInfo.ViewportInputHeight = ToPositivePixelCount(inputHeight);
            }
        }

        /// <summary>
        /// NaN, infinity or non-positive values give 0. Other values are rounded with Math.Round's
        /// default to-even rule and never fall below 1: 0.3 gives 1, 412.5 gives 412 and 413.5
        /// gives 414.
        /// </summary>
        private static int ToPositivePixelCount(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                return 0;

            return Math.Max(1, (int)Math.Round(value));
        }

        #endregion
    }
}
