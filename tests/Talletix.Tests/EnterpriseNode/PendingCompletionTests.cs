using Talletix.Enterprise.Node;
using Talletix.Node;
using Talletix.Semantics.Execution;
using Xunit;

namespace Talletix.Tests.EnterpriseNode;

public sealed class PendingCompletionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "tx-pending-" + Guid.NewGuid().ToString("N"));

    // DPAPI exists only on Windows; the journal is exercised with the payload sealed by a reversible stand-in.
    private NodeEnterprisePendingCompletionCoordinator Coordinator() =>
        new(new NodeEnterprisePendingCompletionStore(new NodeRuntimePaths(_root), bytes => [.. bytes.Reverse()], bytes => [.. bytes.Reverse()]));

    private static EnterpriseLeaseCompletionRequest Request(string lease, long items = 3) =>
        new("tenant-1", "node-1", lease, "token-" + lease, "node-completion-" + lease, true, new string('d', 64), items, "{}");

    [Fact]
    public async Task Coordinator_OwnsReleasesAndRecoversDurableCompletions()
    {
        var coordinator = Coordinator();
        var expires = DateTimeOffset.UtcNow.AddMinutes(5);
        var owned = await coordinator.OwnNewAsync(Request("lease-1"), "workspace-1", null, expires);
        Assert.Equal((1, 1, 0), (owned.PendingCount, coordinator.PendingCount, coordinator.RecoverableCount));
        // An owned record is not handed to recovery.
        Assert.Null((await coordinator.TryOwnNextRecoverableAsync()).Record);

        coordinator.ReleaseOwnership(owned.Record);
        Assert.Equal(1, coordinator.RecoverableCount);

        // After a restart a new coordinator over the same journal recovers the saved request once.
        var restarted = Coordinator();
        var probe = await restarted.TryOwnNextRecoverableAsync();
        Assert.Equal(Request("lease-1"), probe.Record!.Request);
        Assert.Equal(expires, probe.Record.LeaseExpiresAt);
        Assert.Null((await restarted.TryOwnNextRecoverableAsync()).Record);
        // Only the owner may delete it.
        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.DeleteOwnedAsync(probe.Record));
        Assert.Equal(0, await restarted.DeleteOwnedAsync(probe.Record));
        Assert.Equal(0, (await restarted.TryOwnNextRecoverableAsync()).PendingCount);
    }

    [Fact]
    public async Task Store_ReplaysTheSameCompletion_AndRefusesAConflictingOne()
    {
        var coordinator = Coordinator();
        var expires = DateTimeOffset.UtcNow.AddMinutes(5);
        var first = await coordinator.OwnNewAsync(Request("lease-1"), "workspace-1", null, expires);
        coordinator.ReleaseOwnership(first.Record);

        // The same completion maps to the same record; one with another outcome under the same key is refused.
        var again = await coordinator.OwnNewAsync(Request("lease-1"), "workspace-1", null, expires);
        Assert.Equal((first.Record.RecordId, first.Record.CreatedAt, 1), (again.Record.RecordId, again.Record.CreatedAt, again.PendingCount));
        coordinator.ReleaseOwnership(again.Record);
        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.OwnNewAsync(Request("lease-1", items: 4), "workspace-1", null, expires));
        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.OwnNewAsync(Request("lease-2") with { LeaseToken = "bad\ntoken" }, "workspace-1", null, expires));
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }
}
