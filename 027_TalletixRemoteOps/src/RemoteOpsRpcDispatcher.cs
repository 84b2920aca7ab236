/*
 * Serves Remote Ops JSON-RPC 2.0 calls over HTTP. The body is read within a byte limit, parsed,
 * checked for version, method and local policy, and then passed to a registered handler under a
 * timeout. Oversize bodies, parse failures and dispatch results each become a success or error
 * envelope. That envelope is capped to the response size limit and recorded with the audit service
 * before its bytes are returned. Both byte limits and the timeout are read from app settings on
 * each use. The audit record re-parses the parameter text and the serialized response and adds
 * host, node and workspace context.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsRpcDispatcher
{
    /// <summary>
    /// Codes -32700 to -32603 are the standard JSON-RPC 2.0 errors; the codes from -32004 down lie
    /// in the range the specification leaves to servers.
    /// </summary>
    public const int ParseErrorCode = -32700;
    public const int InvalidRequestCode = -32600;
    public const int MethodNotFoundCode = -32601;
    public const int InvalidParamsCode = -32602;
    public const int InternalErrorCode = -32603;
    public const int WorkspaceUnavailableCode = -32004;
    public const int DomainBlockedCode = -32005;
    public const int ApprovalRequiredCode = -32006;
    public const int TimeoutCode = -32007;
    public const int ConflictCode = -32008;
    public const int PayloadTooLargeCode = -32009;
    public const int ResultTooLargeCode = -32010;
    public const int PolicyDeniedCode = -32011;
    public const int TrustDeniedCode = -32012;

    /// <summary>
    /// Web defaults give camelCase member names in both the response envelopes and the audit
    /// summaries.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly RemoteOpsMethodRegistry _methodRegistry;
    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IRemoteOpsAuditService _audit;
    private readonly IAppSettingsRepository _appSettings;
    private readonly ITalletixHostInfoProvider _hostInfo;
    private readonly IOperationalDashboardSnapshotService _dashboard;
    private readonly IRemoteOpsPolicyService _policy;

    public RemoteOpsRpcDispatcher(
        RemoteOpsMethodRegistry methodRegistry,
        IMcpWorkspaceServices workspaceServices,
        IRemoteOpsAuditService audit,
        IAppSettingsRepository appSettings,
        ITalletixHostInfoProvider hostInfo,
        IOperationalDashboardSnapshotService dashboard,
        IRemoteOpsPolicyService policy)
    {
        _methodRegistry = methodRegistry;
        _workspaceServices = workspaceServices;
        _audit = audit;
        _appSettings = appSettings;
        _hostInfo = hostInfo;
        _dashboard = dashboard;
        _policy = policy;
    }

    public async Task<IResult> DispatchHttpAsync(HttpContext context)
    {
        // Headers are set first so that every path below, including early rejections, sends a
        // response that must not be cached.
        ApplyNoCacheHeaders(context);

        // These defaults are what the audit records when a request is rejected before its id,
        // method and params can be read.
        JsonElement? requestId = null;
        string method = "unknown";
        string parameters = "{}";
        var stopwatch = Stopwatch.StartNew();

        // A declared Content-Length over the limit is refused without reading the body; requests
        // that declare no length are still bounded by the reader below.
        if (context.Request.ContentLength is { } contentLength && contentLength > GetMaxRequestBytes())
        {
            var tooLargeResponse = CreateError(requestId, PayloadTooLargeCode, "Remote Ops request payload is too large.", new { maxBytes = GetMaxRequestBytes() });
            stopwatch.Stop();
            return CreateAuditedJsonResult(context, method, requestId, parameters, tooLargeResponse, stopwatch.ElapsedMilliseconds);
        }

        try
        {
            await using var requestBody = await ReadBoundedRequestBodyAsync(context.Request.Body, GetMaxRequestBytes(), context.RequestAborted);
            // A null stream means the body passed the limit while being read, which covers
            // requests the header check could not judge.
            if (requestBody is null)
            {
                var tooLargeResponse = CreateError(requestId, PayloadTooLargeCode, "Remote Ops request payload is too large.", new { maxBytes = GetMaxRequestBytes() });
                stopwatch.Stop();
                return CreateAuditedJsonResult(context, method, requestId, parameters, tooLargeResponse, stopwatch.ElapsedMilliseconds);
            }
            using var document = await JsonDocument.ParseAsync(requestBody, cancellationToken: context.RequestAborted);
            // The id, audit method name and raw params are captured before dispatch, so the audit
            // record holds them whatever DispatchAsync returns.
            requestId = TryCloneProperty(document.RootElement, "id");
            method = GetAuditMethodName(document.RootElement);
            parameters = GetAuditParameters(document.RootElement);
            var response = await DispatchAsync(document.RootElement, context.RequestAborted);
            stopwatch.Stop();
            return CreateAuditedJsonResult(context, method, requestId, parameters, response, stopwatch.ElapsedMilliseconds);
        }
        catch (JsonException ex)
        {
            var response = CreateError(requestId, ParseErrorCode, "Parse error.", new { detail = ex.Message });
            stopwatch.Stop();
            return CreateAuditedJsonResult(context, "parse-error", requestId, parameters, response, stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Copies the body in chunks of up to 81920 bytes and never asks for more than one byte past
    /// maxBytes. For maxBytes 100000, the first read takes up to 81920 bytes and the next at most
    /// 18081. A total of 100001 bytes returns null, while an end of stream at 100000 bytes or fewer
    /// returns the stream rewound. The caller owns the returned stream; on null or on an exception
    /// the stream is disposed here.
    /// </summary>
    private static async Task<MemoryStream?> ReadBoundedRequestBodyAsync(Stream body, int maxBytes, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        var totalBytes = 0;
        var result = new MemoryStream(Math.Min(maxBytes, buffer.Length));

        try
        {
            while (true)
            {
                // The +1 lets a single extra byte prove that the limit was crossed without reading
                // any further.
                var bytesToRead = Math.Min(buffer.Length, maxBytes + 1 - totalBytes);
                if (bytesToRead <= 0)
                {
                    await result.DisposeAsync();
                    return null;
                }

                var bytesRead = await body.ReadAsync(buffer.AsMemory(0, bytesToRead), cancellationToken);
                if (bytesRead == 0)
                {
                    // Rewinds so that JsonDocument.ParseAsync reads from the first byte.
                    result.Position = 0;
                    return result;
                }

                totalBytes += bytesRead;
                if (totalBytes > maxBytes)
                {
                    await result.DisposeAsync();
                    return null;
                }

                await result.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            }
        }
        catch
        {
            await result.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Checks in a fixed order: object root, jsonrpc exactly "2.0", non-blank method, registered
    /// handler and descriptor, then policy. The first failure is returned as an error envelope.
    /// Only after every check passes are params cloned and the handler run. Each return is a
    /// RemoteOpsJsonRpcSuccess or RemoteOpsJsonRpcFailure.
    /// </summary>
    private async Task<object> DispatchAsync(JsonElement root, CancellationToken requestAborted)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            // A non-object root, such as an array, gets a null id because none can be read from
            // it.
            return CreateError(null, InvalidRequestCode, "Invalid JSON-RPC request.");
        }

        var requestId = TryCloneProperty(root, "id");

        // The version must be the string "2.0" compared ordinally, so a numeric 2.0 or a missing
        // member is rejected.
        if (!root.TryGetProperty("jsonrpc", out var version) || version.ValueKind != JsonValueKind.String || !string.Equals(version.GetString(), "2.0", StringComparison.Ordinal))
        {
            return CreateError(requestId, InvalidRequestCode, "Invalid JSON-RPC version.");
        }

        if (!root.TryGetProperty("method", out var methodElement) || methodElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(methodElement.GetString()))
        {
            return CreateError(requestId, InvalidRequestCode, "JSON-RPC method is required.");
        }

        var method = methodElement.GetString()!;
        if (!_methodRegistry.TryGetHandler(method, out var handler))
        {
            return CreateError(requestId, MethodNotFoundCode, $"Remote Ops method '{method}' was not found.", new { method });
        }

        // A handler alone is not enough; the method must also have a descriptor, because that
        // descriptor is what the policy evaluates next.
        if (!_methodRegistry.TryGetDescriptor(method, out var descriptor))
        {
            return CreateError(requestId, MethodNotFoundCode, $"Remote Ops method '{method}' was not found.", new { method });
        }

        // Policy is checked before params are read, so a denied method never runs; the error data
        // echoes the decision's fields back to the caller.
        var policyDecision = _policy.Evaluate(descriptor);
        if (!policyDecision.Allowed)
        {
            return CreateError(
                requestId,
                PolicyDeniedCode,
                $"Remote Ops method '{method}' is denied by local policy.",
                new
                {
                    method = policyDecision.Method,
                    domain = policyDecision.Domain,
                    kind = policyDecision.Kind,
                    risk = policyDecision.Risk,
                    effects = policyDecision.Effects,
                    mode = policyDecision.Mode,
                    reason = policyDecision.Reason
                });
        }

        // Params are cloned so the handler can keep them after the request's JsonDocument is
        // disposed; absent params reach the handler as null.
        var parameters = TryCloneProperty(root, "params");
        // The linked source is cancelled by either a client abort or the configured timeout, and
        // it is disposed when this method returns.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        timeout.CancelAfter(GetDefaultTimeoutMs());

        try
        {
            // WaitAsync ends the wait when the token fires even if the handler ignores the token;
            // a handler still running at that point is not awaited further.
            var result = await handler(parameters, timeout.Token).AsTask().WaitAsync(timeout.Token);
            return CreateSuccess(requestId, result);
        }
        catch (OperationCanceledException) when (!requestAborted.IsCancellationRequested)
        {
            return CreateError(
                requestId,
                TimeoutCode,
                $"Remote Ops method '{method}' timed out.",
                new
                {
                    method,
                    timeoutMs = GetDefaultTimeoutMs()
                });
        }
        catch (RemoteOpsRpcException ex)
        {
            return CreateError(requestId, ex.Code, ex.Message, ex.ErrorData);
        }
        catch (Exception ex)
        {
            return CreateError(requestId, InternalErrorCode, $"Remote Ops method '{method}' failed.", new { method, detail = ex.Message });
        }
    }

    private int GetDefaultTimeoutMs()
        => RemoteOpsRuntimeLimits.GetDefaultTimeoutMs(_appSettings);

    private int GetMaxResponseBytes()
        => RemoteOpsRuntimeLimits.GetMaxResponseBytes(_appSettings);

    private int GetMaxRequestBytes()
        => RemoteOpsRuntimeLimits.GetMaxRequestBytes(_appSettings);

    /// <summary>
    /// Serializing first means the audit records the exact envelope and byte count the client
    /// receives, including a too-large replacement.
    /// </summary>
    private IResult CreateAuditedJsonResult(HttpContext context, string method, JsonElement? requestId, string parameters, object response, long durationMs)
    {
        var bounded = SerializeResponseForClient(response);
        RecordRpcAudit(context, method, requestId, parameters, bounded.Response, bounded.Json, bounded.Bytes.Length, durationMs);
        return Results.Bytes(bounded.Bytes, "application/json");
    }

    /// <summary>
    /// A response over the limit is swapped for a ResultTooLarge error that keeps the original id.
    /// With a 1000-byte limit, a 1500-byte result becomes a short error carrying maxBytes 1000. The
    /// replacement is not checked against the limit again.
    /// </summary>
    private RemoteOpsSerializedResponse SerializeResponseForClient(object response)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(response, JsonOptions);
        if (bytes.Length <= GetMaxResponseBytes())
        {
            return new RemoteOpsSerializedResponse(response, bytes, Encoding.UTF8.GetString(bytes));
        }

        // Only envelopes built by CreateSuccess or CreateError carry an id; any other object gets
        // a null id.
        var id = response switch
        {
            RemoteOpsJsonRpcSuccess success => success.Id,
            RemoteOpsJsonRpcFailure failure => failure.Id,
            _ => (JsonElement?)null
        };
        var tooLarge = CreateError(id, ResultTooLargeCode, "Remote Ops response is too large.", new { maxBytes = GetMaxResponseBytes() });
        bytes = JsonSerializer.SerializeToUtf8Bytes(tooLarge, JsonOptions);
        return new RemoteOpsSerializedResponse(tooLarge, bytes, Encoding.UTF8.GetString(bytes));
    }

    private void RecordRpcAudit(HttpContext context, string method, JsonElement? requestId, string parameters, object response, string responseJson, int responseBytes, long durationMs)
    {
        // A response counts as an error only when it is a failure envelope, which includes the
        // too-large replacement.
        var (hasError, errorMessage) = response is RemoteOpsJsonRpcFailure failure
            ? (true, failure.Error.Message)
            : (false, null);
        // isDenied is set for both trust and policy denials, read from the final envelope's error
        // code.
        var isTrustFailure = (response as RemoteOpsJsonRpcFailure)?.Error.Code is TrustDeniedCode or PolicyDeniedCode;
        // The policy is evaluated again for the audit record, and the decision is null for methods
        // that are not registered.
        var policyDecision = GetAuditPolicyDecision(method);
        _audit.RecordRemoteOpsRpcCall(
            method,
            CreateAuditParameterSummary(method, requestId, parameters, policyDecision),
            CreateAuditResultSummary(responseJson, responseBytes),
            isError: hasError,
            errorMessage,
            durationMs,
            sessionId: _audit.SessionId,
            clientInfo: CreateAuditClientInfo(context),
            connectionId: string.IsNullOrWhiteSpace(context.Connection.Id) ? null : context.Connection.Id,
            taskId: null,
            isDenied: isTrustFailure,
            CreateAuditContext(method));
    }

    /// <summary>
    /// Returns the method only when it is a non-blank string and otherwise returns invalid-request,
    /// mirroring the check in DispatchAsync.
    /// </summary>
    private static string GetAuditMethodName(JsonElement root)
        => root.ValueKind is JsonValueKind.Object &&
           root.TryGetProperty("method", out var method) &&
           method.ValueKind is JsonValueKind.String &&
           !string.IsNullOrWhiteSpace(method.GetString())
            ? method.GetString()!
            : "invalid-request";

    /// <summary>
    /// Keeps params as raw JSON text of any kind, or {} when absent, so the summary can parse it
    /// again later.
    /// </summary>
    private static string GetAuditParameters(JsonElement root)
        => root.ValueKind is JsonValueKind.Object && root.TryGetProperty("params", out var parameters)
            ? parameters.GetRawText()
            : "{}";

    /// <summary>
    /// Parses the params text again. Named fields are read only when params is an object, so array
    /// params leave them null, and a non-string field is stored as raw JSON, for example taskId 42
    /// becomes "42". The whole params value goes through RemoteOpsAuditRedactor.RedactValue, and
    /// text that does not parse gives an empty dictionary.
    /// </summary>
    private string CreateAuditParameterSummary(string method, JsonElement? requestId, string parameters, RemoteOpsPolicyDecision? policyDecision)
    {
        using var parameterDocument = TryParseJson(parameters);
        var parameterRoot = parameterDocument?.RootElement;
        return JsonSerializer.Serialize(new
        {
            requestId = ToAuditJsonValue(requestId),
            method,
            workspace = _workspaceServices.CurrentWorkspace is { } workspace
                ? new { name = workspace.Name, rootPath = workspace.RootPath }
                : null,
            workflowId = _workspaceServices.ActiveWorkflowName,
            policy = policyDecision is null
                ? null
                : new { allowed = policyDecision.Allowed, mode = policyDecision.Mode, reason = policyDecision.Reason },
            queueName = GetAuditString(parameterRoot, "queueName"),
            toolName = GetAuditString(parameterRoot, "toolName"),
            taskId = GetAuditString(parameterRoot, "taskId"),
            runId = GetAuditString(parameterRoot, "runId"),
            itemId = GetAuditString(parameterRoot, "itemId"),
            itemKey = GetAuditString(parameterRoot, "itemKey"),
            argumentKeys = parameterRoot is { } root ? RemoteOpsAuditRedactor.RedactValue(root) : new Dictionary<string, object?>()
        }, JsonOptions);
    }

    private RemoteOpsPolicyDecision? GetAuditPolicyDecision(string method)
        => _methodRegistry.TryGetDescriptor(method, out var descriptor)
            ? _policy.Evaluate(descriptor)
            : null;

    /// <summary>
    /// Reads the serialized response back; success is true exactly when there is no error member.
    /// taskId falls back to result.task.taskId, and the trust fields come from result.trust or else
    /// from error.data. For example, an error with code -32012 and data {"status":"x"} gives
    /// success false, errorCode -32012, trustStatus x and null result fields.
    /// </summary>
    private static string CreateAuditResultSummary(string responseJson, int responseBytes)
    {
        using var responseDocument = TryParseJson(responseJson);
        var responseRoot = responseDocument?.RootElement;
        var error = responseRoot is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("error", out var errorElement)
            ? errorElement
            : (JsonElement?)null;
        var result = responseRoot is { ValueKind: JsonValueKind.Object } success && success.TryGetProperty("result", out var resultElement)
            ? resultElement
            : (JsonElement?)null;
        var errorData = error is { ValueKind: JsonValueKind.Object } && error.Value.TryGetProperty("data", out var dataElement)
            ? dataElement
            : (JsonElement?)null;
        return JsonSerializer.Serialize(new
        {
            success = error is null,
            responseBytes,
            errorCode = GetAuditInt(error, "code"),
            errorMessage = GetAuditString(error, "message"),
            queueName = GetAuditString(result, "queueName"),
            toolName = GetAuditString(result, "toolName"),
            taskId = GetAuditString(result, "taskId") ?? GetNestedAuditString(result, "task", "taskId"),
            runId = GetAuditString(result, "runId"),
            itemKey = GetAuditString(result, "itemKey"),
            path = GetAuditString(result, "path"),
            oldHash = GetAuditString(result, "oldHash"),
            newHash = GetAuditString(result, "newHash"),
            trustStatus = GetNestedAuditString(result, "trust", "status") ?? GetAuditString(errorData, "status"),
            fingerprint = GetNestedAuditString(result, "trust", "fingerprint") ?? GetAuditString(errorData, "fingerprint"),
            trustEntryId = GetNestedAuditString(result, "trust", "trustEntryId") ?? GetAuditString(errorData, "trustEntryId")
        }, JsonOptions);
    }

    private static string SerializeAuditResponse(object response)
    {
        try
        {
            return JsonSerializer.Serialize(response, JsonOptions);
        }
        catch
        {
            return "[serialization error]";
        }
    }

    /// <summary>
    /// Joins the remote address and user agent with a space, as remote=&lt;address&gt;
    /// userAgent=&lt;agent&gt;, and returns null when neither is known.
    /// </summary>
    private static string? CreateAuditClientInfo(HttpContext context)
    {
        var parts = new List<string>();
        if (context.Connection.RemoteIpAddress is { } remoteAddress)
        {
            parts.Add($"remote={remoteAddress}");
        }

        var userAgent = context.Request.Headers.UserAgent.ToString();
        if (!string.IsNullOrWhiteSpace(userAgent))
        {
            parts.Add($"userAgent={userAgent}");
        }

        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>
    /// Returns null instead of throwing on invalid JSON; the callers' using statements accept a
    /// null document.
    /// </summary>
    private static JsonDocument? TryParseJson(string json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Registered methods use their own descriptor. Any other method gets a fallback descriptor of
    /// kind unknown and risk medium, whose domain is taken from the method name.
    /// </summary>
    private RemoteOpsAuditContext CreateAuditContext(string method)
    {
        var host = _hostInfo.Current;
        var identity = _dashboard.NodeIdentity;
        var workspace = _workspaceServices.CurrentWorkspace;
        var descriptor = _methodRegistry.TryGetDescriptor(method, out var registered)
            ? registered
            : new RemoteOpsMethodDescriptor(
                method,
                GetFallbackDomain(method),
                "Unregistered Remote Ops method.",
                "unknown",
                "medium",
                Array.Empty<string>(),
                false,
                false,
                Array.Empty<string>(),
                Array.Empty<string>(),
                "None",
                "RemoteOpsJsonRpcError",
                [MethodNotFoundCode]);

        return new RemoteOpsAuditContext(
            Source: "remoteOps",
            Method: method,
            Domain: descriptor.Domain,
            Kind: descriptor.Kind,
            Risk: descriptor.Risk,
            Effects: descriptor.Effects,
            HostMode: host.Mode.ToString(),
            NodeId: identity?.NodeId,
            NodeName: identity?.NodeName,
            WorkspaceName: workspace?.Name,
            WorkspacePath: workspace?.RootPath,
            ActiveWorkflowName: _workspaceServices.ActiveWorkflowName);
    }

    private static string GetFallbackDomain(string method)
    {
        // Takes the text before the first dot: queue.list gives queue, while status and .list both
        // give unknown.
        var dot = method.IndexOf('.', StringComparison.Ordinal);
        return dot > 0 ? method[..dot] : "unknown";
    }

    /// <summary>
    /// A missing id stays null; a present id is passed through RemoteOpsAuditRedactor.RedactValue.
    /// </summary>
    private static object? ToAuditJsonValue(JsonElement? value)
        => value is null
            ? null
            : RemoteOpsAuditRedactor.RedactValue(value.Value);

    /// <summary>
    /// Returns null for a non-object root or a missing member. Strings are unwrapped, and any other
    /// value comes back as raw JSON text, so true becomes "true".
    /// </summary>
    private static string? GetAuditString(JsonElement? root, string propertyName)
    {
        if (root is not { ValueKind: JsonValueKind.Object } value || !value.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : property.GetRawText();
    }

    private static string? GetNestedAuditString(JsonElement? root, string propertyName, string nestedPropertyName)
    {
        if (root is not { ValueKind: JsonValueKind.Object } value || !value.TryGetProperty(propertyName, out var nested))
        {
            return null;
        }

        return GetAuditString(nested, nestedPropertyName);
    }

    /// <summary>
    /// Yields a value only for numbers that fit Int32; 1.5 and 3000000000 both give null.
    /// </summary>
    private static int? GetAuditInt(JsonElement? root, string propertyName)
        => root is { ValueKind: JsonValueKind.Object } value &&
           value.TryGetProperty(propertyName, out var property) &&
           property.ValueKind == JsonValueKind.Number &&
           property.TryGetInt32(out var number)
            ? number
            : null;

    /// <summary>
    /// Clone detaches the element from the document's memory so it stays readable after the
    /// document is disposed; non-object roots and missing members give null.
    /// </summary>
    private static JsonElement? TryCloneProperty(JsonElement root, string propertyName)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(propertyName, out var element) ? element.Clone() : null;

    /// <summary>
    /// A null result is replaced with an empty object so the success envelope always carries a
    /// result value.
    /// </summary>
    private static RemoteOpsJsonRpcSuccess CreateSuccess(JsonElement? id, object? result)
        => new("2.0", id, result ?? new { });

    private static RemoteOpsJsonRpcFailure CreateError(JsonElement? id, int code, string message, object? data = null)
        => new("2.0", id, new RemoteOpsJsonRpcError(code, message, data));

    private static void ApplyNoCacheHeaders(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store, no-cache";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers.Expires = "0";
    }

    /// <summary>
    /// Holds the envelope actually sent, its UTF-8 bytes and their decoded text; the text is what
    /// the audit summary parses.
    /// </summary>
    private sealed record RemoteOpsSerializedResponse(object Response, byte[] Bytes, string Json);
}
