/*
 * Builds the Node's settings service by hand over a temporary folder that holds a JSON runtime
 * settings store and a SQLite settings database. It then checks saving, launch overrides, the
 * Remote Ops port check and the activity log. Settings creates a fresh service on each call over
 * the same stores, so reading through a new instance shows a value was written and not just held
 * in memory. A save writes the JSON store and also mirrors Remote Ops, policy and node identity
 * into the app settings that other services read.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Talletix.Data;
using Talletix.Node;
using Talletix.RemoteOps;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Node;

/// <summary>
/// The Node's settings, port check and activity log, built from the same parts
/// AddTalletixNodePrototypeServices gives them, over a temp data folder.
/// </summary>
public sealed class NodeSettingsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-node-" + Guid.NewGuid().ToString("N"));
    private readonly NodeRuntimePaths _paths;
    private readonly SettingsDatabase _settingsDb;
    private readonly AppSettingsRepository _appSettings;

    public NodeSettingsTests()
    {
        Directory.CreateDirectory(_dir);
        _paths = new NodeRuntimePaths(_dir);
        _settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
        _appSettings = new AppSettingsRepository(_settingsDb);
    }

    public void Dispose()
    {
        _settingsDb.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each call gives a new NodeSettingsService that shares _paths and _appSettings, so state
    /// lives only in the stores.
    /// </summary>
    private NodeSettingsService Settings(TalletixLaunchOptions options) => new(
        _paths,
        new JsonNodeRuntimeSettingsStore(_paths),
        _appSettings,
        options,
        new RegistryNodeStartupRegistration(),
        new TalletixHostInfoProvider(TalletixHostMode.Node));

    [Fact]
    public void Settings_SavedAndReadBack_InvalidRequestSavesNothing()
    {
        var settings = Settings(TalletixLaunchOptions.Disabled);
        var defaults = settings.Load();
        Assert.StartsWith("talletix-", defaults.NodeId);
        // The defaults give a generated id starting with "talletix-" and Remote Ops on loopback
        // port 9631.
        Assert.Equal("http://127.0.0.1:9631", defaults.RemoteOpsUrl);

        // This request checks normalisation. The name is trimmed to "Crawler 1" and "READONLY"
        // becomes "readOnly". The domain text is split on newlines and semicolons, and the
        // repeated example.com is dropped.
        var result = settings.Save(NodeSettingsService.CreateSaveRequest(defaults) with
        {
            NodeName = "  Crawler 1 ",
            RemoteOpsEnabled = true,
            RemoteOpsPort = 9700,
            RemoteOpsPolicyMode = "READONLY",
            RemoteOpsWorkspaceFileWritesEnabled = true,
            AllowedDomainsText = "example.com\nexample.org; example.com",
            ActivityLogBufferSize = 200,
        });
        Assert.True(result.Success, string.Join("; ", result.Errors));
        // Moving the Remote Ops endpoint from 9631 to 9700 marks the save as needing a restart.
        Assert.True(result.RestartRequired);

        var saved = Settings(TalletixLaunchOptions.Disabled).Load();
        Assert.Equal(("Crawler 1", defaults.NodeId, "http://127.0.0.1:9700", "readOnly", 200), (saved.NodeName, saved.NodeId, saved.RemoteOpsUrl, saved.RemoteOpsPolicyMode, saved.ActivityLogBufferSize));
        Assert.True(saved.RemoteOpsWorkspaceFileWritesEnabled);
        // Domains are joined back with Environment.NewLine, so the expected text follows the
        // platform's line ending.
        Assert.Equal("example.com" + Environment.NewLine + "example.org", saved.AllowedDomainsText);
        Assert.Equal(9700, new JsonNodeRuntimeSettingsStore(_paths).Load().RemoteOps.Port);
        // The endpoint the hosted API reads and the policy Remote Ops enforces follow the save.
        Assert.Equal((true, 9700), (_appSettings.Get("RemoteOpsEnabled", false), _appSettings.Get("RemoteOpsPort", 0)));
        Assert.Equal("readOnly", new RemoteOpsPolicyService(_appSettings).GetSnapshot().Mode);
        // The identity Remote Ops health reports is the node's saved one.
        Assert.Equal(("Crawler 1", defaults.NodeId), (_appSettings.Get(OperationalDashboardSnapshotService.DashboardNodeNameSettingKey), _appSettings.Get(OperationalDashboardSnapshotService.DashboardNodeIdSettingKey)));

        // Port 0 and a bind address that is a host name are the two errors. The name "Other" in
        // the same failed request is not saved either.
        var invalid = settings.Save(NodeSettingsService.CreateSaveRequest(saved) with { NodeName = "Other", RemoteOpsPort = 0, RemoteOpsBindAddress = "node.example" });
        Assert.False(invalid.Success);
        Assert.Equal(2, invalid.Errors.Count);
        Assert.Equal("Crawler 1", settings.Load().NodeName);
    }

    [Fact]
    public void LaunchArguments_WinOverSettings_AndAreNotSaved()
    {
        // --node-name sets the name for this run, and LaunchOverrides records that it came from
        // the launch.
        var settings = Settings(TalletixLaunchOptions.Parse(["--node-name", "From Launch", "--show-window"]));
        var current = settings.Load();
        Assert.Equal("From Launch", current.NodeName);
        Assert.True(current.LaunchOverrides.NodeName);

        Assert.True(settings.Save(NodeSettingsService.CreateSaveRequest(current) with { NodeRole = "edge", HideBrowserSurfacesAfterStartup = true }).Success);

        var stored = new JsonNodeRuntimeSettingsStore(_paths).Load();
        // The store keeps an empty name instead of the launch name, and the hide flag the request
        // set to true stays false. The role, which has no override, is saved.
        Assert.Equal((string.Empty, "edge", false), (stored.NodeName, stored.NodeRole, stored.Startup.HideBrowserSurfacesAfterStartup));
    }

    [Fact]
    public void PortCheck_TakenPortIsReported_AndAFreeOneSuggested()
    {
        var settings = Settings(TalletixLaunchOptions.Disabled);
        var holder = new TcpListener(IPAddress.Loopback, 0);
        holder.Start();
        var taken = ((IPEndPoint)holder.LocalEndpoint).Port;
        try
        {
            // A port held on loopback is reported taken even when asked for through "localhost".
            Assert.False(settings.CheckRemoteOpsPort("localhost", taken).Available);

            // The suggestion searches above the taken port and returns one that the check then
            // accepts.
            var suggestion = settings.SuggestRemoteOpsPort("127.0.0.1", taken);
            Assert.True(suggestion.Available, suggestion.Message);
            Assert.True(suggestion.SuggestedPort > taken);
            Assert.True(settings.CheckRemoteOpsPort("127.0.0.1", suggestion.SuggestedPort!.Value).Available);
            // A host name as bind address fails the check.
            Assert.False(settings.CheckRemoteOpsPort("node.example", taken).Available);
        }
        finally
        {
            // Stopping the holder in finally frees the port even when an assertion fails.
            holder.Stop();
        }
    }

    [Fact]
    public void ActivityLog_RecordsEvents_AndIsSearched()
    {
        var events = new OperationalEventBus();
        using var activity = new NodeActivityLogService(events, new JsonNodeRuntimeSettingsStore(_paths));

        // Events published on the bus after the log is built are recorded, here as an INFO entry
        // with source Workspace.
        events.Publish(new WorkspaceOpenedEvent(DateTimeOffset.Now, "shop", "/data/shop"));
        activity.Error("Hosted API failed to start: address in use", "Remote Ops");
        activity.Info("Tray shell ready.");

        // The search trims the query and ignores case.
        var opened = Assert.Single(activity.Search("  WORKSPACE opened "));
        Assert.Equal(("INFO", "Workspace"), (opened.Level, opened.Source));
        // The searched text includes the level and source in brackets, so this query matches only
        // the error entry.
        Assert.Single(activity.Search("[error] [remote ops]"));
        // A blank query matches all three entries.
        Assert.Equal(3, activity.Search(" ").Count);
        Assert.Equal("Hosted API failed to start: address in use", activity.LastError);
        activity.Clear();
        // After Clear, both the entries and LastError are gone, and a null query returns nothing.
        Assert.Empty(activity.Search(null));
        Assert.Null(activity.LastError);
    }
}
