/*
 * Plugs an MCP server into the hosted web API. It shares the app's audit, tool-approval and
 * domain-whitelist singletons with the web host, sets up the HTTP/SSE transport with named tools
 * and resources, and wraps every tool call in three filters. One filter may refuse
 * Navigate/CreateTab calls to domains that are not whitelisted, one asks for approval of the call,
 * and one records the call through the audit service. A refusal returns an error result without
 * calling next, so the tool does not run. The MCP endpoints are mapped only when a stored setting
 * enables them, and at startup the module opens a fresh audit session, prunes old entries and
 * clears session-scoped trust.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;

namespace Talletix.Mcp;

internal sealed class McpHostedApiWebHostModule : IHostedApiWebHostModule
{
    /// <summary>
    /// Fills the web host's own service collection, while appServices is the app's container; all
    /// three services must already be registered there, or GetRequiredService throws.
    /// </summary>
    public void ConfigureServices(IServiceCollection services, System.IServiceProvider appServices, TalletixLaunchOptions launchOptions)
    {
        // Registering the resolved instances, rather than the types, makes the web host hand out
        // the very objects the app uses, so approval, trust and audit state stay shared between
        // both containers.
        services.AddSingleton(appServices.GetRequiredService<McpAuditService>());
        services.AddSingleton(appServices.GetRequiredService<McpToolApprovalService>());
        services.AddSingleton(appServices.GetRequiredService<DomainWhitelistService>());

        services.AddMcpServer()
            // The /sse endpoint the MCP setup wizard gives clients needs sessions; the SDK maps it
            // only when legacy SSE is switched on.
            .WithHttpTransport(options =>
            {
                options.Stateless = false;
                options.EnableLegacySse = true;
            })
            // The tool and resource classes are named rather than scanned for: scanning reads every
            // type of this assembly, and its WPF types do not load where WPF is absent.
            .WithTools([typeof(Tools.BrowserMcpTools), typeof(Tools.WorkflowLedgerMcpTools)])
            .WithResources<Resources.ApiResources>()
            .WithRequestFilters(filters =>
            {
                // Domain check: it only acts when the whitelist can be resolved and is enabled;
                // otherwise the call goes straight on.
                filters.AddCallToolFilter(next => async (context, cancellationToken) =>
                {
                    var request = context.Params;
                    if (request is null)
                        return await next(context, cancellationToken);

                    var whitelist = context.Services?.GetService<DomainWhitelistService>();
                    if (whitelist is not null && whitelist.IsEnabled)
                    {
                        var toolName = request.Name;
                        // Only these two tool names carry a target url; every other tool skips the
                        // domain check.
                        if (toolName is "Navigate" or "CreateTab")
                        {
                            string? url = null;
                            // A missing arguments map or url key leaves url null, and a null or
                            // empty url is never checked, so such calls pass this filter.
                            if (request.Arguments != null && request.Arguments.TryGetValue("url", out var urlElement))
                                url = urlElement.GetString();

                            if (!string.IsNullOrEmpty(url) && !whitelist.IsDomainAllowed(url))
                            {
                                var approval = await whitelist.RequestDomainApprovalAsync(url, toolName ?? "Unknown", cancellationToken);
                                // Only an explicit Block stops the call. Any other result lets
                                // it continue to the approval filter.
                                if (approval == DomainApprovalResult.Block)
                                {
                                    // ExtractDomain may return null, in which case the whole url
                                    // is used in both the audit record and the error text.
                                    var domain = DomainWhitelistService.ExtractDomain(url) ?? url;
                                    var audit = context.Services?.GetService<McpAuditService>();
                                    if (audit is not null)
                                    {
                                        var (userAgent, connectionId) = ExtractHttpMetadata(context.Services);
                                        audit.RecordDomainBlock(toolName ?? "Unknown", url, domain, audit.SessionId, userAgent, connectionId);
                                    }

                                    // Returning here without calling next means neither the later
                                    // filters nor the tool run, and IsError tells the client that
                                    // the call failed.
                                    return new CallToolResult
                                    {
                                        IsError = true,
                                        Content = new List<ContentBlock>
                                        {
                                            new TextContentBlock { Text = "Navigation to domain '" + domain + "' was blocked by domain whitelist policy." }
                                        }
                                    };
                                }
                            }
                        }
                    }

                    return await next(context, cancellationToken);
                });

                // Approval check: with no approval service registered, the call is let through
                // without asking.
                filters.AddCallToolFilter(next => async (context, cancellationToken) =>
                {
                    var request = context.Params;
                    if (request is null)
                        return await next(context, cancellationToken);

                    var approvalService = context.Services?.GetService<McpToolApprovalService>();
                    if (approvalService != null)
                    {
                        // The arguments are rendered once and reused for the approval request and
                        // the denial audit record, so both show the same text.
                        var argumentsJson = SerializeArguments(request.Arguments);
                        var whitelist = context.Services?.GetService<DomainWhitelistService>();
                        // The raw arguments and the whitelist are passed along too, and a null
                        // tool name is reported as "Unknown".
                        var approved = await approvalService.RequestApprovalAsync(request.Name ?? "Unknown", argumentsJson, request.Arguments, whitelist, cancellationToken);
                        if (!approved)
                        {
                            var audit = context.Services?.GetService<McpAuditService>();
                            var (userAgent, connectionId) = ExtractHttpMetadata(context.Services);
                            // The denial is logged only when an audit service exists; the
                            // null-conditional call skips it otherwise.
                            audit?.RecordDeniedCall(request.Name ?? "Unknown", argumentsJson, audit.SessionId, userAgent, connectionId);
                            return new CallToolResult
                            {
                                IsError = true,
                                Content = new List<ContentBlock>
                                {
                                    new TextContentBlock { Text = "Tool call denied by user." }
                                }
                            };
                        }
                    }

                    return await next(context, cancellationToken);
                });

                // Audit wrapper: it hands RecordToolCallAsync a delegate that runs the rest of the
                // pipeline and returns whatever result that call gives back.
                filters.AddCallToolFilter(next => async (context, cancellationToken) =>
                {
                    var audit = context.Services?.GetService<McpAuditService>();
                    if (audit is null)
                        return await next(context, cancellationToken);

                    var request = context.Params;
                    if (request is null)
                        return await next(context, cancellationToken);

                    var (userAgent, connectionId) = ExtractHttpMetadata(context.Services);
                    return await audit.RecordToolCallAsync(request, () => next(context, cancellationToken), userAgent, connectionId);
                });
            });
    }

    public void MapEndpoints(WebApplication app)
    {
        // The setting is read when the endpoints are mapped and defaults to false, so without it
        // no MCP route exists even though the server services were added.
        if (app.Services.GetRequiredService<IAppSettingsRepository>().Get<bool>("McpServerEnabled", false))
            app.MapMcp();
    }

    /// <summary>
    /// Each start begins a new audit session and drops per-session trust for tools and domains, so
    /// approvals granted in an earlier run do not carry over.
    /// </summary>
    public void OnStarted(System.IServiceProvider appServices, IConsoleLogger logger)
    {
        var audit = appServices.GetRequiredService<McpAuditService>();
        audit.ResetSession();
        // PruneOldEntries returns how many entries it removed, and nothing is logged when that
        // count is zero.
        int pruned = audit.PruneOldEntries();
        if (pruned > 0)
            logger.Log("INFO", $"Pruned {pruned} audit entries older than retention policy");

        appServices.GetRequiredService<McpToolApprovalService>().ClearSessionTrust();
        appServices.GetRequiredService<DomainWhitelistService>().ClearSessionDomains();
    }

    /// <summary>
    /// Reads the current request through IHttpContextAccessor. With no accessor or no active
    /// HttpContext, both values are null, and an empty User-Agent header or connection id is also
    /// turned into null, so callers never receive empty strings.
    /// </summary>
    private static (string? UserAgent, string? ConnectionId) ExtractHttpMetadata(System.IServiceProvider? services)
    {
        var accessor = services?.GetService<IHttpContextAccessor>();
        var httpContext = accessor?.HttpContext;
        if (httpContext is null)
            return (null, null);

        string userAgent = httpContext.Request.Headers.UserAgent.ToString();
        string connectionId = httpContext.Connection.Id;
        return (string.IsNullOrEmpty(userAgent) ? null : userAgent, string.IsNullOrEmpty(connectionId) ? null : connectionId);
    }

    /// <summary>
    /// A null or empty argument map yields the literal "{}" without serializing, so a call with no
    /// arguments shows {} in prompts and audit records; any other map is written as indented JSON.
    /// </summary>
    private static string SerializeArguments(IDictionary<string, JsonElement>? arguments)
    {
        if (arguments == null || arguments.Count == 0)
            return "{}";
        return JsonSerializer.Serialize(arguments, new JsonSerializerOptions { WriteIndented = true });
    }
}
