namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>A revision contract broken by its input; Code is one of the stable failure codes.</summary>
public sealed class WorkspaceRevisionContractException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
}
