/*
 * A modal dialog that collects an Elasticsearch connection's name, description, URL,
 * authentication and certificate setting. Its public properties read the controls live, so callers
 * read them after ShowDialog returns true. The auth combo box has three positions: 0 shows the API
 * key panel, 1 shows the username and password panel, and 2 shows neither. SetEditMode fills the
 * form from a JSON config, and SetAddMode prepares a blank one. Save checks the fields before
 * closing with a true result.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Talletix.Panels;

public partial class ElasticsearchConnectionDialog : Window
{
    /// <summary>
    /// Set when the window loads. Until then, selection changes from the auth combo box are
    /// ignored, including those made while SetEditMode fills the form.
    /// </summary>
    private bool _isLoaded;

    public string? ConnectionName => NameTextBox.Text.Trim();
    public string? ConnectionDescription => DescriptionTextBox.Text.Trim();
    public string? ConnectionUrl => UrlTextBox.Text.Trim();
    /// <summary>
    /// The credential properties return null unless their auth mode is selected, so credentials
    /// from a mode the user switched away from are never returned.
    /// </summary>
    public string? ConnectionApiKey => AuthModeComboBox.SelectedIndex == 0 ? ApiKeyBox.Password : null;
    public string? ConnectionUsername => AuthModeComboBox.SelectedIndex == 1 ? UsernameTextBox.Text.Trim() : null;
    public string? ConnectionPassword => AuthModeComboBox.SelectedIndex == 1 ? PasswordBox.Password : null;
    public bool SkipCertificateValidation => SkipCertificateValidationCheckBox.IsChecked ?? false;

    public bool IsEditMode { get; private set; }
    
    public ElasticsearchConnectionDialog()
    {
        InitializeComponent();
        Loaded += (s, e) => _isLoaded = true;
    }

    /// <summary>
    /// Secrets are not filled back in: only the hint for an existing API key or password is shown.
    /// If the config has both apiKey and username, apiKey wins. A parse or type error drops into
    /// the catch, which falls back to API key mode and skips any fields not yet read; for example,
    /// a non-string url throws before the checkbox is read. RenderAuthMode is called directly
    /// because the load guard suppresses the combo box handler here.
    /// </summary>
    public void SetEditMode(string? name, string? description, string jsonConfig)
    {
        IsEditMode = true;
        Title = "Edit Elasticsearch Connection";
        NameTextBox.Text = name;
        DescriptionTextBox.Text = description;

        // Parse JSON config to pre-fill
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(jsonConfig);
            if (doc.TryGetProperty("url", out var urlProp))
                UrlTextBox.Text = urlProp.GetString();
            // The checkbox is set only when the value is a JSON true or false; any other kind
            // leaves it as it is.
            if (doc.TryGetProperty("skipCertificateValidation", out var skipProp) &&
                (skipProp.ValueKind == JsonValueKind.True || skipProp.ValueKind == JsonValueKind.False))
                SkipCertificateValidationCheckBox.IsChecked = skipProp.GetBoolean();
            if (doc.TryGetProperty("apiKey", out _))
            {
                AuthModeComboBox.SelectedIndex = 0;
                ApiKeyHint.Visibility = Visibility.Visible;
            }
            else if (doc.TryGetProperty("username", out var userProp))
            {
                AuthModeComboBox.SelectedIndex = 1;
                UsernameTextBox.Text = userProp.GetString();
                PasswordHint.Visibility = Visibility.Visible;
            }
            else
            {
                AuthModeComboBox.SelectedIndex = 2;
            }
        }
        catch
        {
            AuthModeComboBox.SelectedIndex = 0;
        }

        RenderAuthMode();
    }

    public void SetAddMode()
    {
        Title = "Add Elasticsearch Connection";
        AuthModeComboBox.SelectedIndex = 0;
        // Focus is deferred to Loaded because the window cannot take focus before it is shown, so
        // this must be called before ShowDialog.
        Loaded += (s, e) => NameTextBox.Focus();
    }

    private void AuthModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isLoaded)
            return;

        RenderAuthMode();
    }

    /// <summary>
    /// Both panels are collapsed first, so mode 2, or any index other than 0 or 1, shows no
    /// credential fields.
    /// </summary>
    private void RenderAuthMode()
    {
        ApiKeyPanel.Visibility = Visibility.Collapsed;
        BasicAuthPanel.Visibility = Visibility.Collapsed;

        if (AuthModeComboBox.SelectedIndex == 0)
        {
            ApiKeyPanel.Visibility = Visibility.Visible;
        }
        else if (AuthModeComboBox.SelectedIndex == 1)
        {
            BasicAuthPanel.Visibility = Visibility.Visible;
        }
    }
    
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    
    /// <summary>
    /// Checks run in order and stop at the first failure, focusing the field concerned and showing
    /// only that message. Name, URL and username are trimmed, so whitespace-only input is rejected.
    /// In edit mode an empty API key or password is allowed, so an edit can be saved without
    /// re-entering secrets.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ConnectionName))
        {
            ErrorText.Text = "Name is required";
            NameTextBox.Focus();
            return;
        }
        
        if (string.IsNullOrWhiteSpace(ConnectionUrl))
        {
            ErrorText.Text = "URL is required";
            UrlTextBox.Focus();
            return;
        }
        
        if (AuthModeComboBox.SelectedIndex == 0 && !IsEditMode && string.IsNullOrEmpty(ConnectionApiKey))
        {
            ErrorText.Text = "API Key is required";
            ApiKeyBox.Focus();
            return;
        }

        if (AuthModeComboBox.SelectedIndex == 1)
        {
            if (string.IsNullOrWhiteSpace(ConnectionUsername))
            {
                ErrorText.Text = "Username is required";
                UsernameTextBox.Focus();
                return;
            }

            if (!IsEditMode && string.IsNullOrEmpty(ConnectionPassword))
            {
                ErrorText.Text = "Password is required";
                PasswordBox.Focus();
                return;
            }
        }
        
        DialogResult = true;
        Close();
    }
}
