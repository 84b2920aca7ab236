/*
 * A six-step WPF wizard that walks the user through turning on the local MCP server, picking its
 * port, copying a setup snippet for a chosen client, watching live tool calls and reviewing safety
 * switches. Settings are read from and written to the app settings repository as soon as they
 * change, so leaving the wizard early keeps them. ShowStep is the single navigation point: it
 * hides every panel, shows the target, recolours the progress dots and runs a refresh for that
 * step. Step 3 builds radio cards once from the static Clients table, and renders the selected
 * template with the saved port. Step 4 subscribes to the audit service, buffers entries under a
 * lock, and a 500 ms dispatcher timer moves them into the bound list; leaving step 4, finishing or
 * closing the window unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Services;

namespace Talletix.Panels;

public partial class McpSetupWizard : Window
{
    /// <summary>
    /// Current visible step, 1-based; ShowStep sets it after its refresh work, and Next/Back read
    /// it to pick the neighbouring step.
    /// </summary>
    private int _currentStep = 1;
    /// <summary>
    /// Count of step panels and progress dots; on this step the Next button reads "Done" and calls
    /// Finish instead of advancing.
    /// </summary>
    private const int TotalSteps = 6;
    /// <summary>
    /// True while the constructor pushes saved values into controls; setting
    /// McpEnabledToggle.IsChecked there can raise the toggle handler, which returns early so
    /// loading never rewrites settings or starts or stops the server.
    /// </summary>
    private bool _isInitializing = true;

    private readonly AppSettingsRepository _appSettings;
    private readonly HostedApiServerService _hostedApiServer;
    private readonly McpAuditService _auditService;
    /// <summary>
    /// Dots are indexed 0–5 for steps 1–6; ShowStep fills dot i with the accent brush when i &lt;
    /// step, so on step 3 the first three dots are lit.
    /// </summary>
    private readonly Ellipse[] _dots;

    /// <summary>
    /// One row of the client table. ConfigTemplate, Notes and CliCommand may contain the literal
    /// token "{port}", replaced with the saved port when shown; an empty ConfigTemplate switches
    /// the detail view to the URL-only copy button.
    /// </summary>
    private class McpClientInfo
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Icon { get; init; } = ""; // Segoe MDL2 glyph
        public string ConfigPath { get; init; } = "";
        public string ConfigTemplate { get; init; } = "";
        public string? CliCommand { get; init; }
        public string? Notes { get; init; }
    }

    private static readonly List<McpClientInfo> Clients = new()
    {
        new McpClientInfo
        {
            // This is the only entry with CliCommand set, so it is the only client for which the
            // CLI panel appears.
            Id = "claude-code", Name = "Claude Code", Icon = "\uE756",
            ConfigPath = ".mcp.json (project root)",
            ConfigTemplate = Json(
                "{",
                "  \"mcpServers\": {",
                "    \"talletix-browser\": {",
                "      \"type\": \"sse\",",
                "      \"url\": \"http://127.0.0.1:{port}/sse\"",
                "    }",
                "  }",
                "}"),
            CliCommand = "claude mcp add --transport sse talletix-browser http://127.0.0.1:{port}/sse"
        },
        new McpClientInfo
        {
            Id = "claude-desktop", Name = "Claude Desktop", Icon = "\uE8BE",
            ConfigPath = "%APPDATA%\\Claude\\claude_desktop_config.json",
            ConfigTemplate = Json(
                "{",
                "  \"mcpServers\": {",
                "    \"talletix-browser\": {",
                "      \"command\": \"npx\",",
                "      \"args\": [",
                "        \"mcp-remote@latest\",",
                "        \"http://127.0.0.1:{port}/sse\",",
                "        \"--allow-http\"",
                "      ]",
                "    }",
                "  }",
                "}"),
            Notes = "Requires mcp-remote bridge (npx). Make sure Node.js is installed. Restart Claude Desktop after saving."
        },
        new McpClientInfo
        {
            Id = "vscode-copilot", Name = "VS Code Copilot", Icon = "\uE943",
            ConfigPath = ".vscode/mcp.json",
            ConfigTemplate = Json(
                "{",
                "  \"servers\": {",
                "    \"talletix-browser\": {",
                "      \"type\": \"sse\",",
                "      \"url\": \"http://127.0.0.1:{port}/sse\"",
                "    }",
                "  }",
                "}"),
            Notes = "VS Code uses \"servers\" — not \"mcpServers\"."
        },
        new McpClientInfo
        {
            Id = "cursor", Name = "Cursor", Icon = "\uE8A5",
            ConfigPath = ".cursor/mcp.json",
            ConfigTemplate = Json(
                "{",
                "  \"mcpServers\": {",
                "    \"talletix-browser\": {",
                "      \"url\": \"http://127.0.0.1:{port}/sse\"",
                "    }",
                "  }",
                "}")
        },
        new McpClientInfo
        {
            Id = "windsurf", Name = "Windsurf", Icon = "\uE774",
            ConfigPath = "%USERPROFILE%\\.codeium\\windsurf\\mcp_config.json",
            ConfigTemplate = Json(
                "{",
                "  \"mcpServers\": {",
                "    \"talletix-browser\": {",
                "      \"serverUrl\": \"http://127.0.0.1:{port}/sse\"",
                "    }",
                "  }",
                "}"),
            Notes = "Windsurf uses \"serverUrl\" — not \"url\"."
        },
        new McpClientInfo
        {
            Id = "cline", Name = "Cline", Icon = "\uE756",
            ConfigPath = "cline_mcp_settings.json (via Cline sidebar)",
            ConfigTemplate = Json(
                "{",
                "  \"mcpServers\": {",
                "    \"talletix-browser\": {",
                "      \"url\": \"http://127.0.0.1:{port}/sse\",",
                "      \"type\": \"sse\"",
                "    }",
                "  }",
                "}")
        },
        new McpClientInfo
        {
            Id = "continue", Name = "Continue", Icon = "\uE768",
            ConfigPath = ".continue/mcpServers/talletix-browser.yaml",
            ConfigTemplate = Json(
                "name: Talletix Browser",
                "version: 0.0.1",
                "schema: v1",
                "mcpServers:",
                "  - name: talletix-browser",
                "    type: sse",
                "    url: http://127.0.0.1:{port}/sse"),
            Notes = "Continue uses YAML format, not JSON."
        },
        new McpClientInfo
        {
            Id = "lm-studio", Name = "LM Studio", Icon = "\uE8F1",
            ConfigPath = "%USERPROFILE%\\.lmstudio\\mcp.json",
            ConfigTemplate = Json(
                "{",
                "  \"mcpServers\": {",
                "    \"talletix-browser\": {",
                "      \"url\": \"http://127.0.0.1:{port}/sse\"",
                "    }",
                "  }",
                "}")
        },
        new McpClientInfo
        {
            Id = "zed", Name = "Zed", Icon = "\uE70F",
            ConfigPath = "settings.json (Zed > Settings)",
            ConfigTemplate = Json(
                "{",
                "  \"context_servers\": {",
                "    \"talletix-browser\": {",
                "      \"command\": {",
                "        \"path\": \"npx\",",
                "        \"args\": [",
                "          \"-y\",",
                "          \"mcp-remote\",",
                "          \"http://127.0.0.1:{port}/sse\",",
                "          \"--allow-http\"",
                "        ]",
                "      }",
                "    }",
                "  }",
                "}"),
            Notes = "Zed has no native SSE support. Requires mcp-remote bridge (npx). Make sure Node.js is installed."
        },
        new McpClientInfo
        {
            Id = "amazon-q", Name = "Amazon Q", Icon = "\uE753",
            ConfigPath = "~/.aws/amazonq/mcp.json",
            ConfigTemplate = Json(
                "{",
                "  \"mcpServers\": {",
                "    \"talletix-browser\": {",
                "      \"type\": \"http\",",
                "      \"url\": \"http://127.0.0.1:{port}/sse\"",
                "    }",
                "  }",
                "}")
        },
        new McpClientInfo
        {
            Id = "chatgpt-desktop", Name = "ChatGPT Desktop", Icon = "\uE8BE",
            ConfigPath = "Settings > Apps & Connectors",
            ConfigTemplate = "",
            Notes = "ChatGPT Desktop uses a UI-based setup. Enable Developer Mode in Settings, then add a new connector with URL:\nhttp://127.0.0.1:{port}/sse"
        },
        new McpClientInfo
        {
            Id = "other", Name = "Other", Icon = "\uE712",
            ConfigPath = "",
            ConfigTemplate = "",
            Notes = "Paste this SSE endpoint URL into your tool's MCP server configuration:\nhttp://127.0.0.1:{port}/sse"
        },
    };

    // Tracks whether client cards have been populated from the Clients list
    private bool _clientCardsPopulated;

    // Tracks the currently selected client config
    private McpClientInfo? _selectedClient;

    // Step 4 — Test Your Connection
    private class TestCallEntry
    {
        /// <summary>
        /// Row shown in the test call list; every value is preformatted text, built by
        /// TestTimer_Tick from one audit entry.
        /// </summary>
        public string Time { get; init; } = "";
        public string ToolName { get; init; } = "";
        public string Status { get; init; } = "";  // "OK" / "DENIED" / "ERROR"
        /// <summary>
        /// Red for DENIED or ERROR rows, green for OK rows.
        /// </summary>
        public Brush StatusBrush { get; init; } = Brushes.Gray;
        public string Duration { get; init; } = "";
    }

    /// <summary>
    /// Bound as TestCallList.ItemsSource in the constructor; rows are inserted at index 0 so the
    /// newest is on top, and the list is cleared each time step 4 opens.
    /// </summary>
    private readonly ObservableCollection<TestCallEntry> _testCallEntries = new();
    /// <summary>
    /// Non-null only while listening; a new timer is created by each StartListening call.
    /// </summary>
    private DispatcherTimer? _testTimer;
    /// <summary>
    /// Filled by the audit event handler and drained by each timer tick; every access goes through
    /// _pendingTestLock.
    /// </summary>
    private readonly List<McpAuditEntry> _pendingTestEntries = new();
    private readonly object _pendingTestLock = new();
    /// <summary>
    /// Makes StartListening and StopListening idempotent: the event is subscribed at most once, and
    /// unsubscribed only if subscribed. StopListening runs on every non-test step, on Finish and on
    /// Closed, so repeat calls must do nothing.
    /// </summary>
    private bool _isListening;

    public McpSetupWizard(
        AppSettingsRepository appSettings,
        HostedApiServerService hostedApiServer,
        McpAuditService auditService)
    {
        _appSettings = appSettings;
        _hostedApiServer = hostedApiServer;
        _auditService = auditService;

        InitializeComponent();
        // Order must match step order, since ShowStep maps dot index i to step i + 1.
        _dots = new[] { Dot1, Dot2, Dot3, Dot4, Dot5, Dot6 };

        // Wire up test call list binding
        TestCallList.ItemsSource = _testCallEntries;

        // Ensure test listener is stopped if window is closed any way
        Closed += (_, _) => StopListening();

        // Load saved settings
        McpEnabledToggle.IsChecked = _appSettings.Get("McpServerEnabled", false);
        // 9315 is the default when no port is saved; the same default is repeated at every read of
        // "McpServerPort", so all of them must change together.
        var savedPort = _appSettings.Get("McpServerPort", 9315);
        PortTextBox.Text = savedPort.ToString();
        UpdateEndpointUrl(savedPort);
        UpdateConfigVisibility();
        UpdateStatus();

        // Cleared only after every control holds its saved value, so toggle events from here on
        // are treated as user changes.
        _isInitializing = false;
        ShowStep(1);
    }

    private void ShowStep(int step)
    {
        // Hide all panels
        StepIntro.Visibility = Visibility.Collapsed;
        StepConfigure.Visibility = Visibility.Collapsed;
        StepClientSetup.Visibility = Visibility.Collapsed;
        StepConnectionTest.Visibility = Visibility.Collapsed;
        StepSafetyNets.Visibility = Visibility.Collapsed;
        StepDone.Visibility = Visibility.Collapsed;

        // Show target panel
        GetStepPanel(step).Visibility = Visibility.Visible;

        // Update dots
        for (var i = 0; i < _dots.Length; i++)
            _dots[i].Fill = i < step
                ? (Brush)FindResource("AccentBlue")
                : (Brush)FindResource("Border");

        // Navigation buttons
        BackButton.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Skip appears only on the intro step.
        SkipButton.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        // Label only; Next_Click decides whether to advance or finish.
        NextButton.Content = step == TotalSteps ? "Done" : "Next →";

        // Step-specific refresh
        if (step == 2)
            UpdateStatus();
        // Cards are built on the first visit; on later visits the selected client is re-rendered
        // so a port changed on step 2 shows up in the snippet.
        if (step == 3)
        {
            PopulateClientCards();
            if (_selectedClient != null)
                UpdateConfigDetail(_selectedClient);
        }
        if (step == 4)
        {
            // Each entry to step 4 starts fresh: old rows cleared, banner hidden, waiting
            // indicator shown, then listening begins.
            _testCallEntries.Clear();
            SuccessBanner.Visibility = Visibility.Collapsed;
            WaitingIndicator.Visibility = Visibility.Visible;
            StartListening();
        }
        else
        {
            // Every other step stops listening, so the audit event is not held while the test
            // panel is hidden.
            StopListening();
        }
        if (step == 5)
            UpdateSafetyStatus();

        _currentStep = step;
    }

    /// <summary>
    /// Any value outside 1–6 shows the intro panel.
    /// </summary>
    private UIElement GetStepPanel(int step) => step switch
    {
        1 => StepIntro,
        2 => StepConfigure,
        3 => StepClientSetup,
        4 => StepConnectionTest,
        5 => StepSafetyNets,
        6 => StepDone,
        _ => StepIntro
    };

    /// <summary>
    /// On the last step Next acts as Done and closes through Finish.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStep < TotalSteps)
            ShowStep(_currentStep + 1);
        else
            Finish();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStep > 1)
            ShowStep(_currentStep - 1);
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Skip closes with a positive result just like Done; the Closed handler stops any
        // listener, and settings already changed stay saved.
        DialogResult = true;
        Close();
    }

    private void McpEnabledToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;

        var enabled = McpEnabledToggle.IsChecked == true;
        // Saved at once, before any server start finishes.
        _appSettings.Set("McpServerEnabled", enabled);

        // Server state changes only when it disagrees with the toggle. ContinueWith runs on a
        // thread-pool thread, so UpdateStatus is marshalled back through the Dispatcher; it runs
        // whether the start succeeded or failed and simply reads IsRunning.
        if (enabled && !_hostedApiServer.IsRunning)
        {
            _ = _hostedApiServer.StartAsync().ContinueWith(_ =>
                Dispatcher.Invoke(UpdateStatus));
        }
        else if (!enabled && _hostedApiServer.IsRunning)
        {
            // Stop is called synchronously here, so the status can refresh directly.
            _hostedApiServer.Stop();
            UpdateStatus();
        }

        // The config section follows the toggle whether or not the server actually started.
        UpdateConfigVisibility();
    }

    private void PortTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Accepts only integers 1024–65535; input such as "80" or "abc" restores the saved port
        // into the box and changes nothing else.
        if (!int.TryParse(PortTextBox.Text, out var newPort) ||
            newPort < 1024 || newPort > 65535)
        {
            PortTextBox.Text = _appSettings.Get("McpServerPort", 9315).ToString();
            return;
        }

        // Saved before the restart, so the restarted server and every later port read see the new
        // value.
        _appSettings.Set("McpServerPort", newPort);
        UpdateEndpointUrl(newPort);

        // Restart if running so the new port takes effect
        if (_hostedApiServer.IsRunning)
        {
            // Stop then start, with the status label refreshed once the start attempt completes.
            _hostedApiServer.Stop();
            _ = _hostedApiServer.StartAsync().ContinueWith(_ =>
                Dispatcher.Invoke(UpdateStatus));
        }
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        // Copies the displayed URL, which UpdateEndpointUrl keeps in step with the saved port.
        Clipboard.SetText(EndpointUrl.Text);
    }

    private void UpdateEndpointUrl(int port)
    {
        EndpointUrl.Text = $"http://127.0.0.1:{port}/sse";
    }

    private void UpdateStatus()
    {
        if (_hostedApiServer.IsRunning)
        {
            StatusDot.Fill = (Brush)FindResource("AccentGreen");
            StatusText.Text = "Running";
        }
        else
        {
            StatusDot.Fill = (Brush)FindResource("TextSecondary");
            StatusText.Text = "Stopped";
        }
    }

    private void UpdateConfigVisibility()
    {
        // Shown only while the toggle is checked; a null IsChecked counts as unchecked.
        ConfigSection.Visibility = McpEnabledToggle.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    // ─── Client Config Step ─────────────────────────────────────────────

    private void PopulateClientCards()
    {
        // Without this guard every visit to step 3 would append another full set of cards.
        if (_clientCardsPopulated)
            return;

        _clientCardsPopulated = true;

        foreach (var client in Clients)
        {
            // Tag carries the client record back to ClientCard_Checked; the shared GroupName makes
            // the cards mutually exclusive.
            var radioButton = new RadioButton
            {
                GroupName = "McpClient",
                Style = (Style)FindResource("WizardRadioCard"),
                Tag = client,
                Margin = new Thickness(0, 0, 0, 4)
            };

            var grid = new Grid();
            // Fixed 24-pixel column for the icon glyph; the name takes the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var icon = new TextBlock
            {
                Text = client.Icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = (Brush)FindResource("AccentBlue"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);

            var name = new TextBlock
            {
                Text = client.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextPrimary"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(name, 1);

            grid.Children.Add(icon);
            grid.Children.Add(name);

            radioButton.Content = grid;
            // Attached before the default selection below, so checking the first card raises this
            // handler and fills the detail panel on first display.
            radioButton.Checked += ClientCard_Checked;

            ClientCardList.Children.Add(radioButton);
        }

        // Select the first card by default
        if (ClientCardList.Children.Count > 0 && ClientCardList.Children[0] is RadioButton first)
            first.IsChecked = true;
    }

    private void ClientCard_Checked(object sender, RoutedEventArgs e)
    {
        // Only the newly checked card raises Checked, so the detail panel follows the current
        // selection.
        if (sender is RadioButton rb && rb.Tag is McpClientInfo client)
        {
            _selectedClient = client;
            UpdateConfigDetail(client);
        }
    }

    private void UpdateConfigDetail(McpClientInfo client)
    {
        // Read from settings rather than the text box, so a rejected, unsaved port entry is never
        // shown in snippets.
        var port = _appSettings.Get("McpServerPort", 9315);

        DetailClientName.Text = client.Name;

        // Show config path if available, otherwise hide
        if (!string.IsNullOrEmpty(client.ConfigPath))
        {
            DetailConfigPath.Text = $"Config file: {client.ConfigPath}";
            DetailConfigPath.Visibility = Visibility.Visible;
        }
        else
        {
            DetailConfigPath.Visibility = Visibility.Collapsed;
        }

        // Build the formatted config snippet with the current port
        var config = client.ConfigTemplate.Replace("{port}", port.ToString());

        // Show the snippet box for JSON/YAML configs, or the simple URL copy for clients without a snippet
        if (!string.IsNullOrEmpty(config))
        {
            DetailConfigSnippet.Text = config;
            ConfigSnippetBox.Visibility = Visibility.Visible;
            CopyConfigButton.Visibility = Visibility.Visible;
            CopyUrlOnlyButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            // ChatGPT Desktop and Other have empty templates, so they land here and offer only the
            // endpoint URL, which their notes also show.
            DetailConfigSnippet.Text = "";
            ConfigSnippetBox.Visibility = Visibility.Collapsed;
            CopyConfigButton.Visibility = Visibility.Collapsed;
            CopyUrlOnlyButton.Visibility = Visibility.Visible;
        }

        // Show notes if present
        if (!string.IsNullOrEmpty(client.Notes))
        {
            // Notes may embed the endpoint URL, so the port is substituted here as well.
            DetailNotes.Text = client.Notes.Replace("{port}", port.ToString());
            DetailNotesPanel.Visibility = Visibility.Visible;
        }
        else
        {
            DetailNotesPanel.Visibility = Visibility.Collapsed;
        }

        // Show CLI command if present
        if (!string.IsNullOrEmpty(client.CliCommand))
        {
            // The command is shown with the port already filled in, so CopyCli_Click copies it as
            // displayed.
            DetailCliCommand.Text = client.CliCommand.Replace("{port}", port.ToString());
            DetailCliPanel.Visibility = Visibility.Visible;
        }
        else
        {
            DetailCliPanel.Visibility = Visibility.Collapsed;
        }

        // Reset the copy button labels
        CopyConfigButton.Content = "Copy to Clipboard";
        // Reset so a "✓ Copied!" label left from the previous client does not carry over to the
        // new one.
        CopyUrlOnlyButton.Content = "Copy Endpoint URL";
    }

    private void CopyConfig_Click(object sender, RoutedEventArgs e)
    {
        // Copies the rendered snippet with the port filled in, not the raw template.
        if (!string.IsNullOrEmpty(DetailConfigSnippet.Text))
        {
            Clipboard.SetText(DetailConfigSnippet.Text);
            ShowCopyFeedback(CopyConfigButton, "Copy to Clipboard");
        }
    }

    private void CopyUrlOnly_Click(object sender, RoutedEventArgs e)
    {
        // Built from the saved port, matching the URL shown in the client notes.
        var port = _appSettings.Get("McpServerPort", 9315);
        Clipboard.SetText($"http://127.0.0.1:{port}/sse");
        ShowCopyFeedback(CopyUrlOnlyButton, "Copy Endpoint URL");
    }

    private void CopyCli_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(DetailCliCommand.Text))
        {
            Clipboard.SetText(DetailCliCommand.Text);
            ShowCopyFeedback(CopyCliButton, "Copy");
        }
    }

    /// <summary>
    /// Shows a confirmation for two seconds, then restores originalText. Each click creates its own
    /// timer that stops itself after one tick, so rapid clicks start overlapping timers that all
    /// restore the same label.
    /// </summary>
    private void ShowCopyFeedback(Button button, string originalText)
    {
        button.Content = "✓ Copied!";
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        timer.Tick += (s, _) =>
        {
            button.Content = originalText;
            timer.Stop();
        };
        timer.Start();
    }

    private void Finish()
    {
        // Unsubscribes before closing so the audit service no longer holds the handler.
        StopListening();
        DialogResult = true;
        Close();
    }

    private void UpdateSafetyStatus()
    {
        var greenBrush = (Brush)FindResource("AccentGreen");
        var offBrush = (Brush)FindResource("TextSecondary");

        // A dot is green when its setting is on; all three default to on when nothing is saved.
        // The values are read each time step 5 opens.
        ApprovalStatusDot.Fill = _appSettings.Get("McpToolApprovalEnabled", true) ? greenBrush : offBrush;
        DomainStatusDot.Fill = _appSettings.Get("McpDomainWhitelistEnabled", true) ? greenBrush : offBrush;
        AuditStatusDot.Fill = _appSettings.Get("McpAuditEnabled", true) ? greenBrush : offBrush;
    }

    // ─── Step 4 — Test Your Connection ──────────────────────────────────

    private void StartListening()
    {
        // Prevents a second subscription, which would add every audit entry twice.
        if (_isListening)
            return;

        _isListening = true;
        // The handler only appends to the locked buffer; all control updates happen on the timer
        // tick.
        _auditService.ToolCallRecorded += OnTestToolCallRecorded;

        // Entries are shown in batches, up to about 500 ms after they are recorded.
        _testTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _testTimer.Tick += TestTimer_Tick;
        _testTimer.Start();
    }

    private void StopListening()
    {
        if (!_isListening)
            return;

        _isListening = false;
        // Unsubscribed first, so no new entries are buffered once the timer is gone.
        _auditService.ToolCallRecorded -= OnTestToolCallRecorded;
        _testTimer?.Stop();
        // Entries still pending stay in the buffer and show up on the next tick after listening
        // restarts.
        _testTimer = null;
    }

    private void OnTestToolCallRecorded(McpAuditEntry entry)
    {
        // The lock keeps this append from running while a tick copies and clears the buffer.
        lock (_pendingTestLock)
        {
            _pendingTestEntries.Add(entry);
        }
    }

    private void TestTimer_Tick(object? sender, EventArgs e)
    {
        List<McpAuditEntry>? toProcess = null;
        lock (_pendingTestLock)
        {
            if (_pendingTestEntries.Count > 0)
            {
                // Copy then clear under the lock, so building the rows outside it does not block
                // new appends.
                toProcess = new List<McpAuditEntry>(_pendingTestEntries);
                _pendingTestEntries.Clear();
            }
        }

        if (toProcess is null)
            return;

        foreach (var entry in toProcess)
        {
            // Denied takes precedence over error; a call counts as OK only if neither flag is set.
            var status = entry.IsDenied ? "DENIED" : entry.IsError ? "ERROR" : "OK";
            var brush = entry.IsDenied || entry.IsError
                ? (Brush)FindResource("AccentRed")
                : (Brush)FindResource("AccentGreen");

            // Within a batch each later entry is inserted above the earlier ones, so the list
            // stays newest-first; the timestamp is converted to local time as HH:mm:ss.
            _testCallEntries.Insert(0, new TestCallEntry
            {
                Time = entry.Timestamp.ToLocalTime().ToString("HH:mm:ss"),
                ToolName = entry.ToolName,
                Status = status,
                StatusBrush = brush,
                Duration = $"{entry.DurationMs}ms"
            });
        }

        // Show success banner once entries arrive
        if (_testCallEntries.Count > 0 && SuccessBanner.Visibility != Visibility.Visible)
        {
            // Shown once, on the first row; it stays visible until step 4 is entered again.
            SuccessBanner.Visibility = Visibility.Visible;
            WaitingIndicator.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Joins with "\n" only and adds nothing else, so it works for the YAML template as well as
    /// JSON.
    /// </summary>
    private static string Json(params string[] lines) =>
        string.Join("\n", lines);
}
