using System.Text.Json.Nodes;

namespace Talletix.RemoteOps;

/// <summary>
/// One HTTP, SSE or WebSocket route of the Remote Ops host, as listed in the schema index.
/// </summary>
public sealed record RemoteOpsEndpointSchema(
    string Method,
    string Path,
    string Transport,
    string Kind,
    string Description);

/// <summary>
/// Compact contract served at /api/ops/schema: every method without its schemas, plus the schema
/// names and the route template that returns one method in detail.
/// </summary>
public sealed record RemoteOpsSchemaIndexDocument(
    int SchemaVersion,
    string ProtocolVersion,
    DateTimeOffset GeneratedAt,
    string ApplicationVersion,
    string HostMode,
    IReadOnlyList<RemoteOpsEndpointSchema> Endpoints,
    RemoteOpsJsonRpcContract JsonRpc,
    IReadOnlyList<RemoteOpsMethodIndexContract> Methods,
    IReadOnlyList<string> SchemaNames,
    IReadOnlyList<RemoteOpsErrorCodeContract> Errors,
    IReadOnlyList<RemoteOpsEventContract> Events,
    RemoteOpsRemoteViewContract RemoteView,
    RemoteOpsLimits Limits,
    string MethodDetailRoute,
    IReadOnlyList<string> Notes);

/// <summary>
/// One method's contract with only the schemas it references, served at /api/ops/schema/{method}.
/// </summary>
public sealed record RemoteOpsMethodSchemaDocument(
    int SchemaVersion,
    string ProtocolVersion,
    DateTimeOffset GeneratedAt,
    string ApplicationVersion,
    string HostMode,
    RemoteOpsMethodContract Method,
    IReadOnlyDictionary<string, JsonNode?> Schemas,
    IReadOnlyList<RemoteOpsErrorCodeContract> Errors,
    IReadOnlyList<string> Notes);
