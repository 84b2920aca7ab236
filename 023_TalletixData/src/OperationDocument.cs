namespace Talletix.Data;

/// <summary>
/// Represents a document stored in the operations database.
/// </summary>
/// <param name="Collection">The logical collection name.</param>
/// <param name="Key">The document key.</param>
/// <param name="DataJson">The serialized JSON payload.</param>
/// <param name="CreatedAt">The creation timestamp.</param>
/// <param name="UpdatedAt">The last update timestamp.</param>
public sealed record OperationDocument(string Collection, string Key, string DataJson, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
