/*
 * Binds one enterprise discovery work unit to a workspace revision, stage plan, stage artifact and
 * allowed domains, and carries its source input as raw JSON. Validity is decided by
 * EnterpriseDiscoveryWorkContract.IsValid. The converter lets SourceInput round-trip as any JSON
 * value.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryWorkBinding(
    string Operation,
    Catalog.WorkspaceRevisionKey Revision,
    string RevisionRootSha256,
    string CampaignId,
    string BatchId,
    string WorkUnitId,
    string ExtractorId,
    string ExecutionFamily,
    string TargetDomain,
    System.Collections.Generic.IReadOnlyList<string> AllowedDomains,
    string StagePlanSha256,
    string StageArtifactSha256,
    long StageArtifactLength,
    [property: JsonConverter(typeof(EnterpriseDiscoverySourceInputJsonConverter))]
    JsonElement SourceInput)
{
    [JsonIgnore]
    public bool IsValid => EnterpriseDiscoveryWorkContract.IsValid(this);

    /// <summary>
    /// Returns fixed text, so logging a binding never prints its fields or source input.
    /// </summary>
    public override string ToString()
        => "Enterprise discovery work binding (content omitted)";
}

public sealed class EnterpriseDiscoverySourceInputJsonConverter
    : JsonConverter<JsonElement>
{
    public override JsonElement Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        // Cloning is required because the document is disposed when this method returns; an
        // uncloned element would point into released memory.
        return document.RootElement.Clone();
    }

    public override void Write(
        Utf8JsonWriter writer,
        JsonElement value,
        JsonSerializerOptions options)
    {
        // With validation on, the writer checks the raw text is well-formed JSON before emitting
        // it.
        writer.WriteRawValue(value.GetRawText(), skipInputValidation: false);
    }
}
