/*
 * Defines the result records for screenshots, page content and paged element lists, the JSON-RPC
 * success and failure response envelopes, and an exception that carries an RPC error code and
 * optional data.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsScreenshotResult(string Kind, string TabId, string Path);
public sealed record RemoteOpsPageContentResult(
    bool Success,
    string? Error,
    string TabId,
    string Selector,
    string SelectorType,
    string Content,
    int ContentLength,
    bool Truncated,
    int MaxChars);
/// <summary>
/// Items is typed as object, so System.Text.Json writes each item using its runtime type rather
/// than a fixed schema.
/// </summary>
public sealed record RemoteOpsPageElementsResult(
    string TabId,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<object> Items);

public sealed record RemoteOpsJsonRpcSuccess(
    [property: JsonPropertyName("jsonrpc")] string JsonRpc,
    [property: JsonPropertyName("id")] JsonElement? Id,
    [property: JsonPropertyName("result")] object? Result);

/// <summary>
/// Error has no JsonPropertyName, so its JSON name depends on the serializer's naming policy,
/// unlike jsonrpc and id.
/// </summary>
public sealed record RemoteOpsJsonRpcFailure(
    [property: JsonPropertyName("jsonrpc")] string JsonRpc,
    [property: JsonPropertyName("id")] JsonElement? Id,
    RemoteOpsJsonRpcError Error);

/// <summary>
/// Data is left out of the JSON entirely when it is null.
/// </summary>
public sealed record RemoteOpsJsonRpcError(
    int Code,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Data = null);

/// <summary>
/// JSON-RPC exception carrying an error code and optional error data.
/// </summary>
public sealed class RemoteOpsRpcException : Exception
{
    public int Code { get; }
    public object? ErrorData { get; }

    /// <summary>
    /// The message becomes Exception.Message, while code and data stay available through Code and
    /// ErrorData.
    /// </summary>
    public RemoteOpsRpcException(int code, string message, object? data = null)
        : base(message)
    {
        Code = code;
        ErrorData = data;
    }
}
