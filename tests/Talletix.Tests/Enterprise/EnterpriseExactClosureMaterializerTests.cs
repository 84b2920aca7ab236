/*
 * Tests writing an exact workspace closure to disk from cached artifacts and checking the result.
 * Closure() builds three files. Two scripts are packed into one content pack at positions 0 and 1,
 * and a manifest is kept as a standalone blob with position -1. Both artifacts are written to a
 * cache directory under file names equal to their hashes. The tests then materialize into a
 * workspace directory under the per-test root and check verification, contained path resolution
 * and the refusal of damaged input.
 */
using System.Text;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.WorkspaceRevisions;
using Xunit;

namespace Talletix.Tests.Enterprise;

public sealed class EnterpriseExactClosureMaterializerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh root, which Dispose
    /// removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talletix-closure-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task A_closure_is_written_from_a_pack_and_a_blob_and_verifies_only_while_unchanged()
    {
        var (closure, artifacts) = Closure();
        string target = Directory.CreateDirectory(Path.Combine(_root, "workspace")).FullName;
        await EnterpriseExactClosureMaterializer.MaterializeAsync(target, closure, artifacts);

        // b.js is read from the pack at index 1, showing that packed entries are unpacked to their
        // own paths.
        Assert.Equal("export default 2;", File.ReadAllText(Path.Combine(target, "scripts", "b.js")));
        Assert.True(await EnterpriseExactClosureMaterializer.VerifyDirectoryAsync(target, closure));
        Assert.Equal(Path.Combine(target, "scripts", "a.js"), EnterpriseExactClosureMaterializer.ResolveContainedFile(target, "scripts/a.js"));

        // A file the closure does not list makes verification fail; it is deleted before the next
        // check so that only the content change is tested.
        File.WriteAllText(Path.Combine(target, "scripts", "extra.js"), "");
        Assert.False(await EnterpriseExactClosureMaterializer.VerifyDirectoryAsync(target, closure));
        File.Delete(Path.Combine(target, "scripts", "extra.js"));
        // Same path, different bytes: the file's hash no longer matches its closure entry.
        File.WriteAllText(Path.Combine(target, "scripts", "a.js"), "export default 9;");
        Assert.False(await EnterpriseExactClosureMaterializer.VerifyDirectoryAsync(target, closure));
    }

    [Fact]
    public async Task Damaged_artifacts_and_escaping_paths_are_refused()
    {
        var (closure, artifacts) = Closure();
        // artifacts[1] is the blob's cache file; its new bytes no longer match the descriptor
        // hash, so materialization throws.
        File.WriteAllText(artifacts[1].FilePath, "{\"changed\":true}");
        string target = Directory.CreateDirectory(Path.Combine(_root, "workspace")).FullName;
        await Assert.ThrowsAsync<InvalidDataException>(() => EnterpriseExactClosureMaterializer.MaterializeAsync(target, closure, artifacts));
        // A relative path that climbs out of the target and a rooted path are both rejected.
        Assert.Throws<ArgumentException>(() => EnterpriseExactClosureMaterializer.ResolveContainedFile(target, "../outside.js"));
        Assert.Throws<ArgumentException>(() => EnterpriseExactClosureMaterializer.ResolveContainedFile(target, "/etc/passwd"));
    }

    private (WorkspaceRevisionExactClosure, EnterpriseWorkspaceRevisionCachedArtifact[]) Closure()
    {
        byte[] a = Encoding.UTF8.GetBytes("export default 1;"), b = Encoding.UTF8.GetBytes("export default 2;"), manifest = Encoding.UTF8.GetBytes("{\"version\":1}");
        byte[] packBytes = WorkspaceRevisionCanonical.WriteContentPack(new WorkspaceRevisionContentPack([
            new WorkspaceRevisionPackEntry("scripts/a.js", WorkspaceRevisionHash.Sha256(a), a), new WorkspaceRevisionPackEntry("scripts/b.js", WorkspaceRevisionHash.Sha256(b), b)]));
        var pack = WorkspaceRevisionCanonical.CreateArtifactDescriptor(WorkspaceRevisionArtifactKind.ContentPack, packBytes, 2);
        var blob = WorkspaceRevisionCanonical.CreateArtifactDescriptor(WorkspaceRevisionArtifactKind.StandaloneBlob, manifest, 1);
        var closure = new WorkspaceRevisionExactClosure(new string('a', 64), new string('b', 64), [
            new("extractors.json", "extractor-manifest", WorkspaceRevisionHash.Sha256(manifest), manifest.Length, blob, -1),
            new("scripts/a.js", "script-module", WorkspaceRevisionHash.Sha256(a), a.Length, pack, 0),
            new("scripts/b.js", "script-module", WorkspaceRevisionHash.Sha256(b), b.Length, pack, 1)], [blob, pack]);
        string cache = Directory.CreateDirectory(Path.Combine(_root, "cache")).FullName;
        File.WriteAllBytes(Path.Combine(cache, pack.Sha256), packBytes);
        File.WriteAllBytes(Path.Combine(cache, blob.Sha256), manifest);
        // Artifacts are listed pack first and blob second, the reverse of the closure's own
        // artifact order.
        return (closure, [new(pack, Path.Combine(cache, pack.Sha256)), new(blob, Path.Combine(cache, blob.Sha256))]);
    }
}
