/*
 * Lets the user pick an extraction strategy, its models and its prompts, then captures the active
 * WebView2 page and turns the screenshots into structured items or Markdown. The results are shown
 * in the pane and can be copied to the clipboard. The host must supply GetActiveWebView, and
 * setting Llm both enables extraction and builds the scrolling capture service. AiSettings should
 * be assigned before Llm so the provider check can read the saved settings. ExtractAsync clears
 * earlier output and then runs either one full-page capture or the chunked scrolling capture; both
 * paths fill _extractedItems or _extractedMarkdown, which ExtractAsync then displays. Strategy
 * callbacks are marshalled through the Dispatcher, and final status messages hide themselves after
 * five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Scripting.Extraction;
using Talletix.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace Talletix.Panels
{
    /// <summary>
    /// Pane that captures clean page screenshots for VLM content extraction.
    /// Supports a variety of extraction strategies for different use cases.
    /// </summary>
    public partial class ExtractorPane : UserControl
    {
        /// <summary>
        /// Set through the Llm property and passed to every strategy call. While it is null,
        /// ExtractAsync refuses to run.
        /// </summary>
        private ILlmProvider _ollamaClient;
        private VlmExtractionService _vlmExtractionService;
        private AiSettingsRepository _aiSettingsRepo;
        /// <summary>
        /// Replaced at the start of each run and cancelled by Cancel_Click or by a later run.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellation;
        /// <summary>
        /// Structured results of the last run, one view model per item. ExtractAsync clears it at
        /// the start of a run, and the extract methods may replace it with a new list.
        /// </summary>
        private List<ExtractionItemViewModel> _extractedItems = new List<ExtractionItemViewModel>();
        /// <summary>
        /// Markdown result of the last run when the strategy's output type is Markdown. Otherwise
        /// it stays null.
        /// </summary>
        private string _extractedMarkdown;
        /// <summary>
        /// Capture thumbnails for the current run: one entry in full-page mode, or one per captured
        /// frame in chunked mode.
        /// </summary>
        private List<FrameThumbnail> _frameThumbnails = new List<FrameThumbnail>();
        
        /// <summary>
        /// Available extraction strategies.
        /// </summary>
        private readonly List<IExtractionStrategy> _strategies = new List<IExtractionStrategy>
        {
            new SingleVlmStrategy(),
            new OcrThenJsonStrategy(),
            new OcrAsHtmlThenJsonStrategy(),
            new OcrThenMarkdownStrategy(),
            new OmniParserThenJsonStrategy()
        };

        /// <summary>
        /// Currently selected strategy.
        /// </summary>
        private IExtractionStrategy _selectedStrategy;

        /// <summary>
        /// Model selectors for current strategy.
        /// </summary>
        private List<ModelSelectorViewModel> _modelSelectors = new List<ModelSelectorViewModel>();
        
        /// <summary>
        /// Prompt editors for current strategy.
        /// </summary>
        private List<PromptEditorViewModel> _promptEditors = new List<PromptEditorViewModel>();

        /// <summary>
        /// Delegate to get the active WebView2 instance.
        /// </summary>
        public Func<CoreWebView2> GetActiveWebView { get; set; }

        /// <summary>
        /// Console logger for diagnostics.
        /// </summary>
        public IConsoleLogger Logger { get; set; }

        /// <summary>
        /// Gets the Ollama client used for VLM operations.
        /// </summary>
        public ILlmProvider OllamaClient => _ollamaClient;

        /// <summary>
        /// Write-only. Setting a non-null provider also creates a fresh chunked-capture service;
        /// setting null leaves the old service in place, but ExtractAsync then stops at its
        /// provider check.
        /// </summary>
        public ILlmProvider Llm
        {
            set
            {
                _ollamaClient = value;
                if (value != null)
                    _vlmExtractionService = new VlmExtractionService(overlapFraction: 0.3);
                // Re-evaluated on every assignment, so the overlay reflects the provider saved in
                // settings at that moment.
                UpdateProviderAvailability();
            }
        }

        /// <summary>
        /// Only stores the repository. Nothing is refreshed here, so the availability check runs
        /// only when Llm is next assigned.
        /// </summary>
        public AiSettingsRepository AiSettings
        {
            set
            {
                _aiSettingsRepo = value;
            }
        }

        /// <summary>
        /// Shows a blocking overlay and disables the main content when the current
        /// LLM provider (e.g. Anthropic) doesn't support vision.
        /// </summary>
        private void UpdateProviderAvailability()
        {
            // When AiSettings has not been set, or Load returns null, provider is null and the
            // pane counts as supported.
            var provider = _aiSettingsRepo?.Load()?.LlmProvider;
            bool supported = provider == null || provider == "ollama"; // ollama + unset default

            // Both elements are null-checked, which keeps this safe to call before the XAML tree
            // exists.
            if (UnavailableOverlay != null)
                UnavailableOverlay.Visibility = supported ? Visibility.Collapsed : Visibility.Visible;
            if (MainContent != null)
                MainContent.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The slider and strategy setup need the named XAML elements, so both run after
        /// InitializeComponent.
        /// </summary>
        public ExtractorPane()
        {
            InitializeComponent();
            InitializeSliderBindings();
            // Runs before AiSettings can be assigned, so the first model lists are built with null
            // settings.
            InitializeStrategies();
        }

        /// <summary>
        /// Initializes the slider value display bindings.
        /// </summary>
        private void InitializeSliderBindings()
        {
            // Handle slider value changes manually since we just have text labels
            if (ScrollDelaySlider != null)
            {
                // Shows the delay as a whole number. For example, a slider value of 350.7 is shown
                // as 350.
                ScrollDelaySlider.ValueChanged += (s, e) =>
                {
                    if (ScrollDelayValue != null)
                        ScrollDelayValue.Text = ((int)e.NewValue).ToString();
                };
            }
        }

        /// <summary>
        /// Initializes strategy dropdown.
        /// </summary>
        private void InitializeStrategies()
        {
            // The combo lists names in the same order as _strategies, so a selected index maps
            // straight back to a strategy object.
            StrategyCombo.ItemsSource = _strategies.Select(s => s.Name).ToList();
            StrategyCombo.SelectedIndex = 0;
            // Set directly as well as through the combo, so the model and prompt editors below
            // always have a strategy to read.
            _selectedStrategy = _strategies[0];
            UpdateModelSelectors();
            UpdatePromptEditors();
        }

        /// <summary>
        /// Handles strategy selection change.
        /// </summary>
        private void StrategyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guard against event firing before InitializeComponent completes
            if (ModelSelectorsPanel == null)
                return;

            // Rejects -1, which a ComboBox reports when nothing is selected.
            if (StrategyCombo.SelectedIndex >= 0 && StrategyCombo.SelectedIndex < _strategies.Count)
            {
                // Changing strategy rebuilds both editor lists, so model picks and prompt edits
                // made for the previous strategy are discarded.
                _selectedStrategy = _strategies[StrategyCombo.SelectedIndex];
                UpdateModelSelectors();
                UpdatePromptEditors();
                UpdateOutputVisibility();
            }
        }

        /// <summary>
        /// Handles screenshot mode change - show/hide scroll speed setting.
        /// </summary>
        private void ScreenshotModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ScrollDelayPanel == null)
                return;

            // The mode comes from the Tag of the selected ComboBoxItem, not from its displayed
            // text.
            var mode = (ScreenshotModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // Only the chunked mode scrolls the page, so the scroll-delay control is shown just
            // for it.
            var showScrollDelay = mode == "Chunked";
            ScrollDelayPanel.Visibility = showScrollDelay ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Updates model selectors based on current strategy.
        /// </summary>
        private void UpdateModelSelectors()
        {
            // Builds one selector for each model the strategy requires.
            if (_selectedStrategy == null) return;

            var settings = _aiSettingsRepo?.Load();
            
            // Each selector's Key later becomes a dictionary key in ExtractAsync, so a strategy's
            // RequiredModels keys must be unique or ToDictionary throws.
            _modelSelectors = _selectedStrategy.RequiredModels.Select(param =>
            {
                // The list depends only on whether the model type is Vision. Every other type gets
                // the fixed text-model list.
                var models = GetModelsForType(param.Type, settings);
                // Preselects the strategy's default model by exact name. If that name is absent,
                // the first listed model is chosen, and if the list is empty, nothing is selected.
                return new ModelSelectorViewModel
                {
                    Key = param.Key,
                    Label = param.Label + ":",
                    AvailableModels = models,
                    SelectedModel = models.FirstOrDefault(m => m.Name == param.DefaultModel) ?? models.FirstOrDefault()
                };
            }).ToList();

            // Assigning a new list instance refreshes the bound items.
            ModelSelectorsPanel.ItemsSource = _modelSelectors;
        }

        /// <summary>
        /// Updates prompt editors based on current strategy.
        /// </summary>
        private void UpdatePromptEditors()
        {
            if (_selectedStrategy == null || PromptEditorsPanel == null) return;

            // Every editor starts with the strategy's default prompt, so prompts edited earlier
            // are lost when the editors are rebuilt.
            _promptEditors = _selectedStrategy.RequiredPrompts.Select(param =>
            {
                // Links the prompt to the model it feeds. The model's label is shown, and the raw
                // ModelKey is shown when no required model has that key.
                var modelParam = _selectedStrategy.RequiredModels.FirstOrDefault(m => m.Key == param.ModelKey);
                return new PromptEditorViewModel
                {
                    Key = param.Key,
                    Label = param.Label,
                    ModelKey = param.ModelKey,
                    DefaultPrompt = param.DefaultPrompt,
                    PromptText = param.DefaultPrompt,
                    ModelName = modelParam?.Label ?? param.ModelKey
                };
            }).ToList();

            // The prompt Keys become dictionary keys in ExtractAsync, so they also need to be
            // unique per strategy.
            PromptEditorsPanel.ItemsSource = _promptEditors;
        }

        /// <summary>
        /// Handles reset prompts button click.
        /// </summary>
        private void ResetPrompts_Click(object sender, RoutedEventArgs e)
        {
            // Restores each editor's text from its own stored default rather than rebuilding the
            // editor list.
            foreach (var editor in _promptEditors)
            {
                editor.PromptText = editor.DefaultPrompt;
            }
        }

        /// <summary>
        /// Gets available models for the given type.
        /// </summary>
        private List<ModelInfo> GetModelsForType(ModelType type, AiSettings settings)
        {
            // Vision lists come from RecommendedModels. All other types share the fixed list
            // below.
            if (type == ModelType.Vision)
            {
                // Vision models available in Ollama
                return RecommendedModels.VisionModels
                    .Select(m => new ModelInfo { Name = m.Name, Description = m.Description })
                    .ToList();
            }
            else
            {
                // Text/LLM models available in Ollama
                return new List<ModelInfo>
                {
                    new ModelInfo { Name = "gemma3:4b", Description = "Google, good JSON output" },
                    new ModelInfo { Name = "qwen3:4b", Description = "Alibaba, strong reasoning" },
                    new ModelInfo { Name = "orca-mini:3b", Description = "Tuned for instructions" },
                    new ModelInfo { Name = "phi3:mini", Description = "Microsoft's compact model" },
                    new ModelInfo { Name = "reader-lm:latest", Description = "Markdown conversion specialist" },
                    new ModelInfo { Name = "llama3.2:1b", Description = "Meta's compact model" },
                    new ModelInfo { Name = "gemma2:2b", Description = "Fast, good balance" },
                    new ModelInfo { Name = "qwen2:0.5b", Description = "Ultra-fast, minimal resources" }
                };
            }
        }

        /// <summary>
        /// Updates output control visibility based on strategy.
        /// </summary>
        private void UpdateOutputVisibility()
        {
            // A null strategy falls into the else branch and shows the structured viewer.
            if (_selectedStrategy?.OutputType == ExtractionOutputType.Markdown)
            {
                StructuredOutputViewer.Visibility = Visibility.Collapsed;
                MarkdownOutputBox.Visibility = Visibility.Visible;
            }
            else
            {
                StructuredOutputViewer.Visibility = Visibility.Visible;
                MarkdownOutputBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// async void is required by the Click handler signature. ExtractAsync catches its own
        /// errors, so none escape to the dispatcher.
        /// </summary>
        private async void Extract_Click(object sender, RoutedEventArgs e)
        {
            await ExtractAsync();
        }

        /// <summary>
        /// Runs extraction on the active browser tab.
        /// </summary>
        public async System.Threading.Tasks.Task ExtractAsync()
        {
            // The host delegate supplies the tab. When no delegate is set, webView is null and the
            // run stops here.
            var webView = GetActiveWebView?.Invoke();
            if (webView == null)
            {
                MessageBox.Show("No active browser tab available.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // _selectedStrategy is normally set by the constructor, so this mainly catches a
            // missing provider.
            if (_ollamaClient == null || _selectedStrategy == null)
            {
                MessageBox.Show("Service not available. Check Ollama connection in Settings.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Cancels any run still in progress before replacing the token source, so an earlier
            // run started through ExtractAsync stops at its next cancellation check.
            _cancellation?.Cancel();
            _cancellation = new System.Threading.CancellationTokenSource();
            var ct = _cancellation.Token;

            // Update UI
            ExtractButton.IsEnabled = false;
            // Copy stays disabled until the run succeeds. After a cancellation or an error it
            // remains disabled, even though results from an earlier run are already cleared.
            CopyJsonButton.IsEnabled = false;
            CancelButton.Visibility = Visibility.Visible;

            try
            {
                // All control values are read here on the UI thread before the first await. Model
                // selections become key-to-name pairs, with an empty name when nothing is
                // selected, and the prompt texts are passed as overrides.
                string userContext = ExtractionContextBox?.Text?.Trim();

                // Progress messages are shown in the status bar
                var progress = new Progress<string>(ShowProgressStatus);

                // Check if full-page mode is selected
                var mode = (ScreenshotModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                // Any other tag, including no selection at all, falls through to chunked capture.
                bool useFullPage = mode == "FullPage";

                // Gather model selections from UI
                var modelSelections = _modelSelectors.ToDictionary(m => m.Key, m => m.SelectedModel?.Name ?? "");
                
                // Gather prompt overrides from UI
                var promptOverrides = _promptEditors.ToDictionary(p => p.Key, p => p.PromptText);

                // Clear diagnostics
                VlmOutputBox.Clear();
                // Thumbnails, items and Markdown from the previous run are dropped before
                // capturing, so a failed run leaves empty results rather than stale ones.
                _frameThumbnails.Clear();
                FrameThumbnailsControl.ItemsSource = null;
                _extractedItems.Clear();
                _extractedMarkdown = null;

                // Both branches store their output in the fields. The display code below reads the
                // fields rather than a return value.
                if (useFullPage)
                {
                    // Full-page capture mode - single image
                    await ExtractFullPageAsync(webView, userContext, modelSelections, promptOverrides, ct, progress);
                }
                else
                {
                    // Chunked screenshot mode (default)
                    await ExtractChunkedAsync(webView, userContext, modelSelections, promptOverrides, ct, progress);
                }

                // Update UI based on output type
                if (_selectedStrategy.OutputType == ExtractionOutputType.Markdown)
                {
                    // Copy is enabled only when the Markdown is non-empty.
                    MarkdownOutputBox.Text = _extractedMarkdown ?? "";
                    CopyJsonButton.IsEnabled = !string.IsNullOrEmpty(_extractedMarkdown);
                    ShowStatus("Extraction complete", false);
                }
                else
                {
                    // Refreshes the bound item list, which also toggles the empty-state text.
                    RefreshResultsList();
                    CopyJsonButton.IsEnabled = _extractedItems.Count > 0;
                    ShowStatus($"Extracted {_extractedItems.Count} items", false);
                }
            }
            catch (OperationCanceledException)
            {
                ShowStatus("Extraction cancelled", false);
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the user, as a non-progress status that hides
                // itself after five seconds.
                ShowStatus($"Error: {ex.Message}", false);
            }
            finally
            {
                // Always runs, so the Extract button comes back even after a cancellation or an
                // error.
                ExtractButton.IsEnabled = true;
                CancelButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Extracts content from a full-page capture.
        /// </summary>
        private async System.Threading.Tasks.Task ExtractFullPageAsync(
            CoreWebView2 webView,
            string userContext,
            Dictionary<string, string> modelSelections,
            Dictionary<string, string> promptOverrides,
            System.Threading.CancellationToken ct,
            IProgress<string> progress)
        {
            // The Progress instance was created on the UI thread, so each report reaches
            // ShowProgressStatus on that thread.
            progress.Report("Capturing full page...");
            
            // Full-page mode takes one stitched capture at scale 1, while chunked frames go through
            // the service built with a 30% overlap between frames.
            var captureService = new CleanFullPageCaptureService(20000);
            // The inner Progress forwards each capture message to the caller's progress, so
            // capture steps appear in the same status bar.
            var result = await captureService.CaptureFullPageAsync(
                webView, 
                ct, 
                deviceScaleFactor: 1,
                progress: new Progress<string>(msg => { progress.Report(msg); }),
                nukeElements: true);

            // Throwing here hands the capture error text to the catch block in ExtractAsync for
            // display.
            if (!result.Success || result.ImageData == null)
                throw new Exception(result.Error ?? "Failed to capture page");

            // Add thumbnail
            Dispatcher.Invoke(() =>
            {
                // The whole page appears as a single thumbnail labelled "Full Page".
                var thumbnail = new FrameThumbnail
                {
                    Label = "Full Page",
                    Image = BytesToBitmapImage(result.ImageData)
                };
                _frameThumbnails.Add(thumbnail);
                // The list was detached from the control at the start of the run, so assigning it
                // here is enough for the control to show it.
                FrameThumbnailsControl.ItemsSource = _frameThumbnails;
            });

            // The strategy receives the full-page image bytes in one call.
            progress.Report("Extracting content...");

            // Extract using selected strategy
            var extractionResult = await _selectedStrategy.ExtractAsync(
                _ollamaClient,
                result.ImageData,
                userContext,
                modelSelections,
                promptOverrides,
                ct,
                onToken: token => Dispatcher.Invoke(() =>
                {
                    VlmOutputBox.AppendText(token);
                    VlmOutputBox.ScrollToEnd();
                }),
                onDiagnostic: msg => Dispatcher.Invoke(() => LogDiagnostic(msg)));

            // Copies the strategy's result into the fields that ExtractAsync displays.
            ProcessExtractionResult(extractionResult);
        }

        /// <summary>
        /// Extracts content using chunked scrolling capture.
        /// </summary>
        private async System.Threading.Tasks.Task ExtractChunkedAsync(
            CoreWebView2 webView,
            string userContext,
            Dictionary<string, string> modelSelections,
            Dictionary<string, string> promptOverrides,
            System.Threading.CancellationToken ct,
            IProgress<string> progress)
        {
            // Read on the UI thread before the service starts, and passed as the scroll delay in
            // milliseconds.
            int scrollDelay = (int)ScrollDelaySlider.Value;

            // The service captures frames and calls extractFrame for each screenshot. Every frame
            // runs the selected strategy with the same context, models and prompts, and the
            // service's returned result is what is kept.
            var result = await _vlmExtractionService.ExtractWithCallbackAsync(
                webView,
                extractFrame: async (screenshot, frameNum, totalFrames) =>
                {
                    // Use the selected strategy to extract
                    var extractionResult = await _selectedStrategy.ExtractAsync(
                        _ollamaClient,
                        screenshot,
                        userContext,
                        modelSelections,
                        promptOverrides,
                        ct,
                        onToken: token => Dispatcher.Invoke(() =>
                        {
                            // Dispatcher.Invoke lets this callback update the console from
                            // whichever thread raises it.
                            VlmOutputBox.AppendText(token);
                            VlmOutputBox.ScrollToEnd();
                        }),
                        onDiagnostic: msg => Dispatcher.Invoke(() => LogDiagnostic(msg)));

                    // Return as FrameExtractionResult
                    return new VlmExtractionService.FrameExtractionResult
                    {
                        Items = extractionResult.Items,
                        Markdown = extractionResult.Markdown
                    };
                },
                ct,
                progress,
                onToken: token => Dispatcher.Invoke(() =>
                {
                    // Tokens reported by the service itself are appended without auto-scrolling,
                    // unlike the strategy's own tokens.
                    VlmOutputBox.AppendText(token);
                }),
                onFrameCaptured: (frameNum, imageData) => Dispatcher.Invoke(() =>
                {
                    // Thumbnails are labelled with the frame number the service reports, for
                    // example "#3" for frame 3.
                    var thumbnail = new FrameThumbnail
                    {
                        Label = $"#{frameNum}",
                        Image = BytesToBitmapImage(imageData)
                    };
                    _frameThumbnails.Add(thumbnail);
                    // The same List instance is reassigned, so ItemsSource is cleared first to
                    // force the control to pick up the new entry.
                    FrameThumbnailsControl.ItemsSource = null;
                    FrameThumbnailsControl.ItemsSource = _frameThumbnails;
                }),
                scrollDelayMs: scrollDelay);

            // Only one of the two outputs is stored, chosen by the strategy's output type.
            if (_selectedStrategy?.OutputType == ExtractionOutputType.Markdown)
            {
                _extractedMarkdown = result.Markdown;
            }
            else
            {
                // Items are numbered from 1 in the order the service returned them.
                _extractedItems = result.Items.Select((c, i) => new ExtractionItemViewModel
                {
                    Index = i + 1,
                    RawOcrText = c.Text,
                    Fields = c.ToDictionary()
                }).ToList();
            }
        }

        /// <summary>
        /// Processes extraction result and updates view models.
        /// </summary>
        private void ProcessExtractionResult(ExtractionResult result)
        {
            // Same mapping as the chunked path, but for a single strategy result.
            if (_selectedStrategy?.OutputType == ExtractionOutputType.Markdown)
            {
                _extractedMarkdown = result.Markdown;
            }
            else if (result.Items != null)
            {
                // When Items is null, the list cleared in ExtractAsync stays empty and the pane
                // reports 0 items.
                _extractedItems = result.Items.Select((c, i) => new ExtractionItemViewModel
                {
                    Index = i + 1,
                    RawOcrText = c.Text,
                    Fields = c.ToDictionary()
                }).ToList();
            }
        }

        /// <summary>
        /// Copies Markdown or JSON depending on the current strategy's output type, not on the type
        /// that produced the last run.
        /// </summary>
        private void CopyJson_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedStrategy?.OutputType == ExtractionOutputType.Markdown)
                {
                    if (string.IsNullOrEmpty(_extractedMarkdown))
                    {
                        ShowStatus("No markdown to copy. Run Extract first.", false);
                        return;
                    }
                    Clipboard.SetText(_extractedMarkdown);
                    ShowStatus("Copied markdown to clipboard", false);
                }
                else
                {
                    if (_extractedItems.Count == 0)
                    {
                        ShowStatus("No items to export. Run Extract first.", false);
                        return;
                    }

                    // Export as JSON
                    var exportData = _extractedItems.Select(c =>
                    {
                        // Copies the fields into a new dictionary, so adding the raw text below
                        // does not change the view model.
                        var dict = new Dictionary<string, object>(c.Fields);
                        // A field that is already named _rawText is overwritten by the raw text.
                        // Null raw text is exported as an empty string.
                        dict["_rawText"] = c.RawOcrText ?? "";
                        return dict;
                    }).ToList();

                    // Produces an indented JSON array with one object per item, holding its fields
                    // plus _rawText.
                    var json = JsonConvert.SerializeObject(exportData, Formatting.Indented);
                    Clipboard.SetText(json);
                    ShowStatus($"Copied {_extractedItems.Count} items to clipboard", false);
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"Error copying: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Only signals the token. The running extraction ends through the
        /// OperationCanceledException handler in ExtractAsync.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cancellation?.Cancel();
        }

        private void ShowRawOcr_Click(object sender, RoutedEventArgs e)
        {
            // Each result row's button carries its item in Tag. Other senders are ignored.
            if (sender is Button button && button.Tag is ExtractionItemViewModel item)
            {
                // Items without raw text show no dialog.
                if (!string.IsNullOrEmpty(item.RawOcrText))
                {
                    MessageBox.Show(item.RawOcrText, "Raw Text", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Logs a diagnostic message to the VLM console, prefixed with the active page's host.
        /// </summary>
        private void LogDiagnostic(string message)
        {
            // Get current webview to determine the page host
            var webView = GetActiveWebView?.Invoke();
            // Used whenever there is no active tab or its Source does not parse as an absolute
            // URI.
            string webViewId = "unknown";
            // For an absolute http page address, the prefix is the host name only, without the
            // path or query.
            if (webView?.Source != null && Uri.TryCreate(webView.Source, UriKind.Absolute, out var uri))
            {
                webViewId = uri.Host;
            }

            // Log with web view ID prefix
            Logger?.Log("VLM", $"[{DateTime.Now:HH:mm:ss}] [{webViewId}] {message}");
        }

        /// <summary>
        /// Adapter that lets the Progress callback show messages with the progress bar visible.
        /// </summary>
        private void ShowProgressStatus(string message)
        {
            ShowStatus(message, true);
        }

        /// <summary>
        /// Every status also hides the empty-state text. RefreshResultsList is what brings it back.
        /// </summary>
        private void ShowStatus(string message, bool showProgress)
        {
            StatusBorder.Visibility = Visibility.Visible;
            StatusText.Text = message;
            ProgressBar.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            EmptyStateText.Visibility = Visibility.Collapsed;
            // A final status hides itself after 5 seconds, but only if no newer message replaced
            // it and no progress is showing. For example, "Extraction complete" vanishes after 5
            // seconds unless a new run has started in the meantime.
            if (!showProgress)
                _ = System.Threading.Tasks.Task.Run(async () => { await System.Threading.Tasks.Task.Delay(5000); Dispatcher.Invoke(() => { if (StatusText.Text == message && ProgressBar.Visibility == Visibility.Collapsed) StatusBorder.Visibility = Visibility.Collapsed; }); });
        }

        private void RefreshResultsList()
        {
            // The same list instance may be reassigned, so it is detached first to make the
            // control rebuild its items.
            ResultItemsControl.ItemsSource = null;
            ResultItemsControl.ItemsSource = _extractedItems;
            EmptyStateText.Visibility = _extractedItems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Returns null for empty or missing bytes, which leaves the thumbnail image blank.
        /// </summary>
        private static BitmapImage BytesToBitmapImage(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
                return null;

            var bitmap = new BitmapImage();
            using (var stream = new System.IO.MemoryStream(imageData))
            {
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which allows the using block to
                // dispose the stream straight afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            // A frozen bitmap cannot be changed and can be used from threads other than the one
            // that created it.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
