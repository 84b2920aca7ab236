/*
 * Tests the tool approval service against a real approval queue and a throwaway settings database,
 * answering queued requests through ResolveToolApproval as a user's click would. A request for a
 * tool waits as a pending queue entry, and its task stays incomplete until that entry is resolved.
 * Approving with session trust lets later requests for the same tool complete without queuing.
 * ClearSessionTrust ends that, and requests queue again.
 */
using System.IO;
using Talletix.Data;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.RemoteOps;

/// <summary>
/// The MCP approval filter's service over the app's approval queue, with the user's answer given
/// the way the Approval Center gives it.
/// </summary>
public sealed class McpToolApprovalTests : IDisposable
{
    /// <summary>
    /// Unique for each test instance, so no two runs share a settings database. Dispose deletes the
    /// folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-mcp-approval-" + Guid.NewGuid().ToString("N"));
    private readonly SettingsDatabase _settingsDb;
    private readonly AppSettingsRepository _settings;
    private readonly McpApprovalQueueService _queue = new();
    private readonly McpToolApprovalService _approval;

    public McpToolApprovalTests()
    {
        Directory.CreateDirectory(_dir);
        _settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
        _settings = new AppSettingsRepository(_settingsDb);
        _settings.Set("McpApprovalSound", false);
        _approval = new McpToolApprovalService(_queue, _settings);
    }

    public void Dispose()
    {
        (_settingsDb as IDisposable)?.Dispose();
        // Pooled SQLite connections can keep the database file open and make the folder delete
        // fail. A folder that still cannot be removed is tolerated by the IOException catch.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Session_trust_skips_later_prompts_until_cleared_and_a_denial_returns_false()
    {
        // Not awaited yet. The task completes only once the pending request is resolved, so
        // awaiting it here would block the test.
        var first = _approval.RequestApprovalAsync("ListWorkflowRuns", "{}", null, null);
        var pending = Assert.Single(_queue.GetPendingRequests());
        Assert.Equal((McpApprovalRequestKind.Tool, "ListWorkflowRuns", true), (pending.Kind, pending.ToolName, pending.IsActive));
        Assert.True(_queue.ResolveToolApproval(pending.Id, approved: true, sessionTrust: true));
        Assert.True(await first);

        // Session trust from the first approval makes this request complete at once, so the queue
        // stays empty.
        Assert.True(await _approval.RequestApprovalAsync("ListWorkflowRuns", "{}", null, null));
        Assert.Equal(0, _queue.PendingCount);
        Assert.Equal(new[] { "ListWorkflowRuns" }, _approval.GetSessionTrustedTools());

        _approval.ClearSessionTrust();
        // After ClearSessionTrust the same tool queues again, and resolving it with approved false
        // makes the task return false.
        var denied = _approval.RequestApprovalAsync("ListWorkflowRuns", "{}", null, null);
        Assert.True(_queue.ResolveToolApproval(Assert.Single(_queue.GetPendingRequests()).Id, approved: false, sessionTrust: false));
        Assert.False(await denied);
    }

    [Fact]
    public async Task Approval_switched_off_approves_without_a_prompt()
    {
        // With approval disabled, the request returns true without adding anything to the queue.
        _settings.Set("McpToolApprovalEnabled", false);
        Assert.True(await _approval.RequestApprovalAsync("Navigate", "{\"url\":\"https://example.org\"}", null, null));
        Assert.Equal(0, _queue.PendingCount);
    }
}
