/*
 * Adds the Remote Ops routes to a WebApplication: JSON endpoints for health, schema, dashboard
 * status and metrics, and a POST RPC route handled by the dispatcher. It also adds a server-sent
 * event stream and a WebSocket route for remote view. Handler parameters are filled from the web
 * host's container. The event stream polls the telemetry buffer, writes each item as one SSE frame
 * and keeps the last sequence sent so it can page forward.
 */
using System.Text;
using System.Text.Json;
using Talletix.RemoteOps;
using Talletix.Services;
using Talletix.Services.RemoteView;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Talletix.HostedApi;

/// <summary>
/// Maps the routes that RemoteOpsSchemaHandler lists as the Remote Ops endpoints.
/// </summary>
internal static class HostedApiRemoteOpsEndpoints
{
    /// <summary>
    /// Web defaults: camelCase names and unindented output, which keeps each SSE data payload on
    /// one line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Used only when the stream has caught up with the buffer.
    /// </summary>
    private static readonly TimeSpan EventPollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// A heartbeat goes out after this long without any frame.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

    public static void MapRemoteOpsEndpoints(this WebApplication app)
    {
        app.MapGet("/api/ops/health", (RemoteOpsSystemHandler system) => Results.Json(system.GetHealth(), JsonOptions));
        app.MapGet("/api/ops/schema", (RemoteOpsSchemaHandler schema) => Results.Json(schema.GetSchema(), JsonOptions));
        // An unknown method gives a 404 whose JSON body repeats the method name.
        app.MapGet("/api/ops/schema/{method}", (string method, RemoteOpsSchemaHandler schema) =>
            schema.GetMethodSchema(method) is { } document
                ? Results.Json(document, JsonOptions)
                : Results.Json(new { error = $"Remote Ops method '{method}' was not found.", method }, JsonOptions, statusCode: StatusCodes.Status404NotFound));
        // The status URL the Node's setup view gives operators.
        app.MapGet("/api/dashboard/status", (IOperationalDashboardSnapshotService dashboard) => Results.Json(dashboard.GetAppWorkspaceStatus(), JsonOptions));
        // The dispatcher writes the HTTP response itself.
        app.MapPost("/api/ops/rpc", (HttpContext context, RemoteOpsRpcDispatcher dispatcher) => dispatcher.DispatchHttpAsync(context));
        app.MapGet("/api/ops/events", StreamEventsAsync);
        // The content type of the Prometheus text exposition format, version 0.0.4.
        app.MapGet("/api/ops/metrics", (IOperationalTelemetryService telemetry) =>
            Results.Text(telemetry.GetPrometheusMetricsText(), "text/plain; version=0.0.4; charset=utf-8"));
        // Map rather than MapGet, so any HTTP method reaches the handler; a request that is not a
        // WebSocket upgrade gets 400.
        app.Map("/api/ops/remote-view/{sessionId}/stream", async (HttpContext context, string sessionId, IRemoteViewService remoteView) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            // The socket is disposed when streaming returns or throws.
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await remoteView.StreamWebSocketAsync(sessionId, socket, context.RequestAborted);
        });
    }

    /// <summary>
    /// Server-sent events from the telemetry buffer. A reconnecting client's Last-Event-ID (or
    /// ?after=) resumes after that sequence; a new client starts at the newest event. Events carry
    /// the compact telemetry envelope only, never payload data.
    /// </summary>
    private static async Task StreamEventsAsync(
        HttpContext context,
        IOperationalTelemetryEventBuffer buffer,
        IOperationalTelemetryService telemetry)
    {
        var aborted = context.RequestAborted;
        // Headers are set before the first write, after which they are sent.
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-store, no-cache";
        // The header wins over the query. For example, "Last-Event-ID: 42" streams sequences after
        // 42. A missing or unparsable value starts at the latest sequence, so only new events are
        // sent.
        var resumeFrom = context.Request.Headers["Last-Event-ID"].FirstOrDefault() ?? context.Request.Query["after"].FirstOrDefault();
        long? after = long.TryParse(resumeFrom, out var sequence) ? sequence : buffer.GetSummary().LatestSequence;

        try
        {
            // Sent without an id, so it does not move the client's Last-Event-ID.
            await WriteEventAsync(context.Response, null, "status", telemetry.CreateStatusEnvelope("connected"), aborted);
            var lastWrite = DateTimeOffset.UtcNow;
            while (!aborted.IsCancellationRequested)
            {
                // Pages of at most 100 items after the last sequence sent.
                var page = buffer.GetRecent(new OperationalTelemetryEventQuery(AfterSequence: after, Take: 100));
                foreach (var item in page.Items)
                {
                    await WriteEventAsync(context.Response, item.Sequence, item.Envelope.EventType, item.Envelope, aborted);
                    // Advanced per item, so the next query starts right after the last frame
                    // written.
                    after = item.Sequence;
                    lastWrite = DateTimeOffset.UtcNow;
                }

                // Checked once per loop, so with the 250 ms poll a quiet stream gets a heartbeat
                // roughly every 15 to 15.25 seconds.
                if (DateTimeOffset.UtcNow - lastWrite >= HeartbeatInterval)
                {
                    await WriteEventAsync(context.Response, null, "heartbeat", new { occurredAt = DateTimeOffset.UtcNow }, aborted);
                    lastWrite = DateTimeOffset.UtcNow;
                }

                // While more pages remain, the loop runs again at once to drain the backlog.
                if (!page.HasMore)
                {
                    // Throws when the client disconnects; the filtered catch then ends the stream
                    // quietly.
                    await Task.Delay(EventPollInterval, aborted);
                }
            }
        }
        catch (OperationCanceledException) when (aborted.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Frames as "id: 7\nevent: status\ndata: {json}\n\n". The id line appears only for buffered
    /// events, and the blank line ends the frame.
    /// </summary>
    private static async Task WriteEventAsync(HttpResponse response, long? id, string eventType, object data, CancellationToken cancellationToken)
    {
        var text = new StringBuilder();
        if (id is not null)
        {
            text.Append("id: ").Append(id.Value).Append('\n');
        }

        text.Append("event: ").Append(eventType).Append('\n');
        text.Append("data: ").Append(JsonSerializer.Serialize(data, JsonOptions)).Append("\n\n");
        await response.WriteAsync(text.ToString(), cancellationToken);
        // Flushed so each frame reaches the client now instead of waiting in the response buffer.
        await response.Body.FlushAsync(cancellationToken);
    }
}
