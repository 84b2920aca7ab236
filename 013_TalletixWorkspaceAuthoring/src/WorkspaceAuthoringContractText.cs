using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>Shared checks for the bounded text and time values of authoring records.</summary>
public static class WorkspaceAuthoringContractText
{
    public static string RequireOpaqueId(string? value) =>
        RequireToken(value, WorkspaceAuthoringLimits.MaximumOpaqueIdUtf8Bytes, WorkspaceAuthoringFailureCodes.Identity);

    public static string RequireOpaqueVersion(string? value) =>
        RequireToken(value, WorkspaceAuthoringLimits.MaximumOpaqueIdUtf8Bytes, WorkspaceAuthoringFailureCodes.Version);

    public static string RequireIdempotencyKey(string? value) =>
        RequireToken(value, WorkspaceAuthoringLimits.MaximumIdempotencyKeyUtf8Bytes, WorkspaceAuthoringFailureCodes.Idempotency);

    /// <summary>
    /// A token is non-empty, has no whitespace or control characters and is at most
    /// maximumUtf8Bytes long; any failure carries the given code.
    /// </summary>
    public static string RequireToken(string? value, int maximumUtf8Bytes, string code)
    {
        if (string.IsNullOrEmpty(value) || value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new WorkspaceAuthoringContractException(code, "An authoring token is empty or contains whitespace.");
        try
        {
            WorkspaceRevisionText.GetUtf8ByteCount(value, maximumUtf8Bytes, code);
        }
        catch (WorkspaceRevisionContractException exception)
        {
            throw new WorkspaceAuthoringContractException(code, "An authoring token is too long or not valid UTF-8.", exception);
        }
        return value;
    }

    /// <summary>Times are stored and compared in UTC only, so a non-zero offset is refused.</summary>
    public static DateTimeOffset RequireUtc(DateTimeOffset value, string code)
    {
        if (value.Offset != TimeSpan.Zero || value == default)
            throw new WorkspaceAuthoringContractException(code, "An authoring time must be a UTC instant.");
        return value;
    }
}
