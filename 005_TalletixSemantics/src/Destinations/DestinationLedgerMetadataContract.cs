using System.Text.Json.Serialization;

namespace Talletix.Semantics.Destinations;

/// <summary>
/// Machine-readable metadata contract for destination ledger JSONL records.
/// </summary>
/// <param name="SchemaVersion">Schema version for <see cref="DestinationLedgerRecord"/> JSONL rows.</param>
/// <param name="Fields">Stable property names emitted for each ledger record.</param>
public sealed record DestinationLedgerMetadataContract(
    [property: JsonPropertyName("schemaVersion")]
    int SchemaVersion,
    [property: JsonPropertyName("fields")]
    IReadOnlyList<string> Fields
);
