// Stand-in for an OpenAI-compatible inference gateway: POST /v1/chat/completions with
// "stream": true answers as server-sent events. The answer is computed from the request: the last
// user message's words in reverse order (at most max_tokens words), plus a call of any offered
// tool whose name the message mentions, then usage and [DONE].
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Talletix.Stubs.OpenAiCompatible;

public sealed class OpenAiCompatibleServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private OpenAiCompatibleServer(WebApplication app, Uri baseUri) => (_app, BaseUri) = (app, baseUri);

    public Uri BaseUri { get; }
    public Uri ChatCompletionsUri => new(BaseUri, "v1/chat/completions");

    /// <summary>Starts on 127.0.0.1 with a free port; only apiKey is accepted and only the given models exist.</summary>
    public static async Task<OpenAiCompatibleServer> StartAsync(string apiKey, params string[] models)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapPost("/v1/chat/completions", (HttpContext context) => CompleteAsync(context, apiKey, models));
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new OpenAiCompatibleServer(app, new Uri(address.TrimEnd('/') + "/"));
    }

    private static async Task CompleteAsync(HttpContext context, string apiKey, string[] models)
    {
        if (context.Request.Headers.Authorization.ToString() != "Bearer " + apiKey)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        var request = await JsonNode.ParseAsync(context.Request.Body);
        var model = (string?)request?["model"];
        // Only streaming requests are served: the real chat completions API also answers stream
        // false with one JSON body, which gives 400 here, and the error replies here carry no JSON
        // error body.
        if (request?["stream"]?.GetValue<bool>() != true || request["messages"] is not JsonArray messages)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        if (!models.Contains(model))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        var maxTokens = (int?)request["max_tokens"] ?? int.MaxValue;
        var last = messages.LastOrDefault(message => (string?)message?["role"] == "user");
        var text = (string?)last?["content"] ?? "";
        // Tokens are counted as space-separated words here, not by a tokenizer, so max_tokens
        // limits words.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Reverse().Take(maxTokens).ToArray();
        var promptTokens = messages.Sum(message => ((string?)message?["content"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

        context.Response.ContentType = "text/event-stream";
        for (var i = 0; i < words.Length; i++)
            await SendAsync(context, new JsonObject { ["content"] = (i == 0 ? "" : " ") + words[i] });
        var tool = (request["tools"] as JsonArray)?.Select(item => (string?)item?["function"]?["name"])
            .FirstOrDefault(name => !string.IsNullOrEmpty(name) && text.Contains(name, StringComparison.Ordinal));
        if (tool is not null)
        {
            // Arguments arrive in two fragments, as real gateways split them.
            var arguments = new JsonObject { ["text"] = text }.ToJsonString();
            var half = arguments.Length / 2;
            await SendAsync(context, new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
                { ["index"] = 0, ["id"] = "call_0", ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = arguments[..half] } }) });
            await SendAsync(context, new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
                { ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = arguments[half..] } }) });
        }
        var usage = new JsonObject
        {
            ["prompt_tokens"] = promptTokens,
            ["completion_tokens"] = words.Length,
            ["cost"] = (promptTokens + words.Length) * 0.0001m
        };
        await SendAsync(context, new JsonObject(), usage);
        await context.Response.WriteAsync("data: [DONE]\n\n");
    }

    private static async Task SendAsync(HttpContext context, JsonObject delta, JsonObject? usage = null)
    {
        // These chunks carry no id, created, model or finish_reason, unlike the chunks of the real
        // API.
        var chunk = new JsonObject
        {
            ["object"] = "chat.completion.chunk",
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta }),
            ["usage"] = usage
        };
        await context.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
        await context.Response.Body.FlushAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
