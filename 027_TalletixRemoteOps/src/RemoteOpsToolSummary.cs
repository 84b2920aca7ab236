using System.Text.Json;

namespace Talletix.RemoteOps;

/// <summary>
/// List-time projection of a saved MCP tool — the subset an MCP client needs
/// (name, description, the script, plus its declared parameter schema when it
/// has one) without every other storage-side detail. Returned by
/// <c>RemoteOpsApi.GetTools()</c>.
/// </summary>
public sealed record RemoteOpsToolSummary(
      string                   Name
    , string                   Description
    , string                   Script
    , string                   Scope
    , int?                     TimeoutMs
    , JsonElement?             Parameters
    , bool                     HasSecretBackedHeaders
);
