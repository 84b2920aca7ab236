/*
 * Writes a checked snapshot's files into a new GUID-named folder under a fixed temp parent and
 * deletes that folder on Dispose. Paths that resolve outside Root, links anywhere on the directory
 * chain, and duplicate files are rejected; any failure disposes the partial folder. Dispose
 * deletes only a GUID-named folder directly under the parent, and only if no entry inside it is a
 * link.
 */
using Talletix.Workspace.Authoring;

namespace Talletix.Workspace.TestRunner;
internal sealed class DraftTestDirectory : IDisposable {
    private readonly string _parent;
    public string Root { get; }
    public DraftTestDirectory(WorkspaceDraftTestSnapshot snapshot) {
        snapshot.Validate();
        _parent = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "TalletixStudioDraftTests"));
        Directory.CreateDirectory(_parent);
        RequireNoLinks(_parent);
        Root = Path.Combine(_parent, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        try {
            foreach (WorkspaceDraftTestFile file in snapshot.Files) {
                string target = Path.GetFullPath(Path.Combine(Root, file.Path.Replace('/',
                    Path.DirectorySeparatorChar)));
                // The trailing separator stops a sibling such as RootX from passing. Because
                // GetFullPath resolves "..", an entry like "a/../../x" resolves beside Root and is
                // rejected.
                if (!target.StartsWith(Root + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Invalid draft test path.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                RequireNoLinks(Path.GetDirectoryName(target)!);
                using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None);
                output.Write(System.Text.Encoding.UTF8.GetBytes(file.Content));
            }
        } catch { Dispose(); throw; }
    }
    public void Dispose() {
        string root = Path.GetFullPath(Root);
        // Checks both the parent and the 32-digit name format before anything is deleted.
        if (Path.GetDirectoryName(root) != _parent ||
            !Guid.TryParseExact(Path.GetFileName(root), "N", out _))
            throw new IOException("Draft test cleanup refused an unowned directory.");
        if (!Directory.Exists(root)) return;
        RequireNoLinks(root);
        Inspect(root);
        Directory.Delete(root, recursive: true);
    }
    /// <summary>
    /// Recurses through every subdirectory, so deletion starts only when no entry in the tree is a
    /// reparse point.
    /// </summary>
    private static void Inspect(string directory) {
        foreach (FileSystemInfo item in new DirectoryInfo(directory).EnumerateFileSystemInfos()) {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Draft test cleanup refused a linked path.");
            if (item is DirectoryInfo child) Inspect(child.FullName);
        }
    }
    private static void RequireNoLinks(string directory) {
        // Walks from the directory up to the volume root, so a link in any ancestor also fails.
        for (DirectoryInfo? item = new DirectoryInfo(directory); item is not null; item = item.Parent)
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Draft tests require non-linked owned directories.");
    }
}
