using System.Windows;
using Talletix.Data;

namespace Talletix.Panels;

/// <summary>One KEY=VALUE line to import: a new secret, or an update of the secret with that name.</summary>
public sealed record EnvImportEntry(string Name, string Value, string? ExistingId)
{
    public bool IsNew => ExistingId == null;
}

/// <summary>
/// Reads .env text (pasted or from a file) into secrets to add or update. Blank lines, # comments
/// and lines without '=' are skipped; "export " prefixes and surrounding quotes are removed.
/// </summary>
public partial class EnvImportDialog : Window
{
    private readonly SecretsService _secrets;

    public IReadOnlyList<EnvImportEntry> ImportableEntries { get; private set; } = [];

    public EnvImportDialog(SecretsService secrets)
    {
        InitializeComponent();
        _secrets = secrets;
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = ".env files|*.env;.env*|All files|*.*" };
        if (dialog.ShowDialog(this) == true)
            EnvTextBox.Text = File.ReadAllText(dialog.FileName);
    }

    private void EnvTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var existing = _secrets.GetAllSecrets().ToDictionary(s => s.Name, s => s.Id, StringComparer.Ordinal);
        var entries = new Dictionary<string, EnvImportEntry>();
        foreach (var raw in EnvTextBox.Text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("export ")) line = line[7..].TrimStart();
            var eq = line.IndexOf('=');
            if (line.Length == 0 || line.StartsWith('#') || eq <= 0) continue;
            var name = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
                value = value[1..^1];
            // A key repeated later in the file wins, as when the file is sourced.
            entries[name] = new EnvImportEntry(name, value, existing.GetValueOrDefault(name));
        }

        ImportableEntries = entries.Values.ToList();
        var updates = ImportableEntries.Count(x => !x.IsNew);
        SummaryText.Text = $"{ImportableEntries.Count - updates} new, {updates} to update";
        ImportButton.IsEnabled = ImportableEntries.Count > 0;
    }

    private void Import_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
