/*
 * Runs Janet scripts that call the Postgres, MongoDB, Elasticsearch, S3, LLM and HTML bindings
 * against the integration servers. RunAsync wires a ScriptContext to services resolved from
 * IntegrationServers.DesktopServices(), then runs the script with a 60-second limit. It asserts
 * success and returns the script's single value, which each test then inspects. Database
 * connections named "main" resolve through the SavedConnections secrets stub. Only the LLM tests
 * pass their own ILlmProvider. Names from IntegrationServers.Unique are spliced into the script
 * text.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Scripting.Ollama;
using Talletix.Tests.Integrations;
using Xunit;

namespace Talletix.Tests.Scripting;

/// <summary>g.* integration calls from a Janet script against the servers stubs/start-test-servers.sh starts.</summary>
public sealed class ScriptIntegrationCallTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own provider, which Dispose
    /// releases.
    /// </summary>
    private readonly ServiceProvider _services = IntegrationServers.DesktopServices();

    public void Dispose() => _services.Dispose();

    private async Task<object?> RunAsync(string script, ILlmProvider? llm = null)
    {
        var context = new ScriptContext
        {
            ScriptExecutor = new RecordingHost(),
            Secrets = new SavedConnections(),
            ScriptIntegrations = _services.GetRequiredService<IScriptIntegrationCapabilityProvider>(),
            Postgres = _services.GetRequiredService<IPostgresScriptService>(),
            Mongodb = _services.GetRequiredService<IMongodbScriptService>(),
            Elasticsearch = _services.GetRequiredService<IElasticsearchScriptService>(),
            S3 = _services.GetRequiredService<IS3ScriptService>(),
            HtmlConversion = _services.GetRequiredService<IHtmlConversionService>(),
            Llm = llm
        };
        using var engine = JanetRuntimeTests.Registry().Create(ScriptLanguage.Janet, context, TimeSpan.FromSeconds(60), CancellationToken.None);
        var result = await engine.ExecuteAsync(script);
        // A failed run reports the script's error text. Assert.Single then requires the script to
        // leave exactly one value.
        Assert.True(result.Success, result.Error);
        return Assert.Single(result.ReturnValues);
    }

    [Fact]
    public async Task Postgres_from_a_script()
    {
        var table = IntegrationServers.Unique("script_items_");
        try
        {
            // The table name is spliced into the SQL text, while row values travel as $1/$2
            // parameters. The query result is indexed at 0 twice before "name" is read.
            var name = await RunAsync($"""
                (g.postgres.execute "main" "CREATE TABLE {table} (id int PRIMARY KEY, name text)")
                (g.postgres.execute "main" "INSERT INTO {table} VALUES ($1, $2)" [1 "pen"])
                (get (get (get (g.postgres.query "main" "SELECT name FROM {table} WHERE id = $1" [1]) 0) 0) "name")
                """);
            Assert.Equal("pen", name);
        }
        finally
        {
            // ContinueWith with an empty action yields a task that completes whether or not the
            // drop or its assertion failed, so cleanup cannot replace the test's own outcome.
            await RunAsync($"""(get (g.postgres.execute "main" "DROP TABLE IF EXISTS {table}") 1)""").ContinueWith(_ => { });
        }
    }

    [Fact]
    public async Task Mongodb_from_a_script()
    {
        var collection = IntegrationServers.Unique("script_orders_");
        // With two dollar signs only {{...}} interpolates, so the single braces of the Janet map
        // stay literal.
        var found = await RunAsync($$"""
            (g.mongodb.insertOne "main" "{{collection}}" {:sku "pen" :qty 3})
            (get (get (g.mongodb.find "main" "{{collection}}" {:sku "pen"}) 0) 0)
            """);
        // The found document comes back as a string-keyed dictionary whose numbers are doubles, so
        // qty 3 reads as 3.0.
        Assert.Equal(3.0, Assert.IsType<Dictionary<string, object?>>(found)["qty"]);
    }

    [Fact]
    public async Task Elasticsearch_from_a_script()
    {
        var index = IntegrationServers.Unique("script-docs-");
        var url = IntegrationServers.Elasticsearch;
        var document = await RunAsync($$"""
            (g.elasticsearch.createIndex "{{url}}" "{{index}}")
            (g.elasticsearch.index "{{url}}" "{{index}}" {:title "pen"} nil nil "d1")
            (g.elasticsearch.get "{{url}}" "{{index}}" "d1")
            """);
        // Serialising the result and searching for the quoted title checks the content without
        // tying the test to the document's shape.
        Assert.Contains("\"pen\"", JsonSerializer.Serialize(document));
        await RunAsync($"""(g.elasticsearch.deleteIndex "{url}" "{index}")""");
    }

    [Fact]
    public async Task S3_from_a_script()
    {
        var bucket = IntegrationServers.Unique("script-bucket-");
        // The connection is passed as a map with endpoint, keys and region on every call, rather
        // than by saved name.
        var text = await RunAsync($$"""
            (def conn {:endpoint "{{IntegrationServers.S3}}" :accessKey "test" :secretKey "test" :region "us-east-1"})
            (g.s3.createBucket "{{bucket}}" conn)
            (g.s3.putObjectText "{{bucket}}" "notes/a.txt" "hello" nil conn)
            (get (g.s3.getObjectText "{{bucket}}" "notes/a.txt" conn) 0)
            """);
        // getObjectText's result is indexed at 0 to reach the text.
        Assert.Equal("hello", text);
    }

    [Fact]
    public async Task Llm_models_from_a_script()
    {
        using var llm = new OllamaClientWrapper(IntegrationServers.Ollama);
        var model = IntegrationServers.Unique("tiny") + ":latest";
        // The model is pulled first so that the local model list contains it.
        await llm.PullModelAsync(model);
        // Mapping over the model maps yields a Janet collection, which comes back as
        // List<object?>.
        var names = await RunAsync("(map (fn [m] (m \"name\")) (g.llm.getLocalLlmModels))", llm);
        Assert.Contains(model, Assert.IsType<List<object?>>(names));
    }

    [Fact]
    public async Task Llm_chat_from_a_script()
    {
        using var llm = new OllamaClientWrapper(IntegrationServers.Ollama);
        var model = IntegrationServers.Unique("chat") + ":latest";
        await llm.PullModelAsync(model);
        var reports = new List<LlmRequestInfo>();
        // Each completed request is recorded, so the test can check that one chat call produced
        // exactly one report.
        llm.RequestCompleted += (_, info) => reports.Add(info);

        // The prompt, system text and model are positional; the four trailing nils fill the
        // remaining arguments.
        var answer = await RunAsync($"""(g.llm.promptLocalLlm "red green blue" "be brief" "{model}" nil nil nil nil)""", llm);

        Assert.Equal("3 words: blue green red", answer);
        // The report must carry the same model, a success flag and the same response text the
        // script returned.
        Assert.Equal((model, true, "3 words: blue green red"), (reports.Single().Model, reports[0].Success, reports[0].Response));
    }

    [Fact]
    public async Task Html_to_markdown_from_a_script()
    {
        var markdown = await RunAsync("(g.html.toMarkdown \"<h2>Pens</h2><b>in stock</b>\")");
        // Trimming and normalising line endings keep the comparison independent of the platform.
        Assert.Equal("## Pens\n\n**in stock**", Assert.IsType<string>(markdown).Trim().ReplaceLineEndings("\n"));
    }

    /// <summary>The secret store's saved database connections, named "main".</summary>
    private sealed class SavedConnections : ISecretsService
    {
        /// <summary>
        /// Only the name "main" resolves; any other name yields null.
        /// </summary>
        public string GetPostgresConnectionString(string name) => name == "main" ? IntegrationServers.Postgres : null!;
        public string GetMongoConnectionString(string name) => name == "main" ? IntegrationServers.MongoDb : null!;
        public S3Connection GetS3Connection(string name) => null!;
        public IEnumerable<Secret> GetAllSecrets() => [];
        public string GetSecretValue(string name) => null!;
        public Secret GetSecretByName(string name) => null!;
        /// <summary>
        /// The write members throw, because these tests only read saved connections.
        /// </summary>
        public void AddSecret(string name, string value, string description = null!) => throw new NotSupportedException();
        public void UpdateSecret(string id, string name, string value, string description) => throw new NotSupportedException();
        public void DeleteSecret(string id) => throw new NotSupportedException();
        public void AddS3Connection(string name, string description, S3Connection connection) => throw new NotSupportedException();
        public void UpdateS3Connection(string id, string name, string description, S3Connection connection) => throw new NotSupportedException();
        public void AddMongoConnection(string name, string description, string connectionString) => throw new NotSupportedException();
        public void UpdateMongoConnection(string id, string name, string description, string connectionString) => throw new NotSupportedException();
        public void AddPostgresConnection(string name, string description, string connectionString) => throw new NotSupportedException();
        public void UpdatePostgresConnection(string id, string name, string description, string connectionString) => throw new NotSupportedException();
    }
}
