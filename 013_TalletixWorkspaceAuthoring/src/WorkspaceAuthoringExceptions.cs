namespace Talletix.Workspace.Authoring;

/// <summary>Base of every failure an authoring service reports to its caller.</summary>
public abstract class WorkspaceAuthoringException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>A request or record broke an authoring contract; Code is a stable failure code.</summary>
public sealed class WorkspaceAuthoringContractException(string code, string message, Exception? innerException = null)
    : WorkspaceAuthoringException(message, innerException)
{
    public string Code { get; } = code;
}

/// <summary>The request conflicts with the current state (a changed version, path or content).</summary>
public sealed class WorkspaceAuthoringConflictException(string message, Exception? innerException = null)
    : WorkspaceAuthoringException(message, innerException);

/// <summary>The service behind the call is not configured or did not answer verifiably.</summary>
public sealed class WorkspaceAuthoringUnavailableException(string message, Exception? innerException = null)
    : WorkspaceAuthoringException(message, innerException);

/// <summary>
/// The operator session was refused; RejectedCredential is the token that was sent, so a caller can
/// drop exactly that one.
/// </summary>
public sealed class WorkspaceAuthoringUnauthorizedException(string message, string rejectedCredential)
    : WorkspaceAuthoringException(message)
{
    public string RejectedCredential { get; } = rejectedCredential;
}

/// <summary>The authenticated operator may not perform this operation.</summary>
public sealed class WorkspaceAuthoringForbiddenException(string message)
    : WorkspaceAuthoringException(message);
