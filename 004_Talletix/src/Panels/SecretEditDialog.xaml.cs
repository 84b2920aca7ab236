using System.Windows;

namespace Talletix.Panels;

/// <summary>
/// Asks for a generic secret's name, value and description. Add mode may pre-fill the name and
/// description (a script asking for a missing secret); edit mode keeps them and takes a new value.
/// </summary>
public partial class SecretEditDialog : Window
{
    public string SecretName => NameBox.Text.Trim();
    public string SecretValue => ValueBox.Password;
    public string SecretDescription => DescriptionBox.Text.Trim();

    public SecretEditDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => (NameBox.Text.Length == 0 ? (UIElement)NameBox : ValueBox).Focus();
    }

    public void SetAddMode(string name, string description)
    {
        Title = "Add Secret";
        NameBox.Text = name;
        DescriptionBox.Text = description;
    }

    public void SetEditMode(string name, string description)
    {
        Title = "Edit Secret";
        NameBox.Text = name;
        DescriptionBox.Text = description;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (SecretName.Length == 0 || SecretValue.Length == 0)
        {
            ErrorText.Text = "Enter a name and a value.";
            return;
        }

        DialogResult = true;
    }
}
