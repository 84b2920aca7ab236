/*
 * Defines the numeric error codes for remote-ops RPC failures, the asynchronous handler signature
 * that method implementations follow, and schema name strings.
 */
namespace Talletix.RemoteOps;

public static class RemoteOpsErrorCodes
{
    /// <summary>
    /// These five values are the standard JSON-RPC 2.0 codes for parse, request, unknown method,
    /// parameter and internal errors.
    /// </summary>
    public const int ParseError = -32700;
    public const int InvalidRequest = -32600;
    public const int MethodNotFound = -32601;
    public const int InvalidParams = -32602;
    public const int InternalError = -32603;
    /// <summary>
    /// Codes from here on sit in the -32000 to -32099 band that JSON-RPC leaves for server-defined
    /// errors.
    /// </summary>
    public const int WorkspaceUnavailable = -32004;
    public const int DomainBlocked = -32005;
    public const int ApprovalRequired = -32006;
    public const int Timeout = -32007;
    public const int Conflict = -32008;
    public const int PayloadTooLarge = -32009;
    public const int ResultTooLarge = -32010;
    public const int PolicyDenied = -32011;
    public const int TrustDenied = -32012;
}

/// <summary>
/// A handler gets the optional params element and a cancellation token, and returns any object as
/// its result.
/// </summary>
public delegate ValueTask<object?> RemoteOpsMethodHandler(
    System.Text.Json.JsonElement? parameters,
    CancellationToken cancellationToken);

public static class RemoteOpsSchemaNames
{
    public const string None = "None";
    public const string JsonRpcRequest = "RemoteOpsJsonRpcRequest";
    public const string JsonRpcSuccess = "RemoteOpsJsonRpcSuccess";
    public const string JsonRpcFailure = "RemoteOpsJsonRpcFailure";
    public const string JsonRpcError = "RemoteOpsJsonRpcError";
    public const string OperationalTelemetryEnvelope = "OperationalTelemetryEnvelope";
}
