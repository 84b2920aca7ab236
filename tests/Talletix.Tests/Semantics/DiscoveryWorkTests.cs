/*
 * Checks the enterprise discovery contracts from two sides. The first test covers a work binding
 * that must validate, survive a binary round trip and hash every identifying field. The second
 * covers a result stream that is begun from that binding's digest, appended batch by batch and
 * then sealed. The Work helper builds one valid binding and lets a test swap only the source
 * input, while with-expressions alter one field at a time so each refusal isolates a single cause.
 * The stream test depends on the order Begin, CreateBatch, Append, Seal, since each step takes the
 * checkpoint returned by the one before.
 */
using System.Text.Json;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Xunit;

namespace Talletix.Tests.Semantics;

public class DiscoveryWorkTests
{
    /// <summary>
    /// Builds a binding whose allowed domains are in ordinal order and include the target domain,
    /// and whose input JSON already has its keys sorted. Clone detaches the root element from its
    /// JsonDocument, so the element stays usable after the parse.
    /// </summary>
    private static EnterpriseDiscoveryWorkBinding Work(string input = """{"page":1,"query":"boots"}""") => new(
        EnterpriseDiscoveryWorkContract.Operation, new WorkspaceRevisionKey("tenant", "workspace", "rev-1"), new string('a', 64),
        "campaign-1", "scheduled", "discovery", "ext", "api", "shop.example", ["cdn.example", "shop.example"],
        new string('b', 64), new string('c', 64), 2048, JsonDocument.Parse(input).RootElement.Clone());

    [Fact]
    public void Work_binding_validates_round_trips_and_digests_every_identifying_field()
    {
        var work = Work();
        Assert.True(work.IsValid);
        byte[] bytes = EnterpriseDiscoveryResultTransport.WriteWorkBinding(work);
        Assert.True(EnterpriseDiscoveryResultTransport.TryReadWorkBinding(bytes, out var read));
        // Reading the written bytes back must give a binding with the same digest, so the
        // transport carries every hashed field.
        Assert.Equal(EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work), EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(read!));
        // Changing only StageArtifactLength from 2048 to 2049 changes the digest, so this length
        // is part of the hashed input.
        Assert.NotEqual(EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work),
            EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work with { StageArtifactLength = 2049 }));

        // A target outside the allowed domains, an unsupported family, unordered domains and a
        // secret-bearing source input are each refused.
        Assert.False((work with { TargetDomain = "other.example" }).IsValid);
        Assert.False((work with { ExecutionFamily = "desktop" }).IsValid);
        Assert.False((work with { AllowedDomains = ["shop.example", "cdn.example"] }).IsValid);
        Assert.False(Work("""{"apiKey":"x","query":"boots"}""").IsValid);
        // The source input must already be in canonical (sorted) form, so its digest is stable.
        Assert.False(Work("""{"query":"boots","page":1}""").IsValid);
    }

    [Fact]
    public void Result_stream_begins_appends_in_order_and_seals_only_a_complete_traversal()
    {
        string digest = EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(Work());
        // The batch is built against this checkpoint, so it fits only the stream position that
        // checkpoint names.
        var checkpoint = EnterpriseDiscoveryResultContract.Begin(digest, 1);
        JsonElement[] records = [JsonDocument.Parse("""{"url":"https://shop.example/1"}""").RootElement.Clone(),
            JsonDocument.Parse("""{"url":"https://shop.example/2"}""").RootElement.Clone()];
        var batch = EnterpriseDiscoveryResultContract.CreateBatch(checkpoint, records);

        var appended = EnterpriseDiscoveryResultContract.Append(checkpoint, batch);
        Assert.True(appended.Accepted);
        // After one batch of two records the checkpoint reads NextSequence 1 and RecordCount 2:
        // the sequence advances per batch and the record count per record.
        Assert.Equal((1L, 2L), (appended.Checkpoint.NextSequence, appended.Checkpoint.RecordCount));
        // The same batch again is an out-of-order append, unless it is the replay of its own receipt.
        Assert.False(EnterpriseDiscoveryResultContract.Append(appended.Checkpoint, batch).Accepted);
        // Passing the receipt from the first append lets the same batch be reported as an
        // idempotent replay instead of a refusal.
        Assert.True(EnterpriseDiscoveryResultContract.Append(appended.Checkpoint, batch, appended.Receipt).IdempotentReplay);

        var next = appended.Checkpoint;
        // The seal restates the checkpoint's sequence, record count and head digest. Traversal
        // facts with only the first flag set are refused as incomplete.
        var incomplete = new EnterpriseDiscoveryResultSeal(digest, 1, next.NextSequence, next.RecordCount, next.HeadSha256,
            new EnterpriseDiscoveryTraversalFacts(true, false, false));
        Assert.Equal("discovery-result-traversal-incomplete", EnterpriseDiscoveryResultContract.Seal(next, incomplete).FailureCode);
        // With the second flag also set and a unique item count of 2, equal to the two records
        // appended, the seal is accepted.
        var sealedResult = EnterpriseDiscoveryResultContract.Seal(next, incomplete with { Traversal = new(true, true, false, UniqueItemCount: 2) });
        Assert.True(sealedResult.Accepted);
        Assert.NotNull(sealedResult.Checkpoint.SealSha256);
        // Once sealed, any further append fails with discovery-result-sealed, even a batch built
        // from the pre-seal checkpoint.
        Assert.Equal("discovery-result-sealed", EnterpriseDiscoveryResultContract.Append(sealedResult.Checkpoint,
            EnterpriseDiscoveryResultContract.CreateBatch(next, records)).FailureCode);
    }
}
