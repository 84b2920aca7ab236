/*
 * Modal dialog that collects a PostgreSQL connection's name, connection string and description.
 * The caller picks a mode with SetEditMode or SetAddMode before showing it, and Save_Click checks
 * the input before closing with DialogResult true, after which the caller reads the three
 * properties.
 */
using System.Windows;

namespace Talletix.Panels;

public partial class PostgresConnectionDialog : Window
{
    public string ConnectionName => NameTextBox.Text.Trim();
    /// <summary>
    /// Read from a password box, so it is not trimmed, unlike the name and description.
    /// </summary>
    public string ConnectionString => ConnectionStringBox.Password;
    public string ConnectionDescription => DescriptionTextBox.Text.Trim();
    public bool IsEditMode { get; private set; }

    public PostgresConnectionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Edit mode pre-fills name and description but never the connection string, and it shows the
    /// hint.
    /// </summary>
    public void SetEditMode(string name, string description)
    {
        IsEditMode = true;
        Title = "Edit PostgreSQL Connection";
        NameTextBox.Text = name;
        DescriptionTextBox.Text = description;
        ConnectionStringHint.Visibility = Visibility.Visible;
    }

    public void SetAddMode()
    {
        Title = "Add PostgreSQL Connection";
        Loaded += (_, _) => NameTextBox.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ConnectionName))
        {
            ErrorText.Text = "Name is required";
            NameTextBox.Focus();
            return;
        }

        // In edit mode an empty connection string passes this check.
        if (!IsEditMode && string.IsNullOrEmpty(ConnectionString))
        {
            ErrorText.Text = "Connection string is required";
            ConnectionStringBox.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }
}
