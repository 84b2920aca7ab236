/*
 * Fills the dialog's controls from the app settings, the AI settings and the live voice and hosted
 * API services, then writes the controls back when Save is clicked. Save checks every numeric
 * field before writing any setting, so a rejected entry leaves the stored values as they were. The
 * Whisper, hosted API and launch option objects are only read while the constructor runs, and the
 * window keeps just the two repositories.
 */
using System.Windows;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix;

/// <summary>
/// The app settings the window and its services read: workspace start, retention, AI endpoint,
/// voice (Whisper model, microphone, speech voice and rate) and the MCP server. Save writes them;
/// the caller applies them after the dialog closes.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettingsRepository _appSettings;
    private readonly AiSettingsRepository _aiSettings;

    public SettingsWindow(AppSettingsRepository appSettings, AiSettingsRepository aiSettings, WhisperService whisper,
        HostedApiServerService hostedApi, TalletixLaunchOptions launchOptions)
    {
        InitializeComponent();
        _appSettings = appSettings;
        _aiSettings = aiSettings;

        // The typed Get overloads pass a default, so a key that was never saved shows that default
        // here, for example 30 history days.
        AutoLoadWorkspaceCheck.IsChecked = appSettings.Get("AutoLoadLastWorkspace", true);
        ReopenTabsCheck.IsChecked = appSettings.Get("ReopenEditorTabs", true);
        // Only the stored text "false" unticks the box, so a missing key counts as enabled.
        RobotsCheck.IsChecked = appSettings.Get("RobotsCompliance") != "false";
        HistoryDaysBox.Text = appSettings.Get("HistoryRetentionDays", 30).ToString();
        TaskLogDaysBox.Text = appSettings.Get("TaskLogRetentionDays", 7).ToString();
        PromiseTimeoutBox.Text = appSettings.Get("ScriptPromiseTimeoutMinutes", 1440).ToString();

        var ai = aiSettings.Load();
        AiEnabledCheck.IsChecked = ai.Enabled;
        OllamaEndpointBox.Text = ai.OllamaEndpoint;

        WhisperModelBox.Text = appSettings.Get("WhisperModelPath") ?? "";
        // An entry with an empty id is put ahead of the devices Whisper reports. Empty stands for
        // the system default and is also the fallback below.
        MicrophoneCombo.ItemsSource = new[] { (Id: "", Name: "System default") }.Concat(whisper.GetInputDevices())
            .Select(d => new KeyValuePair<string, string>(d.Id, d.Name)).ToList();
        MicrophoneCombo.SelectedValue = appSettings.Get("WhisperMicDeviceId") ?? "";
        // A saved device id that matches no current device leaves nothing selected, so the system
        // default entry is picked instead.
        if (MicrophoneCombo.SelectedIndex < 0) MicrophoneCombo.SelectedIndex = 0;
        AutoLoadWhisperCheck.IsChecked = appSettings.Get("AutoLoadWhisperOnStartup", true);
        TtsVoiceBox.Text = appSettings.Get("TtsVoice") ?? "";
        TtsRateBox.Text = appSettings.Get("TtsRate", 0).ToString();

        McpEnabledCheck.IsChecked = appSettings.Get("McpServerEnabled", false);
        // A stored port of 0 or less shows as an empty box, which Save reads as "use the default".
        McpPortBox.Text = appSettings.Get("McpServerPort", 0) is > 0 and var port ? port.ToString() : "";
        HostedApiStatusText.Text = hostedApi.IsRunning
            ? $"The hosted API is running on port {hostedApi.Port}."
            : "The hosted API is not running.";
        if (launchOptions.HasRemoteOpsEnabledOverride)
            HostedApiStatusText.Text += " Remote Ops is set by a launch option.";
    }

    private void BrowseWhisperModel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Whisper models|*.bin|All files|*.*" };
        if (dialog.ShowDialog(this) == true)
            WhisperModelBox.Text = dialog.FileName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The checks are chained with short-circuit ORs, so the parsed values can be used only
        // when all four fields pass. For example, a speech rate of 11 or a timeout of 0 stops Save
        // before anything is written.
        if (!int.TryParse(HistoryDaysBox.Text, out var historyDays) || historyDays < 0
            || !int.TryParse(TaskLogDaysBox.Text, out var taskLogDays) || taskLogDays < 0
            || !int.TryParse(PromiseTimeoutBox.Text, out var promiseMinutes) || promiseMinutes < 1
            || !int.TryParse(TtsRateBox.Text, out var ttsRate) || ttsRate is < -10 or > 10)
        {
            ErrorText.Text = "Retention days must be 0 or more, the timeout at least 1 minute and the speech rate from -10 to 10.";
            return;
        }
        // Port stays 0 when the box is blank. A non-numeric entry or one outside 1 to 65535 is
        // refused.
        var port = 0;
        if (McpPortBox.Text.Trim().Length > 0 && (!int.TryParse(McpPortBox.Text, out port) || port is < 1 or > 65535))
        {
            ErrorText.Text = "The MCP port must be from 1 to 65535, or empty for the default.";
            return;
        }

        _appSettings.Set("AutoLoadLastWorkspace", AutoLoadWorkspaceCheck.IsChecked == true);
        _appSettings.Set("ReopenEditorTabs", ReopenTabsCheck.IsChecked == true);
        _appSettings.Set("RobotsCompliance", RobotsCheck.IsChecked == true ? "true" : "false");
        _appSettings.Set("HistoryRetentionDays", historyDays);
        _appSettings.Set("TaskLogRetentionDays", taskLogDays);
        _appSettings.Set("ScriptPromiseTimeoutMinutes", promiseMinutes);

        // The AI settings are reloaded and only the two fields this dialog edits are changed, so
        // any other stored AI values are kept.
        var ai = _aiSettings.Load();
        ai.Enabled = AiEnabledCheck.IsChecked == true;
        ai.OllamaEndpoint = OllamaEndpointBox.Text.Trim();
        _aiSettings.Save(ai);

        _appSettings.Set("WhisperModelPath", WhisperModelBox.Text.Trim());
        _appSettings.Set("WhisperMicDeviceId", (string)MicrophoneCombo.SelectedValue);
        _appSettings.Set("AutoLoadWhisperOnStartup", AutoLoadWhisperCheck.IsChecked == true);
        _appSettings.Set("TtsVoice", TtsVoiceBox.Text.Trim());
        _appSettings.Set("TtsRate", ttsRate);

        _appSettings.Set("McpServerEnabled", McpEnabledCheck.IsChecked == true);
        // A blank port removes the key, so the next read falls back to the default port.
        if (port > 0) _appSettings.Set("McpServerPort", port);
        else _appSettings.Delete("McpServerPort");
        // Setting DialogResult closes the dialog and tells the caller to apply the new settings.
        DialogResult = true;
    }
}
