/*
 * Calls the workspace file handler directly with JSON parameters, on a temp workspace holding one
 * crawl workflow with a queues.json and a Lua script. The handler resolves paths through the
 * workspace service manager, which gets the workspace and active workflow before the handler is
 * built. Writes are checked against the content hash a previous read returned, so ReadFile
 * followed by WriteFile with that hash is the normal edit cycle. A successful write publishes a
 * WorkspaceFileWrittenEvent on the event bus.
 */
using System.IO;
using System.Text.Json;
using Talletix.Data;
using Talletix.RemoteOps;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.RemoteOps;

/// <summary>
/// workspace.files.* as the method registry calls them, over the runtime's workspace service
/// manager on a workspace the test writes.
/// </summary>
public sealed class RemoteOpsWorkspaceFileTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "talletix-remoteops-files-" + Guid.NewGuid().ToString("N"));
    private readonly WorkspaceServiceManager _workspaceServices = new();
    private readonly OperationalEventBus _events = new();
    private readonly RemoteOpsWorkspaceFileHandler _files;

    public RemoteOpsWorkspaceFileTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "workflows", "crawl"));
        // The pool refers to scripts/fetch.lua, the file GetContext later reports with role
        // 'script' in workflow 'crawl'.
        File.WriteAllText(Path.Combine(_root, "workflows", "crawl", "queues.json"), """{ "pools": [ { "queue": "pages", "script": "scripts/fetch.lua" } ] }""");
        Directory.CreateDirectory(Path.Combine(_root, "workflows", "crawl", "scripts"));
        File.WriteAllText(Path.Combine(_root, "workflows", "crawl", "scripts", "fetch.lua"), "g.log(\"INFO\", \"fetch\")\n");
        _workspaceServices.OnWorkspaceChanged(new Talletix.Data.Workspace(_root));
        _workspaceServices.SetActiveWorkflow("crawl");
        _files = new RemoteOpsWorkspaceFileHandler(_workspaceServices, _events);
    }

    public void Dispose()
    {
        _workspaceServices.Dispose();
        _events.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Serializes an anonymous object into the JsonElement shape the handler receives as RPC
    /// params.
    /// </summary>
    private static JsonElement Params(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void Tree_read_search_write_and_context_work_on_the_open_workspace()
    {
        var tree = _files.GetTree(Params(new { path = "workflows/crawl", recursive = true }));
        // A recursive tree of the workflow folder reaches the nested script and marks it allowed.
        Assert.Contains(tree.Entries, entry => entry.Path == "workflows/crawl/scripts/fetch.lua" && entry.Allowed);

        var read = _files.ReadFile(Params(new { path = "workflows/crawl/queues.json" }));
        Assert.StartsWith("sha256:", read.Hash);

        var search = _files.SearchFiles(Params(new { query = "g.log", extensions = "lua" }));
        var match = Assert.Single(search.Matches);
        Assert.Equal(("workflows/crawl/scripts/fetch.lua", 1, 1), (match.Path, match.LineNumber, match.Column));

        var written = new List<WorkspaceFileWrittenEvent>();
        // Subscribed before the write so the event is captured. The subscription is disposed when
        // the test ends.
        using var subscription = _events.Observe<WorkspaceFileWrittenEvent>().Subscribe(written.Add);
        // Passing the hash just read lets the write go through. The result then reports the
        // replaced file's hash as OldHash and recommends reloading the active workflow.
        var write = _files.WriteFile(Params(new { path = "workflows/crawl/queues.json", content = "{ \"pools\": [] }", expectedHash = read.Hash }));
        Assert.False(write.Created);
        Assert.Equal((true, "activeWorkflow"), (write.ReloadRecommended, write.ReloadScope));
        Assert.Equal(read.Hash, write.OldHash);
        Assert.Equal("{ \"pools\": [] }", File.ReadAllText(Path.Combine(_root, "workflows", "crawl", "queues.json")));
        Assert.Equal("workflows/crawl/queues.json", Assert.Single(written).Path);

        var context = _files.GetContext(Params(new { path = "workflows/crawl/scripts/fetch.lua" }));
        Assert.Equal("script", context.Role);
        Assert.Equal("crawl", context.WorkflowName);
    }

    [Fact]
    public void Stale_hash_conflicts_and_paths_outside_the_workspace_are_rejected()
    {
        // An expectedHash that differs from the file's current hash is refused with Conflict.
        var stale = Assert.Throws<RemoteOpsRpcException>(() =>
            _files.WriteFile(Params(new { path = "workflows/crawl/queues.json", content = "{}", expectedHash = "sha256:00" })));
        Assert.Equal(RemoteOpsErrorCodes.Conflict, stale.Code);

        // A path that climbs above the workspace root is refused as InvalidParams.
        var escape = Assert.Throws<RemoteOpsRpcException>(() => _files.ReadFile(Params(new { path = "../outside.txt" })));
        Assert.Equal(RemoteOpsErrorCodes.InvalidParams, escape.Code);

        // Writing a file that does not exist is refused unless create is true, and with it the
        // result reports Created.
        var missing = Assert.Throws<RemoteOpsRpcException>(() => _files.WriteFile(Params(new { path = "notes.md", content = "x" })));
        Assert.Equal(RemoteOpsErrorCodes.InvalidParams, missing.Code);
        Assert.True(_files.WriteFile(Params(new { path = "notes.md", content = "x", create = true })).Created);

        // A .exe target is refused even with create set.
        var binary = Assert.Throws<RemoteOpsRpcException>(() => _files.WriteFile(Params(new { path = "tool.exe", content = "x", create = true })));
        Assert.Equal(RemoteOpsErrorCodes.InvalidParams, binary.Code);
    }
}
