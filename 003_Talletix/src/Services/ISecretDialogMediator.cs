namespace Talletix.Services;

/// <summary>
/// Lets services ask the UI to collect a secret without depending on the dialog.
/// </summary>
public interface ISecretDialogMediator
{
    /// <summary>
    /// Shows the add secret dialog with optional pre-filled name and description
    /// </summary>
    SecretAddResult ShowAddSecretDialog(string name, string description);
    
    /// <summary>
    /// Fired when a secret is successfully added
    /// </summary>
    event Action SecretAdded;
}
