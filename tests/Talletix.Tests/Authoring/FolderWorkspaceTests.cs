using System.Security.Cryptography;
using System.Text;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.FileSystem;
using Xunit;

namespace Talletix.Tests.Authoring;

public sealed class FolderWorkspaceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("talletix-authoring-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, "source", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private void WriteWorkspace()
    {
        Write("extractors.json", "{\"extractors\":[]}");
        Write("scripts/main.js", "import { helper } from './lib/helper.js';\nexport default helper;");
        Write("scripts/lib/helper.js", "export const helper = 1; // require(x) in a comment is ignored");
        Write("run.log", "not part of the workspace");
    }

    private static readonly WorkspaceAuthoringScope Scope = new("tenant-a", "workspace-a");

    [Fact]
    public async Task Preview_ClassifiesFilesAndResolvesModuleDependencies()
    {
        WriteWorkspace();
        var preview = await new FolderWorkspaceImportInspector().PreviewAsync(Path.Combine(_root, "source"));

        Assert.True(preview.CanApply);
        Assert.Equal(3, preview.IncludedFileCount);
        Assert.Equal(1, preview.ExcludedFileCount);
        Assert.Equal(1, preview.DependencyCount);
        Assert.Equal(0, preview.UnresolvedDependencyCount);
        Assert.Contains(preview.Classifications, item => item.Code == "workspace-authoring-evidence-or-report" && item.Disposition == "excluded");
    }

    [Fact]
    public async Task Preview_BlocksPrivateKeysAndUnresolvedDependencies()
    {
        WriteWorkspace();
        // The marker is split by the 64 KiB read buffer, so the scanner must join chunks.
        Write("scripts/secret.js", new string(' ', 65_536 - 10) + "-----BEGIN PRIVATE KEY-----\nMIIE\n");
        Write("deploy/id_rsa", "key");
        Write("scripts/broken.js", "import './missing.js';");
        var preview = await new FolderWorkspaceImportInspector().PreviewAsync(Path.Combine(_root, "source"));

        Assert.False(preview.CanApply);
        Assert.Contains(new FolderImportIssue("folder-import-private-key-material", "scripts/secret.js"), preview.Issues);
        Assert.Contains(new FolderImportIssue("workspace-authoring-secret-bearing-name", "deploy/id_rsa"), preview.Issues);
        Assert.Contains(new FolderImportIssue("folder-import-unresolved-dependency", "scripts/broken.js"), preview.Issues);
        Assert.Equal(1, preview.UnresolvedDependencyCount);
    }

    [Fact]
    public async Task Preview_BlocksANamedPipe_InsteadOfOpeningIt()
    {
        WriteWorkspace();
        System.Diagnostics.Process.Start("mkfifo", [Path.Combine(_root, "source", "scripts", "pipe.js")])!.WaitForExit();
        // Run off the test thread: opening a pipe with no writer blocks, so a regression times out.
        var preview = await Task.Run(() => new FolderWorkspaceImportInspector().PreviewAsync(Path.Combine(_root, "source")).AsTask())
            .WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(preview.CanApply);
        Assert.Contains(new FolderImportIssue("folder-import-non-file-rejected", "scripts/pipe.js"), preview.Issues);
    }

    [Fact]
    public async Task Apply_WritesConfirmedFilesAsOneMutation_AndRefusesAChangedFolder()
    {
        WriteWorkspace();
        var inspector = new FolderWorkspaceImportInspector();
        var source = Path.Combine(_root, "source");
        var preview = await inspector.PreviewAsync(source);
        var writer = new RecordingDraftWriter();
        var importer = new FolderWorkspaceImporter(inspector, writer);

        var receipt = await importer.ApplyAsync(new FolderImportApplyRequest(Scope, "draft-1", "v1", "import-1", source, preview.SourceFingerprint));

        Assert.Equal(new WorkspaceDraftMutationReceipt("draft-1", "v1", "v2", 3), receipt);
        Assert.Equal(["extractors.json", "scripts/lib/helper.js", "scripts/main.js"], writer.Committed.Keys.Order(StringComparer.Ordinal));
        Assert.Equal("script-module", writer.Committed["scripts/main.js"].Kind);
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "scripts", "main.js")), writer.Committed["scripts/main.js"].Content);

        Write("scripts/main.js", "export default 2;");
        var error = await Assert.ThrowsAsync<FolderImportException>(() =>
            importer.ApplyAsync(new FolderImportApplyRequest(Scope, "draft-1", "v2", "import-2", source, preview.SourceFingerprint)).AsTask());
        Assert.Equal("folder-import-source-changed", error.Code);
    }

    [Fact]
    public async Task Export_PublishesTheVerifiedTreeAtOnce_AndLeavesNothingOnAMismatch()
    {
        var bytes = Encoding.UTF8.GetBytes("export const x = 1;");
        var file = new WorkspaceInterchangeFile("scripts/x.js", "script-module", bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        var target = Path.Combine(_root, "out", "candidate");
        await using (var sink = new FolderWorkspaceExportSink(target))
        {
            await sink.WriteFileAsync(file, new MemoryStream(bytes));
            Assert.False(Directory.Exists(target));
            await sink.CommitAsync();
        }
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, "scripts", "x.js")));
        Assert.Single(Directory.EnumerateFileSystemEntries(target, "*", SearchOption.AllDirectories), path => File.Exists(path));

        var other = Path.Combine(_root, "out", "other");
        await using (var sink = new FolderWorkspaceExportSink(other))
        {
            await Assert.ThrowsAsync<WorkspaceAuthoringConflictException>(() =>
                sink.WriteFileAsync(file, new MemoryStream(Encoding.UTF8.GetBytes("export const x = 2;"))).AsTask());
        }
        Assert.Equal([target], Directory.GetFileSystemEntries(Path.Combine(_root, "out")));
        Assert.Throws<WorkspaceAuthoringConflictException>(() => new FolderWorkspaceExportSink(target));
    }

    private sealed class RecordingDraftWriter : IWorkspaceDraftWriter
    {
        public Dictionary<string, (string Kind, byte[] Content)> Committed { get; } = new(StringComparer.Ordinal);

        public ValueTask<WorkspaceDraftSummary> CreateDraftAsync(WorkspaceAuthoringScope scope, WorkspaceCreateDraftCommand command, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public ValueTask<IWorkspaceDraftMutation> BeginMutationAsync(WorkspaceAuthoringScope scope, string draftId, string expectedDraftVersion,
            string idempotencyKey, string requestDigest, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<IWorkspaceDraftMutation>(new Mutation(this, draftId, expectedDraftVersion));

        private sealed class Mutation(RecordingDraftWriter owner, string draftId, string version) : IWorkspaceDraftMutation
        {
            private readonly Dictionary<string, (string, byte[])> _files = new(StringComparer.Ordinal);

            public async ValueTask WriteFileAsync(string path, string deployableKind, long length, string contentSha256, Stream content,
                CancellationToken cancellationToken = default, string role = "deployable")
            {
                using var buffer = new MemoryStream();
                await content.CopyToAsync(buffer, cancellationToken);
                _files[path] = (deployableKind, buffer.ToArray());
            }

            public ValueTask<WorkspaceDraftMutationReceipt> CommitAsync(CancellationToken cancellationToken = default)
            {
                foreach (var (path, file) in _files) owner.Committed[path] = file;
                return ValueTask.FromResult(new WorkspaceDraftMutationReceipt(draftId, version, "v" + (int.Parse(version[1..]) + 1), _files.Count));
            }

            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
