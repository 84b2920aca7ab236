/*
 * Exercises the streaming chat-completions transport against an OpenAI-compatible stub and against
 * a canned stream. As the assertions show, the stub replies with the user message's words in
 * reverse order, cut to the output budget, and emits a tool call when asked. The transport joins
 * the streamed deltas into text, tool calls and cost, maps gateway refusals to error codes, caps
 * the response body size and reads usage from a chunk that has no choices.
 */
using System.Text.Json;
using Talletix.Stubs.OpenAiCompatible;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.Http;
using Xunit;

namespace Talletix.Tests.Authoring;

public sealed class WorkspaceInferenceTransportTests
{
    /// <summary>
    /// The stub fills the string text argument with the user message, which the first test reads
    /// back.
    /// </summary>
    private static readonly WorkspaceInferenceTool EditTool = new("edit_file", "Replace one draft file.",
        JsonDocument.Parse("{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"}}}").RootElement);

    [Fact]
    public async Task Complete_AssemblesStreamedTextToolCallsAndCost()
    {
        await using var server = await OpenAiCompatibleServer.StartAsync("gateway-key", "studio-model");
        // Counts the first-delta callback, which must fire once per completion, not once per
        // streamed delta.
        var firstDeltas = 0;
        var completion = await new WorkspaceInferenceHttpTransport().CompleteAsync(
            new WorkspaceInferenceGateway(server.ChatCompletionsUri), new WorkspaceInferenceModel("studio-model"), "gateway-key",
            [new("system", "You edit drafts."), new("user", "please call edit_file now")], [EditTool], 16,
            () => firstDeltas++, CancellationToken.None);

        // Four words reversed, well inside the output budget of 16.
        Assert.Equal("now edit_file call please", completion.Text);
        Assert.Equal(1, firstDeltas);
        var call = Assert.Single(completion.ToolCalls);
        Assert.Equal(("call_0", "edit_file"), (call.Id, call.Name));
        Assert.Equal("please call edit_file now", JsonDocument.Parse(call.Arguments).RootElement.GetProperty("text").GetString());
        // 3 + 4 prompt words and 4 completion words at 0.0001 each.
        Assert.Equal(0.0011m, completion.Cost);
    }

    [Fact]
    public async Task Complete_RespectsTheOutputBudget()
    {
        await using var server = await OpenAiCompatibleServer.StartAsync("gateway-key", "studio-model");
        var completion = await new WorkspaceInferenceHttpTransport().CompleteAsync(
            new WorkspaceInferenceGateway(server.ChatCompletionsUri), new WorkspaceInferenceModel("studio-model"), "gateway-key",
            [new("user", "one two three four")], [], 2, null, CancellationToken.None);

        // An output budget of 2 keeps only the first two reversed words.
        Assert.Equal("four three", completion.Text);
        Assert.Empty(completion.ToolCalls);
    }

    [Theory]
    [InlineData("wrong-key", "studio-model", "inference-authentication")]
    [InlineData("gateway-key", "unknown-model", "inference-model")]
    public async Task Complete_MapsGatewayRefusals(string credential, string model, string code)
    {
        await using var server = await OpenAiCompatibleServer.StartAsync("gateway-key", "studio-model");
        var error = await Assert.ThrowsAsync<WorkspaceInferenceException>(() => new WorkspaceInferenceHttpTransport().CompleteAsync(
            new WorkspaceInferenceGateway(server.ChatCompletionsUri), new WorkspaceInferenceModel(model), credential,
            [new("user", "hello")], [], 8, null, CancellationToken.None));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task ReadLines_RejectsABodyOverOneMebibyte()
    {
        // One byte past 1 MiB of zeros, with no line break in it.
        var body = new MemoryStream(new byte[1024 * 1024 + 1]);
        await Assert.ThrowsAsync<WorkspaceInferenceException>(async () =>
        {
            // The reader is an async iterator, so the limit only trips while the loop pulls lines
            // from it.
            await foreach (var _ in WorkspaceInferenceHttpTransport.ReadLinesAsync(body, CancellationToken.None)) { }
        });
    }

    [Fact]
    public async Task Complete_ReadsUsageFromAChunkWithoutChoices()
    {
        // The usage sits in a chunk whose choices array is empty, and the cost of 0.0003 must
        // still be read from there.
        const string body = "data: {\"choices\":[{\"index\":0,\"delta\":{\"content\":\"hello\"}}]}\n\n"
            + "data: {\"choices\":[],\"usage\":{\"prompt_tokens\":2,\"completion_tokens\":1,\"cost\":0.0003}}\n\n"
            + "data: [DONE]\n\n";
        // The transport takes a client factory, so this handler answers every request with the
        // canned body and no real gateway is contacted.
        using var client = new HttpClient(new StreamHandler(body));
        var completion = await new WorkspaceInferenceHttpTransport(() => client).CompleteAsync(
            new WorkspaceInferenceGateway(new Uri("https://gateway.test/v1/chat/completions")), new WorkspaceInferenceModel("studio-model"), "gateway-key",
            [new("user", "hello")], [], 8, null, CancellationToken.None);

        Assert.Equal(("hello", 0.0003m), (completion.Text, completion.Cost));
    }

    private sealed class StreamHandler(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body, System.Text.Encoding.UTF8, "text/event-stream") });
    }
}
