/*
 * Shows the add-secret dialog on the UI thread, stores what the user entered through
 * SecretsService and returns the outcome as a SecretAddResult. The main window is restored and
 * raised first so that the modal dialog it owns can be seen. SecretAdded fires only after the
 * store succeeds.
 */
using System.Windows;
using Talletix.Data;
using Talletix.Panels;

namespace Talletix.Services;

/// <summary>
/// WPF implementation of ISecretDialogMediator.
/// Marshals dialog calls to the UI thread and raises events on success.
/// </summary>
public class DesktopSecretDialogMediator : ISecretDialogMediator
{
    private readonly IDispatcher _dispatcher;
    private readonly SecretsService _secrets;

    public event Action? SecretAdded;

    public DesktopSecretDialogMediator(IDispatcher dispatcher, SecretsService secrets)
    {
        _dispatcher = dispatcher;
        _secrets = secrets;
    }

    public SecretAddResult ShowAddSecretDialog(string name, string description)
    {
        return _dispatcher.Invoke(() =>
        {
            BringWindowToFront();
            var dialog = new SecretEditDialog { Owner = Application.Current.MainWindow };
            dialog.SetAddMode(name, description);

            // A cancelled or closed dialog skips storing and returns a failed result with no
            // message. An InvalidOperationException from AddSecret becomes a failed result that
            // carries its message.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    _secrets.AddSecret(dialog.SecretName, dialog.SecretValue, dialog.SecretDescription);
                    SecretAdded?.Invoke();
                    return new SecretAddResult(true);
                }
                catch (InvalidOperationException ex)
                {
                    return new SecretAddResult(false, ex.Message);
                }
            }

            return new SecretAddResult(false);
        });
    }

    private static void BringWindowToFront()
    {
        var window = Application.Current.MainWindow;
        if (window is null) return;

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Activate();
        // Switching Topmost on and then off brings the window above other windows without leaving
        // it pinned on top.
        window.Topmost = true;
        window.Topmost = false;
    }
}
