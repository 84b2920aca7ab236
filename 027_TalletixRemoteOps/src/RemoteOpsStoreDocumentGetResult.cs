/*
 * Result of looking up one stored document by collection and key; Found and a nullable Document
 * report the outcome.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsStoreDocumentGetResult(
    string? Collection,
    string? Key,
    bool Found,
    RemoteOpsStoreDocumentSummary? Document);
