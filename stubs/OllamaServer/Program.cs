// Stands in for an Ollama server for the integration tests: the REST calls OllamaSharp makes for
// OllamaClientWrapper (GET / liveness, /api/tags, /api/pull streaming progress, /api/generate
// streamed or whole, /api/chat whole, /api/delete). Models are kept in memory: a pull installs one,
// and generation needs an installed model. The "model" answers by a fixed rule on the prompt (for
// chat, the last user message): it counts the prompt's words and repeats the prompt back reversed
// word by word, so answers are computed from the request.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 11434;
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();
var models = new ConcurrentDictionary<string, (long Size, string Digest, DateTime ModifiedAt)>();

app.MapGet("/", () => "Ollama is running");

app.MapGet("/api/tags", () => new JsonObject
{
    ["models"] = new JsonArray(models.OrderBy(m => m.Key).Select(m => (JsonNode)new JsonObject
    {
        ["name"] = m.Key, ["model"] = m.Key, ["modified_at"] = m.Value.ModifiedAt.ToString("o"),
        ["size"] = m.Value.Size, ["digest"] = m.Value.Digest,
        ["details"] = new JsonObject { ["format"] = "gguf", ["family"] = "standin", ["parameter_size"] = "1M", ["quantization_level"] = "Q4_0" }
    }).ToArray())
});

// Streams NDJSON progress; the layer size is derived from the model name.
app.MapPost("/api/pull", async (HttpContext context) =>
{
    var body = await Body(context.Request);
    var name = Normalize(body["model"]?.GetValue<string>() ?? body["name"]?.GetValue<string>() ?? "");
    if (name.Length == 0)
    {
        context.Response.StatusCode = 400;
        await context.Response.WriteAsJsonAsync(new { error = "model is required" });
        return;
    }
    var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
    long total = 1024 * (name.Length + 1);
    context.Response.ContentType = "application/x-ndjson";
    await Line(context, new JsonObject { ["status"] = "pulling manifest" });
    for (long done = 0; done <= total; done += total / 4)
        await Line(context, new JsonObject { ["status"] = $"pulling {digest[7..19]}", ["digest"] = digest, ["total"] = total, ["completed"] = done });
    models[name] = (total, digest, DateTime.UtcNow);
    await Line(context, new JsonObject { ["status"] = "verifying sha256 digest" });
    await Line(context, new JsonObject { ["status"] = "success" });
});

app.MapPost("/api/generate", async (HttpContext context) =>
{
    var body = await Body(context.Request);
    if (await InstalledModel(context, body) is not { } model) return;
    var prompt = body["prompt"]?.GetValue<string>() ?? "";
    var words = prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var images = body["images"] is JsonArray array ? array.Count : 0;
    var answer = $"{words.Length} words{(images > 0 ? $", {images} image(s)" : "")}: {string.Join(' ', words.Reverse())}";
    var pieces = answer.Split(' ').Select((w, i) => i == 0 ? w : " " + w).ToList();
    var stream = body["stream"]?.GetValue<bool>() ?? true;
    context.Response.ContentType = stream ? "application/x-ndjson" : "application/json";
    JsonObject Chunk(string text, bool done) => new()
    {
        ["model"] = model, ["created_at"] = DateTime.UtcNow.ToString("o"), ["response"] = text, ["done"] = done,
        ["done_reason"] = done ? "stop" : null, ["prompt_eval_count"] = done ? words.Length : null, ["eval_count"] = done ? pieces.Count : null
    };
    if (!stream)
    {
        await Line(context, Chunk(answer, true));
        return;
    }
    foreach (var piece in pieces)
        await Line(context, Chunk(piece, false));
    await Line(context, Chunk("", true));
});

// One chat turn, answered whole (the wrapper sends stream false).
app.MapPost("/api/chat", async (HttpContext context) =>
{
    var body = await Body(context.Request);
    if (await InstalledModel(context, body) is not { } model) return;
    var prompt = (body["messages"] as JsonArray)?.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? "";
    var words = prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var answer = $"{words.Length} words: {string.Join(' ', words.Reverse())}";
    context.Response.ContentType = "application/json";
    await Line(context, new JsonObject
    {
        ["model"] = model, ["created_at"] = DateTime.UtcNow.ToString("o"),
        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
        ["done"] = true, ["done_reason"] = "stop", ["prompt_eval_count"] = words.Length, ["eval_count"] = answer.Split(' ').Length
    });
});

app.MapDelete("/api/delete", async (HttpRequest request) =>
{
    var body = await Body(request);
    var name = Normalize(body["model"]?.GetValue<string>() ?? body["name"]?.GetValue<string>() ?? "");
    return models.TryRemove(name, out _) ? Results.Ok() : Results.Json(new { error = $"model '{name}' not found" }, statusCode: 404);
});

app.Run();

// The request's model when it is pulled; otherwise a 404 is written and null returned.
async Task<string?> InstalledModel(HttpContext context, JsonObject body)
{
    var model = Normalize(body["model"]?.GetValue<string>() ?? "");
    if (models.ContainsKey(model)) return model;
    context.Response.StatusCode = 404;
    await context.Response.WriteAsJsonAsync(new { error = $"model '{model}' not found, try pulling it first" });
    return null;
}

// "llama3" and "llama3:latest" name the same model.
static string Normalize(string name) => name.Length == 0 || name.Contains(':') ? name : name + ":latest";

static async Task<JsonObject> Body(HttpRequest request)
    => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject();

static async Task Line(HttpContext context, JsonObject line)
{
    await context.Response.WriteAsync(line.ToJsonString() + "\n");
    await context.Response.Body.FlushAsync();
}
