namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One file inside a content pack.</summary>
public sealed record WorkspaceRevisionPackEntry(string Path, string ContentSha256, ReadOnlyMemory<byte> Content)
{
    public long Length => Content.Length;
}
