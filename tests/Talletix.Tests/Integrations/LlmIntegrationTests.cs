/*
 * Runs OllamaClientWrapper against a test server whose model answers with the prompt's word count
 * and its words reversed, checking pull progress, model listing and lookup, whole and streamed
 * generation, and the RequestCompleted report on success and failure. Each test instance pulls its
 * own uniquely named model, so tests do not share models.
 */
using Talletix.Scripting;
using Talletix.Scripting.Ollama;
using Xunit;

namespace Talletix.Tests.Integrations;

/// <summary>
/// OllamaClientWrapper against the Ollama stand-in, whose model answers with the prompt's word
/// count and its words reversed.
/// </summary>
public sealed class LlmIntegrationTests : IDisposable
{
    private readonly OllamaClientWrapper _llm = new(IntegrationServers.Ollama);
    /// <summary>
    /// For example "tiny" plus 12 hex digits, tagged ":latest".
    /// </summary>
    private readonly string _model = IntegrationServers.Unique("tiny") + ":latest";

    /// <summary>
    /// Fails at once with the start script's name when no server listens.
    /// </summary>
    public LlmIntegrationTests() => IntegrationServers.Require("Ollama", new Uri(IntegrationServers.Ollama));

    public void Dispose() => _llm.Dispose();

    [Fact]
    public async Task PullModel_ReportsProgressUpToComplete()
    {
        var progress = new List<LlmModelPullProgress>();

        // progress.Add collects every report in arrival order, so the last item is the final
        // status.
        await _llm.PullModelAsync(_model, progress.Add);

        Assert.Equal("success", progress[^1].Status);
        // At least one report has a known total, matching completed bytes and 100 percent.
        Assert.Contains(progress, p => p.Total > 0 && p.Completed == p.Total && p.PercentComplete == 100);
    }

    [Fact]
    public async Task GetInstalledModels_ListsAPulledModel_AndGetModelMatchesWithoutTag()
    {
        await _llm.PullModelAsync(_model);

        var models = await _llm.GetInstalledModelsAsync();

        Assert.Contains(models, m => m.Name == _model && m.Size > 0 && m.Digest.StartsWith("sha256:"));
        // Looking up the name without its tag still finds the model and returns the full tagged
        // name.
        Assert.Equal(_model, (await _llm.GetModelAsync(_model.Split(':')[0]))?.Name);
    }

    [Fact]
    public async Task Generate_ReturnsTheWholeAnswer_AndReportsTheRequest()
    {
        await _llm.PullModelAsync(_model);
        var reports = new List<LlmRequestInfo>();
        // Subscribed after the pull, so reports[0] comes from the non-streamed generate call
        // below.
        _llm.RequestCompleted += (_, info) => reports.Add(info);

        var answer = await _llm.GenerateAsync(_model, "red green blue", "tests");
        // The streamed chunks joined together must equal the whole answer.
        var streamed = string.Concat(await _llm.GenerateStreamAsync(_model, "red green blue").ToListAsync());

        // Three words in the prompt, listed in reverse order.
        Assert.Equal("3 words: blue green red", answer);
        Assert.Equal(answer, streamed);
        Assert.Equal(("tests", true, "3 words: blue green red"), (reports[0].Source, reports[0].Success, reports[0].Response));
    }

    [Fact]
    public async Task Generate_WithAMissingModel_ThrowsAndReportsTheFailure()
    {
        LlmRequestInfo? report = null;
        _llm.RequestCompleted += (_, info) => report = info;

        // The model was never pulled, so the request fails with HttpRequestException or a subtype.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => _llm.GenerateAsync(IntegrationServers.Unique("absent"), "hi"));

        // The event still fires, with Success false and an error.
        Assert.False(report!.Success);
        Assert.NotNull(report.Error);
    }

    [Fact]
    public async Task GenerateStream_WithAMissingModel_ReportsTheFailure()
    {
        LlmRequestInfo? report = null;
        _llm.RequestCompleted += (_, info) => report = info;

        // A stream fails only while enumerated, so ToListAsync runs inside the lambda; any
        // exception type passes.
        await Assert.ThrowsAnyAsync<Exception>(async () => await _llm.GenerateStreamAsync(IntegrationServers.Unique("absent"), "hi").ToListAsync());

        Assert.False(report!.Success);
        Assert.NotNull(report.Error);
    }
}
