using System;

namespace Talletix.Services;

public record SecretAddResult(bool Completed, string? Error = null);

/// <summary>
/// Component-owned secret dialog mediator. This only opens dialogs and forwards
/// saved-secret events; the caller owns the sequence and secret storage.
/// </summary>
public interface ISecretDialogMediator
{
    event Action? SecretAdded;

    /// <summary>
    /// Show dialog to add a new secret
    /// </summary>
    SecretAddResult ShowAddSecretDialog(string name, string description);
}

public sealed class UnavailableSecretDialogMediator : ISecretDialogMediator
{
    /// <summary>
    /// The accessors store no handlers, so subscribing does nothing and SecretAdded is never
    /// raised.
    /// </summary>
    public event Action? SecretAdded
    {
        add { }
        remove { }
    }

    public SecretAddResult ShowAddSecretDialog(string name, string description)
    {
        // Always fails with an error, so callers must treat the dialog as unavailable rather than
        // as cancelled.
        return new SecretAddResult(
            Completed: false,
            Error: "Secret entry dialogs are not available in this host. Feature 'secrets.dialogs' is unavailable.");
    }
}
