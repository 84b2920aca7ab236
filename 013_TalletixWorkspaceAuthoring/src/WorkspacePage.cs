namespace Talletix.Workspace.Authoring;

/// <summary>One page request: an opaque cursor from the previous page (null for the first) and a size.</summary>
public sealed record WorkspacePageRequest(string? Cursor = null, int Limit = WorkspaceAuthoringLimits.DefaultPageSize)
{
    public void Validate()
    {
        if (Cursor is not null)
            WorkspaceAuthoringContractText.RequireToken(Cursor, WorkspaceAuthoringLimits.MaximumCursorUtf8Bytes, WorkspaceAuthoringFailureCodes.Cursor);
        if (Limit is < 1 or > WorkspaceAuthoringLimits.MaximumPageSize)
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.Page, "The page size is out of range.");
    }
}

/// <summary>One page of items; NextCursor is null on the last page.</summary>
public sealed record WorkspacePage<T>(IReadOnlyList<T> Items, string? NextCursor = null)
{
    /// <summary>A page may hold no more items than were asked for, and a cursor must be well formed.</summary>
    public void Validate(int limit)
    {
        if (Items is null || Items.Count > limit || Items.Any(static item => item is null))
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.Page, "The page is larger than requested or holds empty items.");
        if (NextCursor is not null)
            WorkspaceAuthoringContractText.RequireToken(NextCursor, WorkspaceAuthoringLimits.MaximumCursorUtf8Bytes, WorkspaceAuthoringFailureCodes.Cursor);
    }
}
