/*
 * Hosts a small ASP.NET Core web app that serves draft test runs and browser source inspections as
 * JSON POST endpoints behind a bearer token. A middleware rejects requests with a query string or
 * a bad token before any endpoint runs. Each endpoint then reads a size-capped JSON body through
 * ReadAsync, checks its scope against the configured list and validates it. The run and
 * source-browser endpoints write an audit "intent" entry before working and an "outcome" entry
 * after. If an audit insert fails, Record sets the shared suspended flag: those two endpoints then
 * return 503, and availability reports execution as disabled.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Data;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.Http;
using Talletix.Semantics.WorkspaceRevisions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Talletix.Workspace.TestRunner;

/// <summary>
/// Receives a complete draft snapshot from the Studio development editor and runs it for a
/// configured test tenant and workspace, which the browser must identify with each request.
/// </summary>
public static class DraftTestHttpHost
{
    /// <summary>
    /// Size of the run semaphore; a fifth simultaneous run gets 429 at once instead of queueing.
    /// </summary>
    private const int MaximumConcurrentExecutions = 4;
    /// <summary>
    /// Per-run deadline, combined with client abort and host shutdown; source inspections use their
    /// own 45-second limit.
    /// </summary>
    private static readonly TimeSpan ExecutionTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; Disallow turns any unmapped
    /// JSON property into a JsonException, which Invalid maps to 400.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static async Task<WebApplication> StartAsync(
        DraftTestRunnerOptions options,
        IWorkspaceDraftTestExecutor executor,
        IMcpAuditRepository audit,
        CancellationToken stopping = default,
        IWorkspaceSourceBrowserInspector? inspector = null)
    {
        options.Validate();
        var builder = WebApplication.CreateSlimBuilder();
        // With all providers cleared, this host writes no log output.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(options.ListenUrl);
        builder.WebHost.UseKestrelHttpsConfiguration();
        X509Certificate2? certificate = null;
        // Only an https listen URL loads the PFX file, with no password, into the user key store;
        // for http the certificate stays null and Kestrel gets none.
        if (new Uri(options.ListenUrl).Scheme == Uri.UriSchemeHttps)
            certificate = X509CertificateLoader.LoadPkcs12FromFile(options.CertificateFile!, (string?)null, X509KeyStorageFlags.UserKeySet);
        builder.WebHost.ConfigureKestrel(server =>
        {
            // 32 MiB equals the largest ReadAsync limit (the run endpoint), so Kestrel rejects
            // bigger bodies before a handler sees them.
            server.Limits.MaxRequestBodySize = 32L * 1024 * 1024;
            server.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            if (certificate is not null)
                server.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
        });
        var app = builder.Build();
        // Initial and maximum count are both four, so each acquired slot must be released exactly
        // once.
        var slots = new SemaphoreSlim(MaximumConcurrentExecutions, MaximumConcurrentExecutions);
        // 0 means enabled. Only Record changes it, setting it to 1, and nothing resets it, so a
        // restart is the only way to re-enable execution.
        var suspended = 0;
        // Disposed after the app stops, not when StartAsync returns, because Kestrel keeps using
        // the certificate while it serves.
        app.Lifetime.ApplicationStopped.Register(() => certificate?.Dispose());
        app.Use(async (context, next) =>
        {
            // Set first so even 401 and 503 rejections carry no-store.
            context.Response.Headers.CacheControl = "no-store";
            // Any query string at all ends the request with 401 before the Authorization header is
            // looked at.
            if (context.Request.QueryString.HasValue)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            var values = context.Request.Headers.Authorization;
            // Both a missing header and a repeated one fail; with exactly one value, ToString
            // yields that value unchanged.
            if (values.Count != 1)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            var supplied = values.ToString();
            // The prefix match is case-sensitive, so "bearer abc" fails; the cap limits a token to
            // 256 characters.
            if (!supplied.StartsWith("Bearer ", StringComparison.Ordinal) || supplied.Length > "Bearer ".Length + 256)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            try
            {
                // FixedTimeEquals returns false at once on a length mismatch; for equal lengths
                // its time does not depend on where the bytes differ.
                var actual = System.Text.Encoding.ASCII.GetBytes(supplied["Bearer ".Length..]);
                // The token is read on every request; any exception from reading or encoding gives
                // 503 rather than 401.
                var expected = options.ReadToken();
                if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            catch
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            await next(context);
        });
        app.MapPost("/api/studio-draft-tests/availability", async (HttpContext context) =>
        {
            try
            {
                var scope = await ReadAsync<WorkspaceAuthoringScope>(context, 4096);
                scope.Validate();
                // A well-formed scope that is not configured gets 403, kept apart from the 400 for
                // malformed input.
                if (!options.Scopes.Contains(scope)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                // Reports the kill-switch state but never changes it, and takes no run slot.
                var enabled = Volatile.Read(ref suspended) == 0;
                return Results.Json(new WorkspaceDraftTestAvailability(
                    true,
                    enabled,
                    enabled ? "Development runner connected. Saved drafts can be tested here."
                        : "Development execution stopped because its audit could not be saved. Check the runner and restart it.",
                    ["api", "browser"]));
            }
            catch (Exception ex) when (Invalid(ex)) { return Results.StatusCode(StatusCodes.Status400BadRequest); }
        });
        app.MapPost("/api/studio-draft-tests/authoring-reference", async (HttpContext context) =>
        {
            try
            {
                var scope = await ReadAsync<WorkspaceAuthoringScope>(context, 4096);
                scope.Validate();
                if (!options.Scopes.Contains(scope)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                // Unlike availability, every other failure here becomes 503.
                return Results.Json(DraftAuthoringReference.Get(scope));
            }
            catch (Exception ex) when (Invalid(ex)) { return Results.StatusCode(StatusCodes.Status400BadRequest); }
            catch { return Results.StatusCode(StatusCodes.Status503ServiceUnavailable); }
        });
        app.MapPost("/api/studio-draft-tests/source-browser", async (HttpContext context) =>
        {
            // Checked before the body is read, so a suspended runner or one started without an
            // inspector answers 503 without parsing.
            if (inspector is null || Volatile.Read(ref suspended) != 0)
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            // Declared outside try so the catch filter and finally can see how far the request
            // got.
            WorkspaceSourceInspectionSelection? selection = null;
            var recorded = false;
            try
            {
                selection = await ReadAsync<WorkspaceSourceInspectionSelection>(context, 8192);
                // The scope is checked before Validate, so a null scope gets 403, not 400.
                if (selection.Scope is null || !options.Scopes.Contains(selection.Scope))
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                selection.Validate(selection.Scope, selection.Request);
                if (selection.Request.Mode != "browser")
                    return Results.StatusCode(StatusCodes.Status400BadRequest);
                // If this intent insert throws, recorded stays false, so finally adds nothing; the
                // catch-all returns 503 and suspended is already set.
                Record(selection.Scope, "intent", "requested", 0, "source-inspection");
                recorded = true;
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                    context.RequestAborted, stopping, app.Lifetime.ApplicationStopping);
                // The linked token fires on client abort, the caller's stopping token, host
                // shutdown or after 45 seconds, whichever comes first.
                deadline.CancelAfter(TimeSpan.FromSeconds(45));
                var evidence = await inspector.InspectAsync(selection, deadline.Token);
                evidence.Validate(selection.Scope, selection.Request);
                // The inspector must return the same selection and no ReferenceId; otherwise the
                // ArgumentException yields 400 while recorded is still true, so finally logs
                // "failed".
                if (evidence.Selection != selection || evidence.ReferenceId is not null)
                    throw new ArgumentException("The browser inspection selection changed.");
                Record(selection.Scope, "outcome", "succeeded", 0, "source-inspection");
                // Cleared only after the success outcome is stored, so finally does not add a
                // second, failed outcome.
                recorded = false;
                return Results.Json(new WorkspaceSourceInspectionResponse(
                    selection.Scope, selection.Request, null, evidence, null, null));
            }
            catch (WorkspaceSourceInspectionException ex) when (selection is not null)
            {
                // An inspection error becomes a normal JSON response carrying its code and
                // message, not an HTTP error; recorded is still true, so finally also records
                // "failed".
                var response = new WorkspaceSourceInspectionResponse(
                    selection.Scope, selection.Request, null, null, ex.Code, ex.Message);
                response.Validate(selection.Scope, selection.Request, true);
                return Results.Json(response);
            }
            catch (Exception ex) when (Invalid(ex)) { return Results.StatusCode(StatusCodes.Status400BadRequest); }
            catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status408RequestTimeout); }
            catch { return Results.StatusCode(StatusCodes.Status503ServiceUnavailable); }
            finally
            {
                // Any exit after the intent but before the success outcome records "failed",
                // whether it returns 400, 408, 503 or an inspection-error body.
                if (recorded && selection is not null)
                {
                    try { Record(selection.Scope, "outcome", "failed", 0, "source-inspection"); }
                    catch { /* the kill-switch already protects later work */ }
                }
            }
        });
        app.MapPost("/api/studio-draft-tests/run", async (HttpContext context) =>
        {
            if (Volatile.Read(ref suspended) != 0) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            // A zero timeout never waits: when all four slots are taken it returns false at once.
            // This happens before try, so finally never releases a slot that was not acquired.
            if (!await slots.WaitAsync(0, context.RequestAborted)) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
            WorkspaceDraftTestSnapshot? snapshot = null;
            try
            {
                // This limit equals Kestrel's MaxRequestBodySize.
                snapshot = await ReadAsync<WorkspaceDraftTestSnapshot>(context, 32 * 1024 * 1024);
                if (snapshot.Scope is null || !options.Scopes.Contains(snapshot.Scope)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                snapshot.Validate();
                // If this insert throws, the catch-all calls RecordQuietly, whose own failure is
                // swallowed; suspended is already 1.
                Record(snapshot.Scope, "intent", "requested", 0);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                    context.RequestAborted, stopping, app.Lifetime.ApplicationStopping);
                deadline.CancelAfter(ExecutionTimeout);
                var execution = await executor.ExecuteAsync(snapshot, deadline.Token);
                execution.Validate(snapshot.Request);
                // Record marks the entry as an error only for the states "failed" and "timed-out";
                // the count is 0 when the execution has no output.
                Record(snapshot.Scope, "outcome", execution.State, execution.Output?.AvailableItemCount ?? 0);
                // The response pairs the submitted snapshot's SnapshotSha256 with the execution
                // result.
                return Results.Json(new WorkspaceDraftTestExecutionResponse(snapshot.SnapshotSha256, execution));
            }
            catch (Exception ex) when (Invalid(ex))
            {
                // Malformed or out-of-contract input found before the intent write leaves no audit
                // entry.
                return Results.StatusCode(StatusCodes.Status400BadRequest);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including the three-minute deadline, is logged as "cancelled",
                // which Record does not mark as an error.
                if (snapshot is not null) RecordQuietly(snapshot.Scope, "cancelled");
                return Results.StatusCode(StatusCodes.Status408RequestTimeout);
            }
            catch
            {
                if (snapshot is not null) RecordQuietly(snapshot.Scope, "failed");
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
            finally { slots.Release(); }
        });

        // Writes one audit entry synchronously. On failure it flips the kill-switch and rethrows,
        // so callers see the failure and the intent/outcome bookkeeping stays consistent.
        void Record(WorkspaceAuthoringScope scope, string kind, string state, int count, string operation = "draft-test")
        {
            try
            {
                audit.Insert(new McpAuditEntry
                {
                    Timestamp = DateTime.UtcNow,
                    ToolName = "Studio:" + operation,
                    Source = "studioDevelopment",
                    RemoteOpsMethod = "studio." + operation + ".execute",
                    RemoteOpsDomain = "workspace-authoring",
                    RemoteOpsKind = kind,
                    RemoteOpsRisk = "high",
                    RemoteOpsEffectsJson = operation == "source-inspection"
                        ? "[\"browser.navigate\",\"network.read\"]"
                        : "[\"script.execute\",\"network.read\"]",
                    Parameters = JsonSerializer.Serialize(new { tenant = scope.TenantId, workspace = scope.WorkspaceId }),
                    Result = JsonSerializer.Serialize(new { state, count }),
                    IsError = state is "failed" or "timed-out",
                    SessionId = "studio-development",
                    HostMode = "development"
                });
            }
            catch
            {
                // Fail closed: future development runs cannot continue once we cannot prove
                // their outcome. This does not affect a running executor or a stored draft.
                Interlocked.Exchange(ref suspended, 1);
                throw;
            }
        }

        // Used only by the run endpoint's error paths, where a failing audit must not replace the
        // HTTP status already chosen.
        void RecordQuietly(WorkspaceAuthoringScope scope, string state)
        {
            try { Record(scope, "outcome", state, 0); }
            catch { /* the kill-switch already protects later work */ }
        }

        // If startup throws, the app is disposed and the certificate is disposed here directly
        // instead of through the ApplicationStopped callback.
        try
        {
            await app.StartAsync(stopping);
            return app;
        }
        catch
        {
            await app.DisposeAsync();
            certificate?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Exceptions that mean a bad request and map to 400; every other exception falls through to
    /// the endpoint's later catch clauses.
    /// </summary>
    private static bool Invalid(Exception ex) =>
        ex is JsonException or ArgumentException or WorkspaceAuthoringContractException
            or WorkspaceRevisionContractException or BadHttpRequestException;

    private static async Task<T> ReadAsync<T>(HttpContext context, int limit)
    {
        // Parameters are dropped and the comparison is exact: "application/json; charset=utf-8"
        // passes, while "Application/JSON" or a missing content type fails.
        var media = context.Request.ContentType?.Split(';')[0].Trim();
        // A request without Content-Length passes this check, so the read loop below still
        // enforces the limit.
        if (media != "application/json" || context.Request.ContentLength > limit)
            throw new ArgumentException("Expected bounded JSON.");
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var read = await context.Request.Body.ReadAsync(chunk, context.RequestAborted);
            if (read == 0) break;
            // Checked before writing, so the buffer never exceeds the limit: with a 4096 limit,
            // 4000 bytes buffered plus 200 more read throws.
            if (buffer.Length + read > limit) throw new ArgumentException("Request too large.");
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer avoids a copy, and the span stops at Length because the underlying array can
        // be longer; a body of JSON null deserializes to null and becomes 400.
        return JsonSerializer.Deserialize<T>(new ReadOnlySpan<byte>(buffer.GetBuffer(), 0, checked((int)buffer.Length)), JsonOptions)
            ?? throw new ArgumentException("Missing request.");
    }
}
