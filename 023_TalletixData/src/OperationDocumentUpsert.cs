namespace Talletix.Data;

/// <summary>
/// Describes a document that should be inserted or updated.
/// </summary>
/// <param name="Collection">The logical collection name.</param>
/// <param name="Key">The document key.</param>
/// <param name="DataJson">The serialized JSON payload.</param>
public sealed record OperationDocumentUpsert(string Collection, string Key, string DataJson);
