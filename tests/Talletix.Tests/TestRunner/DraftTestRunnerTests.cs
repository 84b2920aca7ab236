/*
 * Tests the draft test runner end to end over HTTP. Each test starts a Runner, which writes a
 * config file and a token file, reads them back as options, builds the Node service container, and
 * hosts DraftTestHttpHost on a loopback port. Requests then post a workspace scope or a draft
 * snapshot as JSON with the bearer token. The tests cover availability, the authoring reference,
 * token refusal, options validation, runs against a local HTTP server with their audit entries,
 * and audit failure suspending runs. Snapshot builds an API draft whose hash covers the same
 * scope, request, source and files it sends.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Node;
using Talletix.Enterprise.Node;
using Talletix.Services;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.TestRunner;
using Xunit;

namespace Talletix.Tests.TestRunner;

public sealed class DraftTestRunnerTests
{
    /// <summary>
    /// WriteConfig writes this value to the token file, and Runner's client sends it as the Bearer
    /// token; the refusal test changes only its last character.
    /// </summary>
    private const string Token = "draft-runner-token-0123456789-abcdefghijklmnopqrstuvwxyz";

    /// <summary>
    /// The runner as Program starts it: options read from a config file, a token file, plain HTTP on 127.0.0.1,
    /// the Node services with the isolated extractor runtimes and DraftTestExecutor, and the audit they hold.
    /// </summary>
    private sealed class Runner : IAsyncDisposable
    {
        public required string Root { get; init; }
        public required ServiceProvider Provider { get; init; }
        public required WebApplication App { get; init; }
        public required HttpClient Client { get; init; }
        /// <summary>
        /// Instances registered ready-made are gathered here because, as DisposeAsync notes, the
        /// provider leaves them undisposed.
        /// </summary>
        public required IDisposable[] Owned { get; init; }

        public static async Task<Runner> StartAsync()
        {
            var root = Directory.CreateTempSubdirectory("talletix-runner-").FullName;
            // Port 0 lets the OS choose a free port, so parallel or repeated runs do not collide;
            // the real address is read back from app.Urls below.
            var options = DraftTestRunnerOptions.Read(WriteConfig(root, "http://127.0.0.1:0/"));
            // The stores open their LiteDB and SQLite files under this directory, so it must exist
            // before the services are built and resolved.
            Directory.CreateDirectory(options.DataDirectory);
            var services = new ServiceCollection();
            services.AddTalletixNodePrototypeServices(options.DataDirectory, new() { RemoteOpsEnabled = false, RemoteOpsEnabledOverride = false });
            services.AddTalletixIsolatedExtractorRuntimes();
            services.AddSingleton<IWorkspaceDraftTestExecutor, DraftTestExecutor>();
            // As the hosts do when no WPF application runs.
            services.AddSingleton<IDispatcher, InlineDispatcher>();
            // Collected from the descriptors before building the provider; Distinct keeps one
            // instance registered under several service types from being disposed twice.
            IDisposable[] owned = [.. services.Select(static d => d.ImplementationInstance).OfType<IDisposable>().Distinct()];
            var provider = services.BuildServiceProvider();
            var app = await DraftTestHttpHost.StartAsync(options, provider.GetRequiredService<IWorkspaceDraftTestExecutor>(),
                provider.GetRequiredService<IMcpAuditRepository>());
            // The trailing slash makes relative paths such as "api/studio-draft-tests/run" append
            // to the base address instead of replacing its last segment.
            var client = new HttpClient { BaseAddress = new Uri(app.Urls.First().TrimEnd('/') + "/") };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            return new Runner { Root = root, Provider = provider, App = app, Client = client, Owned = owned };
        }

        /// <summary>
        /// Teardown runs outward: client, then host, then container, then the owned instances.
        /// Clearing the SQLite pools afterwards closes pooled connections that could still hold the
        /// audit file, so the temp directory can be deleted; an IOException there is ignored.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            await App.DisposeAsync();
            await Provider.DisposeAsync();
            // The container does not dispose the instances it was handed (the audit database among them), as in Program.
            foreach (var item in Owned) item.Dispose();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The token is written with a trailing newline; the options test shows ReadToken still returns
    /// exactly Token. Each call overwrites runner.json and token.txt in root, and the config lists
    /// only tenant-a/shop as a scope.
    /// </summary>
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

    /// <summary>
    /// Matches the single scope in WriteConfig's configuration, so requests with it are allowed and
    /// any other workspace is not.
    /// </summary>
    private static readonly WorkspaceAuthoringScope Scope = new("tenant-a", "shop");

    /// <summary>
    /// The configured scope gets 200 with Cache-Control no-store and both execution families; the
    /// workspace "other" under the same tenant gets 403.
    /// </summary>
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

    /// <summary>
    /// Besides the listed modes and limits, a body that holds valid JSON but is sent as text/plain
    /// is refused with 400, so the content type is checked and not just the body.
    /// </summary>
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

        // Same length as the real token with only the last character changed, so a comparison that
        // stops early on length would not accept it.
        anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token[..^1] + "X");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("api/studio-draft-tests/availability", Scope)).StatusCode);

        // Even with the right header, a query string is refused before anything else.
        var query = await runner.Client.PostAsJsonAsync("api/studio-draft-tests/availability?access_token=" + Token, Scope);
        Assert.Equal(HttpStatusCode.Unauthorized, query.StatusCode);
    }

    /// <summary>
    /// Needs no running host: a loopback listen URL with plain HTTP is accepted, and a non-loopback
    /// host with plain HTTP makes Read throw ArgumentException. The second WriteConfig overwrites
    /// the first config in the same root.
    /// </summary>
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
    public async Task Run_ExecutesAnApiDraftThroughTheNodeRuntimeAndAuditsIt()
    {
        // Every request gets the same two-product JSON; api.Requests lets the test check that the
        // run called the server exactly once.
        using var api = new LocalHttpServer((_, _) => (200, """[{"name":"Kettle","price":25},{"name":"Teapot","price":18}]"""));
        var productsUrl = api.Url + "products";
        await using var runner = await Runner.StartAsync();
        var snapshot = Snapshot(productsUrl);
        var response = await runner.Client.PostAsJsonAsync("api/studio-draft-tests/run", snapshot);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var result = await response.Content.ReadFromJsonAsync<WorkspaceDraftTestExecutionResponse>();
        Assert.Equal(snapshot.SnapshotSha256, result!.SnapshotSha256);
        Assert.Equal("succeeded", result.Execution.State);
        Assert.Equal(["Kettle", "Teapot"], result.Execution.Output!.Items.Select(item => item.GetProperty("name").GetString()));
        Assert.Equal(1, api.Requests);
        var audit = runner.Provider.GetRequiredService<IMcpAuditRepository>().Search("Studio:draft-test", null!, null, null!, null, null, 0, 10).ToArray();
        // A single run leaves two audit entries, an intent and an outcome; Order makes the check
        // independent of the order Search returns them in.
        Assert.Equal(["intent", "outcome"], audit.Select(entry => entry.RemoteOpsKind).Order());
        Assert.Contains(audit, entry => entry.Result == """{"state":"succeeded","count":2}""");

        // The preview holds at most 100 items; the audit counts every item the run made available.
        using var many = new LocalHttpServer((_, _) => (200, JsonSerializer.Serialize(
            Enumerable.Range(1, 150).Select(i => new { name = "Item " + i, price = i }))));
        // With 150 products the response preview is cut to 100 items, while AvailableItemCount and
        // the audit count still report 150.
        result = await (await runner.Client.PostAsJsonAsync("api/studio-draft-tests/run", Snapshot(many.Url + "products")))
            .Content.ReadFromJsonAsync<WorkspaceDraftTestExecutionResponse>();
        Assert.Equal(100, result!.Execution.Output!.Items.Count);
        Assert.Equal(150, result.Execution.Output.AvailableItemCount);
        audit = runner.Provider.GetRequiredService<IMcpAuditRepository>().Search("Studio:draft-test", null!, null, null!, null, null, 0, 10).ToArray();
        Assert.Contains(audit, entry => entry.Result == """{"state":"succeeded","count":150}""");

        // A script error fails the run with the runtime's finding.
        var broken = Snapshot(productsUrl, "function run() { throw new Error(\"no products\"); }");
        result = await (await runner.Client.PostAsJsonAsync("api/studio-draft-tests/run", broken)).Content.ReadFromJsonAsync<WorkspaceDraftTestExecutionResponse>();
        Assert.Equal("failed", result!.Execution.State);
        Assert.Contains(result.Execution.Diagnostics, d => d.Message.Contains("no products"));
    }

    /// <summary>
    /// Disposing the audit database under a running host makes the next run fail with 503.
    /// Availability afterwards reports Enabled false, and later runs still get 503, so the
    /// suspension lasts beyond the request that found the fault.
    /// </summary>
    [Fact]
    public async Task AuditFailure_SuspendsRunsUntilRestart()
    {
        await using var runner = await Runner.StartAsync();
        var snapshot = Snapshot("http://127.0.0.1:9/products");
        runner.Provider.GetRequiredService<AuditSqliteDatabase>().Dispose();
        var run = await runner.Client.PostAsJsonAsync("api/studio-draft-tests/run", snapshot);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, run.StatusCode);

        var availability = await (await runner.Client.PostAsJsonAsync("api/studio-draft-tests/availability", Scope))
            .Content.ReadFromJsonAsync<WorkspaceDraftTestAvailability>();
        Assert.False(availability!.Enabled);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await runner.Client.PostAsJsonAsync("api/studio-draft-tests/run", snapshot)).StatusCode);
    }

    /// <summary>An API draft: its extractors.json and the script module that reads products from url.</summary>
    private static WorkspaceDraftTestSnapshot Snapshot(string url, string? script = null)
    {
        // "products" matches the extractor id in the manifest below, and the source path matches
        // its implementationPath, so the runner can resolve the draft's entry point.
        WorkspaceDraftTestRequest request = new("products", "quick", "shop.example");
        WorkspaceDraftTestSource source = new("api", "extractors/products.js");
        WorkspaceDraftTestFile[] files =
        [
            new("extractors.json", "extractor-manifest", """{"version":1,"extractors":[{"id":"products","name":"Products API","certifiable":true,"implementationPath":"extractors/products.js","implementationExport":"run","sideEffects":["http.read"]}]}"""),
            new("extractors/products.js", "script-module", script ?? $$"""
                function run(input) {
                  const products = JSON.parse(g.http.makeHttpRequest({ url: "{{url}}" }).body);
                  return { status: "ok", items: products, evidence: { resultCount: products.length } };
                }
                """)
        ];
        // The hash is computed from the same scope, request, source and files the snapshot
        // carries; the run test checks that the response echoes it back.
        return new(Scope, request, source, files, WorkspaceDraftTestSnapshot.ComputeSha256(Scope, request, source, files));
    }
}
