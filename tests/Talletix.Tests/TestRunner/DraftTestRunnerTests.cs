using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Talletix.Data;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.TestRunner;
using Xunit;

namespace Talletix.Tests.TestRunner;

public sealed class DraftTestRunnerTests
{
    private const string Token = "draft-runner-token-0123456789-abcdefghijklmnopqrstuvwxyz";

    /// <summary>The runner as Program starts it: options read from a config file, a token file, plain HTTP on 127.0.0.1.</summary>
    private sealed class Runner : IAsyncDisposable
    {
        public required string Root { get; init; }
        public required WebApplication App { get; init; }
        public required HttpClient Client { get; init; }
        public required AuditSqliteDatabase AuditDatabase { get; init; }
        public required McpAuditRepository Audit { get; init; }

        public static async Task<Runner> StartAsync()
        {
            var root = Directory.CreateTempSubdirectory("talletix-runner-").FullName;
            var config = WriteConfig(root, "http://127.0.0.1:0/");
            var options = DraftTestRunnerOptions.Read(config);
            var database = new AuditSqliteDatabase(Path.Combine(options.DataDirectory, "mcp-audit.sqlite"));
            var audit = new McpAuditRepository(database);
            // No route tested here reaches the executor; the run job needs DraftTestExecutor from the
            // Node registration, which is not yet in the build.
            var app = await DraftTestHttpHost.StartAsync(options, null!, audit);
            var client = new HttpClient { BaseAddress = new Uri(app.Urls.First().TrimEnd('/') + "/") };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            return new Runner { Root = root, App = app, Client = client, AuditDatabase = database, Audit = audit };
        }

        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            await App.DisposeAsync();
            AuditDatabase.Dispose();
            Directory.Delete(Root, true);
        }
    }

    private static string WriteConfig(string root, string listenUrl)
    {
        var tokenFile = Path.Combine(root, "token.txt");
        File.WriteAllText(tokenFile, Token + "\n");
        var config = Path.Combine(root, "runner.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new
        {
            enableDevelopmentDraftExecution = true,
            listenUrl,
            tokenFile,
            dataDirectory = Path.Combine(root, "data"),
            scopes = new[] { new { tenantId = "tenant-a", workspaceId = "shop" } }
        }));
        return config;
    }

    private static readonly WorkspaceAuthoringScope Scope = new("tenant-a", "shop");

    [Fact]
    public async Task Availability_AnswersForAConfiguredWorkspaceOnly()
    {
        await using var runner = await Runner.StartAsync();
        var response = await runner.Client.PostAsJsonAsync("api/studio-draft-tests/availability", Scope);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("no-store", response.Headers.CacheControl?.ToString());
        var availability = await response.Content.ReadFromJsonAsync<WorkspaceDraftTestAvailability>();
        Assert.True(availability!.Connected && availability.Enabled);
        Assert.Equal(["api", "browser"], availability.ExecutionFamilies);

        var other = await runner.Client.PostAsJsonAsync("api/studio-draft-tests/availability", new WorkspaceAuthoringScope("tenant-a", "other"));
        Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);
    }

    [Fact]
    public async Task AuthoringReference_ListsWhatTheRunnerAccepts()
    {
        await using var runner = await Runner.StartAsync();
        var response = await runner.Client.PostAsJsonAsync("api/studio-draft-tests/authoring-reference", Scope);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var reference = await response.Content.ReadFromJsonAsync<DraftAuthoringReference>();
        Assert.Equal(Scope, reference!.Scope);
        Assert.Equal(["quick", "coverage"], reference.Modes);
        Assert.Contains("script-module", reference.FileKinds);
        Assert.Equal(WorkspaceDraftTestSnapshot.MaximumFiles, reference.MaximumFiles);

        var text = new StringContent("""{"tenantId":"tenant-a","workspaceId":"shop"}""", System.Text.Encoding.UTF8, "text/plain");
        Assert.Equal(HttpStatusCode.BadRequest, (await runner.Client.PostAsync("api/studio-draft-tests/authoring-reference", text)).StatusCode);
    }

    [Fact]
    public async Task BearerToken_AbsentWrongOrInTheQueryIsRefused()
    {
        await using var runner = await Runner.StartAsync();
        using var anonymous = new HttpClient { BaseAddress = runner.Client.BaseAddress };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("api/studio-draft-tests/availability", Scope)).StatusCode);

        anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token[..^1] + "X");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("api/studio-draft-tests/availability", Scope)).StatusCode);

        // Even with the right header, a query string is refused before anything else.
        var query = await runner.Client.PostAsJsonAsync("api/studio-draft-tests/availability?access_token=" + Token, Scope);
        Assert.Equal(HttpStatusCode.Unauthorized, query.StatusCode);
    }

    [Fact]
    public void OptionsFile_ValidIsReadAndPlainHttpOffLoopbackIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("talletix-runner-").FullName;
        try
        {
            var options = DraftTestRunnerOptions.Read(WriteConfig(root, "http://127.0.0.1:8790/"));
            Assert.Equal([Scope], options.Scopes);
            Assert.Equal(Token, System.Text.Encoding.ASCII.GetString(options.ReadToken()));

            Assert.Throws<ArgumentException>(() => DraftTestRunnerOptions.Read(WriteConfig(root, "http://studio.example.com:8790/")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task AuditFailure_SuspendsRunsUntilRestart()
    {
        await using var runner = await Runner.StartAsync();
        var snapshot = Snapshot();
        runner.AuditDatabase.Dispose();
        var run = await runner.Client.PostAsJsonAsync("api/studio-draft-tests/run", snapshot);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, run.StatusCode);

        var availability = await (await runner.Client.PostAsJsonAsync("api/studio-draft-tests/availability", Scope))
            .Content.ReadFromJsonAsync<WorkspaceDraftTestAvailability>();
        Assert.False(availability!.Enabled);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await runner.Client.PostAsJsonAsync("api/studio-draft-tests/run", snapshot)).StatusCode);
    }

    private static WorkspaceDraftTestSnapshot Snapshot()
    {
        WorkspaceDraftTestRequest request = new("products", "quick", "shop.example");
        WorkspaceDraftTestSource source = new("api", "products.js");
        WorkspaceDraftTestFile[] files =
        [
            new("products.extractor.json", "extractor-descriptor", """{"id":"products","implementationPath":"products.js"}"""),
            new("products.js", "script-module", "return [];")
        ];
        return new(Scope, request, source, files, WorkspaceDraftTestSnapshot.ComputeSha256(Scope, request, source, files));
    }
}
