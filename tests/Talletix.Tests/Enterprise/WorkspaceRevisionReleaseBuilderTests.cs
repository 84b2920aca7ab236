/*
 * Tests the release builder, which turns a reviewed workspace on disk into a signed, published
 * revision directory. The constructor writes three workspace files under a temp directory and
 * creates a review folder. WriteReview writes a review shard and a review request whose entries,
 * digests and closures are all computed from those same bytes. Each test builds with a Signer over
 * the class's P-256 key. It then checks either the published root, graph and summary, or the
 * refusal code together with the absence of leftover .release.* directories.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Enterprise.Bundles;
using Talletix.Enterprise.Release;
using Talletix.Semantics.WorkspaceRevisions;
using Xunit;

namespace Talletix.Tests.Enterprise;

public sealed class WorkspaceRevisionReleaseBuilderTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-release-" + Guid.NewGuid().ToString("N"));
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The workspace content. WriteReview derives every hash and length from these bytes, so
    /// editing a file on disk after the review makes the two disagree.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal)
    {
        ["extractors.json"] = Encoding.UTF8.GetBytes("{\"extractors\":[]}"),
        ["schemas/item.json"] = Encoding.UTF8.GetBytes("{\"type\":\"object\"}"),
        ["scripts/main.js"] = Encoding.UTF8.GetBytes("export default function run() { return 1; }\n"),
    };

    private string Workspace => Path.Combine(_dir, "workspace");
    private string Output => Path.Combine(_dir, "release");

    public WorkspaceRevisionReleaseBuilderTests()
    {
        // Each file's parent directory is created first because paths such as scripts/main.js are
        // nested.
        foreach (var (path, bytes) in _files)
        {
            string full = Path.Combine(Workspace, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, bytes);
        }
        // This folder receives review-request.json and shard-0.json from WriteReview.
        Directory.CreateDirectory(Path.Combine(_dir, "review"));
    }

    public void Dispose()
    {
        _key.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task A_reviewed_workspace_is_released_signed_and_reopens_against_the_trusted_key()
    {
        // BuildAsync takes the review request path, the workspace, an output directory that does
        // not exist yet, and the signing provider.
        var result = await new WorkspaceRevisionReleaseBuilder().BuildAsync(new(WriteReview(), Workspace, Output), new Signer(_key));

        // The published directory is reported as a full path.
        Assert.Equal(Path.GetFullPath(Output), result.PublishedDirectory);
        var envelope = WorkspaceRevisionCanonical.ReadRootEnvelope(await File.ReadAllBytesAsync(Path.Combine(Output, WorkspaceRevisionReleaseBuilder.RootFileName)));
        Assert.Equal(result.RootSha256, envelope.Signature.RootSha256);
        // The trust store is built from the public half of the same key, so acceptance shows the
        // envelope was signed with _key under the id release-key.
        var trust = new WorkspaceRevisionRootTrustStore([new WorkspaceRevisionTrustKey("release-key", Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()), true, DateTimeOffset.UtcNow.AddDays(-1))]);
        Assert.True(trust.VerifyRootEnvelope(envelope, DateTimeOffset.UtcNow).Accepted);

        // Each descriptor resolves to the single <sha>.bin file found anywhere under artifacts.
        // Single throws if a descriptor has no file or has more than one.
        var verified = WorkspaceRevisionPublicationGraphVerifier.Verify(envelope.Root, descriptor => File.ReadAllBytes(
            Directory.GetFiles(Path.Combine(Output, "artifacts"), descriptor.Sha256 + ".bin", SearchOption.AllDirectories).Single()));
        // Three logical files, whose expanded bytes equal the sum of the three workspace files,
        // show that every file was published in full.
        Assert.Equal(3, verified.LogicalFileCount);
        Assert.Equal(_files.Values.Sum(static bytes => (long)bytes.Length), verified.ExpandedBytes);

        using var summary = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(Output, WorkspaceRevisionReleaseBuilder.ReviewSummaryFileName)));
        Assert.Equal(WorkspaceRevisionReleaseBuilder.ReviewSummarySchema, summary.RootElement.GetProperty("schema").GetString());
        Assert.Equal(result.Summary.SelectedPackingStrategy, summary.RootElement.GetProperty("selectedPackingStrategy").GetString());
        // There is exactly one dependency: main.js on schemas/item.json, as declared by
        // WriteReview.
        Assert.Equal(1, result.Summary.DependencyCount);
        // No temporary .release.* directory remains in the temp root after a successful build.
        Assert.Empty(Directory.GetDirectories(_dir, ".release.*"));
    }

    [Fact]
    public async Task A_file_changed_after_review_or_an_existing_output_stops_the_build_without_publishing()
    {
        string review = WriteReview();
        // An existing output directory, even an empty one, stops the build. The directory is then
        // deleted so that the second build reaches the source check.
        Directory.CreateDirectory(Output);
        var exists = await Assert.ThrowsAsync<WorkspaceRevisionReleaseException>(() => new WorkspaceRevisionReleaseBuilder().BuildAsync(new(review, Workspace, Output), new Signer(_key)));
        Assert.Equal("release-output-exists", exists.Code);
        Directory.Delete(Output);

        // Appending to main.js after the review changes its SHA-256 and its length from the values
        // recorded in the shard.
        await File.AppendAllTextAsync(Path.Combine(Workspace, "scripts/main.js"), "// edited\n");
        var changed = await Assert.ThrowsAsync<WorkspaceRevisionReleaseException>(() => new WorkspaceRevisionReleaseBuilder().BuildAsync(new(review, Workspace, Output), new Signer(_key)));
        Assert.Equal("release-source-file-changed", changed.Code);
        // After the refusal, neither the output directory nor a temporary directory remains.
        Assert.False(Directory.Exists(Output));
        Assert.Empty(Directory.GetDirectories(_dir, ".release.*"));
    }

    [Fact]
    public async Task A_review_whose_record_set_digest_differs_is_refused()
    {
        // The request carries a supplied record-set digest in place of the one computed from the
        // entries.
        string review = WriteReview(recordSetSha256: new string('0', 64));
        var refused = await Assert.ThrowsAsync<WorkspaceRevisionReleaseException>(() => new WorkspaceRevisionReleaseBuilder().BuildAsync(new(review, Workspace, Output), new Signer(_key)));
        Assert.Equal("release-review-record-set-mismatch", refused.Code);
    }

    private string WriteReview(string? recordSetSha256 = null)
    {
        // Entries are sorted by ordinal path. Files ending in .js are script modules and all
        // others are schemas, and only main.js declares a static dependency, on schemas/item.json.
        var entries = _files.OrderBy(static pair => pair.Key, StringComparer.Ordinal).Select(pair => new WorkspaceRevisionReleaseReviewEntry(
            pair.Key, pair.Key.EndsWith(".js") ? "script-module" : "schema", "deployable-execution-input", WorkspaceRevisionHash.Sha256(pair.Value), pair.Value.Length,
            pair.Key == "scripts/main.js" ? [new WorkspaceRevisionDependencyReference("schemas/item.json", "static")] : [])).ToArray();
        // One modeled closure, named run-main, covers the script and the schema it depends on,
        // listed in ordinal order.
        WorkspaceRevisionReleaseModeledClosure[] closures = [new("run-main", ["schemas/item.json", "scripts/main.js"])];
        // The request names shard-0.json as its only shard and gives the entry count. It also
        // carries the set digests of the entries and the closures, plus the closure's 2 files and
        // their combined byte length.
        var request = new WorkspaceRevisionReleaseReviewRequest(WorkspaceRevisionReleaseSchema.ReviewRequestSchema, "tenant-a", "workspace-a", "rev-1", "release-1",
            DateTimeOffset.UtcNow.AddMinutes(-1), null, ["shard-0.json"], entries.Length, 1, 0,
            recordSetSha256 ?? WorkspaceRevisionReleaseReviewReader.ComputeSetSha256(entries), closures,
            WorkspaceRevisionReleaseReviewReader.ComputeSetSha256(closures), 2, _files["schemas/item.json"].Length + _files["scripts/main.js"].Length);
        string path = Path.Combine(_dir, "review", "review-request.json");
        // Both files are serialized with web (camelCase) options, and the shard is written beside
        // the request in the review folder.
        File.WriteAllBytes(Path.Combine(_dir, "review", "shard-0.json"), JsonSerializer.SerializeToUtf8Bytes(new WorkspaceRevisionReleaseReviewShard(entries), JsonSerializerOptions.Web));
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(request, JsonSerializerOptions.Web));
        return path;
    }

    /// <summary>
    /// Signs the already computed SHA-256 hash directly in P1363 form and exports the public half
    /// of the same key, always under the key id release-key.
    /// </summary>
    private sealed class Signer(ECDsa key) : IWorkspaceRevisionRootSigningProvider
    {
        public string KeyId => "release-key";
        public ValueTask<byte[]> SignSha256HashAsync(byte[] hash, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(key.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        public ValueTask<byte[]> ExportSubjectPublicKeyInfoAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(key.ExportSubjectPublicKeyInfo());
    }
}
