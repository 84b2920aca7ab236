/*
 * A WPF dialog that collects S3 connection settings and validates them before closing with a true
 * DialogResult. SetEditMode or SetAddMode configures it before it is shown. The IsEditMode flag
 * they leave behind decides whether Save_Click requires both keys and whether BuildConnection may
 * return null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Talletix.Data;

namespace Talletix.Panels;

public partial class S3ConnectionDialog : Window
{
    /// <summary>
    /// Text fields are trimmed, but keys and the session token come from password boxes and are
    /// read untrimmed.
    /// </summary>
    public string ConnectionName => NameTextBox.Text.Trim();
    public string Endpoint => EndpointTextBox.Text.Trim();
    public string AccessKey => AccessKeyBox.Password;
    public string SecretKey => SecretKeyBox.Password;
    public string Region => RegionTextBox.Text.Trim();
    public string SessionToken => SessionTokenBox.Password;
    public string ConnectionDescription => DescriptionTextBox.Text.Trim();
    public bool IsEditMode { get; private set; }

    public S3ConnectionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The key boxes are not filled here, so stored keys never appear in the dialog. IsEditMode is
    /// never cleared once set.
    /// </summary>
    public void SetEditMode(string name, string endpoint, string region, string description)
    {
        IsEditMode = true;
        Title = "Edit S3 Connection";
        NameTextBox.Text = name;
        EndpointTextBox.Text = endpoint;
        RegionTextBox.Text = region ?? string.Empty;
        DescriptionTextBox.Text = description;
        AccessKeyHint.Visibility = Visibility.Visible;
        SecretKeyHint.Visibility = Visibility.Visible;
        SessionTokenHint.Visibility = Visibility.Visible;
    }

    public void SetAddMode()
    {
        Title = "Add S3 Connection";
        // Focus waits for the Loaded event, so this only takes effect if called before the window
        // is shown.
        Loaded += (s, e) => NameTextBox.Focus();
    }

    /// <summary>
    /// Build an S3Connection from the dialog values.
    /// In edit mode, returns null when both keys are left empty so that the
    /// caller can keep the existing credentials.
    /// </summary>
    public S3Connection? BuildConnection(S3Connection? current = null)
    {
        // Edit mode with both keys empty returns null so the caller keeps the stored credentials.
        // If only one key is typed, the other key is kept from the current connection.
        if (IsEditMode && string.IsNullOrEmpty(AccessKey) && string.IsNullOrEmpty(SecretKey))
        {
            return null;
        }

        // Empty region or session token become null rather than empty strings. Unlike the keys, a
        // blank session token is not carried over from current, so editing with it blank drops it.
        return new S3Connection
        {
            Endpoint = Endpoint,
            AccessKey = string.IsNullOrEmpty(AccessKey) ? current?.AccessKey ?? "" : AccessKey,
            SecretKey = string.IsNullOrEmpty(SecretKey) ? current?.SecretKey ?? "" : SecretKey,
            Region = string.IsNullOrEmpty(Region) ? null : Region,
            SessionToken = string.IsNullOrEmpty(SessionToken) ? null : SessionToken
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order and stop at the first failure, which focuses that field and
        // overwrites any earlier error text.
        if (string.IsNullOrWhiteSpace(ConnectionName))
        {
            ErrorText.Text = "Name is required";
            NameTextBox.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(Endpoint))
        {
            ErrorText.Text = "Endpoint is required";
            EndpointTextBox.Focus();
            return;
        }
        // Key checks are skipped in edit mode because blank keys there mean the stored credentials
        // are kept.
        if (!IsEditMode)
        {
            if (string.IsNullOrEmpty(AccessKey))
            {
                ErrorText.Text = "Access Key is required";
                AccessKeyBox.Focus();
                return;
            }
            if (string.IsNullOrEmpty(SecretKey))
            {
                ErrorText.Text = "Secret Key is required";
                SecretKeyBox.Focus();
                return;
            }
        }

        DialogResult = true;
        Close();
    }
}
