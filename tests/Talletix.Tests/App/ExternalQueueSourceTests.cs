using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Models;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.App;

/// <summary>
/// The queue processor's external source: list, count, dequeue, commit and abort run the
/// workspace's own scripts through the script context factory the desktop registers.
/// </summary>
public sealed class ExternalQueueSourceTests : IDisposable
{
    /// <summary>
    /// A unique temp directory per instance keeps workspaces and app data apart between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talletix-extqueue-").FullName;
    private readonly ServiceProvider _provider;
    private readonly Talletix.Data.Workspace _workspace;

    public ExternalQueueSourceTests()
    {
        var services = new ServiceCollection();
        services.AddTalletixCompleteServices(Path.Combine(_root, "appdata"), TalletixLaunchOptions.Parse([]));
        // It is registered after the app's services, so resolving IDispatcher returns this one
        // (the last registration wins).
        services.AddSingleton<IDispatcher, InlineDispatcher>();
        _provider = services.BuildServiceProvider();
        _workspace = new Talletix.Data.Workspace(Path.Combine(_root, "ws"));
        _workspace.EnsureStructure();
        // The workspace store exists only after the manager is told of the workspace, and
        // StoredJson depends on it.
        _provider.GetRequiredService<WorkspaceServiceManager>().OnWorkspaceChanged(_workspace);
    }

    public void Dispose()
    {
        // The wait is synchronous because Dispose is synchronous. DisposeAsync is used since
        // ServiceProvider.Dispose throws for services that are only IAsyncDisposable.
        _provider.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private ExternalQueueSource Source(QueueSourceConfig config) => new(
        _provider.GetRequiredService<ScriptContextFactory>(),
        _provider.GetRequiredService<ScriptLanguageEngineRegistry>(),
        _workspace, config, _workspace.RootPath, _provider.GetRequiredService<IConsoleLogger>());

    private void Script(string name, string source) => File.WriteAllText(Path.Combine(_workspace.ScriptsPath, name), source);

    [Fact]
    public async Task Scripts_ListCountDequeueAndSettleItems()
    {
        // The third element is a string, so it is skipped. Entry ids are list positions, which
        // gives "0" and "1".
        Script("list.js", "[{ url: 'https://example.com', n: 2 }, { url: 'https://example.org' }, 'not an object']");
        Script("count.js", "7.9");
        Script("dequeue.js", "({ item: { url: 'https://example.net' }, handle: 'h-1' })");
        Script("commit.js", "g.store.put('settled', String(args.handle), { how: 'commit' }); true");
        Script("abort.js", "g.store.put('settled', String(args.handle), { how: 'abort', error: args.error }); true");
        var source = Source(new QueueSourceConfig
        {
            List = "list.js", Count = "count.js", Dequeue = "dequeue.js", Commit = "commit.js", Abort = "abort.js",
        });

        var rows = await source.ListAsync();
        Assert.Equal(["0", "1"], rows.Select(r => r.EntryId));       // non-objects are skipped
        Assert.Equal("https://example.com", rows[0].Fields["url"]);
        // Script numbers come back as double (2.0), unlike the long the local queue returns.
        Assert.Equal(2.0, rows[0].Fields["n"]);
        // 7.9 becomes 7. The fraction is truncated, not rounded.
        Assert.Equal(7, await source.CountAsync());                  // fractions are cut off

        var item = await source.DequeueAsync();
        Assert.NotNull(item);
        Assert.Equal("1", item.EntryId);
        Assert.Equal("h-1", item.Handle);
        Assert.Contains("example.net", item.JsonData);

        await source.CommitAsync(item);
        Assert.Contains("commit", StoredJson("h-1"));
        await source.ReleaseAsync(item, "timed out");                // release goes through the abort script
        // Commit and abort write the same key, so this text comes from the abort script's later
        // write.
        Assert.Contains("timed out", StoredJson("h-1"));
    }

    [Fact]
    public async Task Missing_or_failing_scripts_give_empty_results()
    {
        Script("broken.js", "throw new Error('boom')");
        Script("empty.js", "null");
        var source = Source(new QueueSourceConfig { List = "missing.js", Count = "broken.js", Dequeue = "empty.js" });

        Assert.Empty(await source.ListAsync());
        Assert.Equal(0, await source.CountAsync());
        Assert.Null(await source.DequeueAsync());
        // With no scripts configured, the result is empty without running anything.
        Assert.Empty(await Source(new QueueSourceConfig()).ListAsync()); // nothing configured
        var logs = _provider.GetRequiredService<IConsoleLogger>().GetRecentLogs().Select(l => l.Message).ToList();
        Assert.Contains(logs, m => m.Contains("Script not found: missing.js"));
        Assert.Contains(logs, m => m.Contains("boom"));
    }

    private string StoredJson(string key)
    {
        var doc = _provider.GetRequiredService<WorkspaceServiceManager>().Store!.GetByKey("settled", key);
        Assert.NotNull(doc);
        return StoreDocumentData.ToJson(doc.BsonData);
    }
}
