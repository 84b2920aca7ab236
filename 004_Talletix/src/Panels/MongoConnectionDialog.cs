/*
 * Collects a connection name, a connection string and a description, and reports the outcome
 * through DialogResult. Callers choose a mode with SetEditMode or SetAddMode before showing the
 * dialog. Save_Click checks the input for that mode and only then closes with true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Talletix.Panels;

public partial class MongoConnectionDialog : Window
{
    public string ConnectionName => NameTextBox.Text.Trim();
    /// <summary>
    /// Read from a password box and, unlike the other two values, not trimmed.
    /// </summary>
    public string ConnectionString => ConnectionStringBox.Password;
    public string ConnectionDescription => DescriptionTextBox.Text.Trim();
    public bool IsEditMode { get; private set; }

    public MongoConnectionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only the name and description are filled in. The connection string box stays empty, and
    /// Save_Click then accepts it empty.
    /// </summary>
    public void SetEditMode(string name, string description)
    {
        IsEditMode = true;
        Title = "Edit MongoDB Connection";
        NameTextBox.Text = name;
        DescriptionTextBox.Text = description;
        ConnectionStringHint.Visibility = Visibility.Visible;
    }

    public void SetAddMode()
    {
        Title = "Add MongoDB Connection";
        // Focus waits for Loaded because the text box cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => NameTextBox.Focus();
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ConnectionName))
        {
            ErrorText.Text = "Name is required";
            NameTextBox.Focus();
            return;
        }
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
