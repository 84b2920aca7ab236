namespace Talletix.Semantics.Catalog;

/// <summary>
/// Signals that a durable revision catalog is not configured or its storage is unavailable, as
/// opposed to the requested evidence being missing.
/// </summary>
public sealed class WorkspaceRevisionCatalogUnavailableException(string message, Exception? innerException = null) : InvalidOperationException(message, innerException);
