using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Talletix.Panels;

/// <summary>
/// Panel for managing secrets
/// </summary>
public partial class SecretsPane : UserControl
{
    private ObservableCollection<SecretViewModel>? _secrets;

    public SecretsPane()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Bind the secrets collection to the grid
    /// </summary>
    public void BindSecrets(ObservableCollection<SecretViewModel> secrets)
    {
        // Unsubscribe from the previous collection first; otherwise a rebind would leave the old
        // collection still driving the count text and keep this pane reachable from it.
        if (_secrets != null)
        {
            _secrets.CollectionChanged -= OnSecretsChanged;
        }

        _secrets = secrets;
        SecretsGrid.ItemsSource = secrets;

        // The parameter is non-nullable, but a null still reaches here unchecked; this guard then
        // skips subscribing and leaves the count text unchanged.
        if (_secrets != null)
        {
            _secrets.CollectionChanged += OnSecretsChanged;
            // Set the count once on bind, because CollectionChanged only fires on later adds and
            // removes.
            UpdateCount();
        }
    }

    /// <summary>
    /// Fires for add, remove, replace, move and reset alike; every kind just recomputes the total.
    /// </summary>
    private void OnSecretsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateCount();
    }

    private void UpdateCount()
    {
        // Shows 0 when no collection is bound. The wording is fixed, so a single item reads "1
        // secrets".
        CountText.Text = $"{_secrets?.Count ?? 0} secrets";
    }

    /// <summary>
    /// Get the currently selected secret
    /// </summary>
    public SecretViewModel? SelectedSecret => SecretsGrid.SelectedItem as SecretViewModel;

    /// <summary>
    /// Event raised when user clicks Add
    /// </summary>
    public event EventHandler? AddRequested;

    /// <summary>
    /// Event raised when user clicks "Add S3 Connection"
    /// </summary>
    public event EventHandler? AddS3Requested;

    /// <summary>
    /// Event raised when user clicks "Add Mongo Connection"
    /// </summary>
    public event EventHandler? AddMongoRequested;

    /// <summary>
    /// Event raised when user clicks "Add Postgres Connection"
    /// </summary>
    public event EventHandler? AddPostgresRequested;

    /// <summary>
    /// Event raised when user clicks "Add Elasticsearch Connection"
    /// </summary>
    public event EventHandler? AddElasticsearchRequested;

    /// <summary>
    /// Event raised when user clicks Edit
    /// </summary>
    public event EventHandler<SecretViewModel>? EditRequested;

    /// <summary>
    /// Event raised when user clicks Delete
    /// </summary>
    public event EventHandler<SecretViewModel>? DeleteRequested;

    /// <summary>
    /// Event raised when user clicks Copy Value
    /// </summary>
    public event EventHandler<SecretViewModel>? CopyValueRequested;

    /// <summary>
    /// Event raised when user clicks Import from .env
    /// </summary>
    public event EventHandler? ImportEnvRequested;

    private void AddSecret_Click(object sender, RoutedEventArgs e)
    {
        AddRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddS3Connection_Click(object sender, RoutedEventArgs e)
    {
        AddS3Requested?.Invoke(this, EventArgs.Empty);
    }

    private void AddMongoConnection_Click(object sender, RoutedEventArgs e)
    {
        AddMongoRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddPostgresConnection_Click(object sender, RoutedEventArgs e)
    {
        AddPostgresRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddElasticsearchConnection_Click(object sender, RoutedEventArgs e)
    {
        AddElasticsearchRequested?.Invoke(this, EventArgs.Empty);
    }

    private void EditSecret_Click(object sender, RoutedEventArgs e)
    {
        // Right-clicking does not necessarily select a row, so the menu can open with nothing
        // selected; in that case no event is raised.
        if (SelectedSecret != null)
        {
            EditRequested?.Invoke(this, SelectedSecret);
        }
    }

    private void CopyValue_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSecret != null)
        {
            CopyValueRequested?.Invoke(this, SelectedSecret);
        }
    }

    private void ImportEnv_Click(object sender, RoutedEventArgs e)
    {
        ImportEnvRequested?.Invoke(this, EventArgs.Empty);
    }

    private void DeleteSecret_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSecret != null)
        {
            DeleteRequested?.Invoke(this, SelectedSecret);
        }
    }
}

/// <summary>
/// View model for secrets in the UI
/// </summary>
public class SecretViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Id has no change notification, unlike the displayed properties, so edits to it after binding
    /// do not refresh the grid.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    private string _type = "generic";
    private string _name = string.Empty;
    private string _description = string.Empty;
    private DateTime _updatedAt;

    public string Type
    {
        get => _type;
        set { _type = value; OnPropertyChanged(nameof(Type)); }
    }

    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(nameof(Name)); }
    }

    public string Description
    {
        get => _description;
        set { _description = value; OnPropertyChanged(nameof(Description)); }
    }

    public DateTime UpdatedAt
    {
        get => _updatedAt;
        set { _updatedAt = value; OnPropertyChanged(nameof(UpdatedAt)); }
    }

    /// <summary>
    /// Masked value for display
    /// </summary>
    public string MaskedValue => "********";

    /// <summary>
    /// Actual value - stored separately for security
    /// </summary>
    public Func<string>? GetActualValue { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
