/*
 * Summary of one stored document: its key, creation and update times, untyped Data, and
 * SearchTextBytes.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsStoreDocumentSummary(
    string Key,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    object? Data,
    int SearchTextBytes);
