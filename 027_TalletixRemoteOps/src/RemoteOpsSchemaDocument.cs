/*
 * Immutable record bundling a generated remote-ops schema: version strings, generation time, host
 * mode, the endpoint, method, error and event contracts, named JSON schemas, limits and notes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Talletix.RemoteOps;

/// <summary>
/// Schemas holds untyped JsonNode trees keyed by name.
/// </summary>
public sealed record RemoteOpsSchemaDocument(
    int SchemaVersion,
    string ProtocolVersion,
    DateTimeOffset GeneratedAt,
    string ApplicationVersion,
    string HostMode,
    IReadOnlyList<RemoteOpsEndpointSchema> Endpoints,
    RemoteOpsJsonRpcContract JsonRpc,
    IReadOnlyList<RemoteOpsMethodContract> Methods,
    IReadOnlyDictionary<string, JsonNode> Schemas,
    IReadOnlyList<RemoteOpsErrorCodeContract> Errors,
    IReadOnlyList<RemoteOpsEventContract> Events,
    RemoteOpsRemoteViewContract RemoteView,
    RemoteOpsLimits Limits,
    IReadOnlyList<string> Notes);
